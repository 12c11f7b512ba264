/*
 * Shows the RAM and flash fuel AFR tables of the model in a SourceGrid grid and places a
 * cross-hair on it at a given row and column. The constructor binds both tables, uses a larger
 * font than the correction views and sets a display factor of 0.1 with one decimal for every cell.
 * Building and refreshing the cells are done by the inherited InitGridControll and
 * SyncGridFromTable, with errors reported in a message box.
 */
#region Using directives
using System;
using System.Windows.Forms;

using SourceGrid;
using DevAge.Drawing;
using SourceGrid.Cells.Views;

using PeldaRo;
#endregion

namespace PeldaRo
{
	class ViewFuelAfr:ViewBase
	{
		
		#region constructors
		public ViewFuelAfr(ref Model aModel, ref SourceGrid.Grid aGrid)
		{
			m_Model = aModel;
			m_GridRef = aGrid;
                m_ConnectedTableRam = m_Model.m_TableArray[(int)Model.TableId.TT_FUEL_AFR_RAM];
                m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_FUEL_AFR_FLASH];
                m_TableFontSize = 10;
                m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
                m_DisplayNrOfDecimals = 1;
                m_DisplayOffset = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
                
                for (int r = 0; r < m_ConnectedTableRam.m_NrRows; r++)
                {
                    for (int c = 0; c < m_ConnectedTableRam.m_NrCols; c++) //RPM
                    {
                        // A factor of 0.1 with one decimal turns a stored 147 into a shown 14.7,
                        // assuming the inherited grid code multiplies by the factor.
                        m_DisplayValueFactor[r, c] = 0.1;
                    }
                }
		} //
		
		#endregion constructors
		
		private Strings m_Str;
		private Util m_Util = new Util();
		
		public SourceGrid.Cells.Views.Cell m_HeaderView = new SourceGrid.Cells.Views.Cell();
		
        public void InitStrings()
		{
		   m_Str = new Strings();
		} //InitStrings()
		
		public void InitControls()
		{
		    InitGridControll();
		} //InitControls()
		
		/// <summary>
		/// Unlike the correction views, the column is used as given, with no mapping or clamping;
		/// fractional values such as 3.5 are passed on to the grid after the header offsets are
		/// added.
		/// </summary>
		public void PositionCrossHair(Boolean visible, float row, float col)
		{
		   try
		   {
  		      m_GridRef.CrossHair = visible;
  		      m_GridRef.CrossHairColumn = col + m_GridRef.FixedColumns;
		      m_GridRef.CrossHairRow = row + m_GridRef.FixedRows;
         	  m_GridRef.Invalidate();
		   }
		   catch(Exception ee)
           {
               MessageBox.Show("ViewFuelAfr: GiveCellFocus " + ee.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
           }
		} //GiveCellFocus()
		
		
		public void SyncViewWithModel()
                {
            try
            {
 				// Copies the current table contents into the grid cells; errors are shown in a
 				// dialog, not rethrown.
 				SyncGridFromTable();
           }
           catch(Exception ee)
           {
               MessageBox.Show("ViewFuelAfr: SyncViewWithModel " + ee.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
           }
        } //SyncViewWithModel()
       
 		
 	} //calss
} // namespace
