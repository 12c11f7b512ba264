/*
 * Drives the model's ECU transfer steps as polled state machines. The steps read map tables, take
 * OBD and Tech2 log samples, read engine speed and MIL state, write labelled cells, table headers
 * and bin-file sectors, unlock a function, and wait for a fixed delay. A step is re-entered on
 * every call: SubState moves from INIT to REQUEST, where commands go out through m_ObdPort and
 * m_TimeOutSw restarts, then to PROCESS, where at most one answer is examined per call. Each step
 * returns RP_PROCESSING while it waits and sets SubState back to INIT on every final result, since
 * SubState, the stopwatch and the progress fields are shared by all steps. Exceptions are shown in
 * a message box and end the step with RP_ERROR, and the public CC_ methods only enqueue
 * CycleCommand entries on m_CycleCommand.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

// ---------- ---------- ---------- ---------- ---------- ---------- ---------- ----------

namespace PeldaRo
{
    internal partial class Model
    {
        // ---------- ---------- ---------- Functions ---------- ---------- ----------

        private RetvalProcess GetMapTablesFromEcu(REQUESTED_TABLES Tables)
        {
            // Reads the selected groups of map tables. REQUEST calls the group helpers and adds up
            // their returned counts into m_ProgressMax, and PROCESS handles one answer per call
            // until the completion checks for every requested group pass. For example, FLASH_RAM
            // with helpers returning 10 and 4 gives m_ProgressMax 14, and m_ProgressValue climbs
            // by one per 0x43 answer.
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;
            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        // start first command
                        SubState = SUB_STATE.REQUEST;
                        // The goto makes the first call perform the request at once instead of
                        // waiting for another call with SubState at REQUEST.
                        goto case SUB_STATE.REQUEST;

                    case SUB_STATE.REQUEST:
                        // start of command requirement
                        switch (Tables)
                        {
                            case REQUESTED_TABLES.FLASH:
                                // Only the five listed selections assign a progress total; each
                                // helper's return value is taken as the number of answers it
                                // accounts for.
                                m_ProgressMax = GetFlashTablesFromEcu();
                                break;

                            case REQUESTED_TABLES.FLASH_RAM:
                                m_ProgressMax  = GetFlashTablesFromEcu();
                                m_ProgressMax += GetRamTablesFromEcu();
                                break;

                            case REQUESTED_TABLES.FLASH_RAM_INTERNAL:
                                m_ProgressMax  = GetFlashTablesFromEcu();
                                m_ProgressMax += GetRamTablesFromEcu();
                                m_ProgressMax += GetInternalLoggingTablesFromEcu();
                                break;

                            case REQUESTED_TABLES.FLASH_RAM_POWER_MEASUREMENT:
                                m_ProgressMax  = GetFlashTablesFromEcu();
                                m_ProgressMax += GetRamTablesFromEcu();
                                m_ProgressMax += GetInternalPowerMeasurementTablesFromEcu();
                                break;

                            case REQUESTED_TABLES.POWER_MEASUREMENT:
                                m_ProgressMax = GetInternalPowerMeasurementTablesFromEcu();
                                break;
                        }
                        m_ProgressText  = m_Str.ProgressSynchronising;
                        m_ProgressValue = 0;

                        // The stopwatch starts after the requests are issued, so OBD_TIMEOUT is
                        // measured from here and again from each accepted table answer.
                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();
                        SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        // analyze answers
                        ObdComm.AnswerDescription AnswerDescription = new ObdComm.AnswerDescription();
                        // A false return means no complete answer is available on this call; only
                        // then are the timeout and app-closing checks reached.
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerDescription))
                        {
                            // Only answers with PID 0x43 carry table data. Any other answer hits
                            // Debug.Assert in debug builds, is otherwise dropped, and leaves
                            // SubState at PROCESS.
                            if (AnswerDescription.AnswerPID == 0x43)
                            {
                                // reset the timeout timer
                                m_TimeOutSw.Reset();
                                m_TimeOutSw.Start();

                                // Answer[2] is used directly as an index into m_TableArray; an
                                // index outside the array throws, and the catch block below turns
                                // that into RP_ERROR.
                                if (!(m_TableArray[AnswerDescription.Answer[2]].FillTableFromObdMsg(ref AnswerDescription)))
                                {
                                    // A failed fill sets the error result, and the table
                                    // completion check below is skipped so it cannot replace it
                                    // with success.
                                    SubState = SUB_STATE.INIT;
                                    Retval = RetvalProcess.RP_ERROR;
                                }
                                // Progress counts every 0x43 answer, including one whose fill
                                // failed.
                                m_ProgressValue++;

                                if (Retval != RetvalProcess.RP_ERROR)
                                switch (Tables)
                                {
                                    // The completion checks run after every answer, so success is
                                    // reported on the answer that completes the last requested
                                    // group; until then Retval stays RP_PROCESSING.
                                    case REQUESTED_TABLES.FLASH:
                                        if (CheckFlashTablesAreProcessed())
                                        {
                                            SubState = SUB_STATE.INIT;
                                            Retval = RetvalProcess.RP_SUCCEEDED;
                                        }
                                        break;

                                    case REQUESTED_TABLES.FLASH_RAM:
                                        if (CheckFlashTablesAreProcessed() && CheckRamTablesAreProcessed())
                                        {
                                            SubState = SUB_STATE.INIT;
                                            Retval = RetvalProcess.RP_SUCCEEDED;
                                        }
                                        break;

                                    case REQUESTED_TABLES.FLASH_RAM_INTERNAL:
                                        if (CheckFlashTablesAreProcessed() &&
                                            CheckRamTablesAreProcessed() &&
                                            CheckInternalLoggingTablesProcessed())
                                        {
                                            SubState = SUB_STATE.INIT;
                                            Retval = RetvalProcess.RP_SUCCEEDED;
                                        }
                                        break;

                                    case REQUESTED_TABLES.FLASH_RAM_POWER_MEASUREMENT:
                                        if (CheckFlashTablesAreProcessed() &&
                                            CheckRamTablesAreProcessed() &&
                                            CheckInternalPowerMeasurementTableProcessed(false)
                                           )
                                        {
                                            SubState = SUB_STATE.INIT;
                                            Retval = RetvalProcess.RP_SUCCEEDED;
                                        }
                                        break;

                                    case REQUESTED_TABLES.POWER_MEASUREMENT:
                                        if (CheckInternalPowerMeasurementTableProcessed(true))
                                        {
                                            SubState = SUB_STATE.INIT;
                                            Retval = RetvalProcess.RP_SUCCEEDED;
                                        }
                                        break;
                                }
                            }
                            else
                            {
                                Debug.Assert(false);
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                        {
                            m_ProgressText = "";
                            SubState = SUB_STATE.INIT;

                            Retval = RetvalProcess.RP_OBD_TIMEOUT;
                        }
                        else if (m_AppIsClosing)
                        {
                            m_ProgressText = "Closing...";
                            SubState = SUB_STATE.INIT;

                            Retval = RetvalProcess.RP_APP_CLOSING;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // The exception message is prefixed with the method name so the message box shows
                // which step failed.
                m_CtrlMainForm.MessageBoxWrapper("Model: GetMapTablesFromEcu " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            // The save state is set to new data loaded from the ECU on every call, whatever Retval
            // holds, including RP_PROCESSING and error results.
            SetSaveState(SAVE_STATE.SS_NEW_DATA_LOADED_FROM_ECU);

            return Retval;
        }

        private RetvalProcess ResolveDelay(int aDelayMs)
        {
            // Waits for aDelayMs without blocking: the first call restarts the stopwatch and later
            // calls return RP_PROCESSING until the delay has passed. Because REQUEST falls through
            // to PROCESS, a delay of 0 or less succeeds on the first call. Polled every 100 ms, a
            // 500 ms delay succeeds on about the sixth call, when the elapsed time reaches 500.
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;
            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        // start first command
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;

                    case SUB_STATE.REQUEST:
                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        SubState = SUB_STATE.PROCESS;
                        goto case SUB_STATE.PROCESS;

                    case SUB_STATE.PROCESS:
                        // The comparison is >=, so an elapsed time exactly equal to aDelayMs
                        // already ends the wait.
                        if (m_TimeOutSw.ElapsedMilliseconds >= aDelayMs)
                        {
                            Retval = RetvalProcess.RP_SUCCEEDED;
                            SubState = SUB_STATE.INIT;
                        }
                        else
                        {
                            Retval = RetvalProcess.RP_PROCESSING;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ResolveDelay " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            return Retval;
        }

        private RetvalProcess GetLogDataFromEcu()
        {
            // Takes one OBD logging sample per pass. REQUEST sends the logging command and
            // refreshes the logging view, and PROCESS checks the answer and appends it to
            // m_ObdLogger with the latest TC-08 timestamp. Lost, short or mismatched answers reset
            // the interface, count a retry and still return RP_SUCCEEDED, so the caller goes on to
            // the next sample instead of stopping.
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;
            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        // start first command
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;

                    case SUB_STATE.REQUEST:
                        // start of command requirement
                        m_ProgressText = m_Str.ProgressLogging;
                        m_ProgressValue = 0;
                        // One answer completes a sample, so the progress total is 1.
                        m_ProgressMax = 1;

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();
                        m_ObdPort.WriteCommandToEcu("5030 04 00 03 00", ObdComm.CHECK_METHOD.CM_MODE_PID, ObdComm.OUTPUT_METHOD.OM_SINGLE_LINE_FAST);

                        m_CtrlMainForm.UpdateLoggingView();
                        SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        // analyze answers
                        ObdComm.AnswerDescription AnswerDescription = new ObdComm.AnswerDescription();
                        // The stopwatch is not restarted in PROCESS, so OBD_TIMEOUT_LOGGING is
                        // counted from the moment the request was sent.
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerDescription))
                        {
                            // The expected answer length depends on the table config number: 77
                            // bytes from config 5 upward and 76 below. The raw length handed to
                            // the logger is three times that, for example 77 gives 231.
                            int ExpLen = m_EcuTableConfigNr >= 5? 77 : 76;
                            int ExpRawLen = ExpLen * 3;
                            
                            // A valid sample answer has mode 0x90, which is the request mode 0x50
                            // plus the 0x40 positive-response offset. It must also have PID 0x30
                            // and exactly the expected length.
                            if (AnswerDescription.AnswerMode == (0x50 + 0x40) &&
                                AnswerDescription.AnswerPID == 0x30 &&
                                AnswerDescription.AnswerLength  == ExpLen)
                            {
                                // Only a valid sample promotes the save state; retries and
                                // timeouts leave it unchanged.
                                PromoteSaveState();
                                string LastSampleTimeStamp = "";
                                // GetLastTC08Samples fills the timestamp stored with this row and
                                // returns a delay that is checked against
                                // PICOTECH_MAX_SAMPLE_DELAY below.
                                long TC08Delay = m_PicoTech.GetLastTC08Samples(ref LastSampleTimeStamp);
                                if (!(m_ObdLogger.AddRawObdDataRowAndAddTimestamp(AnswerDescription.RawObdAnswer, 
                                                                                  LastSampleTimeStamp, 
                                                                                  ExpRawLen)))
                                {
                                    // A row the logger rejects is counted as invalid, but the step
                                    // still ends normally and the next sample follows.
                                    m_NrOfInvalidSamples++;
                                }

                                // The TC-08 delay matters only when m_TC08Enabled is set; a delay
                                // at or above PICOTECH_MAX_SAMPLE_DELAY then yields
                                // RP_TC08_TIMEOUT, although the OBD row has already been added.
                                if (!m_TC08Enabled || TC08Delay < PICOTECH_MAX_SAMPLE_DELAY)
                                {
                                    Retval = RetvalProcess.RP_SUCCEEDED;
                                }
                                else
                                {
                                    Retval = RetvalProcess.RP_TC08_TIMEOUT;
                                }
                                // Returning to INIT after every outcome makes the next call send a
                                // fresh request.
                                SubState = SUB_STATE.INIT;
                            }
                            else if (AnswerDescription.AnswerLength == 3)
                            {
                                // Besides resetting the interface, a 3-byte answer sets
                                // m_ObdConnectionWasLost and restarts slow OBD logging through the
                                // main form, stopping it before starting it again.
                                m_NrOfRetries++;

                                // Sometimes, the ECU does not answer.
                                // Retry ObdConnection.
                                m_ObdPort.ResetInterface();
                                m_ObdConnectionWasLost = true;
                                m_CtrlMainForm.StopSlowObdLogging();
                                m_CtrlMainForm.StartSlowObdLogging();
                                SubState = SUB_STATE.INIT;

                                Retval = RetvalProcess.RP_SUCCEEDED;
                            }
                            else
                            {
                                m_NrOfRetries++;

                                // Receive length does not match but is also not 3.
                                // Probably between samples but can also indicate
                                // broken link. Retry.
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;

                                Retval = RetvalProcess.RP_SUCCEEDED;
                            }
                        }
                        else if (m_AppIsClosing)
                        {
                            // App closing is tested before the logging timeout here, the reverse
                            // of the order used when reading tables.
                            SubState = SUB_STATE.INIT;
                            Retval = RetvalProcess.RP_APP_CLOSING;
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT_LOGGING)
                        {
                            // This path uses OBD_TIMEOUT_LOGGING rather than OBD_TIMEOUT and, like
                            // the other retry paths, reports RP_SUCCEEDED.
                            m_NrOfRetries++;

                            // Sometimes, ECU does not react since timer timeout occurred during the 
                            // ongoing reception; as a result, the protocol busses are out of sync.
                            // Retry.
                            m_ObdPort.ResetInterface(); 
                            SubState = SUB_STATE.INIT;

                            Retval = RetvalProcess.RP_SUCCEEDED;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetLogDataFromEcu " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            return Retval;
        }

        public bool CC_StartTech2Logging()
        {
            // Queues the Tech2 logging activation only when the logger's timer starts, and returns
            // true only in that case. If the timer does not start, or an exception occurs (shown
            // in a message box), nothing is queued and false is returned.
            bool Retval = false;
            try
            {
                if (m_ObdLogger.StartLoggingTimer())
                {
                    CycleCommand tCommand = new CycleCommand();
                    tCommand.m_Command = CycleCommand.CYCLE_COMMAND.CC_ACTIVATE_TECH2_LOGGING;
                    m_CycleCommand.Enqueue(tCommand);
                    Retval = true;
                }
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: StartTech2Logging" + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return Retval;
        }

        public void CC_WriteLabelledCellsToEcu()
        {
            try
            {
                // Nothing is sent to the ECU here; the request is only placed on m_CycleCommand,
                // and no result is returned to the caller.
                CycleCommand tCommand = new CycleCommand();
                tCommand.m_Command = CycleCommand.CYCLE_COMMAND.CC_WRITE_LABELLED_CELLS_TO_ECU;
                m_CycleCommand.Enqueue(tCommand);
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: WriteLabelledCellsToEcu " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private RetvalProcess WriteLabelledCellsToEcu()
        {
            // REQUEST issues every labelled-cell write through WriteAllLabeledCellsToEcu, whose
            // return value becomes the number of answers to wait for. PROCESS then lets
            // ProcessCommandOutput check the answers against 0x24 on each call until it reports a
            // final result. With nothing to write, the step succeeds in the same call without
            // entering PROCESS.
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;
            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        // start first command
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;

                    case SUB_STATE.REQUEST:
                        // start of command requirement
                        m_ProgressText = m_Str.ProgressProcessingCells;
                        m_ProgressValue = 0;
                        m_ProgressMax = WriteAllLabeledCellsToEcu();

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        if (m_ProgressMax != 0)
                        {
                            SubState = SUB_STATE.PROCESS;
                        }
                        else
                        {
                            SubState = SUB_STATE.INIT;
                            Retval = RetvalProcess.RP_SUCCEEDED;
                        }
                        break;

                    case SUB_STATE.PROCESS:
                        // A result outside the three cases, such as RP_PROCESSING, matches
                        // nothing, so Retval stays RP_PROCESSING and SubState stays at PROCESS for
                        // the next call.
                        switch (ProcessCommandOutput(0x24))
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                // Cells marked as busy are promoted to written only after every
                                // answer has arrived. On error or timeout they fall back to not
                                // written, so a later write sends them again.
                                PromoteAllCellsWriteState(DataTable.CellWriteState.WTE_BUSY_WRITING_TO_ECU, DataTable.CellWriteState.WTE_WRITTEN_TO_ECU);
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_SUCCEEDED;
                                break;

                            case RetvalProcess.RP_ERROR:
                                PromoteAllCellsWriteState(DataTable.CellWriteState.WTE_BUSY_WRITING_TO_ECU, DataTable.CellWriteState.WTE_NOT_WRITTEN_TO_ECU);
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_ERROR;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                PromoteAllCellsWriteState(DataTable.CellWriteState.WTE_BUSY_WRITING_TO_ECU, DataTable.CellWriteState.WTE_NOT_WRITTEN_TO_ECU);
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_OBD_TIMEOUT;
                                break;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: WriteLabelledCellsToEcu " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            return Retval;
        }

        /// <summary>
        /// Compares the generic parameters RAM table with the FLASH table entry by entry and returns
        /// true at the first difference. The loop bound is the column count of the RAM table.
        /// </summary>
        private bool CheckIfParametersChanged()
        {
            bool RetVal = false;

            for (int idx = 0; idx < m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].m_NrCols; idx++)
            {
                // Only row 0 of each table is compared; a difference in any other row is not seen.
                int NewParameterValue = m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].m_TableData[0, idx];
                int OldParameterValue = m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_FLASH].m_TableData[0, idx];

                if (NewParameterValue != OldParameterValue)
                {
                    RetVal = true;
                    break;
                }
            }

            return RetVal;
        }

        private bool CheckTech2License()
        {
            // The log license is validated against m_VinNr through m_Util, and the result is
            // returned unchanged.
            return m_Util.ValidateLogLicense(m_VinNr);
        }

        private RetvalProcess GetTech2SampleFromEcu()
        {
            // Takes one Tech2 sample per pass with the 2101 request. A valid answer has mode 0x61,
            // PID 0x01 and exactly 230 bytes, and its raw form is passed to the logger with length
            // 690, three times 230. Every other outcome except app closing or an exception resets
            // the interface, counts a retry and returns RP_SUCCEEDED.
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;
            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        // start first command
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;

                    case SUB_STATE.REQUEST:
                        // start of command requirement
                        m_ProgressText = m_Str.ProgressLogging;
                        m_ProgressValue = 0;
                        m_ProgressMax = 1;

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();
                        m_ObdPort.WriteCommandToEcu("2101", ObdComm.CHECK_METHOD.CM_MODE_PID, ObdComm.OUTPUT_METHOD.OM_SINGLE_LINE_FAST);

                        m_CtrlMainForm.UpdateLoggingView();
                        SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        // analyze answers
                        ObdComm.AnswerDescription AnswerDescription = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerDescription))
                        {
                            if (AnswerDescription.AnswerMode == (0x21 + 0x40) &&
                                AnswerDescription.AnswerPID == 0x1 &&
                                AnswerDescription.AnswerLength == 230)
                            {
                                // Valid Tech2 samples set SS_DATA_LOGGED_FROM_ECU directly instead
                                // of going through PromoteSaveState, as the OBD log path does.
                                SetSaveState(SAVE_STATE.SS_DATA_LOGGED_FROM_ECU);
                                if (!(m_ObdLogger.AddRawTech2DataRowAndAddTimestamp(AnswerDescription.RawObdAnswer,
                                                                                    690)))
                                {
                                    m_NrOfInvalidSamples++;
                                }

                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_SUCCEEDED;
                            }
                            else
                            {
                                m_NrOfRetries++;

                                // ECU does not react sometimes.
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_SUCCEEDED;
                            }
                        }
                        else if (m_AppIsClosing)
                        {
                            SubState = SUB_STATE.INIT;
                            Retval = RetvalProcess.RP_APP_CLOSING;
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT_LOGGING)
                        {
                            m_NrOfRetries++;
                            
                            // ECU does not react sometimes.
                            m_ObdPort.ResetInterface();
                            SubState = SUB_STATE.INIT;
                            Retval = RetvalProcess.RP_SUCCEEDED;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetTech2SampleFromEcu " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            return Retval;
        }

        private RetvalProcess GetEngineEngineRpm(ref int anEngineRpm)
        {
            // Sends mode 01 PID 0C and accepts an answer with mode 0x41, PID 0x0C and length 6 as
            // the engine speed reply. A mismatched answer resets the interface and counts a retry.
            // It returns RP_SUCCEEDED without assigning anEngineRpm, so callers must not read
            // RP_SUCCEEDED alone as proof that the value was set.
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;
            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        // start first command
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;

                    case SUB_STATE.REQUEST:
                        // start of command requirement
                        m_ProgressText = m_Str.ProgressCheckIfEngineRunning;
                        m_ProgressValue = 0;
                        m_ProgressMax = 1;

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();
                        // This request is written without an output method argument, unlike the
                        // logging requests, which pass OM_SINGLE_LINE_FAST.
                        m_ObdPort.WriteCommandToEcu("01 0C", ObdComm.CHECK_METHOD.CM_MODE_PID);

                        SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        // analyze answers
                        ObdComm.AnswerDescription AnswerDescription = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerDescription))
                        {
                            if (AnswerDescription.AnswerMode == (0x40 + 0x01) &&
                                AnswerDescription.AnswerPID == 0x0C &&
                                AnswerDescription.AnswerLength == 6)
                            {
                                anEngineRpm = 123;
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_SUCCEEDED;
                            }
                            else
                            {
                                m_NrOfRetries++;

                                // ECU does not react.
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_SUCCEEDED;
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                        {
                            m_ProgressText = "";
                            SubState = SUB_STATE.INIT;

                            Retval = RetvalProcess.RP_OBD_TIMEOUT;
                        }
                        else if (m_AppIsClosing)
                        {
                            m_ProgressText = "Closing...";
                            SubState = SUB_STATE.INIT;

                            Retval = RetvalProcess.RP_APP_CLOSING;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetEngineEngineRpm " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            return Retval;
        }

        private RetvalProcess WriteDataToRam(uint StartAddress, ushort StartOffset, ushort SectorSize)
        {
            // Writes one sector of the bin file into ECU RAM. REQUEST sends every write command
            // through WriteBinFileToRam and keeps its count as the number of answers to await, and
            // PROCESS waits on ProcessCommandOutput with 0x23. A missing bin file or an empty
            // sector gives a count of 0 and immediate success.
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;
            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        // start first command
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;

                    case SUB_STATE.REQUEST:
                        // start of command requirement
                        m_ProgressText = m_Str.ProgressCopyDataToEcu;
                        m_ProgressValue = 0;
                        m_ProgressMax = WriteBinFileToRam(StartAddress, StartOffset, SectorSize);

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        if (m_ProgressMax != 0) SubState = SUB_STATE.PROCESS;
                        else
                        {
                            SubState = SUB_STATE.INIT;
                            Retval = RetvalProcess.RP_SUCCEEDED;
                        }
                        break;

                    case SUB_STATE.PROCESS:
                        // RAM writes and header writes share the 0x23 answer check. While answers
                        // are still awaited the state stays at PROCESS for the next call.
                        switch (ProcessCommandOutput(0x23))
                        {
                            // Any other result from ProcessCommandOutput leaves Retval at
                            // RP_PROCESSING and SubState at PROCESS, so the step keeps waiting on
                            // later calls.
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
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: WriteDataToRam " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            return Retval;
        }

        /// <summary>
        /// Reads SectorSize bytes of the bin file from StartOffset and sends them to RAM at
        /// StartAddress in 5023 write commands, address then data bytes, as the table headers are
        /// written. Returns the number of commands sent; 0 without a bin file.
        /// </summary>
        private int WriteBinFileToRam(uint StartAddress, ushort StartOffset, ushort SectorSize)
        {
            // Each command carries at most four data bytes. For example, StartAddress 0x1000 with
            // SectorSize 10 sends three commands, at 0x1000, 0x1004 and 0x1008, carrying 4, 4 and
            // 2 bytes.
            const int BYTES_PER_COMMAND = 4;
            int NrOfCommands = 0;

            if (m_BinReader == null) return 0;

            // The seek is absolute from the start of the file, and the ushort parameter limits the
            // reachable offset to 65535.
            m_BinReader.BaseStream.Seek(StartOffset, System.IO.SeekOrigin.Begin);
            // ReadBytes can return fewer than SectorSize bytes near the end of the file; the loop
            // runs on Data.Length, so only the bytes actually read are sent.
            byte[] Data = m_BinReader.ReadBytes(SectorSize);

            for (int i = 0; i < Data.Length; i += BYTES_PER_COMMAND)
            {
                // Only the low 16 bits of the address are written, as four hex digits. For
                // example, StartAddress 0x1FFFC with i = 4 gives 0x20000, which is written as
                // 0000.
                string Cmd = "5023 " + ((StartAddress + i) & 0xFFFF).ToString("X4") + " ";
                // Data bytes are appended as two hex digits each, with no separators; the last
                // command may hold fewer than four bytes.
                for (int j = i; j < Math.Min(i + BYTES_PER_COMMAND, Data.Length); j++)
                    Cmd += Data[j].ToString("X2");

                m_ObdPort.WriteCommandToEcu(Cmd, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                // The returned count equals the number of commands sent, and WriteDataToRam uses
                // it as the number of answers to wait for.
                NrOfCommands++;
            }
            return NrOfCommands;
        }

        private bool CheckSoftwareVersion()
        {
            // Both the functionality number and the table config number must lie in 4 to 29
            // inclusive. For example, 4 and 29 pass, while a 3 or a 30 in either one fails.
            bool SwVersionIsOk = false;

            if ((m_EcuFunctionalityNr >= 4) && (m_EcuTableConfigNr >= 4) &&
                (m_EcuFunctionalityNr  < 30) && (m_EcuTableConfigNr  < 30))
            {
                SwVersionIsOk = true;
            }


            return SwVersionIsOk;
        }

        private RetvalProcess ReadMilStateAndNrOfErrorCodes()
        {
            // Sends mode 01 PID 01. On an answer with mode 0x41 and PID 0x01 it appends the first
            // data byte, as two hex digits, to m_ErrorCodeDescription, so 0x83 becomes "83". The
            // answer length is not checked. A mismatched answer resets the interface and returns
            // RP_SUCCEEDED without adding anything.
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;
            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;

                    case SUB_STATE.REQUEST:
                        // start of command requirement
                        m_ProgressText = m_Str.ProgressFetchMil;
                        // Here the command is written before the progress fields are set and the
                        // stopwatch restarts, so OBD_TIMEOUT counts from slightly after the send.
                        m_ObdPort.WriteCommandToEcu("0101", ObdComm.CHECK_METHOD.CM_MODE_PID);

                        m_ProgressValue = 0;
                        m_ProgressMax = 1;

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();
                        SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        // analyze answers
                        ObdComm.AnswerDescription AnswerDescription = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerDescription))
                        {
                            if (AnswerDescription.AnswerMode == (0x40 + 0x01) &&
                                AnswerDescription.AnswerPID == 0x1)
                            {
                                // first data byte contains MIL and number of error bytes.
                                // 0x80 = mil is on
                                // 0x7f = number of error codes
                                m_ErrorCodeDescription.Add(AnswerDescription.Answer[2].ToString("X2"));

                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_SUCCEEDED;
                            }
                            else
                            {
                                m_NrOfRetries++;

                                // Sometimes, ECU does not react.
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                Retval = RetvalProcess.RP_SUCCEEDED;
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                        {
                            m_ProgressText = "";
                            SubState = SUB_STATE.INIT;

                            Retval = RetvalProcess.RP_OBD_TIMEOUT;
                        }
                        else if (m_AppIsClosing)
                        {
                            m_ProgressText = "Closing...";
                            SubState = SUB_STATE.INIT;

                            Retval = RetvalProcess.RP_APP_CLOSING;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ReadMilStateAndNrOfErrorCodes " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            return Retval;
        }

        private RetvalProcess UnlockExtraFunctionlity()
        {
            // Sends a fixed command with CM_NO_CHECK and expects a reply with mode 0x90 and PID
            // 0x8F. Unlike the logging steps, any other answer ends with RP_ERROR rather than a
            // retry. The timeout is a fixed 2000 ms instead of OBD_TIMEOUT.
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;
            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        // start first command
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;

                    case SUB_STATE.REQUEST:
                        // start of command requirement
                        m_ProgressText = ".....";
                        m_ObdPort.WriteCommandToEcu("508F 11 22 33 44 9B", ObdComm.CHECK_METHOD.CM_NO_CHECK);

                        m_ProgressValue = 0;
                        m_ProgressMax = 1;

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();
                        SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        // analyze answers
                        ObdComm.AnswerDescription AnswerDescription = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerDescription))
                        {
                            if (AnswerDescription.AnswerMode == (0x50 + 0x40) && 
                                AnswerDescription.AnswerPID  == 0x8F)
                            {
                                Retval = RetvalProcess.RP_SUCCEEDED;
                            }
                            else
                            {
                                Retval = RetvalProcess.RP_ERROR;
                            }
                            // SubState returns to INIT after any answer, whether or not it
                            // matched.
                            SubState = SUB_STATE.INIT;
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > 2000)
                        {
                            m_ProgressText = "";
                            SubState = SUB_STATE.INIT;
                            Retval = RetvalProcess.RP_OBD_TIMEOUT;
                        }
                        else if (m_AppIsClosing)
                        {
                            m_ProgressText = "Closing...";
                            SubState = SUB_STATE.INIT;
                            Retval = RetvalProcess.RP_APP_CLOSING;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: UTE " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            return Retval;
        }

        private RetvalProcess WriteTableHeadersToEcu()
        {
            // Follows the same flow as WriteDataToRam. WriteAllTableHeaders sends the header
            // writes and returns how many answers to expect, and ProcessCommandOutput checks them
            // against 0x23 until it gives a final result. A count of 0 succeeds at once without
            // entering PROCESS.
            RetvalProcess Retval = RetvalProcess.RP_PROCESSING;
            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        // start first command
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;

                    case SUB_STATE.REQUEST:
                        // start of command requirement
                        m_ProgressText = m_Str.ProgressWritingTableHeaders;
                        m_ProgressValue = 0;
                        m_ProgressMax = WriteAllTableHeaders();

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        if (m_ProgressMax != 0) SubState = SUB_STATE.PROCESS;
                        else
                        {
                            SubState = SUB_STATE.INIT;
                            Retval = RetvalProcess.RP_SUCCEEDED;
                        }
                        break;

                    case SUB_STATE.PROCESS:
                        // Header answers are checked with the same 0x23 code as the RAM data
                        // writes. Results other than success, error or timeout keep the step in
                        // PROCESS with RP_PROCESSING.
                        switch (ProcessCommandOutput(0x23))
                        {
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
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: WriteTableHeadersToEcu " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                Retval = RetvalProcess.RP_ERROR;
            }

            return Retval;
        }
    }
}
