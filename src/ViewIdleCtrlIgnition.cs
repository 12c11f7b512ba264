/*
 * Binds a grid to the idle control ignition table's RAM and flash copies in the shared Model, with
 * unscaled display and inherited grid setup and refresh. PositionCrossHair turns an x-axis reading
 * into a fractional column. Both PositionCrossHair and SyncViewWithModel report exceptions in a
 * message box rather than throwing them.
 */
using System;
using SourceGrid.Cells.Controllers;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Views;
using System.Windows.Forms;

namespace PeldaRo
{
    class ViewIdleCtrlIgnition : ViewBase
    {
        Strings m_Str;

        public ViewIdleCtrlIgnition(ref Model aModel, ref SourceGrid.Grid anIdleCtrlIgnGrid)
        {
            m_Model = aModel;
            m_GridRef = anIdleCtrlIgnGrid;
            m_ConnectedTableRam = m_Model.m_TableArray[(int)Model.TableId.TT_IGN_CTRL_IDLE_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_IGN_CTRL_IDLE_FLASH];
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            // Offsets are left at 0, because only the factor array is filled below.
            m_DisplayOffset = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            for (int row = 0; row < m_ConnectedTableRam.m_NrRows; row++)
            {
                for (int col = 0; col < m_ConnectedTableRam.m_NrCols; col++)
                    m_DisplayValueFactor[row, col] = 1;
            }
        }

        public void InitStrings()
        {
            m_Str = new Strings();
        }

        public void InitControls()
        {
            InitGridControll();
        }
        public void PositionCrossHair(bool visible, float row, float IdlingIgnitionXaxis)
        {
            try
            {
                // Each column spans 16 x-axis units: a reading of 72 lands at column 4.5, and then
                // the fixed columns are added.
                float col = IdlingIgnitionXaxis / 16;
                m_GridRef.CrossHair = visible;
                m_GridRef.CrossHairColumn = col + m_GridRef.FixedColumns;
                m_GridRef.CrossHairRow = m_GridRef.FixedRows + row;
                m_GridRef.Invalidate();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewIdleCtrlIgnition: GiveCellFocus " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Any exception from the inherited refresh is caught and shown, so it never reaches the
        /// caller.
        /// </summary>
        public void SyncViewWithModel()
        {
            try
            {
                SyncGridFromTable();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewIdleCtrlIgnition: SyncViewWithModel " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
