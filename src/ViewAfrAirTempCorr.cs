/*
 * Shows the RAM and flash copies of the model's AFR air temperature correction tables in a
 * SourceGrid grid, and marks a live operating point on it with a cross-hair. The constructor picks
 * both tables from the model's table array and sets how cell values are scaled and rounded.
 * Filling and refreshing the grid are done by the inherited InitGridControll and
 * SyncGridFromTable, so InitStrings and InitControls come before SyncViewWithModel. Exceptions are
 * shown in a message box rather than passed to the caller.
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
	class ViewAfrAirTempCorr:ViewBase
	{

		#region constructors
		/// <summary>
		/// The scaling arrays take their row count from the RAM table and their column count from
		/// the flash table; the offset array keeps its default zeros.
		/// </summary>
		public ViewAfrAirTempCorr(ref Model aModel, ref SourceGrid.Grid aGrid)
		{
			m_Model = aModel;
			m_GridRef = aGrid;
                m_ConnectedTableRam = m_Model.m_TableArray[(int)Model.TableId.TT_AFR_AIR_TEMP_CORR_RAM];
                m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_AFR_AIR_TEMP_CORR_FLASH];
                m_TableFontSize = 8;
                m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
                m_DisplayNrOfDecimals = 1;
                m_DisplayOffset = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
                
                for (int r = 0; r < m_ConnectedTableRam.m_NrRows; r++)
                {
                    for (int c = 0; c < m_ConnectedTableRam.m_NrCols; c++)
                    {
                        // Every cell shown to one decimal gets a factor of -0.1, where the fuel
                        // AFR view uses 0.1.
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
		
		public void PositionCrossHair(Boolean visible, float row, float AirTemp)
		{
		   try
		   {
		   	float col;
              // Air temperature is mapped to a fractional column four degrees wide and clamped to
              // columns 0 to 16: 20 gives 0, 60 gives (60-28)/4 = 8, 92 gives 16, and 100 is held
              // at 16.
              if (AirTemp <= 28)
              {
                 col = 0;
              }
              else if ((AirTemp > 28) && (AirTemp <= 92))
              {
                 col = (AirTemp-28) /4;
              }
			     else
			     {
				     col = 16;
			     }
				
  		      m_GridRef.CrossHair = visible;
  		      // Row and column are shifted past the header cells, and Invalidate makes the grid
  		      // repaint with the new cross-hair.
  		      m_GridRef.CrossHairColumn = col + m_GridRef.FixedColumns;
		      m_GridRef.CrossHairRow = row + m_GridRef.FixedRows;
         	  m_GridRef.Invalidate();
		   }
		   catch(Exception ee)
           {
               MessageBox.Show("ViewAfrAirTempCorr: GiveCellFocus " + ee.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
           }
		} //GiveCellFocus()
		
		public void SyncViewWithModel()
                {
            try
            {
 				SyncGridFromTable();
           }
           catch(Exception ee)
           {
               MessageBox.Show("ViewAfrAirTempCorr: SyncViewWithModel " + ee.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
           }
        } //SyncViewWithModel()
		
		
	} //calss
} //namespace
