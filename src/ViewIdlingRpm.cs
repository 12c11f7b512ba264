/*
 * Binds a grid to the idle RPM table's RAM and flash copies in the shared Model and shows each
 * cell with a factor of 12.5. Here the cross-hair follows coolant temperature along the columns
 * and stays on one grid row. Setup and refresh come from ViewBase.
 */
using System;

using SourceGrid.Cells.Controllers;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Views;
using System.Windows.Forms;

namespace PeldaRo
{
    class ViewIdlingRpm : ViewBase
    {
        Strings m_Str;

        public ViewIdlingRpm(ref Model aModel, ref SourceGrid.Grid aRpmGrid)
        {
            m_Model = aModel;
            m_GridRef = aRpmGrid;
            m_ConnectedTableRam = m_Model.m_TableArray[(int)Model.TableId.TT_IDLE_RPM_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_IDLE_RPM_FLASH];
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayOffset = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            for (int row = 0; row < m_ConnectedTableRam.m_NrRows; row++)
            {
                for (int col = 0; col < m_ConnectedTableRam.m_NrCols; col++)
                    m_DisplayValueFactor[row, col] = 12.5;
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
        public void PositionCrossHair(bool visible, float row, float aCoolantTemp)
        {
            try
            {
                // The column is (temperature + 20) / 10, clamped to 0..16: 60 gives 8, -30 gives
                // -1 and is raised to 0, and 200 gives 22 and is capped at 16.
                float col = Math.Min(((aCoolantTemp + 20) / 10), 16);
                col = Math.Max(col, 0);
                m_GridRef.CrossHair = visible;
                m_GridRef.CrossHairColumn = col + m_GridRef.FixedColumns;
                // The row argument is ignored; the cross-hair row is fixed at 1, with no fixed-row
                // shift added.
                m_GridRef.CrossHairRow = 1;
                m_GridRef.Invalidate();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewIdlingRpm: GiveCellFocus " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
          
        public void SyncViewWithModel()
        {
            try
            {
                SyncGridFromTable();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewIdlingRpm: SyncViewWithModel " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
