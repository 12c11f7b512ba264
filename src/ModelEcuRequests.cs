/*
 * Runs the ECU requests of the model as small state machines that the caller polls until the
 * result is no longer RP_PROCESSING. On the first call each request method sends one command
 * through m_ObdPort, restarts m_TimeOutSw, sets the shared SubState to PROCESS and returns
 * RP_PROCESSING. Later calls poll GetAnswerFromEcu and end in one of four ways: the answer is
 * parsed into shared Model fields, the time limit passes, the application is closing, or an
 * exception is shown in a message box. Every ending resets SubState to INIT, so the next call
 * sends again. All methods share SubState, the stopwatch and the progress fields, so only one
 * request can be in progress at a time.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Diagnostics;

namespace PeldaRo
{
    internal partial class Model
    {
        /// <summary>
        /// Handles a communication timeout. It resets the OBD interface and counts one more retry
        /// in m_NrOfRetries. When ShowMessage is true it also shows the localized communication
        /// error box. The result is true on every path.
        /// </summary>
        private bool ObdTimout(bool ShowMessage)
        {
            bool retval = true;
            // The reset comes before the optional message box. The interface is therefore already
            // reset while the modal box waits for the user.
            m_ObdPort.ResetInterface();
            m_NrOfRetries ++;
            if (ShowMessage)
            {
                m_CtrlMainForm.MessageBoxWrapper(m_Str.MsgErrorCommunicationErrorBody, m_Str.MsgErrorCommunicationErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            return retval;
        }

        /// <summary>
        /// Gets the pair state from the ECU.
        /// </summary>
        /// <returns>The retval process.</returns>
        private RetvalProcess GetPairStateFromEcu()
        {
            // RP_PROCESSING is returned while the request has been sent and no answer, timeout or
            // close has been seen yet. The caller must keep calling until another value comes
            // back.
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                // SubState is shared with every other request method in this class. Starting a
                // second request before this one has ended would take over its PROCESS state and
                // its stopwatch.
                switch (SubState)
                {
                    // INIT and REQUEST share one branch, so a request can be started from either
                    // value.
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                         m_ProgressText = m_Str.ProgressCollectData;
                         m_ObdPort.WriteCommandToEcu("5004 54", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                         m_ProgressValue = 0;
                         m_ProgressMax = 1;
                         // The pair state is set back to EPS_NOT_INIT before the answer arrives. A
                         // timeout, an error or a close then leaves that value instead of one from
                         // an earlier read.
                         m_PairState = ECU_PAIR_STATE.EPS_NOT_INIT;

                         // Reset stops the stopwatch and sets it to zero, so Start is needed too.
                         // Without Start, ElapsedMilliseconds would stay at 0 and the 2000 ms
                         // limit below could never be reached.
                         m_TimeOutSw.Reset();
                         m_TimeOutSw.Start();
                         // Moving to PROCESS before returning makes the next call poll for the
                         // answer instead of sending the command again.
                         SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        // A new AnswerDescription is filled on each poll, so no data from an
                        // earlier answer carries over.
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        // A received answer is checked first, then the time limit, then closing.
                        // An answer read at 2500 ms is therefore still parsed rather than reported
                        // as a timeout.
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            // Under the OBD response convention a positive reply carries the
                            // request mode plus 0x40. So 0x90 answers the 0x50 request, and PID
                            // 0x04 must match the one that was sent.
                            if (AnswerData.AnswerMode == 0x90 && AnswerData.AnswerPID == 0x04)
                            {
                                // 0x90900454 0x00 0xXX 0x00 0x9c
                                if (AnswerData.RawObdAnswer == "7F 50 12 ")     // Feature is not implemented
                                {
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_NOT_IMPLEMENTED;
                                }
                                else if(AnswerData.AnswerLength == 4)
                                {
                                    // The pair state is the third byte, Answer[2], after the mode
                                    // and PID bytes. It is cast straight to ECU_PAIR_STATE with no
                                    // range check.
                                    m_PairState = (ECU_PAIR_STATE)AnswerData.Answer[2];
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
                                m_NrOfRetries ++;
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_SUCCEEDED;
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > 2000)
                        {
                            // No answer within 2000 ms of sending clears the progress text. The
                            // method then returns RP_OBD_TIMEOUT and leaves m_PairState at
                            // EPS_NOT_INIT.
                            m_ProgressText = "";
                            SubState = SUB_STATE.INIT;
                            retval = RetvalProcess.RP_OBD_TIMEOUT;
                        }
                        else if (m_AppIsClosing)
                        {
                            // Closing is only noticed while no answer has arrived and the time
                            // limit has not passed. An exchange in progress is not cut short by a
                            // close.
                            m_ProgressText = "Closing...";
                            SubState = SUB_STATE.INIT;
                            retval = RetvalProcess.RP_APP_CLOSING;
                        }
                        break;

                    // Any other SubState value changes nothing and returns RP_PROCESSING.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception during the send or while reading answer bytes is reported to the
                // user. SubState goes back to INIT so that the next call starts with a fresh send.
                m_CtrlMainForm.MessageBoxWrapper("Model: GetEcuSoftwareVersion " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }

            return retval;
        }

        /// <summary>
        /// Gets the basic software version number.
        /// The numbers are arbitrary, they are just used to determine a valid communication
        /// with the ECU.
        /// </summary>
        /// <returns>The retval process.</returns>
        private RetvalProcess GetEcuSoftwareVersion()
        {
            // The three version fields are zeroed when the request is sent. A timeout, close or
            // error leaves them at 0, and a caller can test for that.
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                         m_ProgressText = m_Str.ProgressCollectData;
                         // Uses the same 0x50 request family as the other ECU-specific requests
                         // here, with mode, PID and checksum checking on the answer.
                         m_ObdPort.WriteCommandToEcu("5001 51", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                         m_ProgressValue = 0;
                         m_ProgressMax = 1;
                         m_EcuBuildNr = 0;
                         m_EcuFunctionalityNr = 0;
                         m_EcuTableConfigNr = 0;

                         m_TimeOutSw.Reset();
                         m_TimeOutSw.Start();
                         SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            // Any answer in mode 0x7F, the OBD negative-response mode, returns
                            // RP_NOT_IMPLEMENTED whatever its PID or length.
                            if (AnswerData.AnswerMode == 0x7F)      // Feature is not implemented
                            {
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_NOT_IMPLEMENTED;
                            }
                            else if (AnswerData.AnswerMode == 0x90 && AnswerData.AnswerPID == 0x01 && AnswerData.AnswerLength == 7)
                            {
                                // The build number is two bytes, high byte first. Answer[2] is
                                // shifted left by 8 and Answer[3] is added. For example 0x01 and
                                // 0x2C give 0x0100 + 0x2C = 0x012C = 300.
                                m_EcuBuildNr = AnswerData.Answer[2];
                                m_EcuBuildNr = m_EcuBuildNr << 8;
                                m_EcuBuildNr += AnswerData.Answer[3];
                                
                                // Functionality and table configuration numbers are single bytes
                                // taken from Answer[4] and Answer[5]. A length-7 answer therefore
                                // has one more byte at index 6 that is not read.
                                m_EcuFunctionalityNr = AnswerData.Answer[4];
                                m_EcuTableConfigNr = AnswerData.Answer[5];

                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_SUCCEEDED;
                            }
                            else
                            {
                                m_NrOfRetries ++;
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_SUCCEEDED;
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > 2000)
                        {
                            // The 2000 ms limit is counted from the moment of sending, because the
                            // stopwatch is not restarted while polling.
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
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetEcuSoftwareVersion " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }

            return retval;
        }

        /// <summary>
        /// Gets the vehicle identification number from the ECU.
        /// </summary>
        /// <returns>The retval process.</returns>
        private RetvalProcess GetEcuVinNr()
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                        // This request sets no m_ProgressText, so whatever text an earlier step
                        // left stays on display.
                        m_ProgressValue = 0;
                        m_ProgressMax = 1;

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();

                        // m_VinNr is cleared before sending because each frame that arrives is
                        // appended to it.
                        m_VinNr = "";
                        // The VIN request uses standard mode 09, PID 02, with multi-line output.
                        // The 5 passed here matches frame index 5, which ends the read below.
                        m_ObdPort.WriteCommandToEcu("0902", ObdComm.CHECK_METHOD.CM_MODE_PID,
                                                    ObdComm.OUTPUT_METHOD.OM_MULTI_LINE_SPEC, 5);

                        SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            // Each frame has mode 0x49 (0x09 + 0x40), PID 0x02 and length 7: mode,
                            // PID, frame index in Answer[2], and four data bytes in Answer[3] to
                            // Answer[6].
                            if (AnswerData.AnswerMode == 0x49 && AnswerData.AnswerPID == 0x02 && AnswerData.AnswerLength == 7)
                            {
                                // The stopwatch restarts on each accepted frame. The 2000 ms limit
                                // therefore applies to the gap between frames, not to the whole
                                // VIN read.
                                m_TimeOutSw.Reset();
                                m_TimeOutSw.Start();

                                // Frames with an index above 5 add nothing. They still restart the
                                // time limit, and the method keeps returning RP_PROCESSING.
                                if (AnswerData.Answer[2] <= 5)
                                {
                                    // Each data byte is appended as two upper-case hex digits and
                                    // a space, so 0x57 becomes "57 ". Five frames of four bytes
                                    // give 20 bytes, or 60 characters including a trailing space.
                                    // m_VinNr is hex text, not the decoded characters.
                                    m_VinNr += AnswerData.Answer[3].ToString("X2") + " ";
                                    m_VinNr += AnswerData.Answer[4].ToString("X2") + " ";
                                    m_VinNr += AnswerData.Answer[5].ToString("X2") + " ";
                                    m_VinNr += AnswerData.Answer[6].ToString("X2") + " ";

                                    // Only frame index 5 ends the read with RP_SUCCEEDED. Frames 1
                                    // to 4 leave retval at RP_PROCESSING so that polling
                                    // continues. The count of frames seen before index 5 is not
                                    // checked.
                                    if (AnswerData.Answer[2] == 5)
                                    {
                                        SubState = SUB_STATE.INIT;
                                        retval = RetvalProcess.RP_SUCCEEDED;
                                    }
                                }
                            }
                            else
                            {
                                m_NrOfRetries ++;
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_SUCCEEDED;
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > 2000)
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
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetEcuVinNr " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }
            return retval;
        }

        /// <summary>
        /// Checks the licence key against the VIN, then lets the ECU prove its identity: five
        /// random bytes go out and its answer is validated by Util. The silent licence step of the
        /// cycle reads the resulting flags. Without a full licence the Tech2 log licence is tried
        /// (RP_NOT_IMPLEMENTED), else the check fails.
        /// </summary>
        /// <returns>The retval process.</returns>
        private RetvalProcess CheckEcuIdentity()
        {
            // This is the only request that can finish during its INIT step, when the licence
            // check fails there. In that case no command is sent.
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                        // The licence is validated against m_VinNr, so GetEcuVinNr has to have
                        // completed before this request.
                        m_Util.ValidateFullLicense(m_VinNr);
                        if (!m_Util.m_ValidFullLicense)
                        {
                            SubState = SUB_STATE.INIT;
                            // The break leaves the outer switch with SubState still INIT, so no
                            // random bytes are generated and nothing is sent.
                            retval = (CheckTech2License() == true) ? RetvalProcess.RP_NOT_IMPLEMENTED : RetvalProcess.RP_ERROR;
                            break;
                        }

                        m_ProgressValue = 0;
                        m_ProgressMax = 1;
                        // NextBytes fills the existing m_RandomNr array in place. The same array
                        // is passed to ValidateConnectedEcu when the answer arrives, so it must
                        // not be changed between sending and validation.
                        new Random().NextBytes(m_RandomNr);

                        // BitConverter.ToString writes bytes as hyphen-separated pairs, such as
                        // "0A-1B-FF". Removing the hyphens gives "0A1BFF", so the command becomes
                        // "500A0A1BFF..." with no spaces.
                        string lCmdStr = "500A" + BitConverter.ToString(m_RandomNr).Replace("-", "");
                        // CalcAndAddCheckSum changes lCmdStr through ref, using 8-bit data size.
                        // The string sent is therefore the extended one.
                        m_Util.CalcAndAddCheckSum(ref lCmdStr, Util.DataSize.TDS_08_BITS, false);
                        m_ObdPort.WriteCommandToEcu(lCmdStr, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();
                        SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            // The answer is passed on whatever its mode, PID or length.
                            // RP_SUCCEEDED here only means that an answer arrived; whether the ECU
                            // passed is recorded inside m_Util, not in retval.
                            m_Util.ValidateConnectedEcu(m_VinNr, ref m_RandomNr, ref AnswerData.Answer);
                            SubState = SUB_STATE.INIT;
                            retval = RetvalProcess.RP_SUCCEEDED;
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > 2000)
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
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: CheckEcuIdentity " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }
            return retval;
        }

        /// <summary>
        /// Sends the OBD unlock code to the ECU. Succeeds on an answer that passes the check.
        /// </summary>
        /// <returns>The retval process.</returns>
        private RetvalProcess UnlockObdInterface()
        {
            // Unlike the other 0x50 requests this one does not check AnswerMode or AnswerPID. It
            // compares the first two raw answer bytes instead.
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                        m_ProgressValue = 0;
                        m_ProgressMax = 1;

                        // The unlock code is the static Util.m_ObdUnlockCode. It is hex-encoded
                        // without hyphens in the same way as the random bytes in CheckEcuIdentity.
                        string lCmdStr = "500B" + BitConverter.ToString(Util.m_ObdUnlockCode).Replace("-", "");
                        m_Util.CalcAndAddCheckSum(ref lCmdStr, Util.DataSize.TDS_08_BITS, false);
                        m_ObdPort.WriteCommandToEcu(lCmdStr, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();
                        SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            // SubState is reset before the outcome is chosen, so both success and
                            // error end the request.
                            SubState = SUB_STATE.INIT;
                            // Answer[0] and Answer[1] hold the mode and PID. 0x90 with 0x0B
                            // answers the 500B request. Any other answer returns RP_ERROR without
                            // counting a retry or resetting the interface.
                            if (AnswerData.Answer[0] == 0x90 && AnswerData.Answer[1] == 0x0B)
                                retval = RetvalProcess.RP_SUCCEEDED;
                            else
                                retval = RetvalProcess.RP_ERROR;
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > 2000)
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
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: UnlockObdInterface " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }
            return retval;
        }

        /// <summary>
        /// Asks the ECU to make the RAM tables permanent and passes back an error number through
        /// aRefErrorNr. On an answer that number is the ECU's error byte; on a timeout it is set to
        /// 9900. On a mismatched answer, a close or an exception aRefErrorNr keeps the caller's
        /// value, so the caller should preset it.
        /// </summary>
        private RetvalProcess FlashRamTablesIntoEcu(ref int aRefErrorNr)
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                         m_ProgressText = m_Str.ProgressProgramming;
                         // The MD5 of the RAM tables in m_TableArray is taken before the command
                         // goes out. It is kept in a field so that the value from before the flash
                         // stays available after it.
                         m_RamTablesMd5ChecksumBeforeMakingPermanent = m_Util.MD5CheckFlashTables(ref m_TableArray, DataTable.TableChecksumType.TT_CHECKSUM_TABLE_RAM);
                         
                         m_ObdPort.WriteCommandToEcu("5042 12", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);

                         // The progress bar is set to 0 of 1 while the ECU works on the command.
                         m_ProgressValue = 0;
                         m_ProgressMax = 1;

                         m_TimeOutSw.Reset();
                         m_TimeOutSw.Start();
                         SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            // 0x90 with PID 0x42 is the positive reply to the 5042 request.
                            if (AnswerData.AnswerMode == 0x90 && AnswerData.AnswerPID == 0x42)
                            {
                                // RP_SUCCEEDED is returned whenever a matching answer arrives,
                                // even if the error byte at ERROR_IDX is non-zero. The caller has
                                // to check aRefErrorNr to tell a clean flash from a reported
                                // error.
                                aRefErrorNr = AnswerData.Answer[ERROR_IDX];
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_SUCCEEDED;
                            }
                            else 
                            {
                                // A reply with a different mode or PID counts a retry, resets the
                                // interface and returns RP_ERROR.
                                m_NrOfRetries ++;
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > 1000)
                        {
                            // This request waits only 1000 ms, half the limit used by the identity
                            // requests. On timeout it shows the localized timeout text instead of
                            // clearing the progress text.
                            m_ProgressText = m_Str.ProgressTimeOut;
                            aRefErrorNr = 9900;
                            SubState = SUB_STATE.INIT;
                            retval = RetvalProcess.RP_OBD_TIMEOUT;
                        }
                        else if (m_AppIsClosing)
                        {
                            m_ProgressText = "Closing...";
                            SubState = SUB_STATE.INIT;
                            retval = RetvalProcess.RP_APP_CLOSING;
                        }
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: FlashRamTablesIntoEcu " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }

            return retval;
        }

        /// <summary>
        /// Gets the state of the ECU.
        /// </summary>
        /// <returns>The ecu state.</returns>
        private RetvalProcess GetEcuState()
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                         // The state request fills four model fields from one answer: three table
                         // flags and the internal logging mode.
                         m_ProgressText = m_Str.ProgressCollectState;
                         m_ObdPort.WriteCommandToEcu("5002 52", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                         m_ProgressValue = 0;
                         m_ProgressMax = 1;

                         m_TimeOutSw.Reset();
                         m_TimeOutSw.Start();
                         SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            if (AnswerData.AnswerMode == 0x90 && AnswerData.AnswerPID == 0x02)
                            {
                                // An answer of length 6 counts as an error. Every other length is
                                // parsed as a full state reply.
                                if (AnswerData.AnswerLength == 6)
                                {
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_ERROR;
                                }
                                else
                                {

                                    // Answer[2], Answer[3] and Answer[4] are stored as raw bytes,
                                    // without being converted to bool.
                                    m_FlashTablesInPlace = AnswerData.Answer[2];
                                    m_RamTablesEnabled = AnswerData.Answer[3];
                                    m_RamTablesModified = AnswerData.Answer[4];

                                    // The logging mode comes from the pair (Answer[5], Answer[6]).
                                    // (0,0) is off, (1,2) closed loop, (1,3) closed loop locked,
                                    // (2,0) power measurement and (3,4) ignition and knock.
                                    // Answer[5] matches the mode byte that ActivateInternalLogMode
                                    // sends. Any other pair fails Debug.Assert in debug builds and
                                    // leaves m_InternalLoggingMode unchanged.
                                    if (AnswerData.Answer[6] == 0 && AnswerData.Answer[5] == 0)
                                        m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF;
                                    else if (AnswerData.Answer[6] == 2 && AnswerData.Answer[5] == 1)
                                        m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOGGING;
                                    else if (AnswerData.Answer[6] == 3 && AnswerData.Answer[5] == 1)
                                        m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING;
                                    else if (AnswerData.Answer[6] == 0 && AnswerData.Answer[5] == 2)
                                        m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT;
                                    else if(AnswerData.Answer[6] == 4 && AnswerData.Answer[5] == 3)
                                        m_InternalLoggingMode = INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING;
                                    else
                                        Debug.Assert(false);

                                    // RP_SUCCEEDED is returned even when no logging mode matched,
                                    // because the assert does not change the result.
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }
                            }
                            else
                            {
                                // A reply that is not mode 0x90 with PID 0x02 counts a retry,
                                // resets the interface and returns RP_ERROR.
                                m_NrOfRetries ++;
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                        {
                            // This request and the ones after it use the shared OBD_TIMEOUT limit
                            // instead of a fixed number of milliseconds.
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
                        break;

                        default:
                        break;
                }
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetEcuState " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }
            return retval;
        }

        /// <summary>
        /// Gets the sensor values from ecu.
        /// </summary>
        /// <returns>The ecu sensor values.</returns>
        private RetvalProcess GetEcuSensorValues()
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                        m_ProgressText = m_Str.ProgressCollectSenorValues;
                        // "2101" is mode 0x21, PID 0x01, checked by mode and PID only, without a
                        // checksum. The positive reply is mode 0x61 (0x21 + 0x40).
                        m_ObdPort.WriteCommandToEcu("2101", ObdComm.CHECK_METHOD.CM_MODE_PID);
                        m_ProgressValue = 0;
                        m_ProgressMax = 1;
                        // m_SensorValues is emptied before sending, so a failed read leaves an
                        // empty string rather than old values.
                        m_SensorValues = "";

                        m_TimeOutSw.Reset();
                        m_TimeOutSw.Start();
                        SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            if (AnswerData.AnswerMode == 0x61 && AnswerData.AnswerPID == 0x01)
                            {
                                // As in GetEcuState, a 6-byte answer counts as an error rather
                                // than a sensor reply.
                                if (AnswerData.AnswerLength == 6)
                                {
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_ERROR;
                                }
                                else
                                {

                                    // The sensor values are kept as the unparsed raw answer text.
                                    // Splitting it into values is left to the caller.
                                    m_SensorValues = AnswerData.RawObdAnswer;

                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }
                            }
                            else
                            {
                                m_NrOfRetries ++;
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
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
                        break;

                        default:
                        break;
                }
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetEcuSensorValues " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }
            return retval;
        }

        /// <summary>
        /// Sends a custom command to to ecu.
        /// </summary>
        /// <param name="aCustomCommand">A custom command.</param>
        /// <returns>The retval process.</returns>
        private RetvalProcess WriteStandardObdCommandToEcu(string aCustomCommand)
        {
            // The command text is sent as given, so mode, PID and format are up to the caller.
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                         m_ProgressValue = 0;
                         m_ProgressMax = 1;
                         m_ProgressText = m_Str.ProgressProcessObdCommands;
                         // CM_NO_CHECK sends the command without mode, PID or checksum checking,
                         // so any answer is accepted.
                         m_ObdPort.WriteCommandToEcu(aCustomCommand, ObdComm.CHECK_METHOD.CM_NO_CHECK);

                         m_TimeOutSw.Reset();
                         m_TimeOutSw.Start();
                         SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            // m_LastObdAnswerRaw is overwritten by each answer read, including
                            // each part of a multi-line answer. Only the last one stays.
                            m_LastObdAnswerRaw = AnswerData.RawObdAnswer;
                            
                            // An answer whose OutputMethod is OM_MULTI_LINE_AUTO keeps the method
                            // in PROCESS. The stopwatch is not restarted here, so such an exchange
                            // ends only when no further answer comes and OBD_TIMEOUT has passed,
                            // or when the application closes.
                            if (AnswerData.OutputMethod != ObdComm.OUTPUT_METHOD.OM_MULTI_LINE_AUTO)
                            {
                                // The progress value is set to its maximum so the bar shows
                                // completion before the text is cleared.
                                m_ProgressValue = m_ProgressMax;
                                m_ProgressText = "";

                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_SUCCEEDED;
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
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
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: WriteStandardObdCommandToEcu " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }
            return retval;
        }

        /// <summary>
        /// Activates internal logger in ECU.
        /// </summary>
        /// <returns>The retval process.</returns>
        private RetvalProcess ActivateInternalLogMode(INTERNAL_LOGGING_MODE aMode)
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                         string ModeStr;
                         // Each mode becomes the two-digit byte the ECU expects: 00 off, 01 closed
                         // loop, 02 power measurement, 03 ignition and knock. GetEcuState reads
                         // the same values back from Answer[5].
                         switch (aMode)
                         {
                            case INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF:
                                ModeStr = "00";
                                break;

                             case INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOGGING:
                                ModeStr = "01";
                                break;

                            case INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT:
                                ModeStr = "02";
                                break;

                             case INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING:
                                 ModeStr = "03";
                                 break;

                            default:
                                ModeStr = "ERROR";
                                Debug.Assert(false);
                                break;
                         }

                         // Concatenating aMode inserts the enum member name, for example
                         // ILM_POWER_MEASUREMENT, between the two localized text parts.
                         m_ProgressText = m_Str.ProgressActivateInternalLogging1 + aMode + m_Str.ProgressActivateInternalLogging2;
                         // For ILM_POWER_MEASUREMENT the command is "505102" before
                         // CalcAndAddCheckSum extends it through ref.
                         string WriteCommand = ("5051" + ModeStr);
                         m_Util.CalcAndAddCheckSum(ref WriteCommand, Util.DataSize.TDS_08_BITS, false);
                         m_ObdPort.WriteCommandToEcu(WriteCommand, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);

                         m_TimeOutSw.Reset();
                         m_TimeOutSw.Start();
                         SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            // A reply that is not mode 0x90, PID 0x51 and length 6 counts a retry,
                            // resets the interface and returns RP_ERROR.
                            if (AnswerData.AnswerMode == 0x90 && AnswerData.AnswerPID == 0x51 && AnswerData.AnswerLength == 6)
                            {
                                // Answer[4] must be zero for success. A matching reply with a
                                // non-zero status leaves retval at RP_PROCESSING, so polling
                                // continues until another answer, the timeout or a close.
                                if (AnswerData.Answer[4] == 0)
                                {
                                    m_ProgressText = "";
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }
                            }
                            else
                            {
                                m_NrOfRetries ++;
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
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
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ActivateInternalLogMode " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }
            return retval;
        }

        /// <summary>
        /// Gets the internal logged data from the ECU.
        /// Can be used for Power Measurement and Fuel & Ignition Calibration.
        /// </summary>
        /// <returns>The retval process.</returns>
        private RetvalProcess GetInternalLoggedDataFromEcu()
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                         // The progress text shown here is the power measurement string, whichever
                         // logging mode produced the data. The progress value and maximum are left
                         // as they were.
                         m_ProgressText = m_Str.ProgressActivatePowerMeasurement;
                         m_ObdPort.WriteCommandToEcu("5043 F8", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);

                         m_TimeOutSw.Reset();
                         m_TimeOutSw.Start();
                         SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            // The answer is checked like the logging mode command: mode 0x90, PID
                            // 0x43 and length 6. Any other reply counts a retry and returns
                            // RP_ERROR.
                            if (AnswerData.AnswerMode == 0x90 && AnswerData.AnswerPID == 0x43 && AnswerData.AnswerLength == 6)
                            {
                                // Only a zero status byte at Answer[4] ends the request. A
                                // non-zero status keeps it polling until the time limit runs out.
                                if (AnswerData.Answer[4] == 0)
                                {
                                    m_ProgressText = "";
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }
                            }
                            else
                            {
                                m_NrOfRetries ++;
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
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
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetInternalLoggedDataFromEcu " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }
            return retval;
        }

        /// <summary>
        /// Clears the internal logged data in the ECU.
        /// </summary>
        /// <returns>The retval process.</returns>
        private RetvalProcess ClearInternalLoggedData()
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                         m_ProgressText = m_Str.ProgressClearInternalLoggedData;
                         // The clear request sends one fixed command and leaves the progress value
                         // and maximum unchanged.
                         m_ObdPort.WriteCommandToEcu("5050 00", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);

                         m_TimeOutSw.Reset();
                         m_TimeOutSw.Start();
                         SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            // A reply must be mode 0x90, PID 0x50 and length 6. A different reply
                            // counts a retry, resets the interface and returns RP_ERROR.
                            if (AnswerData.AnswerMode == 0x90 && AnswerData.AnswerPID == 0x50 && AnswerData.AnswerLength == 6)
                            {
                                // A non-zero status at Answer[4] does not fail the request. It
                                // stays in PROCESS until a zero status arrives, OBD_TIMEOUT passes
                                // or the application closes.
                                if (AnswerData.Answer[4] == 0)
                                {
                                    m_ProgressText = "";
                                    SubState = SUB_STATE.INIT;
                                    retval = RetvalProcess.RP_SUCCEEDED;
                                }
                            }
                            else
                            {
                                m_NrOfRetries ++;
                                m_ObdPort.ResetInterface();
                                SubState = SUB_STATE.INIT;
                                retval = RetvalProcess.RP_ERROR;
                            }
                        }
                        else if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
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
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ClearInternalLoggedData " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }
            return retval;
        }

        /// <summary>
        /// Switches the ECU to programming mode.
        /// </summary>
        /// <returns>The retval process.</returns>
        private RetvalProcess SwitchEcuToProgrammingMode()
        {
            RetvalProcess retval = RetvalProcess.RP_PROCESSING;

            try
            {
                switch (SubState)
                {
                    case SUB_STATE.INIT:
                    case SUB_STATE.REQUEST:
                        // Switching to programming mode resets the progress bar to 0 of 1, as the
                        // flash request does.
                        m_ProgressText = m_Str.ProgressSwitchToProgrammingMode;
                         m_ObdPort.WriteCommandToEcu("5041 11", ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                         
                         m_ProgressValue = 0;
                         m_ProgressMax = 1;

                         m_TimeOutSw.Reset();
                         m_TimeOutSw.Start();
                         SubState = SUB_STATE.PROCESS;
                        break;

                    case SUB_STATE.PROCESS:
                        ObdComm.AnswerDescription AnswerData = new ObdComm.AnswerDescription();
                        if (m_ObdPort.GetAnswerFromEcu(ref AnswerData))
                        {
                            // Only the status byte at Answer[4] is checked; mode, PID and length
                            // are not. Any answer with zero there returns RP_SUCCEEDED, and any
                            // other value returns RP_ERROR without counting a retry or resetting
                            // the interface.
                            if (AnswerData.Answer[4] == 0)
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
                        else if (m_TimeOutSw.ElapsedMilliseconds > OBD_TIMEOUT)
                        {
                            // A timeout clears the progress text. The switch is reported as
                            // RP_OBD_TIMEOUT, so the ECU's mode after this call is not known to
                            // the caller.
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
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: SwitchEcuToProgrammingMode " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SubState = SUB_STATE.INIT;
                retval = RetvalProcess.RP_ERROR;
            }

            return retval;
        }
    }
}
