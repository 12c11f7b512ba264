/*
 * Binds a grid to the ignition-by-air-temperature table's RAM and flash copies in the shared
 * Model, shown in a 14-point font with one decimal and a per-cell factor of 0.4. Grid setup and
 * refresh come from ViewBase through InitControls and SyncViewWithModel. PositionCrossHair places
 * the cross-hair at a data position shifted past the fixed header rows and columns.
 */
using System;
using SourceGrid.Cells.Controllers;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Views;
using System.Windows.Forms;

namespace PeldaRo
{
    class ViewIgnAirTemp : ViewBase
    {
        Strings m_Str;
        public SourceGrid.Cells.Views.Cell m_HeaderView = new SourceGrid.Cells.Views.Cell();
        
        public ViewIgnAirTemp(ref Model aModel, ref SourceGrid.Grid aGrid)
        {
            m_Model = aModel;
            m_GridRef = aGrid;
            m_ConnectedTableRam = m_Model.m_TableArray[(int)Model.TableId.TT_IGN_MAP_AIRTEMP_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_IGN_MAP_AIRTEMP_FLASH];
            m_TableFontSize = 14;
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayNrOfDecimals = 1;
            m_DisplayOffset = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            for (int row = 0; row < m_ConnectedTableRam.m_NrRows; row++)
            {
                for (int col = 0; col < m_ConnectedTableRam.m_NrCols; col++)
                    m_DisplayValueFactor[row, col] = (0.1 * 4);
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

        public void PositionCrossHair(bool visible, float row, float col)
        {
            try
            {
                m_GridRef.CrossHair = visible;
                // Adding FixedColumns and FixedRows turns a data index into a grid index; with one
                // fixed row and one fixed column, data position (0, 0) is grid position (1, 1).
                m_GridRef.CrossHairColumn = col + m_GridRef.FixedColumns;
                m_GridRef.CrossHairRow = row + m_GridRef.FixedRows;
                m_GridRef.Invalidate();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewIgnAirTemp: GiveCellFocus " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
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
                MessageBox.Show("ViewIgnAirTemp: SyncViewWithModel " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
