/*
 * Shows the transient throttle delta RAM table in a grid with a crosshair on its single data row.
 * The constructor connects the RAM and flash tables and sets one display factor for every cell;
 * InitControls builds the grid, SyncViewWithModel refreshes it from the table and
 * PositionCrossHair moves the crosshair.
 */
using System;
using System.Windows.Forms;
using SourceGrid;

namespace PeldaRo
{
    class ViewTransientThrottleDelta : ViewBase
    {
        Strings m_Str;

        public void InitStrings()
        {
            m_Str = new Strings();
        }

        /////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Constructor saves references and initializes display conversion.
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////
        public ViewTransientThrottleDelta(ref Model aModel, ref Grid aTransientThrottleDeltaGrid)
        {
            m_Model          = aModel;
            m_GridRef        = aTransientThrottleDeltaGrid;
            m_ConnectedTableRam   = m_Model.m_TableArray[(int)Model.TableId.TT_TRANSIENT_THROTTLE_DELTA_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_TRANSIENT_THROTTLE_DELTA_FLASH];

            // Offsets keep their default of zero; values show with one decimal.
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayNrOfDecimals = 1;
            m_DisplayOffset      = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];

            for (int r = 0; r < m_ConnectedTableRam.m_NrRows; r++)
            {
                for (int c = 0; c < m_ConnectedTableRam.m_NrCols; c++)
                {
                    // Every cell uses this factor, so a raw 51 is shown as about 20.0.
                    m_DisplayValueFactor[r, c]         = 0.39215686274509803;
                }
            }
        }

        public void InitControls()
        {
            InitGridControll();
        }

        /// <summary>
        /// The throttle position delta is a fractional column counted from the first data column;
        /// the row is always the first data row, and grid errors reach the caller.
        /// </summary>
        public void PositionCrossHair(Boolean visible, float aThrottlePositionDelta)
        {
            m_GridRef.CrossHair       = visible;
            m_GridRef.CrossHairColumn = m_GridRef.FixedColumns + aThrottlePositionDelta;
            m_GridRef.CrossHairRow    = m_GridRef.FixedRows;
            m_GridRef.Invalidate();
        }

        public void SyncViewWithModel()
        {
            try
            {
                // Errors from the grid refresh are shown in a message box and not rethrown.
                SyncGridFromTable();
            }

            catch (Exception ex)
            {
                MessageBox.Show("ViewTransientThrottleDelta: SyncViewWithModel " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
