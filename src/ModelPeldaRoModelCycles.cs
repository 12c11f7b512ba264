/*
 * Runs all communication with the ECU as a state machine with one step per call of
 * MainCycleStateMachineWorker. Each step runs the code for the current m_CycleState, usually one
 * ECU operation that returns a RetvalProcess, and then picks the next state from that result.
 * Commands wait in the m_CycleCommand queue until the idle state sees them. Before a command runs,
 * a check chain runs: connect, read VIN, check identity, unlock the interface, check pair state
 * and software version, then the licence flags. Three commands skip that chain when the port is
 * already open. Each command then runs its own states, which share m_ActualCommand, m_ModelMode,
 * m_InternalLoggingMode and the ECU status fields, and most failures end in CS_RESET_ALL.
 */
namespace PeldaRo
{
    using System;
    using System.Windows.Forms;
    using System.Diagnostics;

    internal partial class Model
    {
        /// <summary>
        /// Runs the handler for the current m_CycleState and then refreshes the progress bar. The
        /// caller has to call it again and again for a sequence to move on. Only the Tech2 logging
        /// check runs a second handler in the same call, through goto case. If a step throws, the
        /// catch block shows the exception and does not touch m_CycleState. The next call then
        /// picks up from whatever value the field held when the exception was thrown.
        /// </summary>
        private void MainCycleStateMachineWorker()
        {
            try
            {
                ObdComm.AnswerDescription a = new ObdComm.AnswerDescription();

                // Each handler either writes the next state or, for a RetvalProcess value it does
                // not list, leaves m_CycleState unchanged, so the same step runs again on the next
                // call. Most states handle results the same way: RP_ERROR shows a dialog,
                // RP_OBD_TIMEOUT calls ObdTimout, and RP_APP_CLOSING shows nothing. All three then
                // move to CS_RESET_ALL.
                switch (m_CycleState)
                {
#region CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT
                    // Restores the idle display before the queue is checked again. Most successful
                    // sequences end here, and CS_RESET_ALL also passes through here. Because of
                    // that, the wait cursor and progress value are reset after failures as well as
                    // after successes.
                    case CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT:
                        m_ProgressText = "...";
                        m_ProgressValue = 0;

                        // Clears the wait cursor that the idle state sets when it takes up a
                        // command. Without this step, the cursor would stay busy after a finished
                        // sequence.
                        m_CtrlMainForm.UseWaitCursor = false;
                        m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND;
                        break;
#endregion
                    
#region CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND
                    // Idle state that waits for a queued command. While the queue is empty,
                    // nothing changes here, so each call only checks the count and refreshes the
                    // progress bar.
                    case CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND:
                        if (m_CycleCommand.Count != 0)
                        {
                            // Set as soon as a command is seen. It stays on through the whole
                            // connect and check chain until REINIT clears it.
                            m_CtrlMainForm.UseWaitCursor = true;

                            // A closed port always leads through CONNECT_TO_ECU and the full check
                            // chain. An open port lets the command type decide whether the chain
                            // can be skipped.
                            if (m_ObdPort.IsPortOpen() == true)
                            {
                                // Peek, not Dequeue: the command stays in the queue while the
                                // chain runs. It is removed only in CS_MCC_EXECUTE_MASTER_COMMAND,
                                // so a reset during the chain drops it together with every other
                                // queued command.
                                switch (m_CycleCommand.Peek().m_Command)
                                {
                                    // These three commands go straight to execution when the port
                                    // is open and no lost connection was recorded. Example: a
                                    // second CC_SEND_CUSTOM_COMMAND after a successful one reaches
                                    // EXECUTE in the next call. If m_ObdConnectionWasLost is true,
                                    // the same command first runs GET_VIN and the rest of the
                                    // chain once.
                                    case CycleCommand.CYCLE_COMMAND.CC_SEND_CUSTOM_COMMAND:
                                    case CycleCommand.CYCLE_COMMAND.CC_START_SLOW_OBD_LOGGING:
                                    case CycleCommand.CYCLE_COMMAND.CC_WRITE_LABELLED_CELLS_TO_ECU:
                                        if (m_ObdConnectionWasLost == true)
                                        {
                                            // The flag is cleared here, before the chain runs, not
                                            // after the chain succeeds. This method never sets it
                                            // back to true.
                                            m_ObdConnectionWasLost = false;
                                            m_CycleState = CYCLE_STATE.CS_MCC_GET_VIN;
                                        }
                                        else
                                            m_CycleState = CYCLE_STATE.CS_MCC_EXECUTE_MASTER_COMMAND;
                                        break;

                                    // Every other command, including sync, programming, flashing
                                    // and the logging modes, repeats the full check chain each
                                    // time it is taken from the queue.
                                    default:
                                        m_CycleState = CYCLE_STATE.CS_MCC_GET_VIN;
                                        break;
                                }
                            }
                            else
                                m_CycleState = CYCLE_STATE.CS_MCC_CONNECT_TO_ECU;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_MCC_CONNECT_TO_ECU    
                    // Opens the OBD interface with InitObdInterface(0, true). On success the check
                    // chain starts at GET_VIN. On failure the port is closed and the state machine
                    // resets, which empties the queue, so the command that caused the connect is
                    // lost and has to be queued again.
                    case CYCLE_STATE.CS_MCC_CONNECT_TO_ECU:
                        m_ProgressText = m_Str.ProgressConnecting;

                        if (m_ObdPort.InitObdInterface(0, true) == true)
                        {
                            m_CycleState = CYCLE_STATE.CS_MCC_GET_VIN;
                            m_DisplayProblemConnetingMessage = true;
                        }
                        else
                        {
                            if (m_DisplayProblemConnetingMessage == true)
                            {
                                m_DisplayProblemConnetingMessage = false;
                            }

                            // Closing the port before the reset matters because CS_RESET_ALL
                            // reinitialises the interface only when IsPortOpen returns true. If
                            // the port reports closed after this call, the reset does not try to
                            // initialise again.
                            m_ObdPort.CloseObdPort();
                            m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_MCC_GET_VIN
                    // First step of the check chain. Only RP_SUCCEEDED moves on to the identity
                    // check. Every other listed result ends in a reset, which drops the command
                    // that was peeked in the idle state.
                    case CYCLE_STATE.CS_MCC_GET_VIN:
                        switch (GetEcuVinNr())
                        {

                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_MCC_CHECK_LICENSE_MSG;
                                break;
                                
                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingVin, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);                             
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                // ObdTimout(true) is the usual timeout handling in this method.
                                // The unlock step, the Tech2 licence fallback, the silent licence
                                // check and slow-log sampling pass false instead. What the
                                // argument changes is decided inside ObdTimout.
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
        
                            // A closing application leads to a reset with no dialog, so nothing
                            // waits for user input at that point.
                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_MCC_CHECK_LICENSE_MSG
                    // Checks the identity of the ECU. RP_SUCCEEDED continues to unlocking the
                    // interface. RP_NOT_IMPLEMENTED does not count as a failure; it leads to the
                    // Tech2 licence check instead.
                    case CYCLE_STATE.CS_MCC_CHECK_LICENSE_MSG:
                        switch (CheckEcuIdentity())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_MCC_UNLOCK_OBD_INTERFACE;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.ModelMessage_InvalidLicenseKey, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                // The counter in m_Util goes up only for an RP_ERROR from
                                // CheckEcuIdentity. Timeouts and application closing leave it
                                // unchanged.
                                m_Util.m_NumberOfTries++;
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                                
                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            // When the identity check is not implemented for this ECU, a valid
                            // Tech2 licence sends the flow into the Tech2 logging states. That
                            // path skips unlock, pair state, version check, the silent licence
                            // check and EXECUTE_MASTER_COMMAND. Without such a licence, the flow
                            // takes the timeout path with ObdTimout(false).
                            case RetvalProcess.RP_NOT_IMPLEMENTED:
                                if (CheckTech2License() == true)
                                    m_CycleState = CYCLE_STATE.CS_T2L_CHECK_TECH2_LOGGING_LICENSE;
                                else
                                {
                                    ObdTimout(false);
                                    m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                }
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_MCC_UNLOCK_OBD_INTERFACE
                    // Unlocks the OBD interface. RP_ERROR and RP_OBD_TIMEOUT are handled the same
                    // way here, through ObdTimout(false) with no dialog of its own.
                    case CYCLE_STATE.CS_MCC_UNLOCK_OBD_INTERFACE:
                        switch (UnlockObdInterface())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_MCC_CHECK_PAIR_STATE;
                                break;

                            case RetvalProcess.RP_ERROR:
                            case RetvalProcess.RP_OBD_TIMEOUT: 
                                ObdTimout(false);                   
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_MCC_CHECK_PAIR_STATE
                    // Reads the pair state from the ECU. RP_NOT_IMPLEMENTED is treated as
                    // incompatible software: the user is told, the port is closed and the flow
                    // resets.
                    case CYCLE_STATE.CS_MCC_CHECK_PAIR_STATE:
                        switch (GetPairStateFromEcu())
                        {
                            case RetvalProcess.RP_NOT_IMPLEMENTED:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogSoftwareNotCompatible, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                m_ObdPort.CloseObdPort();
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_SUCCEEDED:
                                // Only EPS_PAIRED lets the chain go on to the software version
                                // check. Any m_PairState value not listed here leaves the state
                                // unchanged, so GetPairStateFromEcu runs again on the next call.
                                switch (m_PairState)
                                {
                                    case ECU_PAIR_STATE.EPS_NOT_PAIRED_YET:
                                        // The port is closed with no message, so the next command
                                        // starts again from CONNECT_TO_ECU.
                                        m_ObdPort.CloseObdPort();
                                        m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                        break;

                                    case ECU_PAIR_STATE.EPS_PAIRED:
                                        m_CycleState = CYCLE_STATE.CS_MCC_CHECK_ECU_SOFTWARE_VERSION;
                                        break;

                                    case ECU_PAIR_STATE.EPS_UNLOCKED_READY_FOR_UPDATE:
                                        m_ObdPort.CloseObdPort();
                                        m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                        break;
                                }
                                break;

                            // For the pair-state read, a failed reply and a timeout both go
                            // through ObdTimout(true) without a separate dialog.
                            case RetvalProcess.RP_ERROR: 
                            case RetvalProcess.RP_OBD_TIMEOUT: 
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
        
                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_MCC_CHECK_ECU_SOFTWARE_VERSION
                    // Reads the ECU software version and then asks CheckSoftwareVersion whether it
                    // is compatible. A readable but incompatible version is shown to the user, the
                    // port is closed and the flow resets.
                    case CYCLE_STATE.CS_MCC_CHECK_ECU_SOFTWARE_VERSION:
                        switch (GetEcuSoftwareVersion())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 

                                if (CheckSoftwareVersion() == true)
                                    m_CycleState = CYCLE_STATE.CS_MCC_SILENT_LICNCE_CHECK;
                                else
                                {
                                    m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogSoftwareNotCompatible, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    m_ObdPort.CloseObdPort();
                                    m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                }
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemRetreivingSoftwareVersion + a.Answer[4], m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_MCC_SILENT_LICNCE_CHECK
                    // Sends nothing to the ECU. It only reads two flags held in m_Util, which this
                    // method never sets. Both must be true before the queued command runs.
                    // Otherwise the chain ends through ObdTimout(false) and a reset.
                    case CYCLE_STATE.CS_MCC_SILENT_LICNCE_CHECK:
                        if (m_Util.m_ValidFullLicense == true && m_Util.m_EcuValidated == true)
                        {                               
                            m_CycleState = CYCLE_STATE.CS_MCC_EXECUTE_MASTER_COMMAND;
                        }
                        else
                        {
                            ObdTimout(false);
                            m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_MCC_EXECUTE_MASTER_COMMAND
                    // Every command that is actually executed passes through here, whether it came
                    // through the check chain or took the shortcut in the idle state.
                    case CYCLE_STATE.CS_MCC_EXECUTE_MASTER_COMMAND:
                        // The command is taken off the queue only at this point. m_ActualCommand
                        // keeps it for later states: the custom command text, the state after the
                        // fuel-trim read, and where the write-cells step returns to all depend on
                        // it.
                        m_ActualCommand = m_CycleCommand.Dequeue();

                        // Maps each command to the first state of its sequence. Some of these
                        // sequences start by syncing the model first, and they check m_ModelMode
                        // themselves before doing so.
                        switch (m_ActualCommand.m_Command)
                        {
                            case CycleCommand.CYCLE_COMMAND.CC_SEND_CUSTOM_COMMAND: // Send command
                                m_CycleState = CYCLE_STATE.CS_SCC_SEND_STANDARD_OBD_COMMAND;
                                break;

                            case CycleCommand.CYCLE_COMMAND.CC_SYNC_ECU_INTO_PC: // Model sync with ECU requested
                                m_CycleState = CYCLE_STATE.CS_EIP_GET_SENSOR_VALUES; 
                                break;

                            case CycleCommand.CYCLE_COMMAND.CC_SYNC_PC_INTO_ECU: // ECU programming requested
                                m_CycleState = CYCLE_STATE.CS_PIE_SWITCH_ECU_TO_PROGRAMMING_MODE;
                                break;

                            case CycleCommand.CYCLE_COMMAND.CC_PROCESS_MEASUREMENTS_CLOSED_LOOP: // Tune issue "Write labbeled cells to RAM tables" requested
                                m_CycleState = CYCLE_STATE.CS_PMC_GET_ECU_STATE;
                                break;

                            case CycleCommand.CYCLE_COMMAND.CC_FLASH_RAM_TABLES: // Tune issue "Flash RAM tables" requested
                                m_CycleState = CYCLE_STATE.CS_FRT_GET_ECU_STATE;
                                break;

                            case CycleCommand.CYCLE_COMMAND.CC_INTERNAL_LOGGING_OFF: // Switch off internal logging requested
                                m_CycleState = CYCLE_STATE.CS_ILMO_SWITCH_INTERNAL_LOGGING_OFF;
                                break;

                            // The closed-loop locked mode starts by clearing the data the ECU has
                            // already logged. Only then does it switch the ECU's internal logging
                            // mode.
                            case CycleCommand.CYCLE_COMMAND.CC_INTERNAL_LOGGING_CLOSED_LOOP_LOCKED: // Internal closed loop mode requested
                                m_CycleState = CYCLE_STATE.CS_ILMCL_CLEAR_INTERNAL_LOGGED_DATA;
                                break;

                            // Reads the power-measurement tables first and then joins the
                            // power-measurement path at CS_ILMPM_SYNC_FIRST, the same state that
                            // CC_INTERNAL_LOGGING_POWER_MEASUREMENT starts from.
                            case CycleCommand.CYCLE_COMMAND.CC_GET_POWER_MEASUREMENT_DATA_FROM_ECU: // Get internal log power measurement requested
                                m_CycleState = CYCLE_STATE.CS_ILMPM_GET_LOGGED_DATA_FROM_ECU;
                                break;

                            case CycleCommand.CYCLE_COMMAND.CC_INTERNAL_LOGGING_POWER_MEASUREMENT: // Internal power measurement requested
                                m_CycleState = CYCLE_STATE.CS_ILMPM_SYNC_FIRST;
                                break;

                            case CycleCommand.CYCLE_COMMAND.CC_INTERNAL_LOGGING_IGNITION_AND_KNOCK: // Internal ignition and knock measurement requested
                                m_CycleState = CYCLE_STATE.CS_ILMIK_CLEAR_INTERNAL_LOGGED_DATA;
                                break;

                            case CycleCommand.CYCLE_COMMAND.CC_START_SLOW_OBD_LOGGING: // Slow OBD logging requested
                                m_CycleState = CYCLE_STATE.CS_SOL_INIT_SLOW_OBD_LOGGING;
                                break;

                            case CycleCommand.CYCLE_COMMAND.CC_STOP_SLOW_OBD_LOGGING: // Stop logging requested
                                m_CycleState = CYCLE_STATE.CS_SOL_STOP_SLOW_OBD_LOGGING;
                                break;

                            case CycleCommand.CYCLE_COMMAND.CC_GET_ERROR_CODES_FROM_ECU: // Get error codes from ECU requested
                                m_CycleState = CYCLE_STATE.CS_REC_GET_ERROR_CODES;
                                break;

                            // Sampling starts here only if m_Tech2LoggingActivated is already
                            // true. Otherwise the check state sends the flow straight back to
                            // idle.
                            case CycleCommand.CYCLE_COMMAND.CC_ACTIVATE_TECH2_LOGGING: // Activate Tech2 logging requested
                                m_CycleState = CYCLE_STATE.CS_T2L_CHECK_IF_TECH2_LOGGING_ACTIVATED;
                                break;

                            case CycleCommand.CYCLE_COMMAND.CC_WRITE_LABELLED_CELLS_TO_ECU: // Tune issue "Write labbeled cells to ECU" requested
                                m_CycleState = CYCLE_STATE.CS_WMC_WRITE_LABELLED_CELLS_TO_ECU;
                                break;

                            case CycleCommand.CYCLE_COMMAND.CC_REPAIR_TABLE_HEADERS:
                                m_CycleState = CYCLE_STATE.CS_REPAIR_UNLOCK_EXTRA_FUNCTIONILTY;
                                break;

                            // In release builds the assert does nothing, so an unknown command
                            // leaves the state at EXECUTE and the next call takes the next queued
                            // command.
                            default:
                                Debug.Assert(false);
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_SCC_SEND_STANDARD_OBD_COMMAND
                    // Sends the text stored with the command as a standard OBD request. On success
                    // it goes straight back to idle, with no sync of the model.
                    case CYCLE_STATE.CS_SCC_SEND_STANDARD_OBD_COMMAND:
                        switch (WriteStandardObdCommandToEcu(m_ActualCommand.m_CustomObdCommand))
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemProcessingCommand, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT: 
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;                  
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_EIP_GET_SENSOR_VALUES
                    // First step of syncing the model from the ECU. The sync runs in this order:
                    // sensors, software version, error codes, system monitors, ECU status,
                    // optional switch to programming mode, tables, fuel trims. Besides
                    // CC_SYNC_ECU_INTO_PC, it is also entered whenever slow logging, writing cells
                    // or power measurement finds the model not synced.
                    case CYCLE_STATE.CS_EIP_GET_SENSOR_VALUES:
                        switch (GetEcuSensorValues())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CycleState = CYCLE_STATE.CS_EIP_GET_ECU_VERSION;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingSensors + a.Answer[ERROR_IDX], m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT: 
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_EIP_GET_ECU_VERSION
                    // Repeats the compatibility check inside the sync. This sync can be entered
                    // directly from the logging and write states without going through the check
                    // chain.
                    case CYCLE_STATE.CS_EIP_GET_ECU_VERSION:
                        switch (GetEcuSoftwareVersion())
                        {
                            case RetvalProcess.RP_SUCCEEDED:

                                if (CheckSoftwareVersion() == true)
                                    m_CycleState = CYCLE_STATE.CS_EIP_GET_ERROR_CODES;
                                else
                                {
                                    m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogSoftwareNotCompatible, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    m_ObdPort.CloseObdPort();
                                    m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                }
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingSoftwareVersion + a.Answer[ERROR_IDX], m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_EIP_GET_ERROR_CODES
                    // Reads the stored error codes as part of the sync. Any failure ends the whole
                    // sync with a reset.
                    case CYCLE_STATE.CS_EIP_GET_ERROR_CODES:
                        switch (ReadErrorCodes())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CycleState = CYCLE_STATE.CS_EIP_GET_SYSTEM_MONITOR_STATES;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingErrorCodes + a.Answer[ERROR_IDX], m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT: 
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_EIP_GET_SYSTEM_MONITOR_STATES
                    // Reads the state of the system monitors. Success continues to the ECU status
                    // read that decides how the tables are fetched.
                    case CYCLE_STATE.CS_EIP_GET_SYSTEM_MONITOR_STATES:
                        switch (GetSystemMonitorsState())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CycleState = CYCLE_STATE.CS_EIP_GET_ECU_STATE;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingSystemMonitor, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_EIP_GET_ECU_STATE
                    // The order of these tests matters. m_FlashTablesInPlace takes precedence over
                    // the RAM-table flag. Example: m_FlashTablesInPlace = 0 and m_RamTablesEnabled
                    // = 1 switch to programming mode before reading tables. With
                    // m_RamTablesEnabled = 0 the tables are read directly.
                    case CYCLE_STATE.CS_EIP_GET_ECU_STATE:
                        switch (GetEcuState())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                if (m_FlashTablesInPlace != 0)
                                    m_CycleState = CYCLE_STATE.CS_FLASH_TABLES_CHECK;
                                else if (m_RamTablesEnabled != 0)
                                    m_CycleState = CYCLE_STATE.CS_EIP_SWITCH_ECU_TO_PROGRAMMING_MODE;
                                else if (m_RamTablesEnabled == 0)
                                    m_CycleState = CYCLE_STATE.CS_EIP_REQUEST_TABLES_FROM_ECU;
                                else
                                    Debug.Assert(false);
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingEcuStatus + a.Answer[ERROR_IDX], m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_EIP_SWITCH_ECU_TO_PROGRAMMING_MODE
                    // Switches the ECU to programming mode within the sync. This is only needed
                    // when the ECU status showed RAM tables enabled.
                    case CYCLE_STATE.CS_EIP_SWITCH_ECU_TO_PROGRAMMING_MODE:
                        switch (SwitchEcuToProgrammingMode())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_EIP_REQUEST_TABLES_FROM_ECU;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemSwitchingProgramMode + a.Answer[ERROR_IDX], m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_EIP_REQUEST_TABLES_FROM_ECU
                    // The braces give requestedTables its own scope. Without them, the local
                    // variable would share one scope with every other case section of the switch.
                    case CYCLE_STATE.CS_EIP_REQUEST_TABLES_FROM_ECU:
                        {
                        REQUESTED_TABLES requestedTables;
                        // Closed-loop, locked closed-loop and ignition/knock logging read
                        // FLASH_RAM_INTERNAL. Power measurement reads FLASH_RAM_POWER_MEASUREMENT.
                        // Any other mode, including logging off, reads FLASH_RAM.
                        switch (m_InternalLoggingMode)
                        {
                            case INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOGGING:
                            case INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING:
                            case INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING:
                                requestedTables = REQUESTED_TABLES.FLASH_RAM_INTERNAL; break;
                            case INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT:
                                requestedTables = REQUESTED_TABLES.FLASH_RAM_POWER_MEASUREMENT; break;
                            default:
                                requestedTables = REQUESTED_TABLES.FLASH_RAM; break;
                        }
                        switch (GetMapTablesFromEcu(requestedTables))
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                // The model counts as synced once the tables are in. If the
                                // fuel-trim read then fails, CS_RESET_ALL sets it back to
                                // MM_NEEDS_TOBE_SYNCED.
                                m_ModelMode = MODEL_MODE.MM_SYNCED;
                                m_CycleState = CYCLE_STATE.CS_EIP_REQUEST_FUEL_TRIMS;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemProcessingTables, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT: 
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING: // If application is closing, bail out
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
                        }
#endregion

#region CYCLE_STATE.CS_EIP_REQUEST_FUEL_TRIMS
                    // Last step of the sync. After updating the view, it goes back to the command
                    // that started the sync. Example: a CC_START_SLOW_OBD_LOGGING on a model that
                    // is not synced reaches CS_SOL_INIT_SLOW_OBD_LOGGING again, which now starts
                    // logging because m_ModelMode is MM_SYNCED.
                    case CYCLE_STATE.CS_EIP_REQUEST_FUEL_TRIMS:
                        switch (GetEcuFuelTrims())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_ProgressText = m_Str.ProgressReady;
                                // Marks measurements as not yet processed for the newly loaded
                                // tables, before the view is rebuilt from the model.
                                m_MeasurementsProcessed = false;
                                m_CtrlMainForm.ModelHasChanged_AUM_ALL_INIT();

                                // CC_GET_POWER_MEASUREMENT_DATA_FROM_ECU is not listed here, so if
                                // a sync was needed on that path, the flow ends idle instead of
                                // clearing logged data.
                                if (m_ActualCommand.m_Command == CycleCommand.CYCLE_COMMAND.CC_START_SLOW_OBD_LOGGING)
                                {
                                    m_CycleState = CYCLE_STATE.CS_SOL_INIT_SLOW_OBD_LOGGING;
                                }
                                else if (m_ActualCommand.m_Command == CycleCommand.CYCLE_COMMAND.CC_WRITE_LABELLED_CELLS_TO_ECU)
                                {
                                    m_CycleState = CYCLE_STATE.CS_WMC_WRITE_LABELLED_CELLS_TO_ECU;
                                }
                                else if (m_ActualCommand.m_Command == CycleCommand.CYCLE_COMMAND.CC_INTERNAL_LOGGING_POWER_MEASUREMENT)
                                    m_CycleState = CYCLE_STATE.CS_ILMPM_CLEAR_INTERNAL_LOGGED_DATA;
                                else
                                    m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            // A failed fuel-trim read resets with no dialog of its own.
                            case RetvalProcess.RP_ERROR:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_PIE_SWITCH_ECU_TO_PROGRAMMING_MODE
                    // First step of programming from the PC into the ECU. It switches to
                    // programming mode, reads the flash tables, marks the cells that differ,
                    // writes them, then asks whether to make the changes permanent.
                    case CYCLE_STATE.CS_PIE_SWITCH_ECU_TO_PROGRAMMING_MODE:
                        switch (SwitchEcuToProgrammingMode())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_PIE_REQUEST_FLASH_TABLES_FROM_ECU;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemSwitchingProgramMode + a.Answer[ERROR_IDX], m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_PIE_GET_ERROR_CODES
                    // Reads error codes before programming and asks the user whether to go on if
                    // any are found. With no error codes the flow continues without a question,
                    // because Answer starts as Yes.
                    case CYCLE_STATE.CS_PIE_GET_ERROR_CODES:
                        // Declared directly in the switch section with no braces. Its name is
                        // therefore in scope for the whole switch, and no other section may
                        // declare a local called Answer.
                        DialogResult Answer = DialogResult.Yes;

                        switch (ReadErrorCodes())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CtrlMainForm.ModelHasChanged_AUM_ALL();

                                // The dialog is shown only when m_ErrorCodeDescription has
                                // entries. Answering No resets the flow, which also drops anything
                                // still queued.
                                if (m_ErrorCodeDescription.Count != 0)                                                                              
                                    Answer = m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogErrorCodesFound, m_Str.MsgTitleQuestion, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                                if (Answer == DialogResult.Yes)
                                    m_CycleState = CYCLE_STATE.CS_PIE_REQUEST_FLASH_TABLES_FROM_ECU;
                                else
                                    m_CycleState = CYCLE_STATE.CS_RESET_ALL; 
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingErrorCodes + a.Answer[ERROR_IDX], m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        
                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_PIE_REQUEST_FLASH_TABLES_FROM_ECU
                    // Reads only the flash tables. The following labelling step compares them with
                    // the RAM data to decide which cells need writing.
                    case CYCLE_STATE.CS_PIE_REQUEST_FLASH_TABLES_FROM_ECU:
                        switch (GetMapTablesFromEcu(REQUESTED_TABLES.FLASH))
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_PIE_LABEL_CELLS_FOR_WRITING_TO_ECU;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemProcessingTables, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_PIE_LABEL_CELLS_FOR_WRITING_TO_ECU
                    // Marks every cell where RAM and flash differ. This step returns no result, so
                    // the flow always moves on to writing in the same call.
                    case CYCLE_STATE.CS_PIE_LABEL_CELLS_FOR_WRITING_TO_ECU:
                        LabelDiffBetweenRamAndFlashForWriting();
                        m_CycleState = CYCLE_STATE.CS_PIE_WRITE_LABELED_CELLS_TO_ECU_RAM_TABLES;
                        break;
#endregion

#region CYCLE_STATE.CS_PIE_WRITE_LABELED_CELLS_TO_ECU_RAM_TABLES
                    // Writes only the cells marked by the previous step.
                    case CYCLE_STATE.CS_PIE_WRITE_LABELED_CELLS_TO_ECU_RAM_TABLES:
                        switch (WriteLabelledCellsToEcu())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CtrlMainForm.ModelHasChanged_AUM_ALL();
                                // The model is marked synced after a successful write, because the
                                // ECU RAM now matches what the PC holds.
                                m_ModelMode = MODEL_MODE.MM_SYNCED;
                                m_CycleState = CYCLE_STATE.CS_PIE_CHECK_IF_PARAMETERS_ARE_CHANGED;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemUpdatingCell, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_PIE_CHECK_IF_PARAMETERS_ARE_CHANGED
                    // This state only asks. When CheckIfParametersChanged is true and the user
                    // answers Yes, MakeDataPermanent on the form handles the rest. Either way,
                    // this state sends the flow back to idle.
                    case CYCLE_STATE.CS_PIE_CHECK_IF_PARAMETERS_ARE_CHANGED:
                        if (CheckIfParametersChanged() == true)
                        {
                            if (m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogFirstProgramECU, m_Str.MsgTitleQuestion, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                m_CtrlMainForm.MakeDataPermanent();
                            }
                        }
                        m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;                       
                        break;
#endregion
                      
#region CYCLE_STATE.CS_FLASH_TABLES_CHECK
                    // Reached from the sync, flash and closed-loop status checks whenever
                    // m_FlashTablesInPlace is nonzero. It shows the corrupt-header message and
                    // goes to REINIT, not CS_RESET_ALL, so the queue and m_ModelMode are kept.
                    case CYCLE_STATE.CS_FLASH_TABLES_CHECK:
                        m_CtrlMainForm.MessageBoxWrapper(m_Str.DailogTableHeadersCorrupt, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // REINIT, the next state, overwrites m_ProgressText on the following call.
                        // This text therefore shows only for the progress update at the end of
                        // this call.
                        m_ProgressText = m_Str.DailogTableHeadersCorrupt;
                        m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;                       
                        break;
#endregion

#region CYCLE_STATE.CS_FRT_GET_ECU_STATE
                    // Checks the ECU status before flashing RAM tables, in this order: tables
                    // already in flash, then RAM tables still enabled, then nothing modified.
                    // Example: m_RamTablesEnabled = 0 with m_RamTablesModified = 3 goes on to
                    // flashing. The same status with m_RamTablesModified = 0 shows "no
                    // differences" and resets.
                    case CYCLE_STATE.CS_FRT_GET_ECU_STATE:
                        switch (GetEcuState())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                if (m_FlashTablesInPlace != 0)
                                    m_CycleState = CYCLE_STATE.CS_FLASH_TABLES_CHECK;
                                else if (m_RamTablesEnabled != 0)
                                {
                                    m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogEcuNotInProgrammingMode, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                }                                 
                                else if (m_RamTablesModified == 0)
                                {
                                    m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogNoDifferencesFound, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    m_CycleState = CYCLE_STATE.CS_RESET_ALL;       
                                }                                  
                                else
                                {
                                    m_CycleState = CYCLE_STATE.CS_FRT_FLASH_RAM_TABLES;
                                }                                    
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingEcuStatus + a.Answer[ERROR_IDX], m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;    
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_FRT_FLASH_RAM_TABLES
                    // m_ErrorNr is passed by ref, and on RP_ERROR its value is appended to the
                    // dialog text.
                    case CYCLE_STATE.CS_FRT_FLASH_RAM_TABLES:
                        switch (FlashRamTablesIntoEcu(ref m_ErrorNr))
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_FRT_REQUEST_TABLES_FROM_ECU;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogFlashingFailedDiffEcuInternal + m_ErrorNr, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);                                    
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            // On a timeout during flashing, the flow does not reset. It drops the
                            // current command and the queue, reinitialises the interface with
                            // FLASH_WAIT_DELAY if the port is open, and closes m_BinReader. It
                            // then still reads the tables back, so the check states decide whether
                            // the flash worked.
                            case RetvalProcess.RP_OBD_TIMEOUT:
                                m_ActualCommand = null;

                                while (m_CycleCommand.Count != 0)
                                    m_CycleCommand.Dequeue();

                                // Each reinitialisation runs only if IsPortOpen is still true at
                                // that moment. This path uses Model.FLASH_WAIT_DELAY where the
                                // general reset uses 0.
                                if (m_ObdPort.IsPortOpen())
                                    m_ObdPort.InitObdInterface(Model.FLASH_WAIT_DELAY, true);

                                if (m_ObdPort.IsPortOpen())                                    
                                    m_ObdPort.InitObdInterface(Model.FLASH_WAIT_DELAY, true);

                                if (m_BinReader != null)
                                    m_BinReader.Close();

                                // m_ModelMode is not changed here, unlike in CS_RESET_ALL. The
                                // table read that follows sets it to MM_SYNCED on success.
                                m_CycleState = CYCLE_STATE.CS_FRT_REQUEST_TABLES_FROM_ECU;                    
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_FRT_REQUEST_TABLES_FROM_ECU
                    // Reads the tables back after flashing so they can be checked. With internal
                    // logging off only FLASH is read. In any other logging mode FLASH_RAM_INTERNAL
                    // is read, so the logged data comes back as well.
                    case CYCLE_STATE.CS_FRT_REQUEST_TABLES_FROM_ECU:
                        switch (GetMapTablesFromEcu((m_InternalLoggingMode == INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF) ? REQUESTED_TABLES.FLASH : REQUESTED_TABLES.FLASH_RAM_INTERNAL))
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_ModelMode = MODEL_MODE.MM_SYNCED;
                                m_CycleState = CYCLE_STATE.CS_FRT_REQUEST_FUEL_TRIMS;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemProcessingTables, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            // A timeout while reading back shows a "reading failed" warning
                            // instead of going through ObdTimout, then resets.
                            case RetvalProcess.RP_OBD_TIMEOUT:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogReadingEcuFailed, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING: // If application is closing, bail out
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_FRT_REQUEST_FUEL_TRIMS
                    // Reads the fuel trims after flashing, before the check. A failure resets with
                    // no dialog.
                    case CYCLE_STATE.CS_FRT_REQUEST_FUEL_TRIMS:
                        switch (GetEcuFuelTrims())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CycleState = CYCLE_STATE.CS_FRT_VERIFY_TABLES;
                                break;

                            // As in the sync, RP_ERROR from the fuel-trim read shows no message.
                            case RetvalProcess.RP_ERROR:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_FRT_VERIFY_TABLES
                    // Checks the flash by reading the ECU status again and comparing checksums.
                    case CYCLE_STATE.CS_FRT_VERIFY_TABLES:
                        switch (GetEcuState())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 

                                // The order of these tests matters. First, any RAM table still
                                // marked modified means the ECU did not take the data. Next, the
                                // MD5 of the flash tables read back is compared with
                                // m_RamTablesMd5ChecksumBeforeMakingPermanent, which this method
                                // never sets. Last, the RAM copy is compared with the same
                                // checksum. Only if all three agree is success reported.
                                if (m_RamTablesModified != 0)
                                    m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogFlashingFailedDiffEcuInternal, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                else if (m_Util.CompareMd5Checksum(m_RamTablesMd5ChecksumBeforeMakingPermanent, m_Util.MD5CheckFlashTables(ref m_TableArray, DataTable.TableChecksumType.TT_CHECKSUM_TABLE_FLASH)) == false)
                                    m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogFlashingFailedDiffEcu, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                else if (m_Util.CompareMd5Checksum(m_RamTablesMd5ChecksumBeforeMakingPermanent, m_Util.MD5CheckFlashTables(ref m_TableArray, DataTable.TableChecksumType.TT_CHECKSUM_TABLE_RAM)) == false)
                                    m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogFlashingFailedDiffPc, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                else
                                    m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogEcuProgrammedSuccessfully, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);

                                // Every outcome of the check, good or bad, refreshes the view and
                                // goes to REINIT rather than resetting.
                                m_CtrlMainForm.ModelHasChanged_AUM_ALL();
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingEcuStatus + a.Answer[ERROR_IDX], m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMO_SWITCH_INTERNAL_LOGGING_OFF
                    // Asks the ECU to turn internal logging off. The local m_InternalLoggingMode
                    // changes only after the ECU confirms, so a failure keeps the old mode for the
                    // next table selection.
                    case CYCLE_STATE.CS_ILMO_SWITCH_INTERNAL_LOGGING_OFF:
                        switch (ActivateInternalLogMode(INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF))
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF;
                                m_CycleState = CYCLE_STATE.CS_ILMC_SET_ALTERNATIVE_MIL_MODE_TO_DEFAULT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMC_SET_ALTERNATIVE_MIL_MODE_TO_DEFAULT
                    // Puts the alternative MIL mode back to its default to match logging off. The
                    // confirmation dialog is shown only after both steps succeed.
                    case CYCLE_STATE.CS_ILMC_SET_ALTERNATIVE_MIL_MODE_TO_DEFAULT:
                        switch (SetAlternativeMilMode(INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF))
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CtrlMainForm.ModelHasChanged_AUM_ALL();
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogEcuReturnedToNormalMode, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMCL_CLEAR_INTERNAL_LOGGED_DATA
                    // Clears the logged data first, so closed-loop logging starts from empty
                    // tables.
                    case CYCLE_STATE.CS_ILMCL_CLEAR_INTERNAL_LOGGED_DATA:
                        switch (ClearInternalLoggedData())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CycleState = CYCLE_STATE.CS_ILMCL_ACTIVATE_INTERNAL_LOG_MODE_CLOSED_LOOP_LOCKED;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMCL_ACTIVATE_INTERNAL_LOG_MODE_CLOSED_LOOP_LOCKED
                    case CYCLE_STATE.CS_ILMCL_ACTIVATE_INTERNAL_LOG_MODE_CLOSED_LOOP_LOCKED:
                        // The ECU is sent ILM_CLOSED_LOOP_LOGGING, while the local mode becomes
                        // ILM_CLOSED_LOOP_LOCKED_LOGGING. The MIL step that follows and later
                        // table reads use the local value. Both values select FLASH_RAM_INTERNAL
                        // when tables are read in the sync.
                        switch (ActivateInternalLogMode(INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOGGING))
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING;
                                m_CycleState = CYCLE_STATE.CS_ILMCL_SET_ALTERNATIVE_MIL_MODE_TO_OPEN_CLOSED_LOCKED_COUNT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMCL_SET_ALTERNATIVE_MIL_MODE_TO_OPEN_CLOSED_LOCKED_COUNT
                    case CYCLE_STATE.CS_ILMCL_SET_ALTERNATIVE_MIL_MODE_TO_OPEN_CLOSED_LOCKED_COUNT:
                        // Sets the MIL mode for locked closed-loop logging. Success refreshes the
                        // view and tells the user logging is active.
                        switch (SetAlternativeMilMode(INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING))
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CtrlMainForm.ModelHasChanged_AUM_ALL();
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogInternalClosedLoopLoggingActive, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMIK_CLEAR_INTERNAL_LOGGED_DATA
                    // The ignition and knock path has the same shape as the closed-loop path:
                    // clear the logged data, switch the logging mode, then set the MIL mode.
                    case CYCLE_STATE.CS_ILMIK_CLEAR_INTERNAL_LOGGED_DATA:
                        switch (ClearInternalLoggedData())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CycleState = CYCLE_STATE.CS_ILMIK_ACTIVATE_INTERNAL_LOG_MODE_IGNITION_AND_KNOCK;
                                break;

                            case RetvalProcess.RP_ERROR: 
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMIK_ACTIVATE_INTERNAL_LOG_MODE_IGNITION_AND_KNOCK
                    case CYCLE_STATE.CS_ILMIK_ACTIVATE_INTERNAL_LOG_MODE_IGNITION_AND_KNOCK:
                        // Here the same value is sent to the ECU and stored locally, and it is
                        // stored only after the ECU confirms.
                        switch (ActivateInternalLogMode(INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING))
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING;
                                m_CycleState = CYCLE_STATE.CS_ILMIK_SET_ALTERNATIVE_MIL_MODE_TO_IGNITION_AND_KNOCK;
                                break;

                            case RetvalProcess.RP_ERROR: 
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMIK_SET_ALTERNATIVE_MIL_MODE_TO_IGNITION_AND_KNOCK
                    case CYCLE_STATE.CS_ILMIK_SET_ALTERNATIVE_MIL_MODE_TO_IGNITION_AND_KNOCK:
                        // Last step of ignition and knock logging. Success refreshes the view and
                        // shows the activation message before going back to idle.
                        switch (SetAlternativeMilMode(INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING))
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CtrlMainForm.ModelHasChanged_AUM_ALL();
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogInternalIgnitionAndKnockLoggingActive, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_ERROR: 
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMPM_GET_LOGGED_DATA_FROM_ECU
                    // Reads only the power-measurement tables from the ECU. A failed read is
                    // reported with an information icon, not an error icon, before the reset.
                    case CYCLE_STATE.CS_ILMPM_GET_LOGGED_DATA_FROM_ECU:
                        switch (GetMapTablesFromEcu(REQUESTED_TABLES.POWER_MEASUREMENT))
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_ILMPM_SYNC_FIRST;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingLoggedData, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMPM_SYNC_FIRST
                    // Only MM_NOT_SYNCED starts a sync from here. CS_RESET_ALL leaves
                    // MM_NEEDS_TOBE_SYNCED, which fails this test, so after a reset the path goes
                    // straight to clearing logged data. The slow-logging start instead tests for
                    // anything other than MM_SYNCED.
                    case CYCLE_STATE.CS_ILMPM_SYNC_FIRST:
                        if ( m_ModelMode == MODEL_MODE.MM_NOT_SYNCED )
                        {
                            // Empties the logger's array before the sync, then enters the sync at
                            // the sensor read. After the fuel trims are read,
                            // CC_INTERNAL_LOGGING_POWER_MEASUREMENT goes on to
                            // CS_ILMPM_CLEAR_INTERNAL_LOGGED_DATA.
                            m_ObdLogger.ClearArray();
                            m_CycleState = CYCLE_STATE.CS_EIP_GET_SENSOR_VALUES;
                        }
                        else
                        {
                            m_CycleState = CYCLE_STATE.CS_ILMPM_CLEAR_INTERNAL_LOGGED_DATA;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMPM_CLEAR_INTERNAL_LOGGED_DATA
                    // Clears the ECU's logged data before power-measurement logging is switched
                    // on.
                    case CYCLE_STATE.CS_ILMPM_CLEAR_INTERNAL_LOGGED_DATA:
                        switch (ClearInternalLoggedData())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_ILMPM_ACTIVATE_INTERNAL_LOG_MODE_POWER_MEASUREMENT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMPM_ACTIVATE_INTERNAL_LOG_MODE_POWER_MEASUREMENT
                    case CYCLE_STATE.CS_ILMPM_ACTIVATE_INTERNAL_LOG_MODE_POWER_MEASUREMENT:
                        switch (ActivateInternalLogMode(INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT))
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                // The local mode is set only after the ECU confirms. Later table
                                // reads use it to pick FLASH_RAM_POWER_MEASUREMENT.
                                m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT;
                                m_CycleState = CYCLE_STATE.CS_ILMPM_SET_ALTERNATIVE_MIL_MODE_POWER_MEASUREMENT;
                                break;

                            case RetvalProcess.RP_ERROR: 
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_ILMPM_SET_ALTERNATIVE_MIL_MODE_POWER_MEASUREMENT
                    case CYCLE_STATE.CS_ILMPM_SET_ALTERNATIVE_MIL_MODE_POWER_MEASUREMENT:
                        switch (SetAlternativeMilMode(INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT))
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CtrlMainForm.ModelHasChanged_AUM_ALL();
                                // The two message parts are joined with Environment.NewLine into
                                // one dialog, shown after the MIL mode is set.
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogPrePowerMeasurementMessage1 + System.Environment.NewLine + m_Str.DialogPrePowerMeasurementMessage2, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_ERROR: 
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_PMC_GET_ECU_STATE
                    // The closed-loop processing path checks only m_FlashTablesInPlace. Unlike the
                    // flash path, it does not look at whether RAM tables are enabled or modified.
                    case CYCLE_STATE.CS_PMC_GET_ECU_STATE:
                        switch (GetEcuState())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                if (m_FlashTablesInPlace != 0)
                                    m_CycleState = CYCLE_STATE.CS_FLASH_TABLES_CHECK;
                                else
                                    m_CycleState = CYCLE_STATE.CS_PMC_SWITCH_ECU_TO_PROGRAMMING_MODE;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingEcuStatus + a.Answer[ERROR_IDX], m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_PMC_SWITCH_ECU_TO_PROGRAMMING_MODE
                    // Switches to programming mode before the flash tables are read and the marked
                    // cells written.
                    case CYCLE_STATE.CS_PMC_SWITCH_ECU_TO_PROGRAMMING_MODE:
                        switch (SwitchEcuToProgrammingMode())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_PMC_REQUEST_FLASH_TABLES_FROM_ECU;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemSwitchingProgramMode + a.Answer[ERROR_IDX], m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_PMC_REQUEST_FLASH_TABLES_FROM_ECU
                    // Reads the flash tables so the cells marked for writing can be written
                    // against current ECU data.
                    case CYCLE_STATE.CS_PMC_REQUEST_FLASH_TABLES_FROM_ECU:
                        switch (GetMapTablesFromEcu(REQUESTED_TABLES.FLASH))
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_PMC_WRITE_LABELED_CELLS_TO_ECU;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemProcessingTables, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_PMC_WRITE_LABELED_CELLS_TO_ECU
                    // Writes the marked cells. This path skips
                    // LabelDiffBetweenRamAndFlashForWriting, so it writes whatever cells are
                    // already marked.
                    case CYCLE_STATE.CS_PMC_WRITE_LABELED_CELLS_TO_ECU:
                        switch (WriteLabelledCellsToEcu())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_PMC_RESET_ECU_FUEL_TRIMS;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemUpdatingCell, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_PMC_RESET_ECU_FUEL_TRIMS
                    // After the cells are written, the ECU fuel trims are reset so the next
                    // measurement does not start from old corrections.
                    case CYCLE_STATE.CS_PMC_RESET_ECU_FUEL_TRIMS:
                        switch (SetEcuFuelTrims(ECU_FUELTRIMS.RESET_FUEL_TRIMS))
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CycleState = CYCLE_STATE.CS_PMC_CLEAR_INTERNAL_LOGGING_TABLES;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemResetFuelTrims, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_PMC_CLEAR_INTERNAL_LOGGING_TABLES
                    // Last step of closed-loop processing. It clears the internal logging tables,
                    // then tells the user a new measurement can start.
                    case CYCLE_STATE.CS_PMC_CLEAR_INTERNAL_LOGGING_TABLES:
                        switch (ClearInternalLoggedData())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CtrlMainForm.ModelHasChanged_AUM_ALL();
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogReadyForNewMeasurement, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                // Marks the model synced only after every step of the path has
                                // succeeded. A failure at any earlier step ends in the reset's
                                // MM_NEEDS_TOBE_SYNCED.
                                m_ModelMode = MODEL_MODE.MM_SYNCED;
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemClearingTables, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_SOL_INIT_SLOW_OBD_LOGGING
                    // Logging needs a synced model. Any other m_ModelMode clears the logger array
                    // and runs the sync first. After the fuel trims are read, the sync comes back
                    // here because m_ActualCommand is still CC_START_SLOW_OBD_LOGGING.
                    case CYCLE_STATE.CS_SOL_INIT_SLOW_OBD_LOGGING:
                        if ( m_ModelMode != MODEL_MODE.MM_SYNCED )
                        {
                            m_ObdLogger.ClearArray();
                            m_CycleState = CYCLE_STATE.CS_EIP_GET_SENSOR_VALUES;
                        }
                        else
                        {
                            // Starts or resumes the logger, then enters the loop that alternates
                            // between checking for commands and taking samples.
                            m_ObdLogger.StartResumeSlowObdLogging(); 
                            m_CycleState = CYCLE_STATE.CS_SOL_CHECK_FOR_OTHER_COMMANDS;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_SOL_CHECK_FOR_OTHER_COMMANDS
                    // The slow-logging loop runs one state per call: check for commands, take a
                    // sample, and repeat. It ends when the logger reports stopped. The idle state
                    // does not run during this loop, so queued commands are handled only here.
                    case CYCLE_STATE.CS_SOL_CHECK_FOR_OTHER_COMMANDS:
                        if (m_CycleCommand.Count > 0)
                        {
                            // The command is taken into a local variable, not m_ActualCommand. The
                            // write-cells state therefore still sees the logging command and
                            // returns to this loop.
                            CycleCommand tmpCycleCommand = m_CycleCommand.Dequeue();

                            switch (tmpCycleCommand.m_Command)
                            {
                                case CycleCommand.CYCLE_COMMAND.CC_WRITE_LABELLED_CELLS_TO_ECU: // Tune issue "Write labbeled cells to ECU" requested
                                    m_CycleState = CYCLE_STATE.CS_WMC_WRITE_LABELLED_CELLS_TO_ECU;
                                    break;

                                // Every other queued command is removed and dropped with a
                                // message, and sampling carries on. This includes
                                // CC_STOP_SLOW_OBD_LOGGING. Here the loop stops only when
                                // IsSlowObdLoggingStopped returns true.
                                default:
                                    m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogCommandNotPossible, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    m_CycleState = CYCLE_STATE.CS_SOL_GET_SLOW_OBD_LOG_SAMPLE;
                                    break;
                            }
                        }
                        else if (m_ObdLogger.IsSlowObdLoggingStopped() == true)
                        {
                            // Checked only when no command is waiting. Once the logger reports
                            // stopped, the loop ends in REINIT.
                            m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                        }
                        else
                            m_CycleState = CYCLE_STATE.CS_SOL_GET_SLOW_OBD_LOG_SAMPLE;
                        break;
#endregion

#region CYCLE_STATE.CS_SOL_GET_SLOW_OBD_LOG_SAMPLE
                    // Takes one log sample per call. After each good sample the logger's stop flag
                    // is checked again, so a stop takes effect within one call.
                    case CYCLE_STATE.CS_SOL_GET_SLOW_OBD_LOG_SAMPLE:
                        switch (GetLogDataFromEcu())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 

                                if (m_ObdLogger.IsSlowObdLoggingStopped() == true)                  
                                    m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                else
                                    m_CycleState = CYCLE_STATE.CS_SOL_CHECK_FOR_OTHER_COMMANDS;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingSensors, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                                                    
                            case RetvalProcess.RP_OBD_TIMEOUT:
                                // A timeout while sampling uses ObdTimout(false), unlike most ECU
                                // steps.
                                ObdTimout(false);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            // RP_TC08_TIMEOUT is handled only in this state and gets its own
                            // communication error message.
                            case RetvalProcess.RP_TC08_TIMEOUT:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.MsgErrorCommunicationTC08Body, m_Str.MsgErrorCommunicationErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion
                    
#region CYCLE_STATE.CS_SOL_STOP_SLOW_OBD_LOGGING
                    // Stops the logger directly, with no ECU request and no result to check.
                    case CYCLE_STATE.CS_SOL_STOP_SLOW_OBD_LOGGING:
                        m_ProgressText = m_Str.ProgressStopLogging;
                        m_ObdLogger.StopSlowObdLogging();
                        // The stop text is cleared in the same call, so the progress update at the
                        // end of this call sees an empty text.
                        m_ProgressText = "";
                        m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                        break;
#endregion
                 
#region CYCLE_STATE.CS_FNT_WRITE_TABLE_SECTOR_TO_RAM
                    // First step of writing a table sector. The whole sector, from offset 0 and
                    // m_RamTableSectorSize long, is written to the ECU RAM at
                    // m_RamTablesStartAddressRam. It is then checked in RAM, flashed, and checked
                    // in flash.
                    case CYCLE_STATE.CS_FNT_WRITE_TABLE_SECTOR_TO_RAM:
                        switch (WriteDataToRam(m_RamTablesStartAddressRam, 0, m_RamTableSectorSize))
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_FNT_CHECK_TABLE_SECTOR_IN_RAM;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemFlashingTables, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_FNT_CHECK_TABLE_SECTOR_IN_RAM
                    case CYCLE_STATE.CS_FNT_CHECK_TABLE_SECTOR_IN_RAM:
                        // Checks the sector just written in RAM before anything is flashed, so bad
                        // RAM data never reaches flash.
                        switch (CheckDataInECU(m_RamTablesStartAddressRam, m_RamTableSectorSize, 128)) 
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_FNT_FLASH_TABLE_SECTOR;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemCopyToEcuFailed, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_FNT_FLASH_TABLE_SECTOR
                    case CYCLE_STATE.CS_FNT_FLASH_TABLE_SECTOR:
                        // RP_SUCCEEDED alone does not end the flash here. m_ErrorNr, filled
                        // through ref, is read as an ECU_ERRORS value as well.
                        switch (FlashRamTablesIntoEcu(ref m_ErrorNr))
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                // EE_NO_ERROR and EE_RAM_TABLES_NOT_CHANGED both count as success
                                // and go on to checking flash. Any other code is appended to the
                                // error dialog, and the flow resets.
                                switch ((ObdComm.ECU_ERRORS)m_ErrorNr)
	                            {
                                    case ObdComm.ECU_ERRORS.EE_NO_ERROR:
                                    case ObdComm.ECU_ERRORS.EE_RAM_TABLES_NOT_CHANGED:
                                        m_CycleState = CYCLE_STATE.CS_FNT_CHECK_TABLE_SECTOR_IN_FLASH;
                                        break;

                                    default:
                                        m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemFlashingTables + m_ErrorNr, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);                                    
                                        m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                        break;
	                            }
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemFlashingTables + m_ErrorNr, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogReadingEcuFailed, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_FNT_CHECK_TABLE_SECTOR_IN_FLASH
                    case CYCLE_STATE.CS_FNT_CHECK_TABLE_SECTOR_IN_FLASH:
                        // Checks the sector again, this time at m_RamTablesStartAddressFlash. Only
                        // a match here leads to the success message.
                        switch (CheckDataInECU(m_RamTablesStartAddressFlash, m_RamTableSectorSize, 128)) 
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogFlashingSuccessful, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);                             
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogFlashingFailedDiff, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.MsgErrorCommunicationErrorBody, m_Str.MsgErrorCommunicationErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;                  
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;                           
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_REC_GET_ERROR_CODES
                    // Handles a request to read error codes. The view is refreshed after the codes
                    // are read and again after the monitors, so partial results show even if the
                    // second step fails.
                    case CYCLE_STATE.CS_REC_GET_ERROR_CODES:
                        switch (ReadErrorCodes())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CtrlMainForm.ModelHasChanged_AUM_ALL();
                                m_CycleState = CYCLE_STATE.CS_REC_GET_SYSTEM_MONITOR_STATES;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingErrorCodes, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_REC_GET_SYSTEM_MONITOR_STATES
                    // Second step of the error-code request. Success sends the flow back to idle.
                    case CYCLE_STATE.CS_REC_GET_SYSTEM_MONITOR_STATES:  
                        switch (GetSystemMonitorsState())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CtrlMainForm.ModelHasChanged_AUM_ALL();
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingSystemMonitor, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_SIT_INJECTOR_DURATION
                    // Injector test setup runs in this order: duration, cylinder selection, sample
                    // count. Each value comes from a field that must be filled before this state
                    // is entered.
                    case CYCLE_STATE.CS_SIT_INJECTOR_DURATION:
                        switch (SetInjectorDuration(m_InjectorDuration) )
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CycleState = CYCLE_STATE.CS_SIT_INJECTOR_TEST_SELECTION;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingSystemMonitor, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion
                  
#region CYCLE_STATE.CS_SIT_INJECTOR_TEST_SELECTION
                    // Sends m_InjectorTestSelection. Only success moves on to sending the sample
                    // count.
                    case CYCLE_STATE.CS_SIT_INJECTOR_TEST_SELECTION:
                        switch (SetInjectorSelection(m_InjectorTestSelection) )
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CycleState = CYCLE_STATE.CS_SIT_INJECTOR_TEST_START;      
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingSystemMonitor, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion
                   
#region CYCLE_STATE.CS_SIT_INJECTOR_TEST_START
                    // Sending the sample count is the last setup step. Success goes straight back
                    // to idle.
                    case CYCLE_STATE.CS_SIT_INJECTOR_TEST_START:
                        switch (SetInjectorSampleCount(m_InjectorSampleCount) )
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingSystemMonitor, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion
                    
#region CYCLE_STATE.CS_SIT_INJECTOR_STATE
                    // Reads the injector test state once and then goes idle. Reading it again
                    // means entering this state again.
                    case CYCLE_STATE.CS_SIT_INJECTOR_STATE:
                        switch (GetInjectorTestState() )
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingSystemMonitor, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_WMC_WRITE_LABELLED_CELLS_TO_ECU
                    // Writing labelled cells needs a synced model. Example: m_ActualCommand is
                    // CC_WRITE_LABELLED_CELLS_TO_ECU and m_ModelMode is MM_NEEDS_TOBE_SYNCED. The
                    // sync runs, the fuel-trim step sends the flow back here, the write runs, and
                    // the flow ends in REINIT.
                    case CYCLE_STATE.CS_WMC_WRITE_LABELLED_CELLS_TO_ECU:
                        if (m_ModelMode == MODEL_MODE.MM_SYNCED)
                        {
                            switch (WriteLabelledCellsToEcu())
                            {
                                case RetvalProcess.RP_SUCCEEDED:
                                    // After a write made as a standalone command, the flow goes
                                    // idle. A write taken from the queue inside the logging loop
                                    // leaves m_ActualCommand on the logging command, so it goes
                                    // back to the logging loop check instead.
                                    if (m_ActualCommand.m_Command != CycleCommand.CYCLE_COMMAND.CC_WRITE_LABELLED_CELLS_TO_ECU)
                                    {
                                        m_CycleState = CYCLE_STATE.CS_SOL_CHECK_FOR_OTHER_COMMANDS;
                                    }
                                    else
                                        m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                    break;

                                case RetvalProcess.RP_ERROR:
                                    m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemUpdatingCell, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                    break;

                                case RetvalProcess.RP_OBD_TIMEOUT:
                                    ObdTimout(true);
                                    m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                    break;

                                case RetvalProcess.RP_APP_CLOSING:
                                    m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                    break;
                            }
                        }
                        else
                        {
                            // If this state was reached from the logging loop, m_ActualCommand is
                            // the logging command. The sync then returns to
                            // CS_SOL_INIT_SLOW_OBD_LOGGING instead of to this write.
                            m_CycleState = CYCLE_STATE.CS_EIP_GET_SENSOR_VALUES;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_T2L_CHECK_TECH2_LOGGING_LICENSE
                    // Reached only from the identity check when the ECU reports
                    // RP_NOT_IMPLEMENTED. The licence is checked a second time before logging is
                    // marked active.
                    case CYCLE_STATE.CS_T2L_CHECK_TECH2_LOGGING_LICENSE:
                        if (CheckTech2License()==true)
                        {
                            // Tech2 sampling continues only while this flag is true. This method
                            // never sets it back to false.
                            m_Tech2LoggingActivated = true;
                            m_CycleState = CYCLE_STATE.CS_T2L_CHECK_IF_TECH2_LOGGING_ACTIVATED;
                        }                            
                        else
                            m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                        break;
#endregion

#region CYCLE_STATE.CS_T2L_CHECK_IF_TECH2_LOGGING_ACTIVATED
                    // With the flag set, goto case goes straight into sampling in the same call.
                    // Each call then takes exactly one sample and returns to this state. With the
                    // flag clear, the flow goes idle.
                    case CYCLE_STATE.CS_T2L_CHECK_IF_TECH2_LOGGING_ACTIVATED:
                        if (m_Tech2LoggingActivated == true)
                        {
                            m_CycleState = CYCLE_STATE.CS_T2L_GET_TECH2_SAMPLE;
                            // The state is updated before the jump, so m_CycleState is correct
                            // even if GetTech2SampleFromEcu throws.
                            goto case CYCLE_STATE.CS_T2L_GET_TECH2_SAMPLE;
                        }
                        m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                        break;
#endregion

#region CYCLE_STATE.CS_T2L_GET_TECH2_SAMPLE
                    // The Tech2 loop never looks at m_CycleCommand. While it runs, queued commands
                    // wait until a failure resets the flow or the flag is cleared.
                    case CYCLE_STATE.CS_T2L_GET_TECH2_SAMPLE:
                        switch (GetTech2SampleFromEcu())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_T2L_CHECK_IF_TECH2_LOGGING_ACTIVATED;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemReadingSensors, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion
                 
#region CYCLE_STATE.CS_REPAIR_UNLOCK_EXTRA_FUNCTIONILTY
                    // Repairing table headers runs in this order: unlock extra functions, write
                    // the headers to the ECU, flash them.
                    case CYCLE_STATE.CS_REPAIR_UNLOCK_EXTRA_FUNCTIONILTY:
                        switch (UnlockExtraFunctionlity())
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CycleState = CYCLE_STATE.CS_REPAIR_TABLE_HEADERS;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogProblemProcessingCommand, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT: 
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;                  
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_REPAIR_TABLE_HEADERS
                    // Writes the table headers. Only success moves on to flashing, so a failed
                    // write never reaches the flash step.
                    case CYCLE_STATE.CS_REPAIR_TABLE_HEADERS:
                        switch (WriteTableHeadersToEcu())
                        {
                            case RetvalProcess.RP_SUCCEEDED: 
                                m_CycleState = CYCLE_STATE.CS_REPAIR_TABLE_HEADERS_MAKE_PERMANENT;                                     
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogTableHeardersRepairFailed, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_OBD_TIMEOUT:
                                ObdTimout(true);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_REPAIR_TABLE_HEADERS_MAKE_PERMANENT
                    // Makes the repaired headers permanent with the same flash call used for RAM
                    // tables. On RP_ERROR, m_ErrorNr is appended to the dialog text.
                    case CYCLE_STATE.CS_REPAIR_TABLE_HEADERS_MAKE_PERMANENT:
                        switch (FlashRamTablesIntoEcu(ref m_ErrorNr))
                        {
                            case RetvalProcess.RP_SUCCEEDED:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogTableHeardersRepaired, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_ERROR:
                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogFlashingFailed + m_ErrorNr, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;

                            // A timeout gets the same cleanup as a timeout in
                            // CS_FRT_FLASH_RAM_TABLES: drop the command and queue, reinitialise an
                            // open port with FLASH_WAIT_DELAY, and close m_BinReader. Then the
                            // repaired message is shown and the flow goes to REINIT, leaving
                            // m_ModelMode unchanged.
                            case RetvalProcess.RP_OBD_TIMEOUT:
                                m_ActualCommand = null;

                                while (m_CycleCommand.Count != 0)
                                    m_CycleCommand.Dequeue();

                                if (m_ObdPort.IsPortOpen())
                                    m_ObdPort.InitObdInterface(Model.FLASH_WAIT_DELAY, true);

                                if (m_ObdPort.IsPortOpen())                                    
                                    m_ObdPort.InitObdInterface(Model.FLASH_WAIT_DELAY, true);

                                if (m_BinReader != null)
                                    m_BinReader.Close();

                                m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogTableHeardersRepaired, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                                break;

                            case RetvalProcess.RP_APP_CLOSING:
                                m_CycleState = CYCLE_STATE.CS_RESET_ALL;
                                break;
                        }
                        break;
#endregion

#region CYCLE_STATE.CS_RESET_ALL
                    // Common exit after a failure. It drops the current command and the whole
                    // queue, reinitialises the interface if the port is still open, closes
                    // m_BinReader, and marks the model as needing a sync. It does not change
                    // m_InternalLoggingMode or close the port.
                    case CYCLE_STATE.CS_RESET_ALL:
                        m_ActualCommand = null;

                        // Commands queued while the failed sequence ran are removed as well, so
                        // none of them runs against a half-finished ECU state.
                        while (m_CycleCommand.Count != 0)
                            m_CycleCommand.Dequeue();

                        // Uses a delay of 0, unlike the flash-timeout cleanup. A port closed by an
                        // earlier state is not opened again here.
                        if (m_ObdPort.IsPortOpen())
                            m_ObdPort.InitObdInterface(0, true);

                        if (m_BinReader != null)
                            m_BinReader.Close();

                        // Setting MM_NEEDS_TOBE_SYNCED makes slow logging and writing cells sync
                        // again first. The power-measurement check at SYNC_FIRST tests only for
                        // MM_NOT_SYNCED, so it does not.
                        m_ModelMode = MODEL_MODE.MM_NEEDS_TOBE_SYNCED;

                        // Goes through REINIT, not straight to waiting, so the next call also
                        // clears the wait cursor and the progress display.
                        m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;
                        break;

                    // In release builds an unknown state leaves m_CycleState as it is, so the same
                    // default branch runs on every following call.
                    default:
                        Debug.Assert(false);
                        break;
#endregion
                }

                // Runs once for every call that finishes its handler, including each Tech2 sample.
                // It does not run when an exception was caught.
                m_CtrlMainForm.UpdateProgressBar();

            }
            catch (Exception ex) {
                // The dialog text is the exception's full string form. m_CycleState is not
                // changed, so the next call repeats or continues from whatever state was set
                // before the throw.
                m_CtrlMainForm.MessageBoxWrapper("MainCycleStateMachineWorker: " + ex, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
