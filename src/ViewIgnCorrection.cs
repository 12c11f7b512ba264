/*
 * Binds a grid to the ignition correction table's RAM and flash copies in the shared Model, shown
 * with a per-cell factor of 0.354, one decimal and an 8-point font. Besides the ViewBase wiring,
 * it holds a fixed 20 by 37 table of base ignition values. GetBaseIgnition looks up a value in
 * that table by turning a MAP value into a row index and using the column as given. InitControls
 * and SyncViewWithModel hand setup and refresh to inherited code, and PositionCrossHair shifts the
 * given position past the fixed header rows and columns.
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
    class ViewIgnCorrection : ViewBase
    {
        /// <summary>
        /// A constant lookup table filled in the constructor; its values do not come from the
        /// Model.
        /// </summary>
        double[,] m_BaseIgnition;
        Strings m_Str;
        Util m_Util = new Util();

        public SourceGrid.Cells.Views.Cell m_HeaderView = new SourceGrid.Cells.Views.Cell();
        
        public ViewIgnCorrection(ref Model aModel, ref SourceGrid.Grid aGrid)
        {
            m_Model = aModel;
            m_GridRef = aGrid;
            m_ConnectedTableRam = m_Model.m_TableArray[(int)Model.TableId.TT_IGNITION_CORRECTION_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_IGNITION_CORRECTION_FLASH];
            m_TableFontSize = 8;
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayOffset = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayNrOfDecimals = 1;
            for (int row = 0; row < m_ConnectedTableRam.m_NrRows; row++)
            {
                for (int col = 0; col < m_ConnectedTableRam.m_NrCols; col++)
                    m_DisplayValueFactor[row, col] = 0.354;
            }

            // Twenty rows of 37 values each; GetBaseIgnition clamps its row index to 0..19, so it
            // can reach every row and none beyond them.
            m_BaseIgnition = new double[,] 
            { 
                {14, 17, 21, 24, 27, 29, 32, 35, 37, 37, 38, 39, 41, 41, 41, 41, 41, 41, 41, 41, 41, 41, 41, 41, 41, 41, 41.5, 42, 42, 42, 45, 49, 49, 49, 49, 49, 49},
                {18, 20, 21.5, 23.5, 25, 27, 30, 33, 34.5, 35, 36, 38, 40, 40, 40.5, 40, 41, 41, 41, 41, 41, 41, 42, 42.5, 42, 42, 42.3, 42.5, 42, 43, 45, 48, 48, 48, 48, 48, 48},
                {20, 21, 22, 22.5, 24, 25, 28, 31, 32.5, 34, 35.5, 37.5, 39.5, 39.5, 40, 40, 40.5, 41, 41, 41, 41, 42, 42.5, 42, 42, 42.5, 42.8, 43, 43, 45, 45, 46, 46, 46, 46, 46, 46},
                {20, 21, 21, 21.5, 23, 24, 28, 28.5, 31, 32.5, 33.5, 35.5, 37.5, 38.5, 38.5, 38, 39.5, 39, 39.5, 40, 40, 40, 40.5, 41, 41, 42.5, 42.3, 42, 43, 44, 44, 46, 46, 46, 46, 46, 46},
                {15, 16, 17, 18.5, 22.5, 23.5, 28, 28.5, 29.5, 31, 31, 33.5, 36.5, 37, 37.5, 36.5, 37.5, 38, 38, 38, 39, 39, 39.5, 40, 40, 41.5, 41.5, 41.5, 41, 43, 43, 45, 45, 45, 45, 45, 45},
                {11, 13, 15.5, 16.5, 22.5, 23.5, 28.5, 29, 31.5, 31.5, 31.5, 32, 35, 35.5, 36, 35.5, 36, 37, 37, 38, 38, 38, 38.5, 39, 40, 40.5, 41.8, 41, 40, 43, 42.5, 44, 44, 44, 44, 44, 44},
                {10, 13, 14.5, 16, 23, 24.5, 28.5, 29, 32, 32.5, 32.5, 31.5, 33.5, 34, 35, 34.5, 35.5, 36, 36.5, 37, 37, 37, 37, 37, 38, 39.5, 40, 40, 39, 42, 42, 43.5, 43.5, 43.5, 43.5, 43.5, 43.5},
                {9.5, 12.5, 14, 17.5, 24, 24.5, 29.5, 29.5, 31.5, 32.5, 33, 33, 33.5, 34, 34, 33.5, 35, 35, 35, 35, 36, 35, 35.5, 36, 37, 38, 38.5, 39, 37, 40, 40, 42, 42, 42, 42, 42, 42},
                {9, 12.5, 13.5, 19, 24, 25, 28.5, 30, 32, 32, 32.5, 32.5, 32, 32, 31.5, 32, 33, 34, 34, 34, 34, 33, 33.5, 34, 35, 36.5, 36.3, 36, 34, 38, 38, 40, 40, 40, 40, 40, 40},
                {8, 12.5, 14.5, 21.5, 24, 25.5, 26.5, 29.5, 31, 31, 30.5, 30, 30, 30.5, 30.5, 30.5, 30.5, 31, 31, 31, 31, 31.5, 31.8, 32, 32, 33, 33.5, 34, 33, 36, 36, 38, 38, 38, 38, 38, 38},
                {7, 12, 16, 21.5, 23.5, 25.5, 27, 29, 28.5, 28, 29.5, 29.5, 29.5, 29.5, 29.5, 29.5, 29.5, 30.5, 30.3, 30, 30, 30.5, 30.5, 30, 31, 32, 32, 32, 32, 35, 35, 37, 37, 37, 37, 37, 37},
                {6, 12.5, 18, 21, 24, 25, 25.5, 28, 28, 27.5, 28, 28.5, 28.5, 28.5, 29, 28.5, 28.5, 29, 28, 27, 27, 28.5, 29, 29, 29, 30.5, 31, 31, 30, 34, 34, 35, 35, 35, 35, 35, 35},
                {5, 11.5, 18, 19.5, 23, 25, 26, 26, 26, 25, 25, 26.5, 27.5, 28, 28, 27.5, 27.5, 27, 26.5, 25, 26, 26, 26.5, 27, 28, 28, 28.5, 29, 29, 32, 33, 34, 34, 34, 34, 34, 34},
                {4, 11, 18, 18.5, 21.5, 23.5, 25, 25.5, 25, 23.5, 24.5, 25.5, 26.5, 27.5, 27.5, 26.5, 27, 25, 25, 25, 25, 25.5, 26, 26, 26, 27, 27.5, 28, 28, 31, 32, 33, 33, 33, 33, 33, 33},
                {4, 10, 16, 18, 18.5, 21, 22, 24.5, 23, 22.5, 22.5, 24, 25.5, 25.5, 25.5, 25.5, 24.5, 23, 23, 23, 24, 24.5, 24.7, 25, 26, 26, 26.5, 27, 26, 30, 30, 31.5, 31.5, 31.5, 31.5, 31.5, 31.5},
                {4, 9, 13, 17, 16.5, 19, 20, 20, 20.5, 21, 21, 21.5, 23, 23, 23, 24, 21.5, 21, 21, 21, 22, 22, 22.5, 23, 24, 24, 24.5, 25, 26, 29, 29.5, 30, 30, 30, 30, 30, 30},
                {4, 8.5, 10, 14.5, 14.5, 17.5, 18.5, 19, 19, 18.5, 20, 21, 22, 22, 22, 21, 20.5, 20.5, 21.5, 21, 21, 22, 22.3, 22.5, 23, 24, 24.5, 25, 26, 28, 29.4, 29, 29, 29, 29, 29, 29},
                {4, 8, 9, 10, 12.5, 13, 16.5, 18, 17.5, 17.5, 18.5, 20, 20, 20, 19.5, 20, 19.5, 20.5, 21, 20, 21, 21, 22, 22, 22, 23, 23.5, 24, 25, 27, 28, 28, 28, 28, 28, 28, 28},
                {5, 7, 7, 8, 10, 12, 14.5, 16.5, 16.5, 16.5, 17, 18.5, 19, 19, 19, 19.5, 19.5, 19.5, 21, 21, 21, 20.5, 21, 21, 21.5, 22.5, 23, 23.5, 24.5, 25.5, 26.9, 26.9, 26.9, 26.9, 26.9, 26.9, 26.9},
                {6, 6, 6, 6, 8.5, 11, 12.5, 15, 15, 15.5, 16.2, 17.2, 17.6, 17.9, 18.6, 19.1, 19.1, 19.2, 20.4, 21.8, 21.1, 20.1, 20.3, 20.3, 21.1, 22.2, 22.2, 22.2, 24, 25.2, 25, 25.1, 25.1, 25.1, 25.1, 25.1, 25.1}
            };
        }
        
        public void InitStrings()
        {
            m_Str = new Strings();
        }

        /// <summary>
        /// Maps aMapValue to a row by dividing by 5 and subtracting 1, then clamps the result to
        /// 0..19 and rounds it: 50 gives row 9, 2 gives -0.6 and row 0, and 120 gives 23 and row
        /// 19. Math.Round rounds halves to even, so 57.5 gives 10.5 and row 10, while 62.5 gives
        /// 11.5 and row 12. aCol is not checked and must lie in 0..36.
        /// </summary>
        private double GetBaseIgnition(double aMapValue, int aCol)
        {
            double map = (aMapValue/5) - 1;
            // Clamping happens before rounding, so the rounded index can never leave 0..19.
            if (map < 0)
                map = 0;
            else if (map > 19)
                map = 19;
               
            return m_BaseIgnition[(int)Math.Round(map), aCol];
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
                // With one fixed column and one fixed row, data row 2, column 3 lands at grid row
                // 3, column 4.
                m_GridRef.CrossHairColumn = col + m_GridRef.FixedColumns;
                m_GridRef.CrossHairRow = row + m_GridRef.FixedRows;
                m_GridRef.Invalidate();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewIgnitionCorrection: GiveCellFocus " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        public void SyncViewWithModel()
        {
            try
            {
                // Refresh goes through the inherited SyncGridFromTable; the base ignition table
                // plays no part in it here.
                SyncGridFromTable();                
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewIgnitionCorrection: SyncViewWithModel " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
