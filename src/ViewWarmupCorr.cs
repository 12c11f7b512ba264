/*
 * Binds a grid to the warm-up correction table's RAM and flash copies in the shared Model, shown
 * in a 10-point font as whole numbers with a per-cell factor of 200/256. Setup and refresh come
 * from ViewBase. PositionCrossHair moves the cross-hair along the columns only and keeps it at a
 * fixed height in the first data row.
 */
using System;
using SourceGrid.Cells.Controllers;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Views;
using System.Windows.Forms;
using SourceGrid;
using SourceGrid.Cells;

namespace PeldaRo
{
    class ViewWarmupCorr : ViewBase
    {
        Strings m_Str;

        public SourceGrid.Cells.Views.Cell m_HeaderView = new SourceGrid.Cells.Views.Cell();
        
        public ViewWarmupCorr(ref Model aModel, ref SourceGrid.Grid aGrid)
        {
            m_Model = aModel;
            m_GridRef = aGrid;
            m_ConnectedTableRam = m_Model.m_TableArray[(int)Model.TableId.TT_WARMUP_CORRECTION_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_WARMUP_CORRECTION_FLASH];
            m_TableFontSize = 10;
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayNrOfDecimals = 0;
            m_DisplayOffset = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            for (int row = 0; row < m_ConnectedTableRam.m_NrRows; row++)
            {
                for (int col = 0; col < m_ConnectedTableRam.m_NrCols; col++)
                    m_DisplayValueFactor[row, col] = 200.0 / 256.0;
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
                m_GridRef.CrossHairColumn = col + m_GridRef.FixedColumns;
                // The row argument is ignored; the cross-hair sits at FixedRows + 0.7, so with one
                // fixed row it is drawn at 1.7, which is 70% of the way into the first data row.
                m_GridRef.CrossHairRow = m_GridRef.FixedRows + 0.7f; 
                m_GridRef.Invalidate();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewWarmupCorr: GiveCellFocus " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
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
                MessageBox.Show("ViewWarmupCorr: SyncViewWithModel " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
