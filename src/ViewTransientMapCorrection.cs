/*
 * Shows the transient throttle position RAM table in a grid with a crosshair on its single data
 * row. The constructor connects the RAM and flash tables and sets one display factor for every
 * cell; InitControls builds the grid, SyncViewWithModel refreshes it and PositionCrossHair moves
 * the crosshair.
 */
using System;
using System.Windows.Forms;
using SourceGrid;

namespace PeldaRo
{
    class ViewTransientMapCorrection : ViewBase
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
        public ViewTransientMapCorrection(ref Model aModel, ref Grid aTransientThrottlePosGrid)
        {
            m_Model          = aModel;
            m_GridRef        = aTransientThrottlePosGrid;
            m_ConnectedTableRam   = m_Model.m_TableArray[(int)Model.TableId.TT_TRANSIENT_THROTTLE_POS_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_TRANSIENT_THROTTLE_POS_FLASH];

            // Offsets stay at their default of zero; only the factor and the one-decimal display
            // are set.
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayNrOfDecimals = 1;
            m_DisplayOffset      = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];

            for (int r = 0; r < m_ConnectedTableRam.m_NrRows; r++)
            {
                for (int c = 0; c < m_ConnectedTableRam.m_NrCols; c++)
                {
                    // The float literal 1.5625F converts to double exactly, so a raw 8 shows as
                    // 12.5.
                    m_DisplayValueFactor[r, c]         = 1.5625F;
                }
            }
        }

        public void InitControls()
        {
            InitGridControll();
        }

        /// <summary>
        /// The throttle position is a fractional column counted from the first data column; there
        /// is no try block, so grid errors reach the caller.
        /// </summary>
        public void PositionCrossHair(Boolean visible, float aThrottlePos)
        {
            m_GridRef.CrossHair       = visible;
            m_GridRef.CrossHairColumn = m_GridRef.FixedColumns + aThrottlePos;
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
                MessageBox.Show("ViewTransientMapCorrection: SyncViewWithModel " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
