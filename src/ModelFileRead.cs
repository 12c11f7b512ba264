/*
 * Drives two fuel-trim exchanges with the ECU and loads saved profile files into the model. The
 * OBD methods are polled: the first call sends a request and moves SubState to PROCESS, and later
 * calls check for the answer. They keep returning RP_PROCESSING until they reach success, error,
 * timeout or closing, and every one of those endings puts SubState back to INIT. SubState,
 * m_TimeOutSw, the progress fields and m_ObdPort are shared by these methods, so only one request
 * can be in progress at a time. Both file readers read one line at a time and split it on spaces;
 * a line that exactly matches a section marker moves a state machine on to the next section, and
 * inside the mode section a running line counter decides which field a line fills. ReadFromFile's
 * finally block always closes the reader, marks RAM cells that differ from flash, and turns off
 * the crosshairs.
 */
using System;
using System.Windows.Forms; 
using System.Diagnostics; 
using System.Diagnostics.SymbolStore;
using System.IO.Ports;
using System.Management;

namespace PeldaRo
{
    partial class Model
    {
        //
        // OBD Commands
        //

        private RetvalProcess SetEcuFuelTrims(ECU_FUELTRIMS aMode)
        {
            // Polled like GetEcuFuelTrims, but the answer is handled by ProcessCommandOutput with
            // expected PID 40, which is 0x28 and matches the second byte of the command sent. The
            // caller keeps calling while RP_PROCESSING comes back.
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    // INIT falls through into REQUEST, so a new request is sent from either state
                    // and SubState reads REQUEST until the write is done.
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                        SubState = SUB_STATE.REQUEST;

                        // Joining the enum to a string uses its ToString, so the progress text
                        // shows the mode's name, or its number if the value is not defined.
                        m_ProgressText = m_Str.ProgressActivateFuelTrimMode + aMode + " ...";
                        // With a maximum of 1, the first answer with a matching PID completes the
                        // command inside ProcessCommandOutput.
                        m_ProgressValue = 0;
                        m_ProgressMax = 1;

                        // The stopwatch restarts before the write, so the timeout in
                        // ProcessCommandOutput counts from the moment of the request.
                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        // The mode is sent as two upper-case hex digits, so a mode value of 2
                        // gives "30 28 02" and a value of 10 gives "30 28 0A".
                        m_ObdPort.WriteCommandToEcu("30 28 " + ((int)aMode).ToString("X2"), ObdComm.CHECK_METHOD.CM_MODE_PID);


                        // The next call skips the write and only polls for the answer.
                        SubState = SUB_STATE.PROCESS;
                        break;
                    case SUB_STATE.PROCESS:
                        // RP_PROCESSING matches no case, so Retval stays RP_PROCESSING and
                        // SubState stays PROCESS for the next poll.
                        switch (ProcessCommandOutput(40))
                        {

                            // Each final result sends SubState back to INIT, so the next call
                            // sends a new request instead of polling again.
                            case RetvalProcess.RP_SUCCEEDED:
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_SUCCEEDED;
                                break;

                            case RetvalProcess.RP_ERROR:
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_ERROR;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_OBD_TIMEOUT;
                                break;
                        } // switch

                        break;


                } // switch
            }
            catch (Exception e)
            {
                // Any exception shows a message box, ends the exchange with RP_ERROR and resets
                // SubState, so the next call starts over.
                m_CtrlMainForm.MessageBoxWrapper("Model: SetEcuFuelTrims " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            return Retval;
        }


        /// <summary>
        /// Polled in the same way as SetEcuFuelTrims, but it always sends "30 28 02" and checks the
        /// answer itself instead of calling ProcessCommandOutput. Only an answer with mode 0x70,
        /// PID 0x28 and length 0x45 is accepted and passed to UpdateFuelTrim. 0x70 is the request
        /// mode 0x30 plus 0x40, which is how OBD marks a positive response. Every other answer ends
        /// the exchange at once with an error, and there is no retry.
        /// </summary>
        private RetvalProcess GetEcuFuelTrims()
        {
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;


            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                        SubState = SUB_STATE.REQUEST;

                        m_ProgressText = m_Str.ProgressFetchFuelCorr;
                        // ResetFuelTrimData runs before the request is sent. UpdateFuelTrim is
                        // only called for an accepted answer, so after an error or timeout the
                        // data stays in its reset state.
                        ResetFuelTrimData();

                        m_ObdPort.WriteCommandToEcu("30 28 02", ObdComm.CHECK_METHOD.CM_MODE_PID);

                        m_ProgressValue = 0;
                        m_ProgressMax = 1;
                        // In this method the stopwatch starts after the write. The wait therefore
                        // also includes the time the write took, which SetEcuFuelTrims counts the
                        // other way.
                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();



                        SubState = SUB_STATE.PROCESS;
                        break;
                    case SUB_STATE.PROCESS:

                        // A false return from GetAnswerFromEcu means no answer is there yet, and
                        // only then are the timeout and closing checks made.
                        ObdComm.AnswerDescription lAnswerDescription = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref lAnswerDescription))
                        {
                            // All three must match. For example, an answer with the right mode and
                            // PID but any length other than 0x45 (69) still ends in RP_ERROR.
                            if (lAnswerDescription.AnswerMode == 0x70 && lAnswerDescription.AnswerPID == 0x28 && lAnswerDescription.AnswerLength == 0x45)
                            {
                                UpdateFuelTrim(lAnswerDescription);
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_SUCCEEDED;
                            }
                            else
                            {
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingFuelTrims, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else
                        {
                            // This waits twice the per-command limit. If MIN_TIMOUT_PER_COMMAND_MS
                            // were 1000, the timeout would come only after more than 2000 ms with
                            // no answer. Timeout is checked before closing, so a late answer
                            // reports a timeout even while the app is closing.
                            if (m_TimeOutSw.ElapsedMilliseconds > (2 * MIN_TIMOUT_PER_COMMAND_MS))
                            {
                                m_ProgressText = "";
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_OBD_TIMEOUT;
                            }
                            else if (m_AppIsClosing)
                            {
                                // Closing is only reported on a poll where no answer came and the
                                // timeout has not yet passed.
                                m_ProgressText = "Closing...";
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_APP_CLOSING;
                            }
                        }

                        break;

                } // switch


            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetEcuFuelTrims " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            return Retval;
        }



        /// <summary>
        /// Checks for one answer on each call and counts every answer whose PID equals anAnswerPID
        /// as one step of progress. When m_ProgressValue reaches m_ProgressMax, the method returns
        /// RP_SUCCEEDED. The caller must first reset m_ProgressValue and m_ProgressMax and start
        /// m_TimeOutSw. Setting m_ProgressMax to N lets a command wait for N matching answers.
        /// SubState is only changed here on closing or on an exception; the caller resets it for
        /// the other endings.
        /// </summary>
        private RetvalProcess ProcessCommandOutput(Int32 anAnswerPID)
        {
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;

            try
            {
                ObdComm.AnswerDescription lAnswerDescription = new ObdComm.AnswerDescription();
                if (m_ObdPort.GetAnswerFromEcu(ref lAnswerDescription))
                {
                    if (lAnswerDescription.AnswerPID == anAnswerPID)
                    {
                        // Restarting on each matching answer makes the timeout apply to the gap
                        // between answers, not to the whole command. For example, with a maximum
                        // of 3, each answer gets its own full MIN_TIMOUT_PER_COMMAND_MS.
                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        // The guard stops the value from going past the maximum. If the maximum is
                        // 0 and the value is 0, there is no increment, the two are still equal,
                        // and the first matching answer returns success.
                        if (m_ProgressValue < m_ProgressMax) m_ProgressValue++;
                        if (m_ProgressValue == m_ProgressMax)
                        {
                            m_ProgressValue = m_ProgressMax;
                            Retval = RetvalProcess.RP_SUCCEEDED;
                        }
                    }
                    else
                    {
                        // Debug.Assert is only compiled into debug builds. In a release build an
                        // answer with another PID is dropped, the call returns RP_PROCESSING, and
                        // the stopwatch keeps running.
                        System.Diagnostics.Debug.Assert(false);
                    }
                }
                else
                {
                    // This is a single per-command limit, measured from the request or from the
                    // last matching answer, whichever came later.
                    if (m_TimeOutSw.ElapsedMilliseconds > MIN_TIMOUT_PER_COMMAND_MS)
                    {
                        Retval = RetvalProcess.RP_OBD_TIMEOUT;
                    }

                }

                // Check status closing 
                if (m_AppIsClosing)
                {
                    // This check runs after the answer handling, so closing overrides a success or
                    // timeout found in the same call, and it resets SubState here itself.
                    m_ProgressText = "Closing...";
                    SubState = SUB_STATE.INIT;
                    Retval = RetvalProcess.RP_APP_CLOSING;
                }



            }
            catch (Exception e)
            {
                // Any exception from the port or the counters is shown to the user and turned into
                // RP_ERROR, with SubState reset.
                m_CtrlMainForm.MessageBoxWrapper("Model: ProcessCommandOutput " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            return Retval;
        }



        /// <summary>
        /// Passes the result of m_ObdPort's InitObdInterface, called with 0 and true, straight back
        /// to the caller.
        /// </summary>
        public Boolean InitObdInterface()
        {
            return m_ObdPort.InitObdInterface(0, true);

        }












        //
        // File Stream reader/writer
        //
        // 
        public Boolean ReadPowerReferenceFromFile(String aFileName)
        {
            // Loads only the reference values and power tables from a saved profile. They go into
            // the *Ref fields and m_ReferencePowerTableArray, and the current model is not
            // touched. The method goes through the same sections as ReadFromFile but ignores what
            // most of them contain. There is no check on the file extension or the version lines,
            // and the result is true unless an exception happens.
            Boolean Retval = true;

            try
            {
                // Every line before VERSION_SECTION is ignored.
                ReadFromFileState ReadStateMachine = ReadFromFileState.RFF_START;

                // The reader is kept in a field so that DataTable.ReadFromFile can take lines from
                // it by ref. The loop then goes on after whatever lines the table read used up.
                m_StreamReader = new System.IO.StreamReader(aFileName);

                // The list is cleared before parsing. If an exception happens later, the tables
                // added before it stay in the list.
                m_ReferencePowerTableArray.Clear();

                Int32 ModeArrayCounter = 0;
                while (!m_StreamReader.EndOfStream)
                {
                    string line = m_StreamReader.ReadLine();
                    // Because empty entries are removed, words.Length > 0 means the line has
                    // something other than spaces. Section markers are compared with the whole
                    // line, so a marker with extra spaces does not match.
                    string[] words = line.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    switch (ReadStateMachine)
                    {
                        case ReadFromFileState.RFF_START:
                            // The lines of the version section are skipped here; only the
                            // MODE_SECTION marker counts.
                            if ((words.Length > 0) && (line == VERSION_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_ECU_VERSION;
                            break;

                        case ReadFromFileState.RFF_READ_ECU_VERSION:
                            if ((words.Length > 0) && (line == MODE_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_MODE;
                            break;

                        case ReadFromFileState.RFF_READ_MODE: // Save mode and description
                            if ((words.Length > 0) && (line == COMMENT_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_COMMENT; // SAE Backup
                            else if (words.Length > 0)                                                                                  // SAE Backup V1.3
                            {
                                ModeArrayCounter++;
                                switch (ModeArrayCounter)
                                {
                                    // These reference values are read without the word-count
                                    // checks used in ReadFromFile. A line with too few words
                                    // throws, and the catch turns that into false.
                                    case 4: m_PowerMeasurementWeightRef = Convert.ToDouble(m_Util.ScaleDn(words[2], 1, "F0")); break;                  // [Save Mode T] - Weight [Kg]
                                    case 5: m_TireCircumferenceRef = Convert.ToDouble(m_Util.ScaleDn(words[3], 1, "F0")); break;                       // [Save Mode T] - Tire [m]
                                    case 6: m_AmbientTempRef = Convert.ToDouble(m_Util.ScaleDn(words[2], 1, "F0")); break;                             // [Save Mode T] - Air Temp [C]
                                    case 7: m_HumidityRef = Convert.ToDouble(m_Util.ScaleDn(words[2], 1, "F0")); break;                                // [Save Mode T] - Humidity [%]
                                    case 8: m_BaroPressureRef = Convert.ToDouble(m_Util.ScaleDn(words[2], 1, "F0")); break;                            // [Save Mode T] - Baro [mbar] 
                                    // The altitude reference is always set to zero, whatever the
                                    // line holds.
                                    case 9: m_AltitudeRef = 0D; break; // Future use

                                    // EGR values use the same positions as ReadFromFile: bounds
                                    // are scaled with 1000 and "F2", and the delay with 1 and
                                    // "F0".
                                    case 30: m_EgrOutUnitRef = words[1]; break;
                                    case 31: m_EgrInLowRef = Convert.ToDouble(m_Util.ScaleDn(words[1], 1000, "F2")); break;
                                    case 32: m_EgrInHighRef = Convert.ToDouble(m_Util.ScaleDn(words[1], 1000, "F2")); break;
                                    case 33: m_EgrOutLowRef = Convert.ToDouble(m_Util.ScaleDn(words[1], 1000, "F2")); break;                         
                                    case 34: m_EgrOutHighRef = Convert.ToDouble(m_Util.ScaleDn(words[1], 1000, "F2")); break;                       
                                    case 35: m_EgrInDelayRef = Convert.ToDouble(m_Util.ScaleDn(words[1], 1, "F0")); break;                        
                                    // Convert.ToBoolean on a string accepts "True" or "False" in
                                    // any letter case. Any other text throws, and the catch
                                    // reports it.
                                    case 36: m_EgrMeasurementsProcessedRef = Convert.ToBoolean(words[1]); break;              
                                }
                            }
                            break;

                        case ReadFromFileState.RFF_READ_COMMENT:
                            // The contents of the comment and table sections are skipped; only
                            // their end markers move the state on.
                            if ((words.Length > 0) && (line == TABLE_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_TABLE_SECTION;
                            break;

                        case ReadFromFileState.RFF_READ_TABLE_SECTION:
                            if ((words.Length > 0) && (line == FUELTRIM_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_FUELTRIM_SECTION;
                            break;

                        case ReadFromFileState.RFF_READ_FUELTRIM_SECTION:
                            // After the fuel trim section, either the error codes or the OBD data
                            // can come next.
                            if ((words.Length > 0) && (line == ERROR_CODES_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_ERROR_CODES_SECTION;
                            else if ((words.Length > 0) && (line == OBD_DATA_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_OBD_LOGGED_DATA;
                            break;

                        case ReadFromFileState.RFF_READ_ERROR_CODES_SECTION:
                            // Logged OBD data can follow either the error codes or the power
                            // tables.
                            if ((words.Length > 0) && (line == POWER_MEASUREMENT_SECTION)) ReadStateMachine = ReadFromFileState.RFF_POWER_MEASUREMENT_SECTION;
                            else if ((words.Length > 0) && (line == OBD_DATA_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_OBD_LOGGED_DATA;
                            break;

                        case ReadFromFileState.RFF_POWER_MEASUREMENT_SECTION:
                            if ((words.Length > 0) && (line == OBD_DATA_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_OBD_LOGGED_DATA;
                            else if (words.Length > 0)
                            {
                                // The count before the add is the index the new table will get. It
                                // is used both as the table number and to find the table for the
                                // error message.
                                Int32 lTableNr = m_ReferencePowerTableArray.Count;

                                // Only lines that start with the 10-character prefix "TABLE_ID: "
                                // start a table; other non-blank lines here are ignored.
                                if ("TABLE_ID: " == line.Substring(0, 10))
                                {
                                    // Each power table borrows its header and size from the
                                    // internal power measurement table, so that table must
                                    // already exist.
                                    Byte[] lTableHeader = m_TableArray[(Int32)TableId.TT_INTERNAL_POWER_MEASUREMENT].m_TableHeader;
                                    Int32 lNrRows = m_TableArray[(Int32)TableId.TT_INTERNAL_POWER_MEASUREMENT].m_NrRows;
                                    Int32 lNrCols = m_TableArray[(Int32)TableId.TT_INTERNAL_POWER_MEASUREMENT].m_NrCols;
                                    // The table is 8-bit with a value range of 0 to 255 and is
                                    // left out of checksums. It is added before its data is read,
                                    // so a failed read leaves a partly filled table in the list.
                                    m_ReferencePowerTableArray.Add(new DataTable(lTableNr, lTableHeader, lNrCols, lNrRows, Util.DataSize.TDS_08_BITS, 0, 255, DataTable.TableChecksumType.TT_DO_NOT_USE_FOR_CHECKSUM));
                                    if (!m_ReferencePowerTableArray[m_ReferencePowerTableArray.Count - 1].ReadFromFile(ref m_StreamReader))
                                    {
                                        // A failed table read only shows a message. Parsing goes
                                        // on and Retval stays true.
                                        m_CtrlMainForm.MessageBoxWrapper("Read from file failed. (" + m_ReferencePowerTableArray[lTableNr].GetTableIdString() + ")", m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                }
                            }
                            break;

                        case ReadFromFileState.RFF_READ_OBD_LOGGED_DATA:
                            // OBD data is not loaded here, but the loop still reads to the end of
                            // the file.
                            break;
                    }


                }

                // The views are told about the change only when the whole file was read without an
                // exception.
                m_CtrlMainForm.ModelHasChanged_AUM_ALL();

            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ReadFromFile " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Retval = false;
            }

            // The reader is closed on both the success path and the exception path.
            if (m_StreamReader != null)
                m_StreamReader.Close();

            return Retval;
        }



        


        /// <summary>
        /// Removes all reference power tables and marks the model as needing a sync before
        /// refreshing the views. The *Ref scalar fields keep the values they were last given.
        /// </summary>
        public void RemovePowerReference()
        {
            m_ReferencePowerTableArray.Clear();
            m_ModelMode = MODEL_MODE.MM_NEEDS_TOBE_SYNCED;
            m_CtrlMainForm.ModelHasChanged_AUM_ALL();

        }


        /// <summary>
        /// Returns false without reading anything unless the name ends in "smp". An early false
        /// return from the version checks skips the final view refresh and save-state update, but
        /// not the reader's close, the cell marks and the crosshair reset.
        /// </summary>
        public Boolean ReadFromFile(String aFileName)
        {
            // Retval becomes true only at the end of a full parse. A name not ending in "smp", an
            // early refusal and an exception all leave it false.
            Boolean Retval = false;


            try
            {
                // The test is case-sensitive and needs no dot, so "a.SMP" is rejected while "asmp"
                // is accepted.
                if (aFileName.EndsWith("smp"))                             // Save mode profile
                {
                    // The file name and window title are set before parsing, so a file that is
                    // then refused still leaves its name in the title.
                    SetFileName(aFileName);
                    m_CtrlMainForm.Text = GetFileName();
                    ReadFromFileState ReadStateMachine = ReadFromFileState.RFF_START;
                    // The same counter is used by the version and mode sections, and it is reset
                    // when each section starts.
                    Int32 ModeArrayCounter = 0;

                    m_StreamReader = new System.IO.StreamReader(aFileName);

                    // Clear/reset internal buffers
                    EmptyNoteContainer();
                    // All of this state is reset before any line is read. Fields the file does not
                    // supply keep these defaults, for example an EGR range of 0 to 5 with zero
                    // delay. A file refused part-way leaves the model reset and partly filled.
                    ResetFuelTrimData();
                    ResetInternalLoggingTables();
                    m_ErrorCodeDescription.Clear();
                    m_ObdLogger.ClearArray();
                    m_PowerTableArray.Clear();                          // Only available in some ROM versions
                    // These strings must start empty because the mode section appends words to
                    // them rather than assigning them.
                    m_SensorValues = "";
                    m_TC08_DiscriptionCJC = "";                         // Only available in some ROM versions
                    m_TC08_DiscriptionChannel01 = "";                   // Only available in some ROM versions
                    m_TC08_DiscriptionChannel02 = "";                   // Only available in some ROM versions
                    m_TC08_DiscriptionChannel03 = "";                   // Only available in some ROM versions
                    m_TC08_DiscriptionChannel04 = "";                   // Only available in some ROM versions
                    m_TC08_DiscriptionChannel05 = "";                   // Only available in some ROM versions
                    m_TC08_DiscriptionChannel06 = "";                   // Only available in some ROM versions
                    m_TC08_DiscriptionChannel07 = "";                   // Only available in some ROM versions
                    m_TC08_DiscriptionChannel08 = "";                   // Only available in some ROM versions
                    m_SystemMonitors = "";                              // Only available in some ROM versions
                    m_EgrUnit = Util.EGR_MODE_VOLTAGE;
                    m_EgrOutLow = 0.0;
                    m_EgrOutHigh = 5.0;
                    m_EgrInLow = 0.0;
                    m_EgrInHigh = 5.0;
                    m_EgrInDelay = 0.0;
                    m_EgrMeasurementsProcessed = true;

                    // Init I/O table array
                    for (int i = 0; i < m_TableArray.Length; i++)
                    {
                        // Table slots that are null are skipped, both here and when table headers
                        // are matched later.
                        if (m_TableArray[i] != null)
                            m_TableArray[i].InitTable();
                    }

                    // Counts every line of the fuel trim section, blank ones included, so a line's
                    // position decides which array entry it fills.
                    Int32 FuelTrimLongTermArrayCounter = 0;                // Protect against out of bounds error             
                    while (!m_StreamReader.EndOfStream)                     // Sample to the end of the file.
                    {
                        string line = m_StreamReader.ReadLine();
                        string[] words = line.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        switch (ReadStateMachine)
                        {
                            case ReadFromFileState.RFF_START:
                                if ((words.Length > 0) && (line == VERSION_SECTION))
                                {
                                    // Resetting here makes the version lines count from 1.
                                    ModeArrayCounter = 0;
                                    ReadStateMachine = ReadFromFileState.RFF_READ_ECU_VERSION;
                                }
                                break;

                            case ReadFromFileState.RFF_READ_ECU_VERSION: // Save the ECU version number
                                if ((words.Length > 0) && (line == MODE_SECTION))
                                {
                                    // Check if the saved file had VIN string
                                    if (ModeArrayCounter != 5) { m_StreamReader.Close(); return false; }         // this line was reached too soon.
                                    // check if we are out of vin string bounds
                                    if (m_VinNr.Length < 59) { m_StreamReader.Close(); return false; }
                                    // check if we are out of software version string bounds
                                    if (m_PcVersionNr.Length < 7) { m_StreamReader.Close(); return false; }
                                    // check if we are out of ecu type bounds
                                    if ((m_EcuBuildNr < 100) || (m_EcuBuildNr > 200)) { m_StreamReader.Close(); return false; }

                                    // Parsing only gets here when all the checks have passed. The
                                    // counter restarts so that the mode lines count from 1.
                                    ModeArrayCounter = 0;
                                    ReadStateMachine = ReadFromFileState.RFF_READ_MODE;
                                }
                                else if (words.Length > 0)
                                {
                                    // Each non-blank line counts. A sixth line matches no case but
                                    // still raises the counter to 6, and then the check at
                                    // MODE_SECTION refuses the file.
                                    ModeArrayCounter++;
                                    switch (ModeArrayCounter)
                                    {
                                        // The VIN and PC version keep the whole line, spaces
                                        // included. The three numbers each take the first word,
                                        // and a non-numeric word throws into the catch.
                                        case 1: m_VinNr = line; break;
                                        case 2: m_PcVersionNr = line; break;
                                        case 3: m_EcuBuildNr = Convert.ToInt16(words[0]); break;
                                        case 4: m_EcuFunctionalityNr = Convert.ToInt16(words[0]); break;
                                        case 5:
                                            m_EcuTableConfigNr = Convert.ToInt16(words[0]);
                                            // CheckSoftwareVersion runs only once all three
                                            // numbers are set. A false result refuses the file,
                                            // and the finally block still runs.
                                            if (!CheckSoftwareVersion()) { m_StreamReader.Close(); return false; }
                                            break;
                                    }
                                }
                                break;

                            case ReadFromFileState.RFF_READ_MODE: // Save mode and description
                                if ((words.Length > 0) && (line == COMMENT_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_COMMENT; // SAE Backup
                                else if (words.Length > 0)                                                                                  // SAE Backup V1.3
                                {
                                    ModeArrayCounter++;

                                    switch (ModeArrayCounter)
                                    {
                                        case 1: 
                                            // An unknown name fails the assert in debug builds. In
                                            // release builds m_InternalLoggingMode keeps its
                                            // earlier value, because it is not reset above.
                                            switch (words[0])
                                            {
                                                case "ILM_LOGGING_OFF": m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF; break;
                                                case "ILM_CLOSED_LOOP_LOGGING":
                                                // An autotune entry is loaded as plain closed-loop
                                                // logging.
                                                case "ILM_CLOSED_LOOP_AUTOTUNE": m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOGGING; break;                                                    
                                                case "ILM_CLOSED_LOOP_LOCKED_LOGGING": m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING; break;
                                                case "ILM_POWER_MEASUREMENT": m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT; break;
                                                case "ILM_IGNITION_AND_KNOCK_LOGGING": m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING; break;
                                                default: System.Diagnostics.Debug.Assert(false); break;
                                            }
                                            break;

                                        // Joins the words from the third one on, each followed by
                                        // a space, so "a b CLT 90" gives "CLT 90 ".
                                        case 2: for (Int32 i = 2; i < words.Length; i++) m_SensorValues += words[i] + " "; break;                  // [Save Mode T] - Sensor values comment (CLT, MAP, etc...)
                                        // The word-count checks let a short line leave the field
                                        // as it was instead of throwing. Fields not reset above
                                        // keep their value from before the load.
                                        case 3: if (words.Length>2) m_MeasurementsProcessed = Convert.ToBoolean(words[2]); break;                  // [Save Mode T] - Measurement prossesed(<*> or blank)
                                        case 4: if (words.Length > 2) m_PowerMeasurementWeight = Convert.ToDouble(m_Util.ScaleDn(words[2], 1, "F0")); break;    // [Save Mode T] - Weight [Kg]
                                        case 5: if (words.Length > 3) m_TireCircumference = Convert.ToDouble(m_Util.ScaleDn(words[3], 1, "F0")); break;         // [Save Mode T] - Tire [m]
                                        case 6: if (words.Length > 2) m_AmbientTemp = Convert.ToDouble(m_Util.ScaleDn(words[2], 1, "F0")); break;              // [Save Mode T] - Air Temp [C]
                                        case 7: if (words.Length > 2) m_Humidity = Convert.ToDouble(m_Util.ScaleDn(words[2], 1, "F0")); break;                 // [Save Mode T] - Humidity [%]
                                        case 8: if (words.Length > 2) m_BaroPress = Convert.ToDouble(m_Util.ScaleDn(words[2], 1, "F0")); break;                 // [Save Mode T] - Baro [mbar] 
                                        case 9: m_Altitude = 0D; break; // Future use
                                        // The line's content is ignored, so the TC08 is always
                                        // disabled after a load.
                                        case 10: m_TC08Enabled = false; break;                                              // TC08 is disabled by default
                                        case 11: if (words.Length > 1) m_TC08_EnableCJC = Convert.ToBoolean(words[1]); break;

                                        // Each description gets the words from the second one on,
                                        // each followed by a space.
                                        case 12: for (Int32 i = 1; i < words.Length; i++) m_TC08_DiscriptionCJC += words[i] + " "; break;
                                        case 13: if (words.Length > 1) m_TC08_EnableChannel01 = Convert.ToBoolean(words[1]); break;
                                        case 14: for (Int32 i = 1; i < words.Length; i++) m_TC08_DiscriptionChannel01 += words[i] + " "; break;
                                        case 15: if (words.Length > 1) m_TC08_EnableChannel02 = Convert.ToBoolean(words[1]); break;
                                        case 16: for (Int32 i = 1; i < words.Length; i++) m_TC08_DiscriptionChannel02 += words[i] + " "; break;
                                        case 17: if (words.Length > 1) m_TC08_EnableChannel03 = Convert.ToBoolean(words[1]); break;
                                        case 18: for (Int32 i = 1; i < words.Length; i++) m_TC08_DiscriptionChannel03 += words[i] + " "; break;
                                        case 19: if (words.Length > 1) m_TC08_EnableChannel04 = Convert.ToBoolean(words[1]); break;
                                        case 20: for (Int32 i = 1; i < words.Length; i++) m_TC08_DiscriptionChannel04 += words[i] + " "; break;
                                        case 21: if (words.Length > 1) m_TC08_EnableChannel05 = Convert.ToBoolean(words[1]); break;
                                        case 22: for (Int32 i = 1; i < words.Length; i++) m_TC08_DiscriptionChannel05 += words[i] + " "; break;
                                        case 23: if (words.Length > 1) m_TC08_EnableChannel06 = Convert.ToBoolean(words[1]); break;
                                        case 24: for (Int32 i = 1; i < words.Length; i++) m_TC08_DiscriptionChannel06 += words[i] + " "; break;
                                        case 25: if (words.Length > 1) m_TC08_EnableChannel07 = Convert.ToBoolean(words[1]); break;
                                        case 26: for (Int32 i = 1; i < words.Length; i++) m_TC08_DiscriptionChannel07 += words[i] + " "; break;
                                        case 27: if (words.Length > 1) m_TC08_EnableChannel08 = Convert.ToBoolean(words[1]); break;
                                        case 28: for (Int32 i = 1; i < words.Length; i++) m_TC08_DiscriptionChannel08 += words[i] + " "; break;

                                        case 29: for (Int32 i = 1; i < words.Length; i++) m_SystemMonitors += words[i] + " "; break;

                                        // The EGR unit is kept as the raw word. If the line has
                                        // fewer than two words, the default set above stays.
                                        case 30: if (words.Length > 1) m_EgrUnit = words[1]; break;
                                        case 31: if (words.Length > 1) m_EgrInLow = Convert.ToDouble(m_Util.ScaleDn(words[1], 1000, "F2")); break;
                                        case 32: if (words.Length > 1) m_EgrInHigh = Convert.ToDouble(m_Util.ScaleDn(words[1], 1000, "F2")); break;
                                        case 33: if (words.Length > 1) m_EgrOutLow = Convert.ToDouble(m_Util.ScaleDn(words[1], 1000, "F2")); break;                         // [Save Mode T] - EGR psi measurement
                                        case 34: if (words.Length > 1) m_EgrOutHigh = Convert.ToDouble(m_Util.ScaleDn(words[1], 1000, "F2")); break;                       // [Save Mode T] - EGR psi measurement
                                        case 35: if (words.Length > 1) m_EgrInDelay = Convert.ToDouble(m_Util.ScaleDn(words[1], 1, "F0")); break;                        // [Save Mode T] - EGR psi measurement
                                        case 36: if (words.Length > 1) m_EgrMeasurementsProcessed = Convert.ToBoolean(words[1]); break;              // [Save Mode T] - EGR psi measurement
                                    }
                                }
                                break;

                            case ReadFromFileState.RFF_READ_COMMENT:
                                if ((words.Length > 0) && (line == TABLE_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_TABLE_SECTION;
                                else if (words.Length > 0) SetNoteText(line, true);
                                break;

                            case ReadFromFileState.RFF_READ_TABLE_SECTION:
                                if ((words.Length > 0) && (line == FUELTRIM_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_FUELTRIM_SECTION;
                                else if (words.Length > 0)
                                {
                                    // Each table header line is matched against every table id
                                    // below TT_LAST. Index 0 is never loaded from a file.
                                    for (Int32 i = 1; i < (Int32)TableId.TT_LAST; i++)
                                    {
                                        // After a match the loop goes on, so the remaining ids are
                                        // also compared with the same header line.
                                        if (m_TableArray[i] != null)
                                        {
                                            if (m_TableArray[i].GetTableIdString() == line)
                                            {
                                                // A header that matches no table is skipped, and its
                                                // data lines are then tried as headers too.
                                                // A table that fails to read refuses the whole file.
                                                if (!m_TableArray[i].ReadFromFile(ref m_StreamReader)) { m_StreamReader.Close(); return false; }
                                            }
                                        }
                                    }
                                }

                                break;


                            case ReadFromFileState.RFF_READ_FUELTRIM_SECTION:
                                if ((words.Length > 0) && (line == ERROR_CODES_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_ERROR_CODES_SECTION;
                                else if ((words.Length > 0) && (line == OBD_DATA_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_OBD_LOGGED_DATA;
                                else if ((FuelTrimLongTermArrayCounter < m_FuelTrimLongTermArray.Length) && (line != "")) m_FuelTrimLongTermArray[FuelTrimLongTermArrayCounter] = Convert.ToInt32(line, 16);
                                else if (FuelTrimLongTermArrayCounter == m_FuelTrimLongTermArray.Length) m_FuelTrimRawAnswer = line;
                                // The counter goes up for every line, including the marker line,
                                // but a marker has already ended the section.
                                FuelTrimLongTermArrayCounter++;
                                break;

                            case ReadFromFileState.RFF_READ_ERROR_CODES_SECTION:
                                if ((words.Length > 0) && (line == POWER_MEASUREMENT_SECTION)) ReadStateMachine = ReadFromFileState.RFF_POWER_MEASUREMENT_SECTION;
                                else if ((words.Length > 0) && (line == OBD_DATA_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_OBD_LOGGED_DATA;
                                else if (line.Length > 0) m_ErrorCodeDescription.Add(line);
                                break;

                            case ReadFromFileState.RFF_POWER_MEASUREMENT_SECTION:
                                if ((words.Length > 0) && (line == OBD_DATA_SECTION)) ReadStateMachine = ReadFromFileState.RFF_READ_OBD_LOGGED_DATA;
                                else if (words.Length > 0)
                                {
                                    // Built the same way as in ReadPowerReferenceFromFile, but
                                    // added to the live power table list. A failed table read
                                    // shows a message and does not refuse the file.
                                    Int32 lTableNr = m_PowerTableArray.Count;

                                    if ("TABLE_ID: " == line.Substring(0, 10))
                                    {
                                        Byte[] lTableHeader = m_TableArray[(Int32)TableId.TT_INTERNAL_POWER_MEASUREMENT].m_TableHeader;
                                        Int32 lNrRows = m_TableArray[(Int32)TableId.TT_INTERNAL_POWER_MEASUREMENT].m_NrRows;
                                        Int32 lNrCols = m_TableArray[(Int32)TableId.TT_INTERNAL_POWER_MEASUREMENT].m_NrCols;
                                        m_PowerTableArray.Add(new DataTable(lTableNr, lTableHeader, lNrCols, lNrRows, Util.DataSize.TDS_08_BITS, 0, 255, DataTable.TableChecksumType.TT_DO_NOT_USE_FOR_CHECKSUM));
                                        if (!m_PowerTableArray[m_PowerTableArray.Count - 1].ReadFromFile(ref m_StreamReader))
                                        {
                                            m_CtrlMainForm.MessageBoxWrapper("Read from file failed. (" + m_PowerTableArray[lTableNr].GetTableIdString() + ")", m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }
                                    }
                                }
                                break;

                            case ReadFromFileState.RFF_READ_OBD_LOGGED_DATA:
                                if (words.Length > 0)
                                {
                                    // Each non-blank line is passed whole to the logger; this
                                    // section runs to the end of the file.
                                    m_ObdLogger.AddTimestampedObdDataRow(line);
                                }
                                break;

                        }
                    }

                    // Report view
                    m_ModelMode = MODEL_MODE.MM_NEEDS_TOBE_SYNCED;
                    m_CtrlMainForm.ModelHasChanged_AUM_ALL_INIT();
                    SetSaveState(SAVE_STATE.SS_NEW_DATA_LOADED_FROM_FILE);
                    // The flag is reset so the next power measurement clearing starts from "not
                    // asked".
                    m_PowerMeasurementClearedAlreadyAsked = false;
                    Retval = true;
                }

            }
            catch (Exception e)
            {
                // An exception from a conversion or from a table read shows a message and gives
                // false. The state read so far stays in the model.
                m_CtrlMainForm.MessageBoxWrapper("Model: ReadFromFile " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Retval = false;
            }
            // A file refused part-way through returns from inside the try; this still runs then.
            finally
            {
                if (m_StreamReader != null)
                    m_StreamReader.Close();

                // This runs even after a refusal or an exception, and compares whatever the flash
                // and RAM tables hold at that point.
                InitTablesCellState();
                m_CtrlMainForm.DisableCrossHairs();
            }





            return Retval;
        }
        
        /// <summary>
        /// Goes through a fixed list of flash and RAM table pairs and marks every RAM cell whose
        /// value differs from the flash cell at the same spot. Cells with equal values keep
        /// whatever view state they already had. The short pulse adder pair is only checked when
        /// m_EcuTableConfigNr is 5 or more, so a value of 4 skips it.
        /// </summary>
        public void InitTablesCellState()
        {
            InitTableCellState(TableId.TT_FUEL_LAMBDA_1_FLASH, TableId.TT_FUEL_LAMBDA_1_RAM);                                          // 1
            InitTableCellState(TableId.TT_AFR_COOLANT_TEMP_CORR_FLASH, TableId.TT_AFR_COOLANT_TEMP_CORR_RAM);
            InitTableCellState(TableId.TT_IGNITION_CORRECTION_FLASH, TableId.TT_IGNITION_CORRECTION_RAM);                              // 3
            InitTableCellState(TableId.TT_IGN_CTRL_IDLE_FLASH, TableId.TT_IGN_CTRL_IDLE_RAM);
            InitTableCellState(TableId.TT_IGN_MAP_AIRTEMP_FLASH, TableId.TT_IGN_MAP_AIRTEMP_RAM);
            InitTableCellState(TableId.TT_FUEL_AFR_FLASH, TableId.TT_FUEL_AFR_RAM);
            InitTableCellState(TableId.TT_IDLE_RPM_FLASH, TableId.TT_IDLE_RPM_RAM);
            InitTableCellState(TableId.TT_IDLE_FUEL_FLASH, TableId.TT_IDLE_FUEL_RAM);
            InitTableCellState(TableId.TT_THROTTLE_SPEED_FLASH, TableId.TT_THROTTLE_SPEED_RAM);
            InitTableCellState(TableId.TT_GENERIC_PARAMETERS_FLASH, TableId.TT_GENERIC_PARAMETERS_RAM);
            InitTableCellState(TableId.TT_IGN_BASE_IDLE_FLASH, TableId.TT_IGN_BASE_IDLE_RAM);
            InitTableCellState(TableId.TT_AFR_AIR_TEMP_CORR_FLASH, TableId.TT_AFR_AIR_TEMP_CORR_RAM);
            InitTableCellState(TableId.TT_TRANSIENT_THROTTLE_DELTA_FLASH, TableId.TT_TRANSIENT_THROTTLE_DELTA_RAM);
            InitTableCellState(TableId.TT_TRANSIENT_MAP_DELTA_FLASH, TableId.TT_TRANSIENT_MAP_DELTA_RAM);
            InitTableCellState(TableId.TT_TRANSIENT_THROTTLE_POS_FLASH, TableId.TT_TRANSIENT_THROTTLE_POS_RAM);
            InitTableCellState(TableId.TT_TRANSIENT_MAP_DURATION_FLASH, TableId.TT_TRANSIENT_MAP_DURATION_RAM);
            InitTableCellState(TableId.TT_THROTTLE_PEDAL_RESPONSE_FLASH, TableId.TT_THROTTLE_PEDAL_RESPONSE_RAM);
            InitTableCellState(TableId.TT_INJECTOR_DEAD_TIME_FLASH, TableId.TT_INJECTOR_DEAD_TIME_RAM);
            InitTableCellState(TableId.TT_WARMUP_CORRECTION_FLASH, TableId.TT_WARMUP_CORRECTION_RAM);
            if (m_EcuTableConfigNr >= 5) InitTableCellState(TableId.TT_SHORT_PULS_ADDER_FLASH, TableId.TT_SHORT_PULS_ADDER_RAM);

        }

        /// <summary>
        /// Loops over the flash table's row and column counts, so the RAM table must be at least
        /// that large in both directions. For a 2×3 flash table, all six cells are compared, and
        /// only those that differ become CS_APP_MODIFIED.
        /// </summary>
        public void InitTableCellState(TableId aTableIdFlash, TableId aTableIdRam)
        {
            for (Int32 lRow = 0; lRow < m_TableArray[(Int32)aTableIdFlash].m_NrRows; lRow++)
            {
                for (Int32 lCol = 0; lCol < m_TableArray[(Int32)aTableIdFlash].m_NrCols; lCol++)
                {
                    if (m_TableArray[(Int32)aTableIdFlash].m_TableData[lRow, lCol] != m_TableArray[(Int32)aTableIdRam].m_TableData[lRow, lCol]) m_TableArray[(Int32)aTableIdRam].m_CellViewState[lRow, lCol] = DataTable.CellViewState.CS_APP_MODIFIED;
                }
            }

        }


        /// <summary>
        /// Stores the name with no check and no file access. ReadFromFile calls it before it starts
        /// parsing.
        /// </summary>
        public void SetFileName(String aFileName)
        {
            m_FileName = aFileName;
        }

        /// <summary>
        /// Returns what SetFileName last stored; ReadFromFile also uses it as the main window
        /// title.
        /// </summary>
        public string GetFileName()
        {
            return m_FileName;
        }

 
    } // class
}
