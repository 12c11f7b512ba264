/*
 * Binds a grid to the idle fuel table's RAM and flash copies in the shared Model, shows the values
 * with factor 1 and one decimal, and leaves grid layout and refresh to ViewBase code. The
 * constructor also attaches a click handler to the grid passed in. InitControls runs the inherited
 * grid setup, and PositionCrossHair moves the cross-hair by adding the fixed header rows and
 * columns to the given position.
 */
using System;

using SourceGrid.Cells.Controllers;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Views;
using System.Windows.Forms;

namespace PeldaRo
{
    class ViewIdlingFuel : ViewBase
    {
        Strings m_Str;
        Util m_Util = new Util();
       
        public ViewIdlingFuel(ref Model aModel, ref SourceGrid.Grid aFuelGrid)
        {
            m_Model = aModel;
            m_GridRef = aFuelGrid;
            m_ConnectedTableRam = m_Model.m_TableArray[(int)Model.TableId.TT_IDLE_FUEL_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_IDLE_FUEL_FLASH];
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayNrOfDecimals = 1;
            m_DisplayOffset = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            for (int row = 0; row < m_ConnectedTableRam.m_NrRows; row++)
            {
                for (int col = 0; col < m_ConnectedTableRam.m_NrCols; col++)
                    m_DisplayValueFactor[row, col] = 1;
            }
            // The handler is attached to the constructor's grid argument, which is the same grid
            // stored in m_GridRef.
            aFuelGrid.Click += new EventHandler(aFuelGrid_Click); // to event handler onto the click method is attached

        }

        private void aFuelGrid_Click(object sender, EventArgs e)
        {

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
                // Column and row are floats, so the cross-hair can sit between cells; with one
                // fixed column, a column of 3.25 becomes 4.25.
                m_GridRef.CrossHairColumn = col + m_GridRef.FixedColumns;
                m_GridRef.CrossHairRow = row + m_GridRef.FixedRows;
                m_GridRef.Invalidate();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewIdlingFuel: GiveCellFocus " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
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
                MessageBox.Show("ViewIdlingFuel: SyncViewWithModel " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
       
    }
}
