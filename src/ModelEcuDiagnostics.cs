/*
 * Runs ECU diagnostic operations through m_ObdPort: it reads fault codes and the monitor status,
 * drives an injector test, checks sector contents and sets the MIL mode. All of these except
 * WriteAllTableHeaders and FlashVinSector are polled state machines that share the SubState field.
 * INIT falls straight into REQUEST, which sends one command and restarts m_TimeOutSw. PROCESS then
 * polls GetAnswerFromEcu once per call until it gets a matching answer, an unexpected answer, a
 * timeout, app closing or an exception, and then returns SubState to INIT. The caller must keep
 * calling the same method until it returns something other than RP_PROCESSING before starting
 * another, because a different method would resume in the shared PROCESS state.
 * WriteAllTableHeaders instead sends its fixed command list synchronously and returns a count.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace PeldaRo
{
    partial class Model
    {
        #region Flash CAN table headers functions

        /// <summary>
        /// Sends its 39 writes in the listed order without reading any answer and without touching
        /// SubState, so it can run outside the polled cycle. The result is 39 when every write
        /// returns normally, or 0 if any write throws; a partial count is never returned.
        /// </summary>
        int WriteAllTableHeaders()
        {
            // Each count is added only after its write call has returned, so a throw in the Nth
            // write would leave N-1 here before the catch discards it.
            int NrOfCommands = 0;

            try
            {
                // Commands go out one call per line, top to bottom; the first two carry their own
                // notes and precede the rest, so new entries must be placed where their order
                // matters rather than appended blindly.
                m_ObdPort.WriteCommandToEcu("5023 CA30 004A", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);//Revert to legacy addressing
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C740 25", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);//Back to CAN
                NrOfCommands++;
                // Every write is paired with one increment. Adding or removing a command means
                // adding or removing both, or the returned count will stop matching the list.
                m_ObdPort.WriteCommandToEcu("5023 C4B0 183006", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C100 000011", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C59E 00400D", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C41C 0021", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C1E1 01", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C028 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C02A 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C02C 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C02E 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C030 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C032 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C034 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C036 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                // These writes all use the same check method as the rest; the payloads are fixed
                // literals, so nothing here depends on caller input or model state.
                m_ObdPort.WriteCommandToEcu("5023 C038 00FF", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C03A C4B0", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C03C 00FF", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C03E C100", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C070 00FF", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C072 C59E", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C074 00FF", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C076 C632", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C010 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C012 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C014 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C016 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C018 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C01A 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C01C 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C01E 0000", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C020 0007", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C022 54B0", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C024 0007", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C026 5100", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C060 0007", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C062 559E", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C064 0007", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
                m_ObdPort.WriteCommandToEcu("5023 C066 5632", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                NrOfCommands++;
            }
            catch (Exception Except)
            {
                // The exception is concatenated whole, so the box shows its ToString text,
                // including type and stack trace, unlike the other handlers here, which show only
                // Message.
                m_CtrlMainForm.MessageBoxWrapper("Model: WriteAllTableHeaders " + Except, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Reporting 0 lets the caller treat any exception as a total failure, even though
                // earlier writes in the list may already have reached the port.
                NrOfCommands = 0;
            }

            // Debug.WriteLine is only compiled into builds that define DEBUG, so in release the
            // returned value is the only trace of the count.
            Debug.WriteLine("NrOfCommands:" + NrOfCommands);
            return NrOfCommands;
        }
        #endregion

        #region Read Error Codes functions

        /// <summary>
        /// Polled reader for stored fault codes. It requests one code per round trip, indexed by
        /// ErrorCounter, and loops REQUEST to PROCESS until the ECU reports an empty slot or PID
        /// 0x05. Every call returns RP_PROCESSING until it finishes. ErrorCounter survives between
        /// calls and is cleared when a read starts and on normal completion.
        /// </summary>
        RetvalProcess ReadErrorCodes()
        {
            // Stays RP_PROCESSING unless a branch finishes the read. A PROCESS pass with no answer
            // yet, no timeout and no closing flag returns it unchanged and leaves SubState in
            // PROCESS.
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        // Clearing the list at the start of a read, rather than at the end, keeps
                        // the codes from the last finished read available until the next read
                        // begins.
                        m_ErrorCodeDescription.Clear();
                        ErrorCounter = 0;
                        SubState = SUB_STATE.REQUEST;
                        // The goto lets the first call reset the state and also send the first
                        // request, so INIT costs no extra round trip.
                        goto case SUB_STATE.REQUEST;
                    case SUB_STATE.REQUEST:
                        // The request sent below is "12", then ErrorCounter as uppercase hex, then
                        // "00"; for example, ErrorCounter 10 gives "120A00".
                        m_ProgressText = m_Str.ProgressFetchErrorCodes;

                        //Starter of long process.
                        m_ObdPort.WriteCommandToEcu("12" + (ErrorCounter).ToString("X2") + "00", ObdComm.CHECK_METHOD.CM_MODE);

                        // The progress maximum is a fixed 6 and the value is reset on every slot
                        // request, so the bar does not track how many codes have been read.
                        m_ProgressValue = 0;
                        m_ProgressMax = 6;

                        // Restarting per request means OBD_TIMEOUT limits the wait for each single
                        // answer, not the duration of the whole read.
                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        SubState = SUB_STATE.PROCESS;
                        break;
                    case SUB_STATE.PROCESS:
                        // A fresh description is built on each pass and is only meaningful when
                        // GetAnswerFromEcu returns true and fills it by ref.
                        ObdComm.AnswerDescription Response = new ObdComm.AnswerDescription();

                        if (m_ObdPort.GetAnswerFromEcu(ref Response))
                        {
                            // The expected mode is the request mode 0x12 plus the usual 0x40
                            // positive-response offset. Any other mode is handled as an OBD error
                            // below.
                            if (Response.AnswerMode == 0x40 + 0x12)
                            {
                                // Bytes 6 and 7 both zero mark an empty slot. Any nonzero byte
                                // stores the raw answer and advances the index, and the next call,
                                // back in REQUEST, asks for the following slot.
                                if (Response.Answer[6] != 0 || Response.Answer[7] != 0)
                                {
                                    m_ErrorCodeDescription.Add(Response.RawObdAnswer);
                                    ErrorCounter++;
                                    SubState = SUB_STATE.REQUEST;
                                }
                                // Both tests can pass on one answer: a non-empty slot with PID
                                // 0x05 is stored by the block above and then ends the read, so
                                // that last code is kept. Finishing clears ErrorCounter and
                                // returns to INIT, so the next call starts a new read from slot 0.
                                if ((Response.Answer[6] == 0 && Response.Answer[7] == 0) || Response.AnswerPID == 0x05)
                                {
                                    ErrorCounter = 0;
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }

                            }
                            else
                            {
                                //OBD Error
                                m_NrOfRetries += 1;
                                // After the interface reset, going back to INIT means a retried
                                // read clears the list and starts again from slot 0. m_NrOfRetries
                                // is only counted here; the decision to retry is left to the
                                // caller.
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else
                        {
                            // Timeout is tested before the closing flag, so when both hold the
                            // caller sees RP_OBD_TIMEOUT. When neither holds, the state stays
                            // PROCESS and the next call polls again.
                            if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                            {
                                m_ProgressText = "";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_OBD_TIMEOUT;
                            }
                            else if (m_AppIsClosing)
                            {
                                // The closing result is returned only while no answer has arrived;
                                // an answer that is already waiting is still handled first.
                                m_ProgressText = "Closing...";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_APP_CLOSING;
                            }
                        }
                        break;
                }
            }
            catch (Exception Except)
            {
                // Any throw, including indexing past the end of a short answer, shows a box,
                // returns RP_ERROR and puts the machine back at INIT so the next call starts over.
                m_CtrlMainForm.MessageBoxWrapper("Model: ReadErrorCodes " + Except.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }

            return retval;
        }
        #endregion

        #region Get System Monitors functions

        /// <summary>
        /// Polled read of the OBD mode 01 PID 01 answer, which is kept raw in m_SystemMonitors. One
        /// request and one matching answer complete it; call it repeatedly until it stops returning
        /// RP_PROCESSING.
        /// </summary>
        private RetvalProcess GetSystemMonitorsState()
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        // Nothing needs resetting for this read, so INIT only moves on and falls
                        // through to send the request in the same call.
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;
                    case SUB_STATE.REQUEST:
                        m_ProgressText = m_Str.ProgressGetSystemMonitors;

                        // The reply is accepted only with mode 0x41, the request mode plus the
                        // 0x40 positive-response offset, and with PID 0x01.
                        m_ObdPort.WriteCommandToEcu("0101", ObdComm.CHECK_METHOD.CM_MODE_PID);

                        m_ProgressValue = 0;
                        // A single answer completes this read, so the progress maximum is 1.
                        m_ProgressMax = 1;

                        // m_SensorValues is emptied as a side effect of every monitor request.
                        m_SensorValues = "";

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        SubState = SUB_STATE.PROCESS;
                        break;
                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription Response = new ObdComm.AnswerDescription();

                        if (m_ObdPort.GetAnswerFromEcu(ref Response))
                        {
                            if (Response.AnswerMode == 0x40 + 0x01 && Response.AnswerPID == 0x01)
                            {
                                // Only an AnswerLength of exactly 6 is kept. The right mode and
                                // PID with any other length gives RP_ERROR without an interface
                                // reset or a retry count, unlike a wrong mode or PID.
                                if (Response.AnswerLength == 6)
                                {
                                    // The whole raw answer string is stored as-is; no monitor bits
                                    // are decoded here.
                                    m_SystemMonitors = Response.RawObdAnswer;
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }
                                else
                                {
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_ERROR;
                                }
                            }
                            else
                            {
                                //OBD Error
                                m_NrOfRetries += 1;
                                // A wrong mode or PID is treated as a link problem: the retry
                                // count grows and the interface is reset before the machine
                                // returns to INIT.
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else
                        {
                            // Same timeout-before-closing order as the other readers; with neither
                            // condition the method returns RP_PROCESSING and stays in PROCESS.
                            if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                            {
                                m_ProgressText = "";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_OBD_TIMEOUT;
                            }
                            else if (m_AppIsClosing)
                            {
                                m_ProgressText = "Closing...";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_APP_CLOSING;
                            }
                        }
                        break;
                }
            }
            catch (Exception Except)
            {
                // The exception path always ends at INIT with RP_ERROR, so a later call sends a
                // fresh "0101" request.
                m_CtrlMainForm.MessageBoxWrapper("Model: GetSystemMonitors " + Except.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }

            return retval;
        }


        #endregion

        #region Injector test
        /// <summary>
        /// Sends one duration command, then polls for an answer with mode 0x90, PID 0x53 and length
        /// 0x0B. It shares SubState with the other injector-test steps, so each must return a final
        /// result before the next is started.
        /// </summary>
        private RetvalProcess SetInjectorDuration(double aDuration)
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;
                    case SUB_STATE.REQUEST:
                        // The duration below becomes a count of 5.12 steps through Math.Round,
                        // whose default midpoint rule rounds to even. For example, 100 gives
                        // 19.53, then 20, then "0014"; 12.8 gives 2.5, then 2, not 3.
                        m_ProgressText = "Set duration...";

                        //1 step = 5.12 ms
                        int Duration = (int)Math.Round(aDuration / 5.12, 0);
                        // For aDuration 100 the string is "5053010014" followed by "98". The step
                        // count must stay within 0..0xFFFF, up to about 335539 in aDuration's
                        // units, for X4 to give exactly four digits.
                        string CmdStr = "505301" + Duration.ToString("X4") + "98";
                        // CmdStr is passed by ref, so what is sent is the string as
                        // CalcAndAddCheckSum leaves it. All fields must be in place before this
                        // call.
                        m_Util.CalcAndAddCheckSum(ref CmdStr, Util.DataSize.TDS_08_BITS, false);

                        m_ObdPort.WriteCommandToEcu(CmdStr, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);

                        // The timer starts only after the write, so OBD_TIMEOUT counts from when
                        // the command was handed to the port.
                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        SubState = SUB_STATE.PROCESS;
                        break;
                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription Response = new ObdComm.AnswerDescription();

                        if (m_ObdPort.GetAnswerFromEcu(ref Response))
                        {
                            // All four injector commands accept the same reply: answer mode 0x90
                            // and PID 0x53, the PID byte that each request also carries.
                            if (Response.AnswerMode == 0x90 && Response.AnswerPID == 0x53)
                            {
                                // The length must be exactly 0x0B. A matching mode and PID with
                                // any other length returns RP_ERROR but skips the interface reset.
                                if (Response.AnswerLength == 0x0B)
                                {
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }
                                else
                                {
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_ERROR;
                                }
                            }
                            else
                            {
                                //OBD Error
                                m_NrOfRetries += 1;
                                // A wrong mode or PID resets the interface and counts a retry
                                // before the machine returns to INIT.
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else
                        {
                            // Timeout outranks the closing flag; while neither holds, the method
                            // keeps returning RP_PROCESSING.
                            if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                            {
                                m_ProgressText = "";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_OBD_TIMEOUT;
                            }
                            else if (m_AppIsClosing)
                            {
                                m_ProgressText = "Closing...";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_APP_CLOSING;
                            }
                        }
                        break;
                }
            }
            catch (Exception Except)
            {
                // Any throw ends this step at INIT with RP_ERROR and a box naming the method.
                m_CtrlMainForm.MessageBoxWrapper("Model: SetInjectorDuration " + Except.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }

            return retval;
        }
        /// <summary>
        /// Same polled send-and-acknowledge cycle as SetInjectorDuration, carrying a one-byte
        /// injector selection. It expects the same 0x90/0x53 reply with length 0x0B.
        /// </summary>
        private RetvalProcess SetInjectorSelection(byte anInjectorSelection)
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;
                    case SUB_STATE.REQUEST:
                        m_ProgressText = "Set active injectors...";

                        // A byte always formats to exactly two hex digits, so the command length
                        // does not depend on the value; for example, 0x05 gives "505300052298"
                        // before the checksum step.
                        string CmdStr = "505300" + anInjectorSelection.ToString("X2") + "2298";
                        // The checksum step runs on the completed string and modifies it by ref.
                        m_Util.CalcAndAddCheckSum(ref CmdStr, Util.DataSize.TDS_08_BITS, false);

                        m_ObdPort.WriteCommandToEcu(CmdStr, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        SubState = SUB_STATE.PROCESS;
                        break;
                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription Response = new ObdComm.AnswerDescription();

                        // Only one answer is consumed per call; until it arrives, each call falls
                        // through to the timeout and closing checks.
                        if (m_ObdPort.GetAnswerFromEcu(ref Response))
                        {
                            if (Response.AnswerMode == 0x90 && Response.AnswerPID == 0x53)
                            {
                                // The reply for this command is judged only by mode, PID and
                                // length; its payload is not inspected.
                                if (Response.AnswerLength == 0x0B)
                                {
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }
                                else
                                {
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_ERROR;
                                }
                            }
                            else
                            {
                                //OBD Error
                                m_NrOfRetries += 1;
                                // A wrong mode or PID counts as a link problem, so the interface
                                // is reset before returning RP_ERROR.
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else
                        {
                            // Timeout is tested first; the closing result is only reached while
                            // the timer is still inside OBD_TIMEOUT.
                            if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                            {
                                m_ProgressText = "";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_OBD_TIMEOUT;
                            }
                            else if (m_AppIsClosing)
                            {
                                m_ProgressText = "Closing...";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_APP_CLOSING;
                            }
                        }
                        break;
                }
            }
            catch (Exception Except)
            {
                // An exception returns this step to INIT with RP_ERROR, so a later call sends the
                // selection again from REQUEST.
                m_CtrlMainForm.MessageBoxWrapper("Model: SetInjectorDuration " + Except.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }

            return retval;
        }
        /// <summary>
        /// Sends the sample count with the same send-and-acknowledge cycle as the other injector
        /// steps. The count goes into a four-digit hex field.
        /// </summary>
        private RetvalProcess SetInjectorSampleCount(int anInjectorSampleCount)
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;
                    case SUB_STATE.REQUEST:
                        m_ProgressText = "Starting injector test...";

                        // For example, 1000 gives "03E8", so the string is "50530203E855" before
                        // the checksum. Values must lie within 0..0xFFFF: larger values print more
                        // than four digits, and negative ints print as eight hex digits in two's
                        // complement.
                        string CmdStr = "505302" + anInjectorSampleCount.ToString("X4") + "55";
                        // The checksum is applied by ref after the full command string is built.
                        m_Util.CalcAndAddCheckSum(ref CmdStr, Util.DataSize.TDS_08_BITS, false);

                        m_ObdPort.WriteCommandToEcu(CmdStr, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        SubState = SUB_STATE.PROCESS;
                        break;
                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription Response = new ObdComm.AnswerDescription();

                        if (m_ObdPort.GetAnswerFromEcu(ref Response))
                        {
                            if (Response.AnswerMode == 0x90 && Response.AnswerPID == 0x53)
                            {
                                // An AnswerLength of 0x0B acknowledges the command; a different
                                // length with the right mode and PID fails without an interface
                                // reset.
                                if (Response.AnswerLength == 0x0B)
                                {
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }
                                else
                                {
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_ERROR;
                                }
                            }
                            else
                            {
                                //OBD Error
                                m_NrOfRetries += 1;
                                // A wrong mode or PID counts a retry and resets the interface
                                // before the machine returns to INIT.
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else
                        {
                            // A missing answer only fails once OBD_TIMEOUT passes or the app
                            // begins closing; otherwise the caller keeps polling.
                            if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                            {
                                m_ProgressText = "";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_OBD_TIMEOUT;
                            }
                            else if (m_AppIsClosing)
                            {
                                m_ProgressText = "Closing...";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_APP_CLOSING;
                            }
                        }
                        break;
                }
            }
            catch (Exception Except)
            {
                // Any exception shows a box, returns the machine to INIT and reports RP_ERROR.
                m_CtrlMainForm.MessageBoxWrapper("Model: SetInjectorDuration " + Except.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }

            return retval;
        }
        /// <summary>
        /// Sends a fixed status request with no parameters and, on a valid reply, shows the decoded
        /// seconds left, voltage, pressure and temperature in an information box before reporting
        /// success.
        /// </summary>
        private RetvalProcess GetInjectorTestState()
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;
                    case SUB_STATE.REQUEST:
                        m_ProgressText = "Get injector test state...";
                        
                        // The request string is a constant; only the checksum step below changes
                        // it before it is sent.
                        string CmdStr = "505303786655";
                        m_Util.CalcAndAddCheckSum(ref CmdStr, Util.DataSize.TDS_08_BITS, false);

                        m_ObdPort.WriteCommandToEcu(CmdStr, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        SubState = SUB_STATE.PROCESS;
                        break;
                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription Response = new ObdComm.AnswerDescription();

                        if (m_ObdPort.GetAnswerFromEcu(ref Response))
                        {
                            if (Response.AnswerMode == 0x90 && Response.AnswerPID == 0x53)
                            {
                                // The fields are decoded only after the length check, so indexing
                                // bytes 3 to 9 relies on the 0x0B length guard.
                                if (Response.AnswerLength == 0x0B)
                                {
                                    string TestState = "";
                                    // Bytes 3 and 4 form a big-endian 16-bit value that is then
                                    // divided by 128 with integer division. For example, 0x05 and
                                    // 0x00 give 1280, then 10 seconds; 0x00 and 0x7F give 127,
                                    // then 0.
                                    int SecondsLeft = Response.Answer[3] << 8;
                                    SecondsLeft += Response.Answer[4];
                                    SecondsLeft /= 128;
                                    TestState += SecondsLeft.ToString() + " second(s) left";

                                    // Bytes 7, 8 and 9 go through m_Util conversions. The pressure
                                    // conversion also receives Is300kPaFixActive(), so the shown
                                    // kPa depends on that setting. The "F1" format uses the
                                    // current culture's decimal separator.
                                    double BoardVoltage = m_Util.ConvertByte2ObdBatteryVoltage(Response.Answer[7]);
                                    TestState += " " + BoardVoltage.ToString("F1") + "V";
                                    double MapValue = m_Util.ConvertByte2MapValue(Response.Answer[8], Is300kPaFixActive());
                                    TestState += " " + MapValue.ToString("F1") + "kPa";
                                    double TempValue = m_Util.ConvertToTemp(Response.Answer[9]);
                                    TestState += " " + TempValue.ToString("F1") + "C";

                                    // The box is shown from inside the PROCESS step, so
                                    // RP_SUCCEEDED is returned only after the wrapper call
                                    // returns.
                                    m_CtrlMainForm.MessageBoxWrapper(TestState,
                                        "Information", MessageBoxButtons.OK, MessageBoxIcon.Information); 
                                    
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }
                                else
                                {
                                    // A matching mode and PID with a length other than 0x0B shows
                                    // nothing and returns RP_ERROR without resetting the
                                    // interface.
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_ERROR;
                                }
                            }
                            else
                            {
                                //OBD Error
                                m_NrOfRetries += 1;
                                // A wrong mode or PID resets the interface and counts a retry, as
                                // in the other injector steps.
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else
                        {
                            // Timeout is checked before the closing flag; with neither, the next
                            // call polls again.
                            if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                            {
                                m_ProgressText = "";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_OBD_TIMEOUT;
                            }
                            else if (m_AppIsClosing)
                            {
                                m_ProgressText = "Closing...";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_APP_CLOSING;
                            }
                        }
                        break;
                }
            }
            catch (Exception Except)
            {
                // An exception in decoding or display also lands here, so a conversion failure
                // reports RP_ERROR and returns to INIT.
                m_CtrlMainForm.MessageBoxWrapper("Model: GetInjectorTestState " + Except.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }

            return retval;
        }
        #endregion

        #region Flash VIN sector functions

        private RetvalProcess FlashVinSector(ref int aRefErrorNr)
        {
            return RetvalProcess.RP_PROCESSING;
        }
        #endregion

        #region Check Data In ECU Workers
        /// <summary>
        /// Verifies one sector by asking the ECU for it in chunks and checking each returned chunk
        /// with CheckSectorOutput. It succeeds once the running offset reaches SectorSize, and each
        /// call consumes at most one answer.
        /// </summary>
        private RetvalProcess CheckDataInECU(UInt32 StartAddress, UInt16 SectorSize, UInt16 NrOfBytesAtOnce)
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;
                    case SUB_STATE.REQUEST:
                        m_ProgressText = m_Str.ProgressVerifyData;

                        m_ProgressValue = 0;
                        // RequestSectorFromEcu is called once for the whole sector, and its return
                        // value becomes the progress maximum; PROCESS then advances the progress
                        // by one per accepted answer.
                        m_ProgressMax = RequestSectorFromEcu(StartAddress, SectorSize, NrOfBytesAtOnce);

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        // mStartAddress is an offset from the start of the sector, not the
                        // absolute StartAddress. It starts at 0 and is what CheckSectorOutput
                        // receives for each chunk.
                        mStartAddress = 0;

                        SubState = SUB_STATE.PROCESS;
                        break;
                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription Response = new ObdComm.AnswerDescription();

                        if (m_ObdPort.GetAnswerFromEcu(ref Response))
                        {
                            if (Response.AnswerMode == 0x90 && Response.AnswerPID == 0x16)
                            {
                                //Restart time out
                                m_TimeOutSw.Reset();
                                // Restarting the timer on each accepted chunk makes OBD_TIMEOUT
                                // limit the gap between answers, so a large sector can take longer
                                // than OBD_TIMEOUT in total.
                                m_TimeOutSw.Start();
                               
                                m_ProgressValue++;

                                // A failed chunk sets INIT and RP_ERROR, but the offset is still
                                // advanced below. The success test then excludes RP_ERROR, so a
                                // failing last chunk cannot be reported as success.
                                if (CheckSectorOutput(Response.Answer, mStartAddress, NrOfBytesAtOnce) == false)
                                {
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_ERROR;                                
                                }

                                // Each accepted answer is assumed to cover NrOfBytesAtOnce bytes,
                                // in order from offset 0.
                                mStartAddress += NrOfBytesAtOnce;

                                // Completion needs the offset to equal SectorSize exactly, so
                                // SectorSize must be a multiple of NrOfBytesAtOnce. For example,
                                // 0x400 with 0x80 per answer takes eight answers, with offsets
                                // 0x80 through 0x400, and the eighth finishes.
                                if (mStartAddress == SectorSize && retval != RetvalProcess.RP_ERROR)
                                {
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }                                
                            }
                            else
                            {
                                //OBD Error
                                m_NrOfRetries += 1;
                                // An answer with the wrong mode or PID ends the check at once,
                                // with an interface reset and a retry count; the offset is not
                                // advanced.
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else
                        {
                            // Timeout outranks closing. With neither condition, the machine stays
                            // in PROCESS, waiting for the next chunk.
                            if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                            {
                                m_ProgressText = "";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_OBD_TIMEOUT;
                            }
                            else if (m_AppIsClosing)
                            {
                                m_ProgressText = "Closing...";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_APP_CLOSING;
                            }
                        }
                        break;
                }
            }
            catch (Exception Except)
            {
                // Any throw, including one from CheckSectorOutput or RequestSectorFromEcu, ends
                // the check at INIT with RP_ERROR.
                m_CtrlMainForm.MessageBoxWrapper("Model: CheckDataInECU " + Except.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }

            return retval;
        }
        #endregion

        #region Return to Factory
        /// <summary>
        /// Maps the requested logging mode to a MIL mode, sends it as one byte and polls for an
        /// acknowledgement whose status byte is 0x00.
        /// </summary>
        private RetvalProcess SetAlternativeMilMode(INTERNAL_LOGGING_MODE anInternalLoggingMode)
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                        SubState = SUB_STATE.REQUEST;
                        goto case SUB_STATE.REQUEST;
                    case SUB_STATE.REQUEST:
                        m_ProgressText = m_Str.ProgressActivateMilMode;

                        MIL_MODE MilMode;

                        // Logging off, power measurement and any unlisted value all send
                        // MIL_NORMAL_OPERATION; only the three feedback-logging modes select
                        // another MIL mode.
                        switch (anInternalLoggingMode)
                        {
                            case INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF:
                                MilMode = MIL_MODE.MIL_NORMAL_OPERATION;
                                break;
                            case INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOGGING:
                                MilMode = MIL_MODE.MIL_FEEDBACK_OPEN_CLOSED_COUNT;
                                break;
                            case INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING:
                                MilMode = MIL_MODE.MIL_FEEDBACK_CLOSEDLOOP_LOCKED_COUNT;
                                break;
                            case INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT:
                                MilMode = MIL_MODE.MIL_NORMAL_OPERATION;
                                break;
                            case INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING:
                                MilMode = MIL_MODE.MIL_FEEDBACK_COUNT;
                                break;
                            default:
                                MilMode = MIL_MODE.MIL_NORMAL_OPERATION;
                                break;
                        }

                        // The enum's integer value is written as two hex digits, so MIL_MODE
                        // values must lie within 0..0xFF to keep the one-byte field.
                        string CmdStr = "5052" + ((int)MilMode).ToString("X2");
                        // The checksum call receives the built string by ref, and the result is
                        // what WriteCommandToEcu sends.
                        m_Util.CalcAndAddCheckSum(ref CmdStr, Util.DataSize.TDS_08_BITS, false);

                        m_ObdPort.WriteCommandToEcu(CmdStr, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        SubState = SUB_STATE.PROCESS;
                        break;
                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription Response = new ObdComm.AnswerDescription();

                        if (m_ObdPort.GetAnswerFromEcu(ref Response))
                        {
                            // Mode, PID and length are checked together here. A correct mode and
                            // PID with the wrong length is handled as an OBD error with an
                            // interface reset, unlike the separate length checks in the other
                            // methods.
                            if(Response.AnswerMode == 0x90 && Response.AnswerPID == 0x52 && Response.AnswerLength == 0x06)
                            {
                                // Only status byte 0x00 completes the step. Any other value
                                // returns RP_PROCESSING and leaves SubState in PROCESS, so later
                                // calls keep polling until a 0x00 answer, an unexpected answer or
                                // the timeout.
                                if(Response.Answer[4] == 0x00)
                                {
                                    m_ProgressText = "";
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }
                            }
                            else
                            {
                                //OBD Error
                                m_NrOfRetries += 1;
                                // A mismatched answer resets the interface and counts a retry
                                // before the machine returns to INIT.
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else
                        {
                            // The timer is not restarted when a nonzero status arrives, so
                            // OBD_TIMEOUT counts from the original request.
                            if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                            {
                                m_ProgressText = "";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_OBD_TIMEOUT;
                            }
                            else if (m_AppIsClosing)
                            {
                                m_ProgressText = "Closing...";
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_APP_CLOSING;
                            }
                        }
                        break;
                }
            }
            catch (Exception Except)
            {
                // An exception shows a box, returns the machine to INIT and reports RP_ERROR, so
                // the next call re-sends the MIL mode.
                m_CtrlMainForm.MessageBoxWrapper("Model: SetAlternativeMilMode " + Except.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }

            return retval;
        }
	    #endregion
	}
}
