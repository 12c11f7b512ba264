/*
 * Runs the conversation with an OBD interface over a serial port on its own background thread.
 * Callers queue commands with WriteCommandToEcu. The worker thread started in the constructor
 * takes each command, writes it with a carriage return, reads the reply lines, checks them against
 * the expected mode, PID, word count or checksum, and queues AnswerDescription objects that
 * callers collect with GetAnswerFromEcu. InitObdInterface configures the port from appSettings and
 * runs an init sequence in which every step must end at a '>' prompt. Both queues are shared
 * between the two threads and guarded by a lock plus a volatile busy flag.
 */
namespace PeldaRo{
	using System;
	using System.Collections.Generic;
	using System.Collections;
	using System.Configuration;
	using System.Diagnostics;
	using System.Threading;
	using System.Windows.Forms;
    using System.IO.Ports;


	/// <summary>
	/// Owns one port and one worker thread for its whole life; the thread starts in the constructor
	/// and ends only after StopObdCommThread.
	/// </summary>
	class ObdComm
	{
		CtrlFormMain m_CtrlMainForm;
		ThreadStart m_ObdCommThreadStarter;
		Thread m_ObdCommThread;
		Strings m_Str;
		/// <summary>
		/// Polled by DoObdComm, DoObdCommWorker and GetAnswerFromEcu. Once DoObdComm has seen it
		/// and left its loop, clearing it again in InitObdInterface does not restart the thread.
		/// </summary>
		volatile bool m_StopObdCommThread = false;
        /// <summary>
        /// While set, each DoObdComm pass sleeps 100 ms instead of working; write failures and a
        /// failed reset set it, and only InitObdInterface clears it.
        /// </summary>
        volatile bool m_IdleObdCommThread = false;
		Model m_LoggingModelRef;
		Util m_Util = new Util();

		/// <summary>
		/// Reset to OIS_CHECK_FOR_COMMANDS at the start of every DoObdCommWorker pass.
		/// </summary>
		private OBD_INTERNAL_STATE m_ObdState = OBD_INTERNAL_STATE.OIS_CHECK_FOR_COMMANDS;
		/// <summary>
		/// Measures how long the worker has had neither commands nor unread answers; once past
		/// ReadTimeout the current worker pass ends.
		/// </summary>
		private Stopwatch m_Stopwatch = new Stopwatch();
		private ExSerialPort m_ObdPort = new ExSerialPort("PeldaRo");

		private Queue<CommandDescription> m_CommandQueue = new Queue<CommandDescription>();
		private volatile bool m_CommandQueueLocked = false;
		private Queue<AnswerDescription> m_AnswerQueue = new Queue<AnswerDescription>();
		private volatile bool m_AnswerQueueLocked = false;

        /// <summary>
        /// Caps both the resends of one command and the CTS polls in WriteToEcuPortWorkerFlowCtrl.
        /// </summary>
        private const int MaxExceptions = 5;

		/// <summary>
		/// Loaded from the ELMv13 setting during init; when true, commands sent in
		/// OM_SINGLE_LINE_FAST get a "1" appended.
		/// </summary>
		private bool m_Elm13 = false;
        private bool m_UsesFlowControl = false;
        private bool m_ResentActivated = false;
		/// <summary>
		/// Set by FindPrompt to the number of characters read, the closing '&gt;' or '?' included.
		/// </summary>
		private int m_AtAnswerLength = 0;
        /// <summary>
        /// Counts accepted lines for OM_MULTI_LINE_SPEC; zeroed each time a command is dequeued.
        /// </summary>
        private int LineCounter = 0;
        /// <summary>
        /// Counts consecutive rejected or failed answer reads; only a correct answer or a
        /// successful init sets it back to 0.
        /// </summary>
        private int ExceptionCounter = 0;

        private CommandDescription m_PrevObdCommand = new CommandDescription();

		/// <summary>
		/// The message paths all read m_Str, so this must run before any of them can be reached.
		/// </summary>
		public void InitControlText()
		{
			m_Str = new Strings();
		}

		public ObdComm(CtrlFormMain MainForm)
		{
			m_CtrlMainForm = MainForm;
			// Both busy flags stay set while the thread is created and started, and are released
			// afterwards.
			m_CommandQueueLocked = true;
			m_AnswerQueueLocked = true;
			m_StopObdCommThread = false;
            m_IdleObdCommThread = false;
			m_Stopwatch.Reset();
			m_ObdCommThreadStarter = new ThreadStart(this.DoObdComm);
			m_ObdCommThread = new Thread(m_ObdCommThreadStarter);
			m_ObdCommThread.Name = "Obd comm Thread";
			m_ObdCommThread.Priority = ThreadPriority.AboveNormal;
			// The worker starts polling at once, before any port has been opened or configured.
			m_ObdCommThread.Start();
			m_CommandQueueLocked = false;
			m_AnswerQueueLocked = false;
		}


		/// <summary>
		/// DoObdComm sees this on its next pass, closes the port and leaves its loop.
		/// </summary>
		public void StopObdCommThread()
		{
			m_StopObdCommThread = true;
		}

        public void IdleObdCommThread()
        {
            m_IdleObdCommThread = true;
        }

		public void InitObdComm(Model aLoggingModel)
		{
			m_LoggingModelRef = aLoggingModel;
		}

		private bool WriteToEcuPortWorker(string aCommand)
		{
			// A carriage return ends every command. Exceptions pass up to WriteToEcuPort.
			m_ObdPort.Write(aCommand + "\r");
			return true;
		}


        /// <summary>
        /// Drops pending bytes in both directions, then reruns the full init with a 1000 ms delay
        /// and messages shown. An exception here, as from discarding on a closed port, puts the
        /// worker into idle.
        /// </summary>
        public void ResetInterface()
        {
            try
            {
                m_ResentActivated = true;
                m_ObdPort.DiscardInBuffer();
                m_ObdPort.DiscardOutBuffer();
                InitObdInterface(1000, true);
            }
            catch (System.Exception)
            {
                IdleObdCommThread();
            }
        }

		/// <summary>
		/// Raises RTS, then polls CTS every 100 ms and writes as soon as it is held. MaxLoops runs
		/// 0..5 without failing and fails on 6, so after seven misses (about 700 ms) the result is
		/// false. RTS is dropped again on both of these paths.
		/// </summary>
		private bool WriteToEcuPortWorkerFlowCtrl(string aCommand)
		{
			bool Result = true;  
            int MaxLoops = 0;

			try
			{
				m_ObdPort.RtsEnable = true;
				for (;;)
				{
					if (m_ObdPort.CtsHolding)
					{
						m_ObdPort.Write(aCommand + "\r");
						break;
					}
					Thread.Sleep(100);
					if (MaxLoops++ > MaxExceptions)
					{
						Result = false;
						break;
					}
				}
				m_ObdPort.RtsEnable = false;
			}
			catch (System.Exception )
			{
				Result = false;
			}
			return Result;
		}

		/// <summary>
		/// Picks the write path from the UseFlowControl setting. On an exception it idles the
		/// worker, drops every queued command and shows the error. Init steps ignore the result and
		/// rely on FindPrompt to fail instead.
		/// </summary>
		private bool WriteToEcuPort(string aCommand)
		{
            bool Result = false;
			try{
				if(m_UsesFlowControl)
					Result = WriteToEcuPortWorkerFlowCtrl(aCommand);
				else
					Result = WriteToEcuPortWorker(aCommand);
			}catch (System.Exception e){
                IdleObdCommThread();
                lock (m_CommandQueue) m_CommandQueue.Clear();
				m_CtrlMainForm.MessageBoxWrapper("WriteToEcuPort:" + e.Message, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
				Result = false;
			}
            return Result;
		}

		/// <summary>
		/// Returns true only when every init step got its prompt and the last reply was long
		/// enough; every failure goes through the catch and returns false. aDelayMs is a busy-wait
		/// before the port opens, and aShowMsg gates the warning box.
		/// </summary>
		public bool InitObdInterface(int aDelayMs, bool aShowMsg)
		{
			bool Result = false;
			try
			{
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();

                // Clearing both flags lets a live but idle worker resume; queued commands and
                // answers from before are dropped.
                m_StopObdCommThread = false;
                m_IdleObdCommThread = false;
				m_Stopwatch.Reset();
				lock (m_CommandQueue) m_CommandQueue.Clear();
				// An answer still queued belongs to a command sent before this init.
				lock (m_AnswerQueue) m_AnswerQueue.Clear();
				// CloseObdPort also disposes m_ObdPort; this same instance is then set up and
				// reopened below.
				CloseObdPort();

				// Rereads appSettings from disk, so edited settings apply on the next init without
				// a restart.
				ConfigurationManager.RefreshSection("appSettings");
                // A missing key gives null, which Convert.ToBoolean turns into false, so flow
                // control is then off.
                m_UsesFlowControl = System.Convert.ToBoolean(ConfigurationManager.AppSettings["UseFlowControl"]);

				// Only empty values skip the block and return false with no message. A missing key
				// gives null, passes this test, and fails later when applied.
				if (ConfigurationManager.AppSettings["BaudRate"] != "" && ConfigurationManager.AppSettings["ComPort"] != "")
				{
                    m_ObdPort.Encoding = System.Text.Encoding.ASCII;
					m_ObdPort.BaudRate = System.Convert.ToInt32(ConfigurationManager.AppSettings["BaudRate"]);
					m_ObdPort.StopBits = StopBits.One;
					m_ObdPort.Parity = Parity.None;
					m_ObdPort.DataBits = 8;
					m_ObdPort.WriteTimeout = 1000;
					m_ObdPort.PortName = ConfigurationManager.AppSettings["ComPort"];
					m_ObdPort.Handshake = Handshake.None;
					// This 1000 ms also bounds every ReadLine and ReadChar, and it is the idle
					// limit the worker compares m_Stopwatch with.
					m_ObdPort.ReadTimeout = 1000;
					m_ObdPort.RtsEnable = false;
					// RTS starts low; with flow control it is raised only around each write.
					m_ObdPort.DtrEnable = true;
					m_Stopwatch.Start();
					// Busy-waits for aDelayMs before opening the port; a delay of 0 skips it. The
					// wait has a stopwatch of its own, since the worker thread keeps resetting
					// m_Stopwatch while an answer is queued.
					Stopwatch lDelaySw = Stopwatch.StartNew();
					while (lDelaySw.ElapsedMilliseconds < aDelayMs)
					{
						//Wait some stable com mode/state
					}
					if (!m_ObdPort.IsOpen)
					{
						m_ObdPort.Open();
					}
					m_Stopwatch.Reset();
                    // Each step writes a command and needs a '>' before any '?' or timeout. The
                    // first step failing means no interface answered; any later step failing means
                    // it is not compatible. A timeout inside FindPrompt also closes the port.
                    WriteToEcuPort("atws");//Reset ELM Interface
					if(!FindPrompt(false))
					{
						throw new Exception(m_Str.MsgErrorCouldNotConnectToObdInterface);
					}

                    WriteToEcuPort("atsp5");
					if(!FindPrompt(false))
					{
						throw new Exception(m_Str.MsgErrorInterfaceNotCompatible);
					}
   
                    WriteToEcuPort("ath0");
					if(!FindPrompt(false))
					{
						throw new Exception(m_Str.MsgErrorInterfaceNotCompatible);
					}

                    WriteToEcuPort("ate0");
					if(!FindPrompt(false))
					{
						throw new Exception(m_Str.MsgErrorInterfaceNotCompatible);
					}

                    WriteToEcuPort("atl1");//Enable linefeed
					if(!FindPrompt(false))
					{
						throw new Exception(m_Str.MsgErrorInterfaceNotCompatible);
					}

                    WriteToEcuPort("atal");
					if(!FindPrompt(false))
					{
						throw new Exception(m_Str.MsgErrorInterfaceNotCompatible);
					}

                    WriteToEcuPort("atpps");
					if(!FindPrompt(false))
					{
						throw new Exception(m_Str.MsgErrorInterfaceNotCompatible);
					}

                    WriteToEcuPort("0101");
					if(!FindPrompt(false))
					{
						throw new Exception(m_Str.MsgErrorInterfaceNotCompatible);
					}
                    WriteToEcuPort("1A90");
                    if (!FindPrompt(false))
                    {
                        throw new Exception(m_Str.MsgErrorInterfaceNotCompatible);
                    }
                    // The reply to the last step must reach 40 characters, prompt included. For
                    // example, 39 reply characters plus '>' pass, while a shorter reply throws the
                    // no-connection-with-car warning.
                    if (m_AtAnswerLength < 40)
                    {
                        throw new Exception(m_Str.MsgWarningNoConnetionWithCar);
                    }

					//Determine if ELMv13 is being used
					m_Elm13 = System.Convert.ToBoolean(ConfigurationManager.AppSettings["ELMv13"]);
					if (m_Elm13)
					{
						WriteToEcuPort("01051");
						if(!FindPrompt(false))
						{
							throw new Exception(m_Str.MsgErrorFastModeNotSupported);
						}
					}
                    // A fresh connection starts with a clean retry budget.
                    ExceptionCounter = 0;
					//Now interface is initialized
					Result = true;
				}
			}
			catch (System.Exception e)
			{
				// m_LoggingModelRef must be set through InitObdComm before any failure gets here,
				// because this line reads it.
				if(m_LoggingModelRef.m_DisplayProblemConnetingMessage && aShowMsg)
					m_CtrlMainForm.MessageBoxWrapper(e.Message, m_Str.MsgTitleWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				Result = false;
			}
			return Result;
		}

		/// <summary>
		/// Runs a full init with no delay, then closes the port whatever the result.
		/// </summary>
		public bool TestObdInterface()
		{
			bool Result = InitObdInterface(0, true);
			CloseObdPort();
			return Result;
		}

		public bool ReconnectObdInterface()
		{
			return InitObdInterface(0, true);
		}

		public bool IsPortOpen()
		{
			bool Result = false;
			try
			{
				Result = m_ObdPort.IsOpen;
			}
			catch (System.Exception e)
			{
				m_CtrlMainForm.MessageBoxWrapper("IsPortOpen:" + e.Message, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
				Result = false;
			}
			return Result;
		}

		/// <summary>
		/// Closes the port only if it is open, but always disposes it. Returns false and shows the
		/// error if either call throws.
		/// </summary>
		public bool CloseObdPort()
		{
			bool Result = false;
			try
			{
				if (m_ObdPort.IsOpen)
				{
					m_ObdPort.Close();
				}
				m_ObdPort.Dispose();
				Result = true;
			}
			catch (System.Exception e)
			{
				m_CtrlMainForm.MessageBoxWrapper("CloseObdPort:" + e.Message, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
				Result = false;
			}
			return Result;
		}

		/// <summary>
		/// Reads the count without the lock, so it is only a snapshot; the worker may dequeue right
		/// after.
		/// </summary>
		public int GetNrOfPendingCommands()
		{
			return m_CommandQueue.Count;
		}

		/// <summary>
		/// Reads one character at a time until '&gt;' (true) or '?' (false). For example,
		/// 'O','K','\r','&gt;' give true with a length of 4. Each read may block up to ReadTimeout.
		/// A timeout drops all queued commands and closes the port; other exceptions reach the
		/// caller.
		/// </summary>
		private bool FindPrompt(bool aShowMsg)
		{
			bool Result = false;
            m_AtAnswerLength = 0;

			try
			{
				for (;;)
				{
					int Character = m_ObdPort.ReadChar();
                    m_AtAnswerLength++;
					if (Character == '>')
					{
						Result = true;
						break;
					}
					else if (Character == '?')
					{
						Result = false;
						break;
					}
				}
			}
			catch (TimeoutException )
			{
                lock (m_CommandQueue) m_CommandQueue.Clear();
                CloseObdPort();
				if (aShowMsg)
				{
					m_CtrlMainForm.MessageBoxWrapper(m_Str.MsgErrorCommunicationErrorBody, m_Str.MsgErrorCommunicationErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				Result = false;
			}
			return Result;
		}


		/// <summary>
		/// Spins until the busy flag is clear, then holds it while enqueuing under the lock.
		/// GetAnswerFromEcu follows the same steps on the other side.
		/// </summary>
		private void EnqueueObdAnswer(AnswerDescription anObdAnswer)
		{
			for (;;)
			{
				if (m_AnswerQueueLocked == false)
				{
					m_AnswerQueueLocked = true;
					lock (m_AnswerQueue) m_AnswerQueue.Enqueue(anObdAnswer);
					m_AnswerQueueLocked = false;
					break;
				}
			}
		}

		/// <summary>
		/// Thread body: one worker pass, then a 1 ms sleep, or a 100 ms sleep while idle. On stop
		/// it closes the port and returns, which ends the thread.
		/// </summary>
		private void DoObdComm()
		{
			for (; ; )
			{
				if (!m_StopObdCommThread)
				{
                    if (!m_IdleObdCommThread)
                    {
                        DoObdCommWorker();
                        Thread.Sleep(1);
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
				}
				else
				{
					CloseObdPort();
					break;
				}
			}
		}

		/// <summary>
		/// Function DoObdCommWorker
		/// - Check if commands are queued
		/// - When commands available: send to interface
		/// - Wait for answer
		/// - Check answer
		/// - Queue answer
		/// </summary>
		private void DoObdCommWorker()
		{
			// Fresh for each pass. Once a command has been dequeued, it stays the reference for
			// every reply line read in this pass.
			CommandDescription Command = new CommandDescription();
			string ObdAnswer = "";
			string[] ObdAnswerWords = null;

			m_ObdState = OBD_INTERNAL_STATE.OIS_CHECK_FOR_COMMANDS;
			try
			{
				while (m_ObdState != OBD_INTERNAL_STATE.OIS_READY && !m_StopObdCommThread )
				{
					switch (m_ObdState)
					{
					case OBD_INTERNAL_STATE.OIS_CHECK_FOR_COMMANDS:
						// Commands come first. With none queued and no unread answers, the idle
						// stopwatch runs. Unread answers reset it, so the pass keeps spinning
						// until the caller has taken them.
						if (m_CommandQueue.Count > 0)
						{
							for (; ; )
							{
								if (!m_CommandQueueLocked)
								{
									LineCounter = 0;
									m_CommandQueueLocked = true;
									lock (m_CommandQueue) Command = m_CommandQueue.Dequeue();
									m_CommandQueueLocked = false;
									// The write result is not checked. After a failed write the
									// state still moves to fetching, where ReadLine times out and
									// the state goes back to checking for commands.
									WriteToEcuPort(Command.Cmd);
                                    m_ResentActivated = false;
									m_PrevObdCommand = Command;
									m_ObdState = OBD_INTERNAL_STATE.OIS_FETCH_DATA_FROM_ECU;
									break;
								}
							}
						}
						else if (m_AnswerQueue.Count == 0)
						{
							m_Stopwatch.Start();
							// The stopwatch is not reset when a pass ends. Once it passes the
							// limit, every later idle pass ends on its first check, until answers
							// are queued or init resets it.
							if (m_Stopwatch.ElapsedMilliseconds > m_ObdPort.ReadTimeout)
							{
								m_ObdState = OBD_INTERNAL_STATE.OIS_CHECK_AND_REPORT;
							}
						}
						else
						{
							m_Stopwatch.Reset();
						}
						break;
					case OBD_INTERNAL_STATE.OIS_FETCH_DATA_FROM_ECU:
						try
						{
							try
							{
								// Any read failure, a timeout included, gives up on the rest of
								// this command's reply.
								ObdAnswer = m_ObdPort.ReadLine();
							}
							catch (System.Exception)
							{
								m_ObdState = OBD_INTERNAL_STATE.OIS_CHECK_FOR_COMMANDS;
								break;
							}

							m_Util.CleanupString(ref ObdAnswer, new char[] { '\r', '>' });

							// Splits the reply into hex words and drops empty entries. For
							// example, "41 0C 1A F8" gives four words, with the mode first and the
							// PID second.
							ObdAnswerWords = ObdAnswer.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
							// A first word of 7F turns checking off for this line and for later
							// lines of the same command. An empty line or a non-hex first word
							// throws here, and the command is dropped.
							try
							{
								//Check for "7f 22 31" and "22 31"
								if (System.Convert.ToByte(ObdAnswerWords[0], 16) == 0x7F)
									Command.CheckMode = CHECK_METHOD.CM_NO_CHECK;
							}
							catch (System.Exception)
							{
								m_ObdState = OBD_INTERNAL_STATE.OIS_CHECK_FOR_COMMANDS;
								break;
							}
							bool AnswerCorrect = false;

							// Each check method adds one test to the one before it. RespondMode is
							// the sent mode plus 0x40, so command 2131 expects a first word of 61
							// and a second word of 31.
							switch (Command.CheckMode)
							{
							case CHECK_METHOD.CM_NO_CHECK:
								AnswerCorrect = true;
								break;
							case CHECK_METHOD.CM_MODE:
								if (Command.RespondMode == System.Convert.ToByte(ObdAnswerWords[0], 16))
									AnswerCorrect = true;
								break;
							case CHECK_METHOD.CM_MODE_PID:
								if (Command.RespondMode == System.Convert.ToByte(ObdAnswerWords[0], 16))
								{
									if (Command.RespondPID == System.Convert.ToByte(ObdAnswerWords[1], 16))
										AnswerCorrect = true;
								}
								break;
							case CHECK_METHOD.CM_MODE_PID_LENGTH:
								Debug.Assert(Command.AnswerLength >= 2);
								if (Command.RespondMode == System.Convert.ToByte(ObdAnswerWords[0], 16))
								{
									if (Command.RespondPID == System.Convert.ToByte(ObdAnswerWords[1], 16))
									{
										// AnswerLength counts every word, mode and PID included;
										// with AnswerLength 6 the reply must have exactly six
										// words.
										if(ObdAnswerWords.Length == Command.AnswerLength )
											AnswerCorrect = true;
									}
								}
								break;
							case CHECK_METHOD.CM_MODE_PID_CHECKSUM:
								if (Command.RespondMode == System.Convert.ToByte(ObdAnswerWords[0], 16))
								{
									if (Command.RespondPID == System.Convert.ToByte(ObdAnswerWords[1], 16))
										if(m_Util.ChecksumCheck(ref ObdAnswerWords))
											AnswerCorrect = true;
								}
								break;
							case CHECK_METHOD.CM_MODE_PID_LENGTH_CHECKSUM:
								Debug.Assert(Command.AnswerLength >= 2);
								if (Command.RespondMode == System.Convert.ToByte(ObdAnswerWords[0], 16))
								{
									if (Command.RespondPID == System.Convert.ToByte(ObdAnswerWords[1], 16))
									{
										if (ObdAnswerWords.Length == Command.AnswerLength)
										{
											if (m_Util.ChecksumCheck(ref ObdAnswerWords))
												AnswerCorrect = true;
										}
									}
								}
								break;
							default:
								Debug.Assert(false);
								break;
							}
							if (AnswerCorrect)
							{
								// Answer holds 255 bytes, and only the first AnswerLength of them
								// are filled.
								AnswerDescription AnswerObj = new AnswerDescription();
								AnswerObj.AnswerMode = Command.RespondMode;
								AnswerObj.AnswerPID = Command.RespondPID;
								AnswerObj.AnswerLength = ObdAnswerWords.Length;
								AnswerObj.OutputMethod = Command.OutputMode;
								AnswerObj.RawObdAnswer = ObdAnswer;

								//Convert answer to byte format
								for (int i = 0; i < ObdAnswerWords.Length; i++)
								{
									AnswerObj.Answer[i] = System.Convert.ToByte(ObdAnswerWords[i], 16);
								}
								//Check what to do with the answer
								switch (Command.OutputMode)
								{
								case OUTPUT_METHOD.OM_SINGLE_LINE:
								case OUTPUT_METHOD.OM_SINGLE_LINE_FAST:
									EnqueueObdAnswer(AnswerObj);
									FindPrompt(true);
									m_ObdState = OBD_INTERNAL_STATE.OIS_CHECK_FOR_COMMANDS;
									break;
								case OUTPUT_METHOD.OM_MULTI_LINE_SPEC:
									EnqueueObdAnswer(AnswerObj);
									Debug.Assert(Command.AnswerNrOfLines > 0);
									LineCounter++;
									// For example, with AnswerNrOfLines 3 the third accepted line
									// ends the command. Rejected lines do not count toward it.
									if (LineCounter == Command.AnswerNrOfLines)
									{
										FindPrompt(true);
										m_ObdState = OBD_INTERNAL_STATE.OIS_CHECK_FOR_COMMANDS;
									}
									break;
								case OUTPUT_METHOD.OM_MULTI_LINE_AUTO:
									EnqueueObdAnswer(AnswerObj);
									// The command ends when the fourth word is 00. A line with
									// fewer than four words throws here after it has already been
									// queued, and that leads to a resend.
									if (System.Convert.ToByte(ObdAnswerWords[3], 16) == 0)
									{
										FindPrompt(true);
										m_ObdState = OBD_INTERNAL_STATE.OIS_CHECK_FOR_COMMANDS;
									}
									break;
								// The answer is checked but never queued; only the prompt is read.
								case OUTPUT_METHOD.OM_REVOKE_ANSWER:
									FindPrompt(true);
									m_ObdState = OBD_INTERNAL_STATE.OIS_CHECK_FOR_COMMANDS;
									break;
								default:
									Debug.Assert(false);
									break;
								}
								ExceptionCounter = 0;
							}
							else
							{
								// ExceptionCounter values 0..4 allow five resends while the state
								// stays on fetching; the sixth rejection shows the error and moves
								// on. The counter is not reset there, so the next rejection fails
								// at once.
								if(ExceptionCounter++ < MaxExceptions){
									WriteToEcuPort(Command.Cmd);
								}else{
									m_CtrlMainForm.MessageBoxWrapper(m_Str.MsgErrorCommunicationErrorBody, m_Str.MsgErrorCommunicationErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
									m_ObdState = OBD_INTERNAL_STATE.OIS_CHECK_FOR_COMMANDS;
								}
							}
						}
						catch (System.Exception)
						{
							// Uses the same counter as rejected answers. It resends only while the
							// port is open and then reads again; past the limit it drops every
							// queued command.
							if (ExceptionCounter++ < MaxExceptions)
							{
								if (m_ObdPort.IsOpen)
								{
									WriteToEcuPort(Command.Cmd);
								}
							}
							else
							{
								lock (m_CommandQueue) m_CommandQueue.Clear();
								m_ObdState = OBD_INTERNAL_STATE.OIS_CHECK_FOR_COMMANDS;
							}
						}
						break;
					// This extra state only passes to OIS_READY, which ends the loop.
					case OBD_INTERNAL_STATE.OIS_CHECK_AND_REPORT:
						m_ObdState = OBD_INTERNAL_STATE.OIS_READY;
						break;
					}
				}
			}
			catch (System.Exception e)
			{
				// Anything else that escapes ends this pass after showing the error; DoObdComm
				// then starts the next one.
				m_CtrlMainForm.MessageBoxWrapper("DoObdCommWorker:" + e.Message, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Function GetAnswerFromEcu
		/// - Check if answers are queued
		/// - When answers available: dequeue the first one
		/// </summary>
		public bool GetAnswerFromEcu(ref AnswerDescription anEcuAnswer)
		{
			// Returns false at once when nothing is queued; otherwise it spins on the busy flag
			// and then dequeues under the lock.
			bool Result = false;

			try
			{
				if (m_AnswerQueue.Count > 0)
				{
					for (; ; )
					{
						if (m_StopObdCommThread)
						{
							break;
						}

						if (!m_AnswerQueueLocked)
						{
                            m_AnswerQueueLocked = true;
							lock (m_AnswerQueue) anEcuAnswer = m_AnswerQueue.Dequeue();
							m_AnswerQueueLocked = false;
							break;
						}
					}
					Result = true;
				}
			}
			catch ( System.Exception e)
			{
				m_CtrlMainForm.MessageBoxWrapper("GetAnswerFromEcu:" + e.Message, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
				Result = false;
			}
			return Result;
		}

		/// <summary>
		/// Builds a write command for one table cell. The value is clamped to the table range, then
		/// encoded as 2 or 4 hex digits. For example, in a 16-bit table with index 3, 16 columns
		/// and a 4-byte header, row 2, col 5 and value 300 give offset (2*16+5)*2+4 = 78, which
		/// yields "502403004E012C". Returns "" on error.
		/// </summary>
		public string GenerateObdCommand(int col, int row, int aValue, DataTable aRamTable)
		{
			string ResultCmd = "";
			try
			{
                if (aValue < aRamTable.m_MinValidValue)
                    aValue = aRamTable.m_MinValidValue;
                else if (aValue > aRamTable.m_MaxValidValue)
                    aValue = aRamTable.m_MaxValidValue;

				int HeaderOffset = aRamTable.m_HeaderSize;
				string ValueToWrite = "";
				int MultiFactor;
				switch(aRamTable.m_TableDataSize)
				{
					case Util.DataSize.TDS_08_BITS:	
                        MultiFactor = 1;
						ValueToWrite = aValue.ToString("X2");
						break;
					case Util.DataSize.TDS_16_BITS:	
                        MultiFactor = 2;
						ValueToWrite = aValue.ToString("X4");
						break;
					default:		
                        MultiFactor = 0;
						Debug.Assert(false);
						break;
				}
				string TableIdx = aRamTable.m_TableIdx.ToString("X2");
                int ResultOffset = (row * aRamTable.m_NrCols + col) * MultiFactor + HeaderOffset;
                string ResultOffset2B = ResultOffset.ToString("X4");
                ResultCmd = "5024" + TableIdx + ResultOffset2B + ValueToWrite;
			}
			catch (System.Exception e)
			{
				m_CtrlMainForm.MessageBoxWrapper("GenObdCmdWriteValueToEcu:" + e.Message, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			return ResultCmd;
		}

		public bool WriteCommandToEcu(string ObdCommand, CHECK_METHOD CheckMethod)
		{
			Debug.Assert(CheckMethod == CHECK_METHOD.CM_NO_CHECK || CheckMethod == CHECK_METHOD.CM_MODE || CheckMethod == CHECK_METHOD.CM_MODE_PID || CheckMethod == CHECK_METHOD.CM_MODE_PID_CHECKSUM);
			// Sends one line with no length check.
			return WriteCommandToEcu(ObdCommand, CheckMethod, OUTPUT_METHOD.OM_SINGLE_LINE, 0, 1);
		}

		public bool WriteCommandToEcu(string ObdCommand, CHECK_METHOD CheckMethod, int AnswerLength)
		{
			return WriteCommandToEcu(ObdCommand, CheckMethod, OUTPUT_METHOD.OM_SINGLE_LINE, AnswerLength, 1);
		}

		/// <summary>
		/// Fast mode expects one line. Auto mode gets 0 lines, because it ends on the fourth word
		/// instead.
		/// </summary>
		public bool WriteCommandToEcu(string ObdCommand, CHECK_METHOD CheckMethod, OUTPUT_METHOD OutputMethod)
		{
			Debug.Assert(CheckMethod == CHECK_METHOD.CM_MODE || CheckMethod == CHECK_METHOD.CM_MODE_PID || CheckMethod == CHECK_METHOD.CM_MODE_PID_CHECKSUM);
			Debug.Assert(OutputMethod == OUTPUT_METHOD.OM_SINGLE_LINE_FAST || OutputMethod == OUTPUT_METHOD.OM_MULTI_LINE_AUTO);
			if (OutputMethod == OUTPUT_METHOD.OM_SINGLE_LINE_FAST)
				return WriteCommandToEcu(ObdCommand, CheckMethod, OUTPUT_METHOD.OM_SINGLE_LINE_FAST, 0, 1);
			else
				return WriteCommandToEcu(ObdCommand, CheckMethod, OutputMethod, 0, 0);
		}

		public bool WriteCommandToEcu(string ObdCommand, CHECK_METHOD CheckMethod, OUTPUT_METHOD OutputMethod, int NrOffLines)
		{
			Debug.Assert(CheckMethod == CHECK_METHOD.CM_MODE || CheckMethod == CHECK_METHOD.CM_MODE_PID || CheckMethod == CHECK_METHOD.CM_MODE_PID_CHECKSUM);
			Debug.Assert(OutputMethod == OUTPUT_METHOD.OM_MULTI_LINE_SPEC);
			return WriteCommandToEcu(ObdCommand, CheckMethod, OutputMethod, 0, NrOffLines);
		}

		/// <summary>
		/// Opens the port through init if it is closed, and ignores whether that worked. Spaces and
		/// carriage returns are removed before validating. For example, "01 0C" becomes "010C",
		/// which expects mode 0x41 and PID 0x0C. A command shorter than four characters keeps PID
		/// 0xFFFF, which no parsed byte matches. Any exception, too short a command included, shows
		/// the invalid-character message.
		/// </summary>
		public bool WriteCommandToEcu(string ObdCommand, CHECK_METHOD CheckMethod, OUTPUT_METHOD OutputMethod, int AnswerLength, int AnswerNrOfLines)
		{
			bool Result = true;
			try
			{
				if (!IsPortOpen())
					InitObdInterface(0, true);

				m_Util.CleanupString(ref ObdCommand, new char[] { ' ', '\r' });
				CommandDescription NewCommand = new CommandDescription();

				//Throws when the command holds non-hex characters
				System.Convert.ToUInt64(ObdCommand, 16);
				NewCommand.Cmd = ObdCommand;
				if (m_Elm13 && OutputMethod == OUTPUT_METHOD.OM_SINGLE_LINE_FAST)
				{
					// The "1" is added after the hex check and after the mode and PID are taken,
					// so those still come from the command as given.
					NewCommand.Cmd += "1";
				}
				NewCommand.RespondMode = System.Convert.ToByte(ObdCommand.Substring(0, 2), 16) + 0x40;
				if (ObdCommand.Length >= 4)
					NewCommand.RespondPID = System.Convert.ToByte(ObdCommand.Substring(2, 2), 16);
				NewCommand.CheckMode = CheckMethod;
				NewCommand.OutputMode = OutputMethod;
				NewCommand.AnswerLength = AnswerLength;
				NewCommand.AnswerNrOfLines = AnswerNrOfLines;

				// The flag is spun on until the worker thread has cleared it; the queue itself is
				// only touched under its lock.
				for (; ; )
				{
					if (!m_CommandQueueLocked)
					{
						m_CommandQueueLocked = true;
						lock (m_CommandQueue) m_CommandQueue.Enqueue(NewCommand);
						m_CommandQueueLocked = false;
						break;
					}
				}
			}
			catch
			{
				m_CtrlMainForm.MessageBoxWrapper("Invalid command: Un-allowed charcter(s)", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
				Result = false;
			}
			return Result;
		}

		public enum ECU_ERRORS
		{
			EE_NO_ERROR,
			EE_INVALID_FORMAT,
			EE_INVALID_CHECKSUM,
			EE_NO_TABLE,
			EE_RAM_TABLES_NOT_ENABLED,
			EE_RAM_TABLES_NOT_CHANGED,
			EE_LAST
		};

		public enum OUTPUT_METHOD
		{
			OM_SINGLE_LINE, //0100
			OM_SINGLE_LINE_FAST, //Needed for ELMv13
			OM_MULTI_LINE_SPEC,
			OM_MULTI_LINE_AUTO,
			OM_INFINITE,
			OM_REVOKE_ANSWER,
			OM_LAST
		};

		/// <summary>
		/// A pass moves from checking commands to fetching and back, until idling leads through
		/// CHECK_AND_REPORT to READY.
		/// </summary>
		private enum OBD_INTERNAL_STATE
		{
			OIS_CHECK_FOR_COMMANDS,
			OIS_FETCH_DATA_FROM_ECU,
			OIS_CHECK_AND_REPORT,
			OIS_READY,
			OIS_LAST
		};

		public enum CHECK_METHOD
		{
			CM_NO_CHECK,
			CM_MODE,
			CM_MODE_PID,
			CM_MODE_PID_LENGTH,
			CM_MODE_PID_CHECKSUM,
			CM_MODE_PID_LENGTH_CHECKSUM,
			CM_LAST
		}

        /// <summary>
		/// Command never be larger than uint16
		/// To indicate not used this number is chosen
		/// </summary>
		private class CommandDescription
		{
			/// <summary>
			/// 0xFFFF is out of a byte's range, so an unset mode, PID or length never equals a
			/// parsed byte or a word count.
			/// </summary>
			public const int InitValue = 0xFFFF;
			public int RespondMode;
			public int RespondPID;
            public CHECK_METHOD CheckMode;
            public OUTPUT_METHOD OutputMode;
			public int AnswerLength;
			public int AnswerNrOfLines;
			public string Cmd;

			public CommandDescription()
			{
				RespondMode = InitValue;
				RespondPID = InitValue;
				AnswerLength = InitValue;
			}
		};
		public class AnswerDescription
		{
			public int AnswerMode;
			public int AnswerPID;
			public int AnswerLength;
            public OUTPUT_METHOD OutputMethod;
			public byte[] Answer = new byte[255];
			public string RawObdAnswer;
		};
	}
}
