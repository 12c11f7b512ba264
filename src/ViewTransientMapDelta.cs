/*
 * Shows the transient MAP delta RAM table in a grid with a crosshair on its single data row. The
 * constructor connects the RAM and flash tables, sets one display factor for every cell and keeps
 * the group box; InitControls builds the grid, SyncViewWithModel refreshes it and
 * PositionCrossHair moves the crosshair.
 */
using System;
using System.Windows.Forms;
using SourceGrid;

namespace PeldaRo
{
    class ViewTransientMapDelta : ViewBase
    {
        Strings m_Str;

        /// <summary>
        /// Held from the constructor; no method here reads it.
        /// </summary>
        GroupBox m_GroupBox;

        public void InitStrings()
        {
            m_Str = new Strings();
        }

        /////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Constructor saves references and initializes display conversion.
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////
        public ViewTransientMapDelta(ref Model aModel, ref Grid aTransientMapDeltaGrid, ref GroupBox aGroupBox)
        {
            m_Model          = aModel;
            m_GridRef        = aTransientMapDeltaGrid;
            m_ConnectedTableRam   = m_Model.m_TableArray[(int)Model.TableId.TT_TRANSIENT_MAP_DELTA_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_TRANSIENT_MAP_DELTA_FLASH];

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

            m_GroupBox = aGroupBox;
        }

        public void InitControls()
        {
            InitGridControll();
        }

        /// <summary>
        /// The delta is a fractional column counted from the first data column; there is no try
        /// block, so grid errors reach the caller.
        /// </summary>
        public void PositionCrossHair(Boolean visible, float aMapDelta)
        {
            m_GridRef.CrossHair       = visible;
            m_GridRef.CrossHairColumn = m_GridRef.FixedColumns + aMapDelta;
            m_GridRef.CrossHairRow    = m_GridRef.FixedRows;
            m_GridRef.Invalidate();
        }

        public void SyncViewWithModel()
        {
            try
            {
                // Errors from the grid refresh are shown and not rethrown.
                SyncGridFromTable();
            }

            catch (Exception ex)
            {
                MessageBox.Show("ViewTransientMapDelta: SyncViewWithModel " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
