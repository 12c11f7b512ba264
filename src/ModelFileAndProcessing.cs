/*
 * Saves a session to a text file, keeps the note text and long-term fuel trims, queues commands
 * for the ECU cycle, and rewrites RAM tables from logged data or from a user's grid selection.
 * WriteToFile writes its sections in a fixed order through the shared m_StreamWriter, which
 * CreateLogFile also assigns. The CC_ methods build a CycleCommand and enqueue it on
 * m_CycleCommand instead of talking to the ECU themselves. The processing methods read sample
 * counts and accumulated values from m_TableArray or m_FuelCorClass and send each new value
 * through LimitToTableMinMaxAndUpdateTable, which clamps it and labels the cell as changed by the
 * application. Most public methods catch any exception and report it through
 * m_CtrlMainForm.MessageBoxWrapper instead of throwing it.
 */
using System;
using System.Diagnostics;
using System.IO;

using SourceGrid;
using Grid = SourceGrid.Grid;
using CellContext = SourceGrid.CellContext;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace PeldaRo
{
    partial class Model
    {
        /// <summary>
        /// Returns the flag that CC_SendProcessDataToEcu sets to true; WriteToFile also stores this
        /// flag in the mode section.
        /// </summary>
        public Boolean GetMeasurementsProcessed()
        {
            return m_MeasurementsProcessed;
        }
        /// <summary>
        /// Returns the EGR flag that WriteToFile stores on its EgrMeasurementsProcessed line.
        /// </summary>
        public Boolean GetEgrMeasurementsProcessed()
        {
            return m_EgrMeasurementsProcessed;
        }

        /// <summary>
        /// Opens aFileName for writing and stores the writer in m_StreamWriter, the same field
        /// WriteToFile uses, so a later WriteToFile replaces this writer. The StreamWriter path
        /// constructor creates the file or overwrites an existing one. If the open fails, the
        /// constructor throws before the assignment, so m_StreamWriter keeps its old value and only
        /// a message box is shown.
        /// </summary>
        public void CreateLogFile(string aFileName)
        {
            try
            {
                m_StreamWriter = new StreamWriter(aFileName);
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: CreateLogFile " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes the whole session as text, one section after another. The order of sections and
        /// of lines within a section is the file layout. The save state is set to saved only when
        /// no exception was caught.
        /// </summary>
        public void WriteToFile(string aFileName, bool CloseFile)
        {
            // lSaved turns true only after the last line of the OBD section is written, so a
            // failure in any section skips the save-state change at the end.
            bool lSaved = false;
            // Any writer already held in m_StreamWriter is dropped without being closed here, so a
            // file that cannot be opened leaves no earlier, closed writer to flush.
            m_StreamWriter = null;
            try
            {
                // Creates or overwrites aFileName. Anything written before a later exception is
                // still flushed below, so a failed save can leave a file that ends partway through
                // a section.
                m_StreamWriter = new StreamWriter(aFileName);

                //Add warning to file
                if (m_VinNr == "")
                    m_VinNr = "00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00";

                // Every section starts with its header constant and most end with an empty line.
                // An empty VIN has just been replaced by the fixed placeholder, and that
                // placeholder stays in m_VinNr after the save.
                m_StreamWriter.WriteLine(WARNING_SECTION);
                m_StreamWriter.Write("\r\n");

                //Add the file type designator.
                m_StreamWriter.WriteLine(VERSION_SECTION);
                // The version section has five lines in this order: VIN, the version of the
                // running assembly, then the ECU build, functionality and table configuration
                // numbers.
                m_StreamWriter.WriteLine(m_VinNr);
                // This is the version of the assembly doing the save, not a version read from any
                // file loaded earlier.
                m_StreamWriter.WriteLine(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                m_StreamWriter.WriteLine(m_EcuBuildNr);
                m_StreamWriter.WriteLine(m_EcuFunctionalityNr);
                m_StreamWriter.WriteLine(m_EcuTableConfigNr);
                m_StreamWriter.Write("\r\n");

                // The logging mode is written as the name of its enum member. A value outside the
                // five cases writes no mode line and trips the assert in debug builds, so every
                // later line of the section moves up by one.
                m_StreamWriter.WriteLine(MODE_SECTION);
                switch (m_InternalLoggingMode)
                {
                    case INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF:
                        m_StreamWriter.WriteLine("ILM_LOGGING_OFF");
                        break;
                    case INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOGGING:
                        m_StreamWriter.WriteLine("ILM_CLOSED_LOOP_LOGGING");
                        break;
                    case INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING:
                        m_StreamWriter.WriteLine("ILM_CLOSED_LOOP_LOCKED_LOGGING");
                        break;

                    case INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT:
                        m_StreamWriter.WriteLine("ILM_POWER_MEASUREMENT");
                        break;

                    case INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING:
                        m_StreamWriter.WriteLine("ILM_IGNITION_AND_KNOCK_LOGGING");
                        break;
                    default:
                        Debug.Assert(false);
                        break;
                }
                // From here the settings are "label: value" lines, one per line, in this fixed
                // order.
                m_StreamWriter.WriteLine("Sensor values: " + m_SensorValues);
                m_StreamWriter.WriteLine("Measurements processed: " + m_MeasurementsProcessed.ToString());
                // Each power-measurement value is turned into a string and passed through
                // m_Util.ScaleUpAndRound with factor 1; the EGR limits below use factor 1000
                // instead.
                m_StreamWriter.WriteLine("Powermeasurement weight: " + m_Util.ScaleUpAndRound(m_PowerMeasurementWeight.ToString(), 1));
                m_StreamWriter.WriteLine("Powermeasurement tire circumference: " + m_Util.ScaleUpAndRound(m_TireCircumference.ToString(), 1));
                m_StreamWriter.WriteLine("Powermeasurement Temperature: " + m_Util.ScaleUpAndRound(m_AmbientTemp.ToString(), 1));
                m_StreamWriter.WriteLine("Powermeasurement Humidity: " + m_Util.ScaleUpAndRound(m_Humidity.ToString(), 1));
                m_StreamWriter.WriteLine("Powermeasurement BaroPressure: " + m_Util.ScaleUpAndRound(m_BaroPress.ToString(), 1));
                m_StreamWriter.WriteLine("Powermeasurement Altitude: " + m_Util.ScaleUpAndRound(m_Altitude.ToString(), 1));

                // Thermocouple settings come as pairs: an enable flag and then a description,
                // first for the CJC and then for channels 01 to 08. Booleans are written as True
                // or False by ToString.
                m_StreamWriter.WriteLine("PicotechTC08Enable: " + m_TC08Enabled.ToString());
                m_StreamWriter.WriteLine("TC08_EnableCJC: " + m_TC08_EnableCJC.ToString());    
                m_StreamWriter.WriteLine("TC08_DiscriptionCJC: " + m_TC08_DiscriptionCJC);    
                m_StreamWriter.WriteLine("TC08_EnableChannel01: " + m_TC08_EnableChannel01.ToString());   
                m_StreamWriter.WriteLine("TC08_DiscriptionChannel01: " + m_TC08_DiscriptionChannel01);   
                m_StreamWriter.WriteLine("TC08_EnableChannel02: " + m_TC08_EnableChannel02.ToString());    
                m_StreamWriter.WriteLine("TC08_DiscriptionChannel02: " + m_TC08_DiscriptionChannel02);     
                m_StreamWriter.WriteLine("TC08_EnableChannel03: " + m_TC08_EnableChannel03.ToString());    
                m_StreamWriter.WriteLine("TC08_DiscriptionChannel03: " + m_TC08_DiscriptionChannel03); 
                m_StreamWriter.WriteLine("TC08_EnableChannel04: " + m_TC08_EnableChannel04.ToString());  
                m_StreamWriter.WriteLine("TC08_DiscriptionChannel04: " + m_TC08_DiscriptionChannel04);
                m_StreamWriter.WriteLine("TC08_EnableChannel05: " + m_TC08_EnableChannel05.ToString());    
                m_StreamWriter.WriteLine("TC08_DiscriptionChannel05: " + m_TC08_DiscriptionChannel05);
                m_StreamWriter.WriteLine("TC08_EnableChannel06: " + m_TC08_EnableChannel06.ToString());    
                m_StreamWriter.WriteLine("TC08_DiscriptionChannel06: " + m_TC08_DiscriptionChannel06);
                m_StreamWriter.WriteLine("TC08_EnableChannel07: " + m_TC08_EnableChannel07.ToString());    
                m_StreamWriter.WriteLine("TC08_DiscriptionChannel07: " + m_TC08_DiscriptionChannel07);
                m_StreamWriter.WriteLine("TC08_EnableChannel08: " + m_TC08_EnableChannel08.ToString());    
                m_StreamWriter.WriteLine("TC08_DiscriptionChannel08: " + m_TC08_DiscriptionChannel08);
                m_StreamWriter.WriteLine("System_Monitors: " + m_SystemMonitors);
                
                
                //EGR logging
                m_StreamWriter.WriteLine("EgrOutUnit: " + m_EgrUnit);
                m_StreamWriter.WriteLine("EgrInLow: " + m_Util.ScaleUpAndRound(m_EgrInLow.ToString(), 1000)); //1000 -> 3 digits
                m_StreamWriter.WriteLine("EgrInHigh: " + m_Util.ScaleUpAndRound(m_EgrInHigh.ToString(), 1000)); //1000 -> 3 digits
                m_StreamWriter.WriteLine("EgrOutLow: " + m_Util.ScaleUpAndRound(m_EgrOutLow.ToString(), 1000)); //1000 -> 3 digits
                m_StreamWriter.WriteLine("EgrOutHigh: " + m_Util.ScaleUpAndRound(m_EgrOutHigh.ToString(), 1000)); //1000 -> 3 digits
                m_StreamWriter.WriteLine("EgrInDelay: " + m_Util.ScaleUpAndRound(m_EgrInDelay.ToString(), 1)); //1 -> 1 digits
                // The EGR flag closes the settings part of the mode section, ahead of its blank
                // separator line.
                m_StreamWriter.WriteLine("EgrMeasurementsProcessed: " + m_EgrMeasurementsProcessed.ToString());
                

                m_StreamWriter.Write("\r\n");

                // The note text is written unchanged. It can hold line breaks, so the comment
                // section has no fixed number of lines.
                m_StreamWriter.WriteLine(COMMENT_SECTION);
                m_StreamWriter.Write(m_NoteText + "\r\n");
                m_StreamWriter.Write("\r\n");
                
                m_StreamWriter.WriteLine(TABLE_SECTION);
                // Slot 0 is skipped and TT_LAST is excluded. Only tables in state TS_FILLED are
                // written, each by its own DataTable.WriteToFile, which gets the shared writer by
                // ref.
                for (Int32 i = 1; i < (Int32)TableId.TT_LAST; i++)
                {
                    if (this.m_TableArray[i] != null) //this is not really valid here since there are currently no missing tables in the array
                    {
                        if (this.m_TableArray[i].m_TableState == DataTable.TableState.TS_FILLED)
                        {
                            this.m_TableArray[i].WriteToFile(ref m_StreamWriter);
                        }
                    }
                }
 
                // Each long-term trim is written as four upper-case hex digits, so the reset value
                // 32768 appears as 8000. The raw OBD answer the trims came from follows them on
                // one line.
                m_StreamWriter.WriteLine(FUELTRIM_SECTION);
                for (int i = 0; i < m_FuelTrimLongTermArray.Length; i++)
                {
                    m_StreamWriter.WriteLine(m_FuelTrimLongTermArray[i].ToString("X4"));
                }
                m_StreamWriter.WriteLine(m_FuelTrimRawAnswer);

                m_StreamWriter.WriteLine("");

                //new section
                m_StreamWriter.WriteLine(ERROR_CODES_SECTION);
                // One line per stored error-code description; an empty list leaves only the header
                // and the blank line.
                for (int i = 0; i < m_ErrorCodeDescription.Count; i++)
                    m_StreamWriter.WriteLine(m_ErrorCodeDescription[i]);

                m_StreamWriter.WriteLine("");

                m_StreamWriter.WriteLine(POWER_MEASUREMENT_SECTION);
                // Power-measurement tables are written in list order, and any table not in state
                // TS_FILLED is skipped.
                for (int i = 0; i < m_PowerTableArray.Count; i++)
                {
                    if (m_PowerTableArray[i].m_TableState == DataTable.TableState.TS_FILLED)
                    {
                        m_PowerTableArray[i].WriteToFile(ref m_StreamWriter);
                    }
                }

                m_StreamWriter.WriteLine("");

                m_StreamWriter.WriteLine(OBD_DATA_SECTION);
                // One line per logged OBD sample, indexes 0 to GetNrOffLoggedSamples() - 1, each
                // as the timestamped raw text from m_ObdLogger.
                for (Int32 i = 0; i < this.m_ObdLogger.GetNrOffLoggedSamples(); i++)
                {
                    m_StreamWriter.WriteLine(this.m_ObdLogger.GetRawTimestampedObdSample(i));
                }
                m_StreamWriter.WriteLine("");
                lSaved = true;
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: WriteToFile " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            
            // This runs after a caught exception as well, so whatever reached the writer is
            // flushed to the file. Flush and Close are outside the try, so an exception thrown by
            // either one reaches the caller.
            if (m_StreamWriter != null)
            {
                m_StreamWriter.Flush();
                // With CloseFile false the file stays open, held by m_StreamWriter, after the
                // save.
                if (CloseFile) //default true (prevents use of file after save)
                    m_StreamWriter.Close();
            }
            
            // Only a write that got through every section marks the session SS_DATA_SAVED_TO_FILE.
            if (lSaved)
                this.SetSaveState(SAVE_STATE.SS_DATA_SAVED_TO_FILE);
        }

        /// <summary>
        /// Public setter. An unchanged text does nothing, so the save state is promoted only on a
        /// real edit. A changed text replaces the note through the private overload with Append
        /// false.
        /// </summary>
        public void SetNoteText(String aNoteText)
        {
            try
            {
                if (aNoteText != GetNoteText())
                {
                    PromoteSaveState();
                    SetNoteText(aNoteText, false);
                }
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: SetNoteText " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// With Append true the text goes after the existing note and is followed by
        /// Environment.NewLine. For example, appending "x" to an empty note and then "y" gives
        /// "x\r\ny\r\n" on Windows. With Append false the note is replaced and no newline is added.
        /// The save state is not touched either way.
        /// </summary>
        private void SetNoteText(String aNoteText, bool Append)
        {
            try
            {
                if (Append)
                    m_NoteText = m_NoteText + aNoteText + Environment.NewLine;
                else 
                    m_NoteText = aNoteText;
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: SetNoteTextAppend " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        public String GetNoteText()
        {
            return m_NoteText;
        }

        /// <summary>
        /// Clears the note without promoting the save state, unlike the public SetNoteText.
        /// </summary>
        private void EmptyNoteContainer()
        {
            m_NoteText = "";
        }

        /// <summary>
        /// Sets every long-term trim to 32768 (0x8000) and the raw answer to a fixed text.
        /// WriteToFile writes both of them in the fuel trim section.
        /// </summary>
        public void ResetFuelTrimData()
        {
            try
            {
                for (int i = 0; i < m_FuelTrimLongTermArray.Length; i++)
                {
                    m_FuelTrimLongTermArray[i] = 32768;
                }
                m_FuelTrimRawAnswer = "GEEN DATA";
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ResetFuelTrimData " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Decodes the trims from the answer bytes, two per trim with the high byte first, starting
        /// at byte 27. Trim i reads bytes 27 + 2i and 28 + 2i. For example, bytes 0x80 and 0x12
        /// give 0x8012 = 32786. If indexing throws partway, the trims decoded so far keep their new
        /// values but m_FuelTrimRawAnswer keeps its old one.
        /// </summary>
        public void UpdateFuelTrim(ObdComm.AnswerDescription aObdAnswer)
        {
            try
            {
                Int32 Index = 27;
                for( int i = 0; i < m_FuelTrimLongTermArray.Length; i++)
                {
                    m_FuelTrimLongTermArray[i] = aObdAnswer.Answer[Index];
                    m_FuelTrimLongTermArray[i] <<= 8;
                    m_FuelTrimLongTermArray[i] += aObdAnswer.Answer[Index+1];
                    Index += 2;
                }
                m_FuelTrimRawAnswer = aObdAnswer.RawObdAnswer;
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: UpdateFuelTrim " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uses TT_FUEL_LAMBDA_1_RAM as the trim count table.
        /// </summary>
        private Int32[] CalcTrimPercList(Int32 aStftArrayIndex)
        {
            //This is an overload for non fuel trim based tables that use reference to table 02 and 240
            return CalcTrimPercList(aStftArrayIndex, (Int32)TableId.TT_FUEL_LAMBDA_1_RAM);
        }
        /// <summary>
        /// Builds one percentage per column of the aStftArrayIndex table. Both tables are read with
        /// the same row and column, so the trim table must be at least that size. In the first pass
        /// each row scans from left to right. It stores the fuel trim, computed from the trim table
        /// count and this table's value, only in the first column whose count exceeds
        /// MIN_SAMPLE_NR_FOR_FUEL_PROCESSING. A later row overwrites an earlier row's value for the
        /// same column. Columns that no row sets stay 0.
        /// </summary>
        private Int32[] CalcTrimPercList(Int32 aStftArrayIndex, Int32 aTrimTableIndex)
        {
            Int32[] PercList = new Int32[m_TableArray[aStftArrayIndex].m_NrCols];
            for (int i = 0; i < m_TableArray[aStftArrayIndex].m_NrRows; i++)
            {
                for (int j = 0; j < m_TableArray[aStftArrayIndex].m_NrCols; j++)
                {
                    if (m_TableArray[aTrimTableIndex].m_TableData[i, j] > MIN_SAMPLE_NR_FOR_FUEL_PROCESSING)
                    {
                        PercList[j] = (Int32)m_Util.CalcFuelTrim(m_TableArray[aTrimTableIndex].m_TableData[i, j],
                                                            m_TableArray[aStftArrayIndex].m_TableData[i, j]);
                        break;
                    }
                }
            }
            // Only columns still holding Util.m_LongMinValue are revisited here. The value for row
            // 0 is taken from the first later column that does not hold that marker.
            for (int i = 0; i < m_TableArray[aStftArrayIndex].m_NrCols; i++)
            {
                if (PercList[i] == Util.m_LongMinValue)
                {
                    for (int j = 0; j < m_TableArray[aStftArrayIndex].m_NrRows; j++)
                    {
                        if (j != 0)
                        {
                            PercList[i] = Util.m_LongMinValue;
                        }
                        else
                        {
                            PercList[i] = 0; //if (i == 0)
                            for (int k = 1; k < m_TableArray[aStftArrayIndex].m_NrCols; k++)
                            {
                                if (PercList[k] != Util.m_LongMinValue)
                                {
                                    PercList[i] = PercList[k];
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            //Towards maximum MAP the idle speed gets locked at a given RPM (movement negligible)
            Int64 LastCalibratedCol = 0;
            // Walks from right to left, giving each marked column the value of the nearest
            // unmarked column to its right. A marked column at the right end takes column 0's
            // value, because LastCalibratedCol starts at 0. For example, [5, M, 7, M] becomes [5,
            // 7, 7, 5].
            for (int i = m_TableArray[aStftArrayIndex].m_NrCols - 1; i >= 0; i--)
            {
                if (PercList[i] == Util.m_LongMinValue)
                {
                    PercList[i] = PercList[LastCalibratedCol];
                }
                else
                {
                    LastCalibratedCol = i;
                }
            }
            return PercList;
        }

        /// <summary>
        /// Queues the raw command string for the ECU cycle and returns at once; nothing is sent
        /// during this call.
        /// </summary>
        public void CC_SendCustomCommandToEcu(string aCommand)
        {
            try
            {
                CycleCommand CmdStruct = new CycleCommand();
                CmdStruct.m_Command = CycleCommand.CYCLE_COMMAND.CC_SEND_CUSTOM_COMMAND;
                CmdStruct.m_CustomObdCommand = aCommand;
                this.m_CycleCommand.Enqueue(CmdStruct);
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: SendCustomCommandToEcu " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Queues a read of the ECU into the PC and then clears
        /// m_PowerMeasurementClearedAlreadyAsked. Returns true once the command is queued, and
        /// false only when an exception was caught.
        /// </summary>
        public Boolean CC_SyncEcuIntoPc()
        {
            Boolean ReturnBool = false;
            try
            {
                CycleCommand CmdStruct = new CycleCommand();
                CmdStruct.m_Command = CycleCommand.CYCLE_COMMAND.CC_SYNC_ECU_INTO_PC;
                this.m_CycleCommand.Enqueue(CmdStruct);
                m_PowerMeasurementClearedAlreadyAsked = false;

                ReturnBool = true;
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: SyncEcuIntoPc " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            return ReturnBool;
        }

        /// <summary>
        /// Queues a write of the PC tables into the ECU. Returns true once the command is queued,
        /// and false only when an exception was caught.
        /// </summary>
        public Boolean CC_SyncPcIntoEcu()
        {
            Boolean ReturnBool = false;
            try
            {
                CycleCommand CmdStruct = new CycleCommand();
                CmdStruct.m_Command = CycleCommand.CYCLE_COMMAND.CC_SYNC_PC_INTO_ECU;
                this.m_CycleCommand.Enqueue(CmdStruct);
                ReturnBool = true;
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: SyncPcIntoEcu " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            return ReturnBool;
        }

        /// <summary>
        /// Queues the header repair command and returns true. It returns false only when an
        /// exception was caught.
        /// </summary>
        public Boolean CC_RepairTableHeaders()
        {
            Boolean ReturnBool = false;
            try
            {
                CycleCommand CmdStruct = new CycleCommand();
                CmdStruct.m_Command = CycleCommand.CYCLE_COMMAND.CC_REPAIR_TABLE_HEADERS;
                this.m_CycleCommand.Enqueue(CmdStruct);
                ReturnBool = true;
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: SyncPcIntoEcu " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            return ReturnBool;
        }

        /// <summary>
        /// Unlike the other CC_ methods this one has no try/catch, so an exception from Enqueue
        /// reaches the caller. The measurements are marked processed as soon as the command is
        /// queued, before the cycle runs it, and then m_CtrlMainForm.ModelHasChanged_AUM_ALL is
        /// called.
        /// </summary>
        public void CC_SendProcessDataToEcu()
        {
            CycleCommand CmdStruct = new CycleCommand();
            CmdStruct.m_Command = CycleCommand.CYCLE_COMMAND.CC_PROCESS_MEASUREMENTS_CLOSED_LOOP;
            this.m_CycleCommand.Enqueue(CmdStruct);
            m_MeasurementsProcessed = true;

            m_CtrlMainForm.ModelHasChanged_AUM_ALL();
        }

        /// <summary>
        /// Queues the command to flash the RAM tables. Returns true once the command is queued, and
        /// false only when an exception was caught.
        /// </summary>
        public Boolean CC_FlashRamTablesInEcu()
        {
            Boolean ReturnBool = false;
            try
            {
                CycleCommand CmdStruct = new CycleCommand();
                CmdStruct.m_Command = CycleCommand.CYCLE_COMMAND.CC_FLASH_RAM_TABLES;
                this.m_CycleCommand.Enqueue(CmdStruct);
                ReturnBool = true;
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: FlashRamTablesInEcu " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            return ReturnBool;
        }

        /// <summary>
        /// Maps a logging mode to its cycle command, queues it and returns true.
        /// ILM_CLOSED_LOOP_LOGGING has no command here: like any unknown value, it only trips the
        /// debug assert and returns false with nothing queued.
        /// </summary>
        public Boolean CC_SetInternalLoggingMode(INTERNAL_LOGGING_MODE aMode)
        {

            Boolean ReturnBool = false;
            try
            {
                CycleCommand CmdStruct = new CycleCommand();

                switch (aMode)
                {
                    case INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF:
                        CmdStruct.m_Command = CycleCommand.CYCLE_COMMAND.CC_INTERNAL_LOGGING_OFF;
                        this.m_CycleCommand.Enqueue(CmdStruct);
                        ReturnBool = true;
                        break;

                    case INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING:
                        CmdStruct.m_Command = CycleCommand.CYCLE_COMMAND.CC_INTERNAL_LOGGING_CLOSED_LOOP_LOCKED;
                        this.m_CycleCommand.Enqueue(CmdStruct);
                        ReturnBool = true;
                        break;

                    case INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT:
                        CmdStruct.m_Command = CycleCommand.CYCLE_COMMAND.CC_INTERNAL_LOGGING_POWER_MEASUREMENT;
                        this.m_CycleCommand.Enqueue(CmdStruct);
                        ReturnBool = true;
                        break;

                    case INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING:
                        CmdStruct.m_Command = CycleCommand.CYCLE_COMMAND.CC_INTERNAL_LOGGING_IGNITION_AND_KNOCK;
                        this.m_CycleCommand.Enqueue(CmdStruct);
                        ReturnBool = true;
                        break;

                    case INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOGGING:
                    default:
                        Debug.Assert(false);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: SetInternalLoggingMode " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            return ReturnBool;
        }

        /// <summary>
        /// Applies one edit to every selected cell of the RAM table, clamps each result to the
        /// table's range, labels the cell and promotes the save state. It returns true after the
        /// whole selection is done. It returns false if a run on the same selection object is
        /// already in progress or if an exception was caught.
        /// </summary>
        public Boolean ModifySelectedTableCells(LastSelection aSelectedTable, Int32 aModValue, SelectionMode aMode)
        {
            Boolean ReturnBool = false;
            try
            {
                // Processing of the selection.
                if (!aSelectedTable.ProcessingSelection)
                {
                    // This flag makes a second call return false while this one is still running.
                    // It is cleared at the end of the loop, or when an exception is caught.
                    aSelectedTable.ProcessingSelection = true;
                    // The positions are grid positions, which include the fixed header rows and
                    // columns.
                    PositionCollection Selection = aSelectedTable.SelectedGrid.Selection.GetSelectionRegion().GetCellsPositions();

                    Double CurrentCellValue = 0;
                    Double NewCellValue = 0;
                    // Grid positions become table indexes by subtracting the fixed rows and
                    // columns. For example, with one fixed row and one fixed column, grid cell
                    // (row 3, column 5) is table cell [2, 4].
                    for (Int32 i = 0; i < Selection.Count; i++)
                    {
                        //Grap the column and row index for this cell
                        Int32 Col = Selection[i].Column - aSelectedTable.SelectedGrid.FixedColumns;
                        Int32 Row = Selection[i].Row - aSelectedTable.SelectedGrid.FixedRows;
                        switch (aMode)
                        {
                            // Percentage works on the displayed value, which is the stored value
                            // plus the display offset, and then removes the offset again. For
                            // example, stored 90, offset 10 and aModValue 5 give a displayed 100,
                            // then 100 + 100 * 5 / 100 = 105, and minus 10 that is 95.
                            case SelectionMode.SM_PERCENTAGE:
                                {
                                    /* USED BY MULTIPLY AND RICH AND LEAN!*/
                                    CurrentCellValue = Convert.ToDouble(aSelectedTable.RamTable.m_TableData[Row, Col] + aSelectedTable.m_ViewBase.m_DisplayOffset[Row, Col]);
                                    NewCellValue = Math.Round((CurrentCellValue + (CurrentCellValue * aModValue) / 100) - aSelectedTable.m_ViewBase.m_DisplayOffset[Row, Col]);
                                    break;
                                }
                            case SelectionMode.SM_OFFSET:
                                {
                                    /* USED BY INCREMENT AND DECREMENT!*/
                                    CurrentCellValue = aSelectedTable.RamTable.m_TableData[Row, Col];
                                    // For 8-bit tables aModValue is added to the stored value as
                                    // is. For 16-bit tables it is divided by the cell's display
                                    // factor multiplied by 10 once per displayed decimal. For
                                    // example, factor 0.001 with 2 decimals gives 0.1, so +1 adds
                                    // 10 raw units.
                                    switch (aSelectedTable.RamTable.m_TableDataSize)
                                    {
                                        case Util.DataSize.TDS_08_BITS:
                                            {
                                                NewCellValue = Math.Round(CurrentCellValue + aModValue);
                                                break;
                                            }
                                        case Util.DataSize.TDS_16_BITS:
                                            {
                                                Double FloatFactor = aSelectedTable.m_ViewBase.m_DisplayValueFactor[Row, Col];
                                                for (Int32 j = 0; j < aSelectedTable.m_ViewBase.m_DisplayNrOfDecimals; j++)
                                                    FloatFactor *= 10;
                                                NewCellValue = Math.Round(CurrentCellValue + aModValue / FloatFactor);
                                                break;
                                            }
                                        default:
                                            Debug.Assert(false);
                                            break;
                                    }
                                    break;
                                }
                            // Rollback copies the cell's value from the flash table, which drops
                            // the RAM edit for that cell.
                            case SelectionMode.SM_ROLLBACK:
                                {
                                    NewCellValue = aSelectedTable.FlashTable.m_TableData[Row, Col];
                                    break;
                                }
                            // Absolute sets every selected cell to aModValue.
                            case SelectionMode.SM_ABSOLUTE:
                                {
                                    NewCellValue = aModValue;
                                    break;
                                }

                            default:
                                Debug.Assert(false);
                                break;
                        }

                        // Each result is clamped to the RAM table's valid range before it is
                        // rounded to Int32. For example, a computed 300 with a maximum of 255 is
                        // stored as 255.
                        if (NewCellValue < aSelectedTable.RamTable.m_MinValidValue)
                            NewCellValue = aSelectedTable.RamTable.m_MinValidValue;
                        else if (NewCellValue > aSelectedTable.RamTable.m_MaxValidValue)
                            NewCellValue = aSelectedTable.RamTable.m_MaxValidValue;

                        // A cell the application had already changed becomes
                        // CS_APP_AND_USER_MODIFIED, and any other cell becomes CS_USER_MODIFIED.
                        // LimitToTableMinMaxAndUpdateTable does the same in the opposite
                        // direction.
                        if (aSelectedTable.RamTable.m_CellViewState[Row, Col] == DataTable.CellViewState.CS_APP_MODIFIED || aSelectedTable.RamTable.m_CellViewState[Row, Col] == DataTable.CellViewState.CS_APP_AND_USER_MODIFIED)
                            aSelectedTable.RamTable.UpdateAndLabelTableValue(Row, Col, (Int32)Math.Round(NewCellValue), DataTable.CellViewState.CS_APP_AND_USER_MODIFIED);
                        else
                            aSelectedTable.RamTable.UpdateAndLabelTableValue(Row, Col, (Int32)Math.Round(NewCellValue), DataTable.CellViewState.CS_USER_MODIFIED);

                        // The save state is promoted once for each cell.
                        PromoteSaveState();
                    }


                    // The main form is notified once and CC_WriteLabelledCellsToEcu is called
                    // once, after all cells are changed. This also happens for an empty selection.
                    m_CtrlMainForm.ModelHasChanged_AUM_NOTABS();
                    CC_WriteLabelledCellsToEcu();
                    aSelectedTable.ProcessingSelection = false;
                    ReturnBool = true;
                }
            }
            catch (System.Exception ex)
            {
                aSelectedTable.ProcessingSelection = false;
                m_CtrlMainForm.MessageBoxWrapper("Model: ModifyAllTableCellsPercentage " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            return ReturnBool;
        }

        /*Process internally logged Fuel data, called multiple times though, because one processing cycle is never enough
         * Because the table cells are marked modified, when they are modfied by LabelTableCell after reaching a max and a processing
         * cycle is executed again, the processing towards the max can start again*/
        public Boolean ProcessInternLoggedFuelData(TableId aTableId)
        {
            // ReturnBool turns true if at least one fuel cell had enough samples. The idle table
            // update further down runs either way and does not affect the result. A session
            // without a file name first goes through SaveFileWorker.
            Boolean ReturnBool = false;
            try
            {
                //make sure we have a file name:
                if (GetFileName() == "")
                    m_CtrlMainForm.SaveFileWorker();

                // Each TT_FUEL_LAMBDA_1_RAM cell whose count reaches
                // MIN_SAMPLE_NR_FOR_FUEL_PROCESSING is scaled by the trim computed from that count
                // and the aTableId cell. For example, value 1000 with a trim of +3 becomes 1000 +
                // 1000 * 3 / 100 = 1030. The sample count table sets the loop bounds, so the other
                // two tables must be at least as large.
                for (int i = 0; i < m_TableArray[(Int32)TableId.TT_INTERNAL_SAMPLES_COUNT].m_NrRows; i++)
                {
                    for (int j = 0; j < m_TableArray[(Int32)TableId.TT_INTERNAL_SAMPLES_COUNT].m_NrCols; j++)
                    {
                        if (m_TableArray[(Int32)TableId.TT_INTERNAL_SAMPLES_COUNT].m_TableData[i, j] >= MIN_SAMPLE_NR_FOR_FUEL_PROCESSING)
                        {
                            double CurrentFuelcontrolTableValue = m_TableArray[(Int32)TableId.TT_FUEL_LAMBDA_1_RAM].m_TableData[i, j];
                            Int32 MeasurementCounter = m_TableArray[(Int32)TableId.TT_INTERNAL_SAMPLES_COUNT].m_TableData[i, j];
                            double CalcFuelTrim = m_Util.CalcFuelTrim(MeasurementCounter, m_TableArray[(Int32)aTableId].m_TableData[i, j]);
                            Int32 NewTableValue = (Int32)Math.Round(CurrentFuelcontrolTableValue + CurrentFuelcontrolTableValue * CalcFuelTrim / 100);

                            LimitToTableMinMaxAndUpdateTable(NewTableValue, TableId.TT_FUEL_LAMBDA_1_RAM, i, j);
                            ReturnBool = true;
                        }
                    }
                }

                // The idle table uses a single trim, long-term element 19, for all its cells, so
                // every idle cell moves by the same percentage; for example, -2 turns 500 into
                // 490. This needs at least 20 trim elements, or the exception is reported.
                double CalcFuelTrimBl = m_Util.ConvertInt2FuelTrimPercentage(m_FuelTrimLongTermArray[19]);
                for (int i = 0; i < m_TableArray[(Int32)TableId.TT_IDLE_FUEL_RAM].m_NrRows; i++)
                {
                    for (int j = 0; j < m_TableArray[(Int32)TableId.TT_IDLE_FUEL_RAM].m_NrCols; j++)
                    {
                        double CurrentIdleTableValue = m_TableArray[(Int32)TableId.TT_IDLE_FUEL_RAM].m_TableData[i, j];
                        Int32 NewIdleTableValue = (Int32)Math.Round(CurrentIdleTableValue + CurrentIdleTableValue * CalcFuelTrimBl / 100);

                        LimitToTableMinMaxAndUpdateTable(NewIdleTableValue, TableId.TT_IDLE_FUEL_RAM, i, j);
                    }
                }
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ProcessInternLoggedFuelData " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            return ReturnBool;
        }

        /*Process internally logged knock data, called multiple times though.*/
        public Boolean ProcessInternLoggedKnockData(TableId aTableSlot)
        {
            Boolean ReturnBool = false;
            try
            {
                for (int i = 0; i < m_TableArray[(Int32)TableId.TT_INTERNAL_SAMPLES_COUNT].m_NrRows; i++)
                {
                    for (int j = 0; j < m_TableArray[(Int32)TableId.TT_INTERNAL_SAMPLES_COUNT].m_NrCols; j++)
                    {
                        // Cells enter at the knock sample threshold, but the table is changed only
                        // above the fuel sample threshold (below).
                        if (m_TableArray[(Int32)TableId.TT_INTERNAL_SAMPLES_COUNT].m_TableData[i, j] >= MIN_SAMPLE_NR_FOR_KNOCK_PROCESSING)
                        {
                            Int32 CurrentIgnTableValue = m_TableArray[(Int32)TableId.TT_IGNITION_CORRECTION_RAM].m_TableData[i, j];
                            Int32 MeasurementCounter = m_TableArray[(Int32)TableId.TT_INTERNAL_SAMPLES_COUNT].m_TableData[i, j];
                            // The mean knock input minus one degree. A cell is changed only if
                            // this remainder is positive and its count exceeds
                            // MIN_SAMPLE_NR_FOR_FUEL_PROCESSING.
                            Double IgnKnockCorrDegr = m_Util.CalcMeanKnockInputDegrees(MeasurementCounter, m_TableArray[(Int32)aTableSlot].m_TableData[i, j]) - 1;
                            if (IgnKnockCorrDegr > 0 && MeasurementCounter > MIN_SAMPLE_NR_FOR_FUEL_PROCESSING)
                            {
                                // Degrees are turned into steps of 0.35 and subtracted from the
                                // ignition correction cell. For example, 1.05 degrees gives
                                // round(3.0) = 3 steps, so a cell at 20 becomes 17 before
                                // clamping.
                                Int32 DegreesWhichNeedToBeAdded = (Int32)Math.Round(IgnKnockCorrDegr / 0.35f);
                                Int32 NewIgnTableValue = CurrentIgnTableValue - DegreesWhichNeedToBeAdded;

                                LimitToTableMinMaxAndUpdateTable(NewIgnTableValue, TableId.TT_IGNITION_CORRECTION_RAM, i, j);
                                ReturnBool = true;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ProcessInternLoggedKnockData " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            return ReturnBool;
        }

        public Boolean ProcessInternLoggedPowerMeasurment()
        {
            Boolean ReturnBool = false;
            try
            {
                // Loop bounds come from FUEL_COR_CLASS, and the fuel table is read with the same
                // indexes, so it must be at least that large.
                const Int32 MAX_ROWS = FUEL_COR_CLASS.NR_OF_ROWS;
                const Int32 MAX_COLS = FUEL_COR_CLASS.NR_OF_COLS;
                for (int i = 0; i < MAX_ROWS; i++)
                {
                    for (int j = 0; j < MAX_COLS; j++)
                    {
                        if (m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalCounts > 0)
                        {
                            double CurrentFuelMapValue = m_TableArray[(Int32)TableId.TT_FUEL_LAMBDA_1_RAM].m_TableData[i, j];


                            // Each average is a total divided by the cell's count, which is known
                            // to be above zero here. The correction is the mean EgrIn over the
                            // commanded AFR, as a percentage above 100. For example, 13.2 / 12.0 =
                            // 1.1 gives +10, and a fuel value of 800 becomes 880. The percentage
                            // is also stored back in the accumulator cell.
                            double AvgMapPress = m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalMap / m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalCounts;
                            double AvgRpm = m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalRpm / m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalCounts;
                            double AvgEgrIn = m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalEgrIn / m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalCounts;
                            double RequestedAfr = GetCommandedAfr(AvgMapPress, AvgRpm);
                            double CalculatedFuelCorrectionPerc = ((AvgEgrIn / RequestedAfr) * 100) - 100;
                            m_FuelCorClass.m_FuelCorrArr[i, j].m_CalcFuelCorrPerc = CalculatedFuelCorrectionPerc;
                            Int32 NewFuelMapValue = (Int32)Math.Round(CurrentFuelMapValue + CurrentFuelMapValue * CalculatedFuelCorrectionPerc / 100);

                            LimitToTableMinMaxAndUpdateTable(NewFuelMapValue, TableId.TT_FUEL_LAMBDA_1_RAM, i, j);
                            ReturnBool = true;
                        }
                    }
                }

                for (int i = 0; i < MAX_ROWS; i++)
                {
                    for (int j = 0; j < MAX_COLS; j++)
                    {
                        // The second pass copies each measured cell's corrected value into its
                        // neighbours that are already in state WTE_WRITTEN_TO_ECU. When two
                        // measured cells share such a neighbour, the later one in row-then-column
                        // order sets its value.
                        if (m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalCounts > 0)
                        {

                            //Since the mapsensor below and above might not have been logged, check if they have been written since last ecu_sync to the ECU.
                            //By requiring the cell to be in the written state, it is guaranteed that the current cell index is within the valid map area.
                            if (i - 1 > 0 && (m_TableArray[(Int32)TableId.TT_FUEL_LAMBDA_1_RAM].m_CellWriteState[i - 1, j] == DataTable.CellWriteState.WTE_WRITTEN_TO_ECU))
                            {
                                //Factor down
                                double PressFactorNew = GetMapRangeFactor() * i;
                                // GetMapRangeFactor cancels out, so the ratio is (i - 1) / i. For
                                // example, moving from row 4 to row 3 scales by 3 / 4, so 880
                                // becomes 660.
                                double PressFactorOld = GetMapRangeFactor() * (i - 1);
                                double PressFactor = PressFactorOld / PressFactorNew;
                                double CurrentFuelMapValue = m_TableArray[(Int32)TableId.TT_FUEL_LAMBDA_1_RAM].m_TableData[i, j];
                                Int32 NewFuelMapValueMapLo = (Int32)Math.Round(CurrentFuelMapValue * PressFactor);
                                LimitToTableMinMaxAndUpdateTable(NewFuelMapValueMapLo, TableId.TT_FUEL_LAMBDA_1_RAM, i - 1, j);
                            }
                            // Row 0 has no pressure to scale from, just as the factor down above
                            // never scales into row 0.
                            if (i > 0 && i + 1 < MAX_ROWS && (m_TableArray[(Int32)TableId.TT_FUEL_LAMBDA_1_RAM].m_CellWriteState[i + 1, j] == DataTable.CellWriteState.WTE_WRITTEN_TO_ECU))
                            {
                                //Factor up
                                double PressFactorNew = GetMapRangeFactor() * i;
                                // The ratio is (i + 1) / i. For example, moving from row 2 to row
                                // 3 scales by 3 / 2, so 600 becomes 900.
                                double PressFactorOld = GetMapRangeFactor() * (i + 1);
                                double PressFactor = PressFactorOld / PressFactorNew;
                                double CurrentFuelMapValue = m_TableArray[(Int32)TableId.TT_FUEL_LAMBDA_1_RAM].m_TableData[i, j];
                                Int32 NewFuelMapValueMapUp = (Int32)Math.Round(CurrentFuelMapValue * PressFactor);
                                LimitToTableMinMaxAndUpdateTable(NewFuelMapValueMapUp, TableId.TT_FUEL_LAMBDA_1_RAM, i + 1, j);
                            }
                            //Since the rpm left and right might not have been logged, check if they have been written since last ecu_sync to the ECU.
                            //By requiring the cell to be in the written state, it is guaranteed that the current cell index is within the valid rpm area.
                            if (i < MAX_ROWS && (j - 1) >= 0 && (m_TableArray[(Int32)TableId.TT_FUEL_LAMBDA_1_RAM].m_CellWriteState[i, j - 1] == DataTable.CellWriteState.WTE_WRITTEN_TO_ECU))
                            {
                                // Neighbours in the same row get the corrected value without
                                // scaling, clamped to the table range.
                                double CurrentFuelMapValue = m_TableArray[(Int32)TableId.TT_FUEL_LAMBDA_1_RAM].m_TableData[i, j];
                                Int32 NewFuelMapValueRpmLo = (Int32)Math.Round(CurrentFuelMapValue);
                                LimitToTableMinMaxAndUpdateTable(NewFuelMapValueRpmLo, TableId.TT_FUEL_LAMBDA_1_RAM, i, j - 1);
                            }
                            if (i < MAX_ROWS && (j + 1) < MAX_COLS && (m_TableArray[(Int32)TableId.TT_FUEL_LAMBDA_1_RAM].m_CellWriteState[i, j + 1] == DataTable.CellWriteState.WTE_WRITTEN_TO_ECU))
                            {
                                double CurrentFuelMapValue = m_TableArray[(Int32)TableId.TT_FUEL_LAMBDA_1_RAM].m_TableData[i, j];
                                Int32 NewFuelMapValueRpmUp = (Int32)Math.Round(CurrentFuelMapValue);
                                LimitToTableMinMaxAndUpdateTable(NewFuelMapValueRpmUp, TableId.TT_FUEL_LAMBDA_1_RAM, i, j + 1);
                            }
                        }
                    }
                }

                // The clear check runs only if at least one cell was corrected, and gets false as
                // its argument.
                if (ReturnBool)
                    CheckToClearPowerMeassurements(false);
            }
            catch (System.Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ProcessInternLoggedPowerMeasurment " + ex.Message, "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            return ReturnBool;
        }


        /// <summary>
        /// Clamps aValue to the table's valid range and writes it. A cell the user had changed
        /// becomes CS_APP_AND_USER_MODIFIED and any other cell becomes CS_APP_MODIFIED, so a user
        /// edit still shows in the label after automatic processing.
        /// </summary>
        private void LimitToTableMinMaxAndUpdateTable(Int32 aValue, TableId aTableId, Int32 aRow, Int32 aCol)
        {
            if (aValue < m_TableArray[(int)aTableId].m_MinValidValue)
                aValue = m_TableArray[(int)aTableId].m_MinValidValue;
            if (aValue > m_TableArray[(int)aTableId].m_MaxValidValue)
                aValue = m_TableArray[(int)aTableId].m_MaxValidValue;

            if (m_TableArray[(int)aTableId].m_CellViewState[aRow, aCol] == DataTable.CellViewState.CS_USER_MODIFIED || m_TableArray[(int)aTableId].m_CellViewState[aRow, aCol] == DataTable.CellViewState.CS_APP_AND_USER_MODIFIED)
                m_TableArray[(int)aTableId].UpdateAndLabelTableValue(aRow, aCol, aValue, DataTable.CellViewState.CS_APP_AND_USER_MODIFIED);
            else
                m_TableArray[(int)aTableId].UpdateAndLabelTableValue(aRow, aCol, aValue, DataTable.CellViewState.CS_APP_MODIFIED);
        }

        public Boolean SmoothenTable(TableId aTableId)
        {
            // Calls the ref overload on the table's array slot with fixed arguments 0.2, 0.5 and
            // 3; through ref, that overload can replace the table object in m_TableArray.
            Boolean ReturnBool = SmoothenTable(ref m_TableArray[(int)aTableId], 0.2f, 0.5f, 3);
            if (ReturnBool == true)
            {
                // On success the save state is set directly to SS_NEW_DATA_LOADED_FROM_FILE
                // instead of being promoted.
                SetSaveState(SAVE_STATE.SS_NEW_DATA_LOADED_FROM_FILE);
            }
            return ReturnBool;
        }
    }
}
