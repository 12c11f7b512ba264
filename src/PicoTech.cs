using System;
using System.Windows.Forms;

namespace PeldaRo
{
    /// <summary>
    /// Wraps the native TC-08 driver. A background thread polls the enabled thermocouple channels
    /// and keeps the latest reading of each in the m_Channel fields. Call SetModelReference and
    /// InitControlText before InitPicoTechInterface, because that method reads m_Model and may show
    /// m_Str texts.
    /// </summary>
    class PicoTech
    {
        // class to interface with the PicoTech TC08 Thermometer device
        // see: http://www.picotech.com/thermometer-data-logger-tc08.php
        // prices are high, but cheeper devices might be available and work with the DLL.

        // TC-08 USB data logger driver v1.3, modified for PeldaRo program.

        private const Int16 REJECT50HZ = 0; // set mains to 50 Hz
        /// <summary>
        /// Nine channels: index 0 is the cold-junction (CJC) channel and indexes 1 to 8 are the
        /// thermocouple inputs. This is also the first dimension of every buffer in
        /// DoTC08LoggingWorker.
        /// </summary>
        private const int USBTC08_MAX_CHANNELS = 9;
        private const int USBTC08_MAX_VERSION_CHARS = 12;
        private const int USBTC08_MAX_SERIAL_CHARS = 11;
        private const int USBTC08_MAX_DATE_CHARS = 9;

        // Sample buffer
        private const int USBTC08_SAMPLE_BUFFER_SIZE = 600;

        // Temperature units
        private const int USBTC08_UNITS_CENTIGRADE = 0;
        private const int USBTC08_UNITS_FAHRENHEIT = 1;
        private const int USBTC08_UNITS_KELVIN = 2;
        private const int USBTC08_UNITS_RANKINE = 3;

        // usb_TC08_get_temp fill parameter
        private const int USBTC08_FILL_WITH_QNaNs = 0;
        private const int USBTC08_FILL_MISSING_READINGS = 1;

        // use the wait time advised by the TC-08, it's stored in this variable
        private Int16 m_ActualReadInterval = 1000;

        // TC08 thread variables
        private Model m_Model = null;
        private Strings m_Str = null;

        
        /// <summary>
        /// The thread is created and started in the constructor, so it runs before the device is
        /// opened. Until m_TC08Initialised is true, the worker does nothing and the loop only
        /// sleeps for 1 ms per pass.
        /// </summary>
        private System.Threading.ThreadStart m_TC08LoggingThreadStarter = null;
        private System.Threading.Thread m_TC08LoggingThread = null;
        /// <summary>
        /// Written by the caller's thread and read by the logging thread. It is only ever set to
        /// true, so once a stop is requested the thread always ends after its current pass.
        /// </summary>
        bool m_StopTC08Thread = false;

        bool m_TC08Initialised = false;
        /// <summary>
        /// 0 means no open unit. ClosePicoTechUnit skips the close call when the handle is 0 and
        /// resets it to 0 after a successful close.
        /// </summary>
        Int16 m_Handle = 0;

        #region -- IMPORT dll's
        /// <summary>
        /// Each import passes short handles and returns short status codes. For the calls used
        /// here, a return of 0 signals failure and the reason is then read with
        /// usb_tc08_get_last_error.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("usbtc08.dll", EntryPoint = "usb_tc08_open_unit")]
        public extern static short UsbTc08OpenUnit();

        [System.Runtime.InteropServices.DllImport("usbtc08.dll", EntryPoint = "usb_tc08_close_unit")]
        public extern static short UsbTc08CloseUnit(short handle);

        [System.Runtime.InteropServices.DllImport("usbtc08.dll", EntryPoint = "usb_tc08_get_last_error")]
        public extern static short UsbTc08GetLastError(short handle);

        [System.Runtime.InteropServices.DllImport("usbtc08.dll", EntryPoint = "usb_tc08_set_mains")]
        public extern static short UsbTc08SetMains(short handle, short sixty_hertz);

        [System.Runtime.InteropServices.DllImport("usbtc08.dll", EntryPoint = "usb_tc08_set_channel")]
        public extern static short UsbTc08SetChannel(short handle, short channel, char tc_type);

        [System.Runtime.InteropServices.DllImport("usbtc08.dll", EntryPoint = "usb_tc08_get_minimum_interval_ms")]
        public extern static Int32 UsbTc08GetMinimumIntervalMs(short handle);

        [System.Runtime.InteropServices.DllImport("usbtc08.dll", EntryPoint = "usb_tc08_run")]
        public extern static short UsbTc08Run(short handle, int interval);

        /// <summary>
        /// The ref arguments pass the first element of each buffer row. The driver fills up to
        /// buffer_length consecutive values from that address, so each row must hold at least
        /// USBTC08_SAMPLE_BUFFER_SIZE elements.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("usbtc08.dll", EntryPoint = "usb_tc08_get_temp")]
        public extern static int UsbTc08GetTemp(short handle, ref float temp_buffer, 
            ref Int32 times_ms_buffer, int buffer_length, ref short overflow, 
            short channel, short units, short fill_missing);

        #endregion

        #region -- Channel measurement variables
        /// <summary>
        /// Latest accepted readings in degrees Celsius. They are written under m_ImComMutex, and
        /// all nine are replaced together or not at all.
        /// </summary>
        private float m_ChannelCJC = 0.0f;
        private float m_Channel01 = 0.0f;
        private float m_Channel02 = 0.0f;
        private float m_Channel03 = 0.0f;
        private float m_Channel04 = 0.0f;
        private float m_Channel05 = 0.0f;
        private float m_Channel06 = 0.0f;
        private float m_Channel07 = 0.0f;
        private float m_Channel08 = 0.0f;
        private System.Diagnostics.Stopwatch m_LastSampleSw = System.Diagnostics.Stopwatch.StartNew();
        #endregion

        #region -- Constructor
        /// <summary>
        /// Starts the logging thread straight away. Reading only begins once InitPicoTechInterface
        /// succeeds.
        /// </summary>
        public PicoTech()
        {
            try
            {
                // start logging thread
                this.m_TC08LoggingThreadStarter = new System.Threading.ThreadStart(this.DoTC08Logging);
                this.m_TC08LoggingThread = new System.Threading.Thread(this.m_TC08LoggingThreadStarter);
                this.m_TC08LoggingThread.Name = "PicoTech TC08 Thread";
                // Above-normal priority keeps the sampling interval steady while the UI thread is
                // busy.
                this.m_TC08LoggingThread.Priority = System.Threading.ThreadPriority.AboveNormal;
                this.m_TC08LoggingThread.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("PicoTech::PicoTech: " + ex.Message, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region -- One time init functions
        public void SetModelReference(Model aModel)
        {
            this.m_Model = aModel;
        }
        public void InitControlText()
        {
            this.m_Str = new Strings();
        }
        #endregion

        #region -- Interface, begin & end functions
        public Boolean IsPicoTechInterfaceInitialised()
        {
            return m_TC08Initialised;
        }

        /// <summary>
        /// Opens the unit, sets the mains filter, configures the channels and starts streaming. It
        /// returns false and shows a message box at the first failing step. m_TC08Initialised
        /// becomes true only after every step succeeds.
        /// </summary>
        public Boolean InitPicoTechInterface()
        {
            bool ReturnValue = true;
            try
            {
                // Cleared first so the logging thread stops reading while the unit is being
                // reopened or reconfigured.
                m_TC08Initialised = false; // start as false until all inits are succesful
                // A unit still open from an earlier init is closed before it is opened again.
                ClosePicoTechUnit();
                // Set up device
                m_Handle = UsbTc08OpenUnit();

                // The open call returns 0 when no unit is found and a negative value when opening
                // fails. Only a positive value is a usable handle.
                if (0 == m_Handle)
                {
                    MessageBox.Show("No TC-08 units were found.", "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                else if (m_Handle < 0)
                {
                    // No valid handle exists yet, so the last error is queried with handle 0.
                    short error = UsbTc08GetLastError(0);
                    MessageBox.Show("TC-08 failed to open, error code:" + error, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // Set mains setting
                if (0 == UsbTc08SetMains(m_Handle, REJECT50HZ))
                {
                    short error = UsbTc08GetLastError(m_Handle);
                    MessageBox.Show("Set mains failed with error code:" + error, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // Set channels to K type thermocouple with no voltage reading

                bool lErrorChannelSetup = false;
                // Channel 0 is always set up, whatever the model settings, because it carries the
                // cold-junction reading for the other channels.
                if (0 == UsbTc08SetChannel(m_Handle, 0, 'K'))
                {
                    lErrorChannelSetup = true;
                }

                // Only the channels enabled in the model are configured. Any setup failure is
                // collected and reported once after all channels have been tried.
                if (m_Model.m_TC08_EnableChannel01)
                {
                    if (0 == UsbTc08SetChannel(m_Handle, 1, 'K'))
                        lErrorChannelSetup = true;
                }
                if (m_Model.m_TC08_EnableChannel02)
                {
                    if (0 == UsbTc08SetChannel(m_Handle, 2, 'K'))
                        lErrorChannelSetup = true;
                }
                if (m_Model.m_TC08_EnableChannel03)
                {
                    if (0 == UsbTc08SetChannel(m_Handle, 3, 'K'))
                        lErrorChannelSetup = true;
                }
                if (m_Model.m_TC08_EnableChannel04)
                {
                    if (0 == UsbTc08SetChannel(m_Handle, 4, 'K'))
                        lErrorChannelSetup = true;
                }
                if (m_Model.m_TC08_EnableChannel05)
                {
                    if (0 == UsbTc08SetChannel(m_Handle, 5, 'K'))
                        lErrorChannelSetup = true;
                }
                if (m_Model.m_TC08_EnableChannel06)
                {
                    if (0 == UsbTc08SetChannel(m_Handle, 6, 'K'))
                        lErrorChannelSetup = true;
                }
                if (m_Model.m_TC08_EnableChannel07)
                {
                    if (0 == UsbTc08SetChannel(m_Handle, 7, 'K'))
                        lErrorChannelSetup = true;
                }
                if (m_Model.m_TC08_EnableChannel08)
                {
                    if (0 == UsbTc08SetChannel(m_Handle, 8, 'K'))
                        lErrorChannelSetup = true;
                }

                if (lErrorChannelSetup)
                {
                    short error = UsbTc08GetLastError(m_Handle);
                    MessageBox.Show("Set Channel failed with error code:" + error, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // Set interval and set the TC08 in 'running mode', this ensures a quick conversion each iteration
                //
                // NOTE! Must use ms differences between reads to make this work correctly!
                //

                Int32 lMinimumInterval = UsbTc08GetMinimumIntervalMs(m_Handle);
                // A minimum interval of 0 means the query failed, and it cannot be passed on to
                // the run call.
                if (0 == lMinimumInterval)
                {
                    short error = UsbTc08GetLastError(m_Handle);
                    MessageBox.Show("Get Minimum Interval Ms failed with error code:" + error, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // The run call returns the interval it actually uses, which may differ from the
                // one requested. The worker sleeps for this stored value before each read. A
                // result of 0 means the run failed.
                m_ActualReadInterval = UsbTc08Run(m_Handle, lMinimumInterval);
                if (0 == m_ActualReadInterval)
                {
                    short error = UsbTc08GetLastError(m_Handle);
                    MessageBox.Show("Run failed with error code:" + error, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                m_TC08Initialised = true; // all went good
            }
            catch (Exception ex)
            {
                MessageBox.Show("PicoTech: InitPicoTechInterface: " + ex.Message, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return ReturnValue;
        }

        public void StopTC08Thread()
        {
            // Only raises the flag. The logging thread closes the unit itself when it next checks
            // the flag, which can take up to one read interval.
            m_StopTC08Thread = true;
        }
        
        /// <summary>
        /// Static, so it is shared by every PicoTech instance and guards the m_Channel fields
        /// against torn updates between the logging thread and readers.
        /// </summary>
        private static System.Threading.Mutex m_ImComMutex = new  System.Threading.Mutex();
        /// <summary>
        /// Thread body. The stop flag is checked only after a worker pass, so closing always
        /// happens on this thread and never during a read.
        /// </summary>
        public void DoTC08Logging()
        {
            while (true)
            {
                this.DoTC08LoggingWorker();

                // The 1 ms sleep keeps the loop from spinning at full CPU while the unit is not
                // initialised, since the worker then returns at once.
                System.Threading.Thread.Sleep(1);
                if (m_StopTC08Thread)
                {
                    ClosePicoTechUnit();
                    break;
                }
            }

        }

        /// <summary>
        /// Reads all nine channels once per call and keeps only the first sample of each. For
        /// example, with a returned interval of 100 ms the loop reads about ten times a second.
        /// </summary>
        public void DoTC08LoggingWorker()
        {
            if (this.m_TC08Initialised)
            {
                Int32 nResult = -1;

                // Waiting one full interval ensures the unit has completed at least one conversion
                // since the last read.
                System.Threading.Thread.Sleep(this.m_ActualReadInterval); // wait untill the TC08 has been in running mode long enough

                //
                // Records channel x, as max 600 (OEM version) temperatures for the timings given in times_ms_buffer
                // 


                Int32[,] times_ms_buffer = new Int32[USBTC08_MAX_CHANNELS, USBTC08_SAMPLE_BUFFER_SIZE];
                // New buffers are allocated each pass, so any slot the driver does not fill stays
                // at 0.
                Int16[,] overflowBuffer = new Int16[USBTC08_MAX_CHANNELS, USBTC08_SAMPLE_BUFFER_SIZE];
                float[,] temp_buffer = new float[USBTC08_MAX_CHANNELS, USBTC08_SAMPLE_BUFFER_SIZE];


                // Every channel is read, including disabled ones. A disabled channel leaves its
                // first slot at 0 or whatever the driver writes for it.
                for (Int16 iChannel = 0; iChannel < USBTC08_MAX_CHANNELS; iChannel++)
                {
                    nResult = UsbTc08GetTemp(this.m_Handle, ref temp_buffer[iChannel, 0], ref times_ms_buffer[iChannel, 0], 
                        USBTC08_SAMPLE_BUFFER_SIZE, ref overflowBuffer[iChannel, 0], iChannel, USBTC08_UNITS_CENTIGRADE, 
                        USBTC08_FILL_MISSING_READINGS);

                    // the first reading is always the best and usefull
                } // for iChannel

                //
                // Create text to display the results
                //

                // detect if there is a realy a temp sensor in the channels
                // for example two sensors, each only in their own channel (1&2 or 3&4)
                // the other channels(3&4 or 1&2) would then still be active, but the value will constantly 
                // drift and cannot be evaluated. So both sensors woud then display random data, all the time.
                // the only problem is that the sensors are only connected to the CJC when there are connected 
                // and it's also possible to connect them in any order and/of only use one. 
                // With the test below this can be detected and no data will be send to the display.

                Boolean lSendMeasurement = true;

                // test if the measurements are 0
                int i = 0;
                // The loop stops at the first channel whose value, rounded to one decimal, is
                // non-zero. If it runs through all nine, then i equals 9.
                for (i = 0; i < USBTC08_MAX_CHANNELS; i++)
                {
                    // Rounding to one decimal treats tiny values such as 0.04 as zero, so noise
                    // near zero does not count as a valid reading.
                    if (Math.Round(temp_buffer[i, 0], 1) != 0.0)
                    {
                        break;
                    }
                }

                // If every channel reads 0.0, including the CJC, the reading is taken as having no
                // sensor data and the previous values are kept.
                if (i == USBTC08_MAX_CHANNELS) lSendMeasurement = false; // all channels 0.0, so disable send

                if (lSendMeasurement)
                {
                    // All nine fields are replaced under the mutex so that a reader never sees a
                    // mix of old and new channels.
                    m_ImComMutex.WaitOne();
                    this.m_ChannelCJC = temp_buffer[0, 0];
                    this.m_Channel01 = temp_buffer[1, 0];
                    this.m_Channel02 = temp_buffer[2, 0];
                    this.m_Channel03 = temp_buffer[3, 0];
                    this.m_Channel04 = temp_buffer[4, 0];
                    this.m_Channel05 = temp_buffer[5, 0];
                    this.m_Channel06 = temp_buffer[6, 0];
                    this.m_Channel07 = temp_buffer[7, 0];
                    this.m_Channel08 = temp_buffer[8, 0];
                    this.m_LastSampleSw.Restart();
                    m_ImComMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Writes the nine channels (CJC, 01..08) as the log row carries them after the OBD bytes:
        /// the temperature x10 as a signed 16-bit word, "MM LL " per channel. Returns the
        /// milliseconds since the worker last stored a sample.
        /// </summary>
        public long GetLastTC08Samples(ref string aSampleText)
        {
            m_ImComMutex.WaitOne();
            float[] lChannels = { m_ChannelCJC, m_Channel01, m_Channel02, m_Channel03, m_Channel04,
                                  m_Channel05, m_Channel06, m_Channel07, m_Channel08 };
            long lDelay = m_LastSampleSw.ElapsedMilliseconds;
            m_ImComMutex.ReleaseMutex();

            aSampleText = "";
            foreach (float lTemp in lChannels)
            {
                Int16 lWord = (Int16)Math.Round(lTemp * 10.0);
                aSampleText += ((lWord >> 8) & 0xFF).ToString("X2") + " " + (lWord & 0xFF).ToString("X2") + " ";
            }
            return lDelay;
        }

        /// <summary>
        /// Testing simply reinitialises the interface, so it also reopens the unit and restarts the
        /// logging.
        /// </summary>
        public Boolean TestPicotechInterface()
        {
            return this.InitPicoTechInterface();
        }

        public bool ClosePicoTechUnit()
        {
            Boolean ReturnValue = true;
            //
            // Shutdown
            //
            if (0 != this.m_Handle)
            {
                // On failure the handle is kept, so a later call retries the close. On success the
                // handle is reset to 0 so the close is not repeated.
                if (0 == UsbTc08CloseUnit(this.m_Handle))
                {
                    Int16 error = UsbTc08GetLastError(m_Handle);
                    MessageBox.Show("Closing TC-08 unit failed with error code:" + error, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    ReturnValue = false;
                }
                else
                {
                    this.m_Handle = 0;
                }
            }
            return ReturnValue;
        }
        #endregion



    } // Class PicoTech
} // namespace PeldaRo
