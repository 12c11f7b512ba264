/*
 * Shows the RAM and flash copies of the model's AFR coolant temperature correction tables in a
 * SourceGrid grid, and marks the current coolant temperature and row with a cross-hair. The
 * constructor selects both tables and sets a display factor of -0.1 with one decimal for every
 * cell, keeping zero offsets. Building and refreshing the grid go through the inherited
 * InitGridControll and SyncGridFromTable, after InitStrings has run. Errors are reported in a
 * message box and not rethrown.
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
	class ViewAfrCoolantTempCorr:ViewBase
	{
		
		#region constructors
		public ViewAfrCoolantTempCorr(ref Model aModel, ref SourceGrid.Grid aGrid)
		{
			m_Model = aModel;
			m_GridRef = aGrid;
                m_ConnectedTableRam = m_Model.m_TableArray[(int)Model.TableId.TT_AFR_COOLANT_TEMP_CORR_RAM];
                m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_AFR_COOLANT_TEMP_CORR_FLASH];
                m_TableFontSize = 8;
                // The scaling arrays are sized as RAM table rows by flash table columns and must
                // match the table shape that the inherited grid code reads.
                m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
                m_DisplayNrOfDecimals = 1;
                m_DisplayOffset = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
                
                for (int r = 0; r < m_ConnectedTableRam.m_NrRows; r++)
                {
                    for (int c = 0; c < m_ConnectedTableRam.m_NrCols; c++) //Coolant temp
                    {
                        m_DisplayValueFactor[r, c] = -0.1;
                    }
                }
		} //

		#endregion constructors
		
		private Strings m_Str;

        public void InitStrings()
		{
		   m_Str = new Strings();
		} //InitStrings()
		
		public void InitControls()
		{
		    InitGridControll();
		} //InitControls()
		
		public void PositionCrossHair(Boolean visible, float row, float CoolantTemp)
		{
		   try
		   {
		   	float col;

              // Coolant temperature becomes a fractional column four degrees wide, clamped to
              // 0..16: 60 gives 0, 102 gives (102-70)/4 = 8, 134 gives 16, and 150 stays at 16.
              if (CoolantTemp <= 70)
              {
                 col = 0;
              }
              else if ((CoolantTemp > 70) && (CoolantTemp <= 134))
              {
                 col = (CoolantTemp-70) /4;
              }
			     else
			     {
				     col = 16;
			     }
				
  		      // The header row and column are added so that 0 is the first data cell; Invalidate
  		      // forces a repaint to show the moved cross-hair.
  		      m_GridRef.CrossHair = visible;
  		      m_GridRef.CrossHairColumn = col + m_GridRef.FixedColumns;
		      m_GridRef.CrossHairRow = row + m_GridRef.FixedRows;
         	  m_GridRef.Invalidate();
		   }
		   catch(Exception ee)
           {
               MessageBox.Show("ViewCoolantAirTempCorr: GiveCellFocus " + ee.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
           }
		} //GiveCellFocus()
		
		
		public void SyncViewWithModel()
                {
            try
            {
 				// Refreshes the cells from the connected tables; a failure raises a dialog and
 				// leaves the grid as it was at that point.
 				SyncGridFromTable();
           }
           catch(Exception ee)
           {
               MessageBox.Show("ViewCoolantAirTempCorr: SyncViewWithModel " + ee.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
           }
        } //SyncViewWithModel()
                
		
	} //calss
} //namespace
