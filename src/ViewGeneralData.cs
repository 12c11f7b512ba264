/*
 * Binds a set of WinForms text boxes to a Model and refreshes them from it: a note box, an
 * error-code box and 21 fuel trim cells. The owner constructs it with the controls, calls
 * InitStrings and InitControls once, and then calls SyncViewWithModel whenever the view should
 * reflect the model. SyncViewWithModel reads m_Str, so InitStrings must come first. Data flows one
 * way, from the model into the controls. The exception is GetFileName, which derives a log file
 * name from the first line the user typed into the note box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace PeldaRo
{
    class ViewGeneralData
    {
        /// <summary>
        /// Message text source; null until InitStrings assigns it.
        /// </summary>
        private Strings         m_Str;
		private Model		    m_Model;
		  // UI controls.
		private TextBox         m_NoteRef;
        private TextBox         m_ErrorsCodesRef;
        private TextBox         m_FuelTrim00;
        private TextBox         m_FuelTrim01;
        private TextBox         m_FuelTrim02;
        private TextBox         m_FuelTrim03;
        private TextBox         m_FuelTrim04;
        private TextBox         m_FuelTrim05;
        private TextBox         m_FuelTrim06;
        private TextBox         m_FuelTrim07;
        private TextBox         m_FuelTrim08;
        private TextBox         m_FuelTrim09;
        private TextBox         m_FuelTrim10;
        private TextBox         m_FuelTrim11;
        private TextBox         m_FuelTrim12;
        private TextBox         m_FuelTrim13;
        private TextBox         m_FuelTrim14;
        private TextBox         m_FuelTrim15;
        private TextBox         m_FuelTrim16;
        private TextBox         m_FuelTrim17;
        /// <summary>
        /// Cells after m_FuelTrim17 are not named by array index: SyncViewWithModel fills
        /// m_FuelTrim19 from element 18, m_FuelTrim19b from element 19 and m_FuelTrim22 from
        /// element 20.
        /// </summary>
        private TextBox         m_FuelTrim19;
        private TextBox         m_FuelTrim19b;
        private TextBox         m_FuelTrim22;

        private const int m_FuelTrimGridNrRows = 1;
        private const int m_FuelTrimGridNrCols = 21;
        /// <summary>
        /// Placeholder shown in every fuel trim cell until the model delivers nonzero trim data.
        /// </summary>
        private const string CELL_INIT_VALUE = "--"; 
        private Util m_Util = new Util();


		/// <summary>
		/// Only stores the model and control references; no control is touched until InitControls
		/// or SyncViewWithModel runs.
		/// </summary>
		public ViewGeneralData(ref Model aModel,
                                   ref TextBox aNoteCtrl,
                                   ref TextBox anErrorCodesRef,
                                   ref TextBox aFT00, 
                                   ref TextBox aFT01,
                                   ref TextBox aFT02, 
                                   ref TextBox aFT03, 
                                   ref TextBox aFT04, 
                                   ref TextBox aFT05, 
                                   ref TextBox aFT06, 
                                   ref TextBox aFT07, 
                                   ref TextBox aFT08,
                                   ref TextBox aFT09,
                                   ref TextBox aFT10,
                                   ref TextBox aFT11,
                                   ref TextBox aFT12,
                                   ref TextBox aFT13,
                                   ref TextBox aFT14,
                                   ref TextBox aFT15,
                                   ref TextBox aFT16,
                                   ref TextBox aFT17,
                                   ref TextBox aFT19,
                                   ref TextBox aFT19b,
                                   ref TextBox aFT22)
		{
            m_Model = aModel;
            m_NoteRef = aNoteCtrl;
            m_ErrorsCodesRef = anErrorCodesRef;
            m_FuelTrim00 = aFT00;
            m_FuelTrim01 = aFT01;
            m_FuelTrim02 = aFT02;
            m_FuelTrim03 = aFT03;
            m_FuelTrim04 = aFT04;
            m_FuelTrim05 = aFT05;
            m_FuelTrim06 = aFT06;
            m_FuelTrim07 = aFT07;
            m_FuelTrim08 = aFT08;
            m_FuelTrim09 = aFT09;
            m_FuelTrim10 = aFT10;
            m_FuelTrim11 = aFT11;
            m_FuelTrim12 = aFT12;
            m_FuelTrim13 = aFT13;
            m_FuelTrim14 = aFT14;
            m_FuelTrim15 = aFT15;
            m_FuelTrim16 = aFT16;
            m_FuelTrim17 = aFT17;
            m_FuelTrim19 = aFT19;
            m_FuelTrim19b = aFT19b;
            m_FuelTrim22 = aFT22;
		}


		public void InitControls()
		{
            try
            {
                // Clears the note and fills all 21 fuel trim cells with the placeholder on a pale
                // yellow background, leaving the error-code box as it is. Any exception is
                // reported in a message box instead of reaching the caller.
                m_NoteRef.Text = "";
                m_FuelTrim00.Text = CELL_INIT_VALUE;
                m_FuelTrim01.Text = CELL_INIT_VALUE;
                m_FuelTrim02.Text = CELL_INIT_VALUE;
                m_FuelTrim03.Text = CELL_INIT_VALUE;
                m_FuelTrim04.Text = CELL_INIT_VALUE;
                m_FuelTrim05.Text = CELL_INIT_VALUE;
                m_FuelTrim06.Text = CELL_INIT_VALUE;
                m_FuelTrim07.Text = CELL_INIT_VALUE;
                m_FuelTrim08.Text = CELL_INIT_VALUE;
                m_FuelTrim09.Text = CELL_INIT_VALUE;
                m_FuelTrim10.Text = CELL_INIT_VALUE;
                m_FuelTrim11.Text = CELL_INIT_VALUE;
                m_FuelTrim12.Text = CELL_INIT_VALUE;
                m_FuelTrim13.Text = CELL_INIT_VALUE;
                m_FuelTrim14.Text = CELL_INIT_VALUE;
                m_FuelTrim15.Text = CELL_INIT_VALUE;
                m_FuelTrim16.Text = CELL_INIT_VALUE;
                m_FuelTrim17.Text = CELL_INIT_VALUE;
                m_FuelTrim19.Text = CELL_INIT_VALUE;
                m_FuelTrim19b.Text = CELL_INIT_VALUE;
                m_FuelTrim22.Text = CELL_INIT_VALUE;

                Color lightYellow = Color.FromArgb(255, 255, 240);

                m_FuelTrim00.BackColor = lightYellow;
                m_FuelTrim01.BackColor = lightYellow;
                m_FuelTrim02.BackColor = lightYellow;
                m_FuelTrim03.BackColor = lightYellow;
                m_FuelTrim04.BackColor = lightYellow;
                m_FuelTrim05.BackColor = lightYellow;
                m_FuelTrim06.BackColor = lightYellow;
                m_FuelTrim07.BackColor = lightYellow;
                m_FuelTrim08.BackColor = lightYellow;
                m_FuelTrim09.BackColor = lightYellow;
                m_FuelTrim10.BackColor = lightYellow;
                m_FuelTrim11.BackColor = lightYellow;
                m_FuelTrim12.BackColor = lightYellow;
                m_FuelTrim13.BackColor = lightYellow;
                m_FuelTrim14.BackColor = lightYellow;
                m_FuelTrim15.BackColor = lightYellow;
                m_FuelTrim16.BackColor = lightYellow;
                m_FuelTrim17.BackColor = lightYellow;
                m_FuelTrim19.BackColor = lightYellow;
                m_FuelTrim19b.BackColor = lightYellow;
                m_FuelTrim22.BackColor = lightYellow;
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewStart: InitControls " + e.Message, "Exception",
                                     MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
		}

        public void InitStrings()
        {
            m_Str = new Strings();
        }

        public string GetFileName()
        {
            string fileName = "";
            // An empty note has zero lines and yields an empty file name; otherwise only the first
            // line is used and any further lines are ignored.
            if (m_NoteRef.Lines.Length != 0)
            {
                fileName = m_NoteRef.Lines[0];
                // Note that dots are not allowed in file name,
                // because the log analyzer and gui code will get confused of the file name extension.
                m_Util.CleanupString(ref fileName, new char[] { '.' });
            }
            return fileName;
        }
        
        public void SyncViewWithModel()
        {
            // Text is written only when it differs, so it is not reassigned on every refresh,
            // which would move the caret while the user is editing the note.
            if (m_NoteRef.Text != m_Model.GetNoteText())
                m_NoteRef.Text = m_Model.GetNoteText();

            bool isErrors = false;
            // With no error descriptions the box returns to the standard control color. With some,
            // the background is left for the monitor block below to change.
            if (m_Model.m_ErrorCodeDescription.Count == 0)
            {
                m_ErrorsCodesRef.BackColor = System.Drawing.Color.FromName("Control"); // Default dotnet background color
                m_ErrorsCodesRef.Text = m_Str.ErrorCodeMsgNoErrors;
            }
            else
            {
                isErrors = true;
                m_ErrorsCodesRef.Text = m_Str.ErrorCodeMsgErrorHeader;
                // The loop bound is the description count, so GetErrorCode is called once per
                // described error, each code framed by spaces after the header.
                for (int i = 0 ; i < m_Model.m_ErrorCodeDescription.Count; i++)
                {
                    m_ErrorsCodesRef.Text += " " + m_Model.GetErrorCode(i) + " ";
                }
            }

            // An empty monitor string skips the monitor lines entirely, so the box then shows only
            // the error-code text.
            if (m_Model.m_SystemMonitors != "")
            {
                try
                {
                    String OK_OR_NOK = "";
                    // Two hex digits are read from fixed offsets 9 and 15 of the monitor string;
                    // for example "07" at 9 and "00" at 15 give byteA 7 and byteB 0. Both are
                    // parsed before anything is appended. A string that is too short or holds
                    // non-hex characters therefore throws into the empty catch and leaves the text
                    // unchanged.
                    int byteA = Convert.ToByte(m_Model.m_SystemMonitors.Substring(9, 2), 16);
                    int byteB = Convert.ToByte(m_Model.m_SystemMonitors.Substring(15, 2), 16);
                    m_ErrorsCodesRef.Text += System.Environment.NewLine;
                    // Each shown monitor is one bit: set means incomplete, clear means OK. byteA
                    // supplies bits 0x10, 0x20 and 0x40 for the first line; byteB supplies bits
                    // 0x01, 0x20 and 0x80 for the second.
                    OK_OR_NOK = (byteA & 0x10) != 0 ? m_Str.MonitorIncomplete : m_Str.MonitorOK; 
                    m_ErrorsCodesRef.Text += m_Str.MonitorMisfire + OK_OR_NOK + "   |   ";
                    OK_OR_NOK = (byteA & 0x20) != 0 ? m_Str.MonitorIncomplete : m_Str.MonitorOK;
                    m_ErrorsCodesRef.Text += m_Str.MonitorFuelSystem + OK_OR_NOK + "   |   ";
                    OK_OR_NOK = (byteA & 0x40) != 0 ? m_Str.MonitorIncomplete : m_Str.MonitorOK;
                    m_ErrorsCodesRef.Text += m_Str.MonitorComponent + OK_OR_NOK;
                    m_ErrorsCodesRef.Text += System.Environment.NewLine;      
                    OK_OR_NOK = (byteB & 0x01) != 0 ? m_Str.MonitorIncomplete : m_Str.MonitorOK;
                    m_ErrorsCodesRef.Text += m_Str.MonitorCatalyst + OK_OR_NOK + "   |   ";   
                    OK_OR_NOK = (byteB & 0x20) != 0 ? m_Str.MonitorIncomplete : m_Str.MonitorOK;
                    m_ErrorsCodesRef.Text += m_Str.MonitorLambda + OK_OR_NOK + "   |   ";         
                    OK_OR_NOK = (byteB & 0x80) != 0 ? m_Str.MonitorIncomplete : m_Str.MonitorOK;
                    m_ErrorsCodesRef.Text += m_Str.MonitorEgr + OK_OR_NOK;

                    // Highlighting compares whole bytes, not only the displayed bits. byteA 7 and
                    // byteB 0 with no errors leave the color alone. byteA 0x17 (misfire
                    // incomplete) turns the box yellow, and so does byteA 0x03, where every shown
                    // monitor still reads OK.
                    if (isErrors || byteA != 7 || byteB != 0)
                    {
                        m_ErrorsCodesRef.BackColor = Color.LightYellow;
                    }

                }
                catch (Exception ) { }
            }

            // A zero in element 0 is treated as no trim data yet, so all cells keep their previous
            // text. When it is nonzero, the array must hold at least 21 elements, since indices 0
            // to 20 are read with no bounds check or catch.
            if (m_Model.m_FuelTrimLongTermArray[0] != 0)
            {
                // Each value is converted by Util, formatted with N1 (one decimal place in the
                // current culture) and suffixed with a percent sign.
                m_FuelTrim00.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[0]).ToString("N1") + " %";
                m_FuelTrim01.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[1]).ToString("N1") + " %";
                m_FuelTrim02.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[2]).ToString("N1") + " %";
                m_FuelTrim03.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[3]).ToString("N1") + " %";
                m_FuelTrim04.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[4]).ToString("N1") + " %";
                m_FuelTrim05.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[5]).ToString("N1") + " %";
                m_FuelTrim06.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[6]).ToString("N1") + " %";
                m_FuelTrim07.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[7]).ToString("N1") + " %";
                m_FuelTrim08.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[8]).ToString("N1") + " %";
                m_FuelTrim09.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[9]).ToString("N1") + " %";
                m_FuelTrim10.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[10]).ToString("N1") + " %";
                m_FuelTrim11.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[11]).ToString("N1") + " %";
                m_FuelTrim12.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[12]).ToString("N1") + " %";
                m_FuelTrim13.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[13]).ToString("N1") + " %";
                m_FuelTrim14.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[14]).ToString("N1") + " %";
                m_FuelTrim15.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[15]).ToString("N1") + " %";
                m_FuelTrim16.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[16]).ToString("N1") + " %";
                m_FuelTrim17.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[17]).ToString("N1") + " %";
                m_FuelTrim19.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[18]).ToString("N1") + " %";
                m_FuelTrim19b.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[19]).ToString("N1") + " %";
                m_FuelTrim22.Text = m_Util.ConvertInt2FuelTrimPercentage(m_Model.m_FuelTrimLongTermArray[20]).ToString("N1") + " %";
            }
        }

    }
}
