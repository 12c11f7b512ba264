/*
 * Binds one grid to the RAM and flash copies of the TT_FUEL_LAMBDA_1 table in the shared Model,
 * and leaves grid building and cell filling to inherited ViewBase code. The constructor fills the
 * base-class fields, InitControls runs the inherited grid setup, and SyncViewWithModel refreshes
 * the cells through the inherited SyncGridFromTable. PositionCrossHair moves the grid's
 * cross-hair. Exceptions from PositionCrossHair and SyncViewWithModel are shown in a message box
 * instead of being thrown.
 */
using System;
using SourceGrid.Cells.Controllers;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Views;
using System.Windows.Forms;

namespace PeldaRo
{
    class ViewFuelLambda1 : ViewBase
    {
        Strings m_Str;
        Util m_Util = new Util();
        SourceGrid.Cells.Views.Cell m_HeaderView = new SourceGrid.Cells.Views.Cell();
        
        public ViewFuelLambda1(ref Model aModel, ref SourceGrid.Grid aGrid)
        {
            m_Model = aModel;
            m_GridRef = aGrid;
            // Alone among the views here, this one also names a counter table, the internal
            // samples count.
            m_CounterTableId = Model.TableId.TT_INTERNAL_SAMPLES_COUNT;
            m_ConnectedTableRam = m_Model.m_TableArray[(int)Model.TableId.TT_FUEL_LAMBDA_1_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_FUEL_LAMBDA_1_FLASH];
            m_TableFontSize = 8;
            // Offsets stay at the int default of 0, since nothing writes them; only the factor
            // array is filled below.
            m_DisplayOffset = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            for (int row = 0; row < m_ConnectedTableRam.m_NrRows; row++)
            {
                // The loops use the RAM table's column count while the arrays use the flash
                // table's, so this relies on both tables having matching column counts.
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

        public void PositionCrossHair(bool visible, float row, float col)
        {
            try
            {
                m_GridRef.CrossHair = visible;
                // Data coordinates are shifted past the fixed header rows and columns; with one
                // fixed row, a row of 2.5 puts the cross-hair at grid row 3.5.
                m_GridRef.CrossHairColumn = col + m_GridRef.FixedColumns;
                m_GridRef.CrossHairRow = row + m_GridRef.FixedRows;
                m_GridRef.Invalidate();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewFuelLambda1: GiveCellFocus " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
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
                MessageBox.Show("ViewFuelLambda1: SyncViewWithModel " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
