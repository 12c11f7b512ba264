/*
 * Builds a read-only grid with one column per stored error code and one row per freeze-frame
 * parameter, decoded from the model's error description strings. Each getter cuts a two-character
 * hex field at a fixed offset out of the description for one error index, parses it as a byte and,
 * for most parameters, turns it into an engineering value through Util. InitGridControll writes
 * the row labels, the error code headers and the formatted values with units, and
 * SyncViewWithModel rebuilds the whole grid by calling it again. InitStrings must run first,
 * because the labels come from m_Str. A description that is too short or holds non-hex text makes
 * the build stop with an error dialog.
 */
#region Using directives
using System;
using System.Windows.Forms;
using System.Drawing;

using SourceGrid;
using DevAge.Drawing;
using SourceGrid.Cells.Views;

using PeldaRo;
#endregion

namespace PeldaRo
{
	class ViewFreezeFrame
	{
		/// <summary>
		/// The enum value plus FixedRows gives the grid row of a parameter, and FFP_LAST is the
		/// count of parameters, so it sets how many data rows the grid has.
		/// </summary>
		private enum FREEZE_FRAME_PAR
		{
			FFP_FUEL_SYSTEM_STATE=0,
			FFP_CALC_ENGINELOAD,
			FFP_COOLANT_TEMP,
			FFP_SHORT_TERM_TRIM,
			FFP_LONG_TERM_TRIM,
			FFP_MAP,
			FFP_ENIGNE_RPM,
			FFP_VEHICLE_SPEED,
			FFP_THROTTLE_FLY_POS,
			FFP_SLOW_MAP,
			FFP_COMMANDED_AFR,
			FFP_THROTTLE_PEDAL_SORT_OF,
			FFP_LAST
		} //enum

		#region constructors
		public ViewFreezeFrame(ref Model aModel, ref SourceGrid.Grid aGrid)
		{
			m_Model = aModel;
			m_GridRef = aGrid;
		} //
		
		#endregion constructors
		
		private Strings m_Str;
		private Model m_Model;

		
		private SourceGrid.Grid m_GridRef;
		

		#region Reading Freeze Frame data from model
		
		//-------------------------------------------------------------
		public double GetFreezeFrameFuelState(int ErrorIdx)
		{
			// The fuel system state is the raw byte of the hex pair at offset 36, for example "02"
			// gives 2, with no further conversion. Substring throws if the description is shorter
			// than 38 characters, and Convert.ToByte with base 16 throws on non-hex text.
			return Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(36, 2), 16);
		} //GetFreezeFrameData
		public double GetFreezeFrameEngineLoad(int ErrorIdx)
		{
			return m_Util.ConvertByte2ObdPercentage(Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(57, 2), 16));
		} //GetFreezeFrameData
		public double GetFreezeFrameCoolantTemp(int ErrorIdx)
		{
			return m_Util.ConvertToTemp(Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(75, 2), 16));
		} //GetFreezeFrameData
		public double GetFreezeFrameShortTermCorr(int ErrorIdx)
		{
			return m_Util.ConvertByte2ObdFuelTrimCorr(Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(93, 2), 16));
		} //GetFreezeFrameData
		public double GetFreezeFrameLongTermCorr(int ErrorIdx)
		{
			return m_Util.ConvertByte2ObdFuelTrimCorr(Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(111, 2), 16));
		} //GetFreezeFrameData
		public double GetFreezeFrameMapValue(int ErrorIdx)
		{
			// The MAP value is the raw byte used directly as kPa: "64" gives 100, shown as "100.0
			// kPa".
			return Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(129, 2), 16);
		} //GetFreezeFrameData
		public double GetFreezeFrameEngineRpm(int ErrorIdx)
		{
			// The engine speed is built from two hex pairs, at offsets 144 and 147 with one
			// character skipped between them, and both are passed in that order to the Util word
			// conversion.
			return m_Util.ConvertWord2EngineRpm(Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(144, 2), 16), Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(147, 2), 16));
		} //GetFreezeFrameData
		public double GetFreezeFrameSpeed(int ErrorIdx)
		{
			return m_Util.ConvertToVehicleSpeed(Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(165, 2), 16));
		} //GetFreezeFrameData
		public double GetFreezeFrameThrottleFlyPos(int ErrorIdx)
		{
			return m_Util.ConvertByte2ObdPercentage(Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(183, 2), 16));
		} //GetFreezeFrameData
		public double GetFreezeFrameSlowMapValue(int ErrorIdx)
		{
			// The slow MAP conversion also depends on whether the model reports the 300 kPa fix as
			// active, so the same byte can give a different kPa value.
			return m_Util.ConvertByte2MapValue(Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(219, 2), 16), m_Model.Is300kPaFixActive());
		} //GetFreezeFrameData
		public double GetFreezeFrameCommandedAFR(int ErrorIdx)
		{
			return m_Util.ConvertByte2ObdCommandedAFR(Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(237, 2), 16));
		} //GetFreezeFrameData
		public double GetFreezeFrameSlowThrottlePedalPos(int ErrorIdx)
		{
			return m_Util.ConvertByte2ObdPercentage(Convert.ToByte(m_Model.m_ErrorCodeDescription[ErrorIdx].Substring(252, 2), 16));
		} //GetFreezeFrameData
  	   #endregion

		
		/// <summary>
		/// Resets the grid size, then fills the header row, the label column and one data column
		/// per error index. Any exception in the getters stops the fill at that cell and shows a
		/// dialog, leaving the cells already written in place.
		/// </summary>
		private void InitGridControll()
		{
		   try
		   {
    	      m_GridRef.ClipboardMode = SourceGrid.ClipboardMode.All;
    	      m_GridRef.AutoStretchRowsToFitHeight = true;
				m_GridRef.AutoStretchColumnsToFitWidth = true;

          m_GridRef.FixedRows = 1;
          m_GridRef.FixedColumns = 1;
          // With one fixed row and FFP_LAST at 12, the grid has 13 rows; with 3 stored error
          // descriptions, it has 1 + 3 = 4 columns.
          m_GridRef.RowsCount = m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_LAST;
          m_GridRef.ColumnsCount = m_GridRef.FixedColumns + m_Model.m_ErrorCodeDescription.Count;
			
			 // Each label cell shares this one view object, and each value cell shares DataView,
			 // so changing a colour on either one changes every cell that uses it.
			 SourceGrid.Cells.Views.Cell HeaderView = new SourceGrid.Cells.Views.Cell();
 		    HeaderView.BackColor = Color.LightCyan;
 		    HeaderView.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
          
          SourceGrid.Cells.Views.Cell DataView = new SourceGrid.Cells.Views.Cell();
 		    DataView.BackColor = Color.LightYellow;
 		    DataView.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
 		    
       	// The top-left cell holds the table caption; m_Str is null until InitStrings has run, and
       	// the exception this causes ends up in the catch below.
       	m_GridRef[0, 0] = new SourceGrid.Cells.Header(m_Str.FreezeFrameHeader);
       	
   		// Error index i goes to column i + FixedColumns, headed by the code the model gives for
   		// that index; with no descriptions only the label column is built.
   		for(int ErrorIdx = 0; ErrorIdx < m_Model.m_ErrorCodeDescription.Count; ErrorIdx++)
   		{
       	    m_GridRef[0, (ErrorIdx + m_GridRef.FixedColumns)] = new SourceGrid.Cells.Header(m_Model.GetErrorCode(ErrorIdx));
   		}
  		
			
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_FUEL_SYSTEM_STATE, 0] = new SourceGrid.Cells.Header(m_Str.FuelState);
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_FUEL_SYSTEM_STATE, 0].View = HeaderView;
       	
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_CALC_ENGINELOAD, 0] = new SourceGrid.Cells.Header(m_Str.CalcLoad);
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_CALC_ENGINELOAD, 0].View = HeaderView;
       	
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_COOLANT_TEMP, 0] = new SourceGrid.Cells.Header(m_Str.CoolantTemp);
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_COOLANT_TEMP, 0].View = HeaderView;
       	
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_SHORT_TERM_TRIM, 0] = new SourceGrid.Cells.Header(m_Str.ShortFuelTrim);
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_SHORT_TERM_TRIM, 0].View = HeaderView;
       	
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_LONG_TERM_TRIM, 0] = new SourceGrid.Cells.Header(m_Str.LongFuelTrim);
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_LONG_TERM_TRIM, 0].View = HeaderView;
       	
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_MAP, 0] = new SourceGrid.Cells.Header(m_Str.MapValue);
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_MAP, 0].View = HeaderView;
       	
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_ENIGNE_RPM, 0] = new SourceGrid.Cells.Header(m_Str.EngineRpm);
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_ENIGNE_RPM, 0].View = HeaderView;
       	
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_VEHICLE_SPEED, 0] = new SourceGrid.Cells.Header(m_Str.VehicleSpeed);
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_VEHICLE_SPEED, 0].View = HeaderView;
       	
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_THROTTLE_FLY_POS, 0] = new SourceGrid.Cells.Header(m_Str.ThrottleFlyPosition);
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_THROTTLE_FLY_POS, 0].View = HeaderView;

       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_COMMANDED_AFR, 0] = new SourceGrid.Cells.Header(m_Str.CommandedAFR);
       	m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_COMMANDED_AFR, 0].View = HeaderView;
  			
  		// For each error index, the values are written as header cells so the grid stays
  		// read-only, each formatted to one decimal with its unit, except fuel state, which has
  		// none.
  		for(int ErrorIdx = 0; ErrorIdx < m_Model.m_ErrorCodeDescription.Count; ErrorIdx++)
  		{
    		   // Fuel state is shown as a whole number ("F0") because it is a raw byte.
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_FUEL_SYSTEM_STATE, ErrorIdx + m_GridRef.FixedColumns] = new SourceGrid.Cells.Header(GetFreezeFrameFuelState(ErrorIdx).ToString("F0"));
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_FUEL_SYSTEM_STATE, ErrorIdx + m_GridRef.FixedColumns].View = DataView;
    		   
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_CALC_ENGINELOAD, ErrorIdx + m_GridRef.FixedColumns] = new SourceGrid.Cells.Header(GetFreezeFrameEngineLoad(ErrorIdx).ToString("F1") + " " + "%");
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_CALC_ENGINELOAD, ErrorIdx + m_GridRef.FixedColumns].View = DataView;
    		   
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_COOLANT_TEMP, ErrorIdx + m_GridRef.FixedColumns] = new SourceGrid.Cells.Header(GetFreezeFrameCoolantTemp(ErrorIdx).ToString("F1") + " " + "C");
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_COOLANT_TEMP, ErrorIdx + m_GridRef.FixedColumns].View = DataView;
    		   
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_SHORT_TERM_TRIM, ErrorIdx + m_GridRef.FixedColumns] = new SourceGrid.Cells.Header(GetFreezeFrameShortTermCorr(ErrorIdx).ToString("F1") + " " + "%");
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_SHORT_TERM_TRIM, ErrorIdx + m_GridRef.FixedColumns].View = DataView;
    		   
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_LONG_TERM_TRIM, ErrorIdx + m_GridRef.FixedColumns] = new SourceGrid.Cells.Header(GetFreezeFrameLongTermCorr(ErrorIdx).ToString("F1") + " " + "%");
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_LONG_TERM_TRIM, ErrorIdx + m_GridRef.FixedColumns].View = DataView;
    		   
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_MAP, ErrorIdx + m_GridRef.FixedColumns] = new SourceGrid.Cells.Header(GetFreezeFrameMapValue(ErrorIdx).ToString("F1") + " " + "kPa");
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_MAP, ErrorIdx + m_GridRef.FixedColumns].View = DataView;
    		   
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_ENIGNE_RPM, ErrorIdx + m_GridRef.FixedColumns] = new SourceGrid.Cells.Header(GetFreezeFrameEngineRpm(ErrorIdx).ToString("F1") + " " + "rpm");
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_ENIGNE_RPM, ErrorIdx + m_GridRef.FixedColumns].View = DataView;
    		   
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_VEHICLE_SPEED, ErrorIdx + m_GridRef.FixedColumns] = new SourceGrid.Cells.Header(GetFreezeFrameSpeed(ErrorIdx).ToString("F1") + " " + "km/h");
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_VEHICLE_SPEED, ErrorIdx + m_GridRef.FixedColumns].View = DataView;
    		   
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_THROTTLE_FLY_POS, ErrorIdx + m_GridRef.FixedColumns] = new SourceGrid.Cells.Header(GetFreezeFrameThrottleFlyPos(ErrorIdx).ToString("F1") + " " + "%");
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_THROTTLE_FLY_POS, ErrorIdx + m_GridRef.FixedColumns].View = DataView;
    		   
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_COMMANDED_AFR, ErrorIdx + m_GridRef.FixedColumns] = new SourceGrid.Cells.Header(GetFreezeFrameCommandedAFR(ErrorIdx).ToString("F1"));
    		   m_GridRef[m_GridRef.FixedRows + (int)FREEZE_FRAME_PAR.FFP_COMMANDED_AFR, ErrorIdx + m_GridRef.FixedColumns].View = DataView;
  			}
     	   // Resizes rows and columns to fit the new text after all cells are set.
     	   m_GridRef.AutoSizeCells();
		   }
		   catch(Exception ee)
        {
            // Parse and range errors from the getters surface here, not in the callers, because
            // this method handles them itself.
            MessageBox.Show("ViewFreezeFrame: InitGridControll " + ee.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
		}//InitGridControll()
		
		public void InitControls()
		{
		    InitGridControll();
		} //InitControls()
		
		/// <summary>
		/// Must be called before InitControls or SyncViewWithModel so the row labels and caption
		/// are available.
		/// </summary>
		public void InitStrings()
		{
		   m_Str = new Strings();
		} //InitStrings()
		
		public void SyncViewWithModel()
                {
            try
            {
		        // Syncing rebuilds the grid from scratch, so the column count follows the model's
		        // current number of error descriptions and old cells are replaced.
		        InitGridControll();      
           }
           catch(Exception ee)
           {
               MessageBox.Show("ViewFreezeFrame: SyncViewWithModel " + ee.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
           }
        } //SyncViewWithModel()
        
        /// <summary>
        /// Created with the view instance, so the getters can convert values as soon as the
        /// constructor has finished.
        /// </summary>
        private Util m_Util = new Util();
        
	} //class
} //namespace
