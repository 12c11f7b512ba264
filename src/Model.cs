using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Configuration;
using System.Diagnostics;

namespace PeldaRo
{
    partial class Model
    {
        private ECU_PAIR_STATE m_PairState;
        public FUEL_COR_CLASS m_FuelCorClass;
        public int m_NrOfRetries;
        private bool m_ObdConnectionWasLost = false;
        public bool m_DisplayProblemConnetingMessage = false;
        public int m_NrOfInvalidSamples;

        public int IDX_MAX_MAP_DELTA;
        public int IDX_SPEED_LIMIT_LOW_RPM;
        public int IDX_SPEED_LIMIT_ON;
        public int IDX_SPEED_LIMIT_OFF;
        public int IDX_AIR_INTAKE_TEMP_SENSOR;
        public int IDX_FAN_TEMP_ON;
        public int IDX_FAN_TEMP_OFF;
        public int IDX_REV_LIMIT_THROTTLE_ON;
        public int IDX_REV_LIMIT_THROTTLE_OFF;
        public int IDX_REV_LIMIT_IGNITION_HIGH;
        public int IDX_REV_LIMIT_IGNITION_LOW;
        public int IDX_THROTTLE_BODY;
        public int IDX_CAT_CHECK;
        public int IDX_INJECTOR_FACTOR;
        public int IDX_MAP_SENSOR_VOLT;
        public int IDX_MAP_SENSOR_KPA;
        public int IDX_FUEL_MODE;
        public int IDX_MAP_RANGE;
        public int IDX_P0300_CHECK;
        public int IDX_MULTIPARAMETER_01; // ECU STAGE 3 ONLY
        public int IDX_MINIMUM_PULSE_WIDTH;   // ECU STAGE 3 ONLY 
        public int IDX_EGR_CORRESPONDING_VALUES; // ECU STAGE 3 ONLY
        public int IDX_DEAD_TIME_TABLE_FUEL_PRESSURE;   // ECU STAGE 3 ONLY

        // ECU_STAGE_2
        private const byte ECU_FUNCTIONALITY_NR_STAGE_2 = 4;
        private const byte ECU_TABLE_CONFIG_NR_STAGE_2 = 4;

        // ECU_STAGE_3
        private const byte ECU_FUNCTIONALITY_NR_STAGE_3 = 30;
        private const byte ECU_TABLE_CONFIG_NR_STAGE_3 = 30;

        private const int OBD_TIMEOUT = 2000;
        private const int MIN_TIMOUT_PER_COMMAND_MS = 2000;
        private const int OBD_TIMEOUT_LOGGING = 2000;
        private const int FLASH_WAIT_DELAY = 1000;
        private const byte ERROR_IDX = 4;

        public const int MIN_SAMPLE_NR_FOR_FUEL_PROCESSING = 10;
        public const int MIN_SAMPLE_NR_FOR_KNOCK_PROCESSING = 5;
        public const long PICOTECH_MAX_SAMPLE_DELAY = 2500; // max of 2 transmissions > d.h. 2x 128 Bytes in 2500ms

        private const uint m_RamTablesStartAddressRam = 0XFFC000;
        private const uint m_RamTablesStartAddressFlash = 0X5000; 		//  = 20 kB
        private const ushort m_RamTableSectorSize = 0X0800; 		//            2 kB
        private const uint m_VinStartAddressRam = 0XFF8000;
        private const uint m_VinStartAddressFlash = 0X6000; 		//  = 24 kB
        private const ushort m_VinSectorSize = 0X0200; 		//             512 Bytes
        private const uint m_ProgramAddressRam = 0XFFCC00;
        private const ushort PROGRAM_OFFSET = 0; 
 
        private Strings m_Str;
        private Util m_Util;

        private string m_FileName;
        public string m_PowerReferenceFileName;

        public ObdComm m_ObdPort;
        public PicoTech m_PicoTech;
        public CtrlFormMain m_CtrlMainForm;
        private System.Threading.ThreadStart m_MainCycleStarter;
        private System.Threading.Thread m_MainCycleThread;
        public volatile bool m_AppIsClosing;

        public string m_LastObdAnswerRaw;
        public string m_ProgressText;
        public int m_ProgressMax;
        public int m_ProgressValue;

        private String m_PcVersionNr;
        private String m_VinNr;
        public int m_EcuBuildNr;
        public int m_EcuFunctionalityNr;
        public int m_EcuTableConfigNr;
        private int m_FlashTablesInPlace;
        private int m_RamTablesEnabled;
        private int m_RamTablesModified;
        private string m_SensorValues;
        public string m_SystemMonitors;
        bool m_MeasurementsProcessed;
        public bool m_Tech2LoggingActivated; // Obd funktioniert nach dem tech2 loggng nicht mehr, nachdem die tabellen wiederhergestellt werden. !!
        private byte m_InjectorTestSelection;
        private int m_InjectorDuration;
        private int m_InjectorSampleCount;

        public LastSelection m_LastSelection;
        private byte[] m_RandomNr;
        public ObdLogging m_ObdLogger;

        public DataTable[] m_TableArray;
        public List<DataTable> m_PowerTableArray;
        public List<DataTable> m_ReferencePowerTableArray;
        bool m_PowerMeasurementClearedAlreadyAsked;
        public double m_PowerMeasurementWeight;
        public double m_TireCircumference;
        public double m_AmbientTemp;
        public double m_Humidity;
        public double m_BaroPress;
        public double m_Altitude;
        public double m_DynoCorr;
        public double m_AirDensity;

        public double m_PowerMeasurementWeightRef;
        public double m_TireCircumferenceRef;
        public double m_AmbientTempRef; 
        public double m_HumidityRef;
        public double m_BaroPressureRef;
        public double m_AltitudeRef; 
        public double m_DynoCorrRef; 
        public double m_AirDensityRef; 
        public string m_EgrOutUnitRef;
        public double m_EgrInLowRef;
        public double m_EgrInHighRef;
        public double m_EgrOutLowRef;
        public double m_EgrOutHighRef;
        public double m_EgrInDelayRef;
        public bool m_EgrMeasurementsProcessedRef;

        public bool m_TC08Enabled;
        public bool m_TC08_EnableCJC;
        public bool m_TC08_EnableChannel01;
        public bool m_TC08_EnableChannel02; 
        public bool m_TC08_EnableChannel03; 
        public bool m_TC08_EnableChannel04; 
        public bool m_TC08_EnableChannel05; 
        public bool m_TC08_EnableChannel06; 
        public bool m_TC08_EnableChannel07; 
        public bool m_TC08_EnableChannel08; 
        public string m_TC08_DiscriptionCJC; 
        public string m_TC08_DiscriptionChannel01; 
        public string m_TC08_DiscriptionChannel02; 
        public string m_TC08_DiscriptionChannel03; 
        public string m_TC08_DiscriptionChannel04; 
        public string m_TC08_DiscriptionChannel05; 
        public string m_TC08_DiscriptionChannel06; 
        public string m_TC08_DiscriptionChannel07; 
        public string m_TC08_DiscriptionChannel08; 

        public string m_EgrUnit;
        public double m_EgrInLow;
        public double m_EgrInHigh;
        public double m_EgrOutLow;
        public double m_EgrOutHigh;
        public double m_EgrInDelay;
        public bool m_EgrMeasurementsProcessed;

        public byte[] m_RamTablesMd5ChecksumBeforeMakingPermanent;
        public List<string> m_ErrorCodeDescription;

        public INTERNAL_LOGGING_MODE m_InternalLoggingMode;

        // Der Fehlerspeicher umfasst nur bis zu 8 Einträge incl. Knock
        // Daher bei einem vollem Speicher nur die letzten 8 anzeigen
        private const int ERROR_HISTORY_EXTREMES_ROW = 4;
        private const int MAX_ERRORS_IN_HISTORY = 8;

        public const int ECU_FUNCTIONALITY_NR_03 = 3;

        private SAVE_STATE m_SaveState;
        private Stopwatch m_TimeOutSw;
        private MODEL_MODE m_ModelMode;
        private CYCLE_STATE m_CycleState;
        private Queue<CycleCommand> m_CycleCommand;
        private CycleCommand m_ActualCommand;
        private int m_ErrorNr;
        private SUB_STATE SubState;
        private int ErrorCounter;
        private ushort mStartAddress;
        // The low level file writing operations
        private System.IO.StreamReader m_StreamReader;
        private System.IO.StreamWriter m_StreamWriter;
        private System.IO.BinaryReader m_BinReader;
        // The file content
        private const string WARNING_SECTION                  = "==== THIS IS A GENERATED FILE, DO NOT EDIT! ====";
        private const string VERSION_SECTION                  = "==== VERSION SECTION ====";
        private const string MODE_SECTION                     = "==== MODE SECTION ====";
        private const string COMMENT_SECTION                  = "==== COMMEND SECTION ====";
        private const string TABLE_SECTION                    = "==== TABLES SECTION ====";
        private const string FUELTRIM_SECTION                 = "==== FUELTRIM SECTION ====";
        private const string ERROR_CODES_SECTION              = "==== ERROR CODES SECTION ====";
        private const string POWER_MEASUREMENT_SECTION        = "==== POWER MEASUREMENT SECTION ====";
        private const string OBD_DATA_SECTION                 = "==== OBD DATA SECTION ====";

        public string m_NoteText;

        public string m_FuelTrimRawAnswer;
        public int[] m_FuelTrimLongTermArray;
        public bool m_NoConnectionMsgFirstTime;

#region Constructor

        public Model(CtrlFormMain aMainForm)
        {
            try
            {
                m_CtrlMainForm = aMainForm;
                m_Util = new Util();

                // Working objects used by the cycle, the file reader and writer and the views
                // before anything else assigns them.
                m_TimeOutSw = new Stopwatch();
                m_CycleCommand = new Queue<CycleCommand>();
                m_PowerTableArray = new List<DataTable>();
                m_ReferencePowerTableArray = new List<DataTable>();
                m_ErrorCodeDescription = new List<string>();
                m_FuelCorClass = new FUEL_COR_CLASS();
                // The fuel trim answer (69 bytes) carries 21 words from byte 27 on.
                m_FuelTrimLongTermArray = new int[21];
                m_LastSelection = new LastSelection();
                // CheckEcuIdentity sends five random bytes to the ECU.
                m_RandomNr = new byte[5];

                // These strings are compared or cut before a file or the ECU fills them.
                m_FileName = "";
                m_VinNr = "";
                m_PcVersionNr = "";
                m_SensorValues = "";
                m_SystemMonitors = "";
                m_NoteText = "";

                // Byte offsets into row 0 of the generic parameters tables, in declaration order.
                // The injector factor is a word, so it takes two bytes.
                IDX_MAX_MAP_DELTA = 0;
                IDX_SPEED_LIMIT_LOW_RPM = 1;
                IDX_SPEED_LIMIT_ON = 2;
                IDX_SPEED_LIMIT_OFF = 3;
                IDX_AIR_INTAKE_TEMP_SENSOR = 4;
                IDX_FAN_TEMP_ON = 5;
                IDX_FAN_TEMP_OFF = 6;
                IDX_REV_LIMIT_THROTTLE_ON = 7;
                IDX_REV_LIMIT_THROTTLE_OFF = 8;
                IDX_REV_LIMIT_IGNITION_HIGH = 9;
                IDX_REV_LIMIT_IGNITION_LOW = 10;
                IDX_THROTTLE_BODY = 11;
                IDX_CAT_CHECK = 12;
                IDX_INJECTOR_FACTOR = 13;
                IDX_MAP_SENSOR_VOLT = 15;
                IDX_MAP_SENSOR_KPA = 16;
                IDX_FUEL_MODE = 17;
                IDX_MAP_RANGE = 18;
                IDX_P0300_CHECK = 19;
                IDX_MULTIPARAMETER_01 = 20;
                IDX_MINIMUM_PULSE_WIDTH = 21;
                IDX_EGR_CORRESPONDING_VALUES = 22;
                IDX_DEAD_TIME_TABLE_FUEL_PRESSURE = 23;
                int GenericParametersSize = IDX_DEAD_TIME_TABLE_FUEL_PRESSURE + 1;

                // The shape of every table: { id, rows, columns, bits per cell }. Ids without a row
                // (0, 19, 244 to 247) stay null. A power run fills one 2 kB sector: 64 rows of 32
                // bytes.
                int[,] TableShapes = new int[,]
                {
                    { (int)TableId.TT_FUEL_LAMBDA_1_FLASH,              20, 37, 16 },
                    { (int)TableId.TT_FUEL_LAMBDA_1_RAM,                20, 37, 16 },
                    { (int)TableId.TT_AFR_COOLANT_TEMP_CORR_FLASH,       1, 17,  8 },
                    { (int)TableId.TT_AFR_COOLANT_TEMP_CORR_RAM,         1, 17,  8 },
                    { (int)TableId.TT_IGNITION_CORRECTION_FLASH,        20, 37,  8 },
                    { (int)TableId.TT_IGNITION_CORRECTION_RAM,          20, 37,  8 },
                    { (int)TableId.TT_IGN_CTRL_IDLE_FLASH,               1, 17,  8 },
                    { (int)TableId.TT_IGN_CTRL_IDLE_RAM,                 1, 17,  8 },
                    { (int)TableId.TT_IGN_MAP_AIRTEMP_FLASH,            16, 14,  8 },
                    { (int)TableId.TT_IGN_MAP_AIRTEMP_RAM,              16, 14,  8 },
                    { (int)TableId.TT_FUEL_AFR_FLASH,                   11, 17,  8 },
                    { (int)TableId.TT_FUEL_AFR_RAM,                     11, 17,  8 },
                    { (int)TableId.TT_IDLE_RPM_FLASH,                    1, 17,  8 },
                    { (int)TableId.TT_IDLE_RPM_RAM,                      1, 17,  8 },
                    { (int)TableId.TT_IDLE_FUEL_FLASH,                  17, 13,  8 },
                    { (int)TableId.TT_IDLE_FUEL_RAM,                    17, 13,  8 },
                    { (int)TableId.TT_THROTTLE_SPEED_FLASH,              2, 11,  8 },
                    { (int)TableId.TT_THROTTLE_SPEED_RAM,                2, 11,  8 },
                    { (int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM,        5, 36,  8 },
                    { (int)TableId.TT_GENERIC_PARAMETERS_FLASH,          1, GenericParametersSize, 8 },
                    { (int)TableId.TT_GENERIC_PARAMETERS_RAM,            1, GenericParametersSize, 8 },
                    { (int)TableId.TT_IGN_BASE_IDLE_FLASH,               1, 17,  8 },
                    { (int)TableId.TT_IGN_BASE_IDLE_RAM,                 1, 17,  8 },
                    { (int)TableId.TT_AFR_AIR_TEMP_CORR_FLASH,           1, 17,  8 },
                    { (int)TableId.TT_AFR_AIR_TEMP_CORR_RAM,             1, 17,  8 },
                    { (int)TableId.TT_TRANSIENT_THROTTLE_DELTA_FLASH,    1, 17,  8 },
                    { (int)TableId.TT_TRANSIENT_THROTTLE_DELTA_RAM,      1, 17,  8 },
                    { (int)TableId.TT_TRANSIENT_MAP_DELTA_FLASH,         1, 17,  8 },
                    { (int)TableId.TT_TRANSIENT_MAP_DELTA_RAM,           1, 17,  8 },
                    { (int)TableId.TT_TRANSIENT_THROTTLE_POS_FLASH,      1, 17,  8 },
                    { (int)TableId.TT_TRANSIENT_THROTTLE_POS_RAM,        1, 17,  8 },
                    { (int)TableId.TT_TRANSIENT_MAP_DURATION_FLASH,      1,  2,  8 },
                    { (int)TableId.TT_TRANSIENT_MAP_DURATION_RAM,        1,  2,  8 },
                    { (int)TableId.TT_THROTTLE_PEDAL_RESPONSE_FLASH,     1, 33, 16 },
                    { (int)TableId.TT_THROTTLE_PEDAL_RESPONSE_RAM,       1, 33, 16 },
                    { (int)TableId.TT_INJECTOR_DEAD_TIME_FLASH,          1, 17,  8 },
                    { (int)TableId.TT_INJECTOR_DEAD_TIME_RAM,            1, 17,  8 },
                    { (int)TableId.TT_WARMUP_CORRECTION_FLASH,           1, 17,  8 },
                    { (int)TableId.TT_WARMUP_CORRECTION_RAM,             1, 17,  8 },
                    { (int)TableId.TT_SHORT_PULS_ADDER_FLASH,            1, 17,  8 },
                    { (int)TableId.TT_SHORT_PULS_ADDER_RAM,              1, 17,  8 },
                    { (int)TableId.TT_INTERNAL_SAMPLES_COUNT,           20, 37, 16 },
                    { (int)TableId.TT_INTERNAL_SLOT_1,                  20, 37, 16 },
                    { (int)TableId.TT_INTERNAL_SLOT_2,                  20, 37, 16 },
                    { (int)TableId.TT_INTERNAL_SLOT_3,                  20, 37, 16 },
                    { (int)TableId.TT_INTERNAL_POWER_MEASUREMENT,       64, 32,  8 }
                };

                m_TableArray = new DataTable[(int)TableId.TT_LAST];
                for (int i = 0; i < TableShapes.GetLength(0); i++)
                {
                    int Id = TableShapes[i, 0];
                    bool Is16Bits = (TableShapes[i, 3] == 16);

                    // Odd ids are the flash copies and even ids the RAM copies; the error history
                    // and the internal logging and power measurement tables stay out of the
                    // checksum.
                    DataTable.TableChecksumType ChecksumType;
                    if ((Id == (int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM) || (Id >= (int)TableId.TT_INTERNAL_SAMPLES_COUNT))
                        ChecksumType = DataTable.TableChecksumType.TT_DO_NOT_USE_FOR_CHECKSUM;
                    else if ((Id % 2) == 1)
                        ChecksumType = DataTable.TableChecksumType.TT_CHECKSUM_TABLE_FLASH;
                    else
                        ChecksumType = DataTable.TableChecksumType.TT_CHECKSUM_TABLE_RAM;

                    m_TableArray[Id] = new DataTable(Id, new byte[2], TableShapes[i, 2], TableShapes[i, 1],
                                                     Is16Bits ? Util.DataSize.TDS_16_BITS : Util.DataSize.TDS_08_BITS,
                                                     0, Is16Bits ? 65535 : 255, ChecksumType);
                }

                ResetFuelTrimData();
                SyncModelWithConfigFile(true);

                // The OBD and TC-08 objects start their own threads; both need the model before
                // any of their calls can reach it.
                m_ObdPort = new ObdComm(aMainForm);
                m_ObdPort.InitObdComm(this);
                m_PicoTech = new PicoTech();
                m_PicoTech.SetModelReference(this);
                InitStrings();
                m_ObdLogger = new ObdLogging(aMainForm);

                m_SaveState = SAVE_STATE.SS_NOT_INITIALISED;
                // The first step clears the progress display and then waits for a command.
                m_CycleState = CYCLE_STATE.CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT;

                // Everything the cycle reads exists now, so its thread can start.
                m_MainCycleStarter = new System.Threading.ThreadStart(MainCycleStateMachine);
                m_MainCycleThread = new System.Threading.Thread(m_MainCycleStarter);
                m_MainCycleThread.Name = "Main cycle Thread";
                m_MainCycleThread.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Model: Model " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

#endregion

#region Kennfeld-Auswertungs-Methoden

        public double GetCommandedAfr(double aMap, double aRpm)
        {
            double Value = 0.0;
            double MapRangeCorrFactor = GetMapRangeFactor() * 2.0; // Muss doppelt korrigiert werden
            double MapYRange = MapRangeCorrFactor * 10;
            double lMap = (aMap < MapYRange) ? aMap : (MapYRange - 0.01);
            double lRpm = (aRpm < 8160.0) ? aRpm : 8159.99;

            double RpmXScaling = 510.0; // AFC=Table:  50 * 1024/RPM Limit der ECU
            double MapYScaling = MapRangeCorrFactor;

            double RpmIdxR = lRpm / RpmXScaling;
            double MapIdxR = lMap / MapYScaling;

            int RpmIdxInt = (int)RpmIdxR;
            int MapIdxInt = (int)MapIdxR;

            int t_0_0 = m_TableArray[(int)TableId.TT_FUEL_AFR_RAM].m_TableData[MapIdxInt, RpmIdxInt];
            int t_1_0 = m_TableArray[(int)TableId.TT_FUEL_AFR_RAM].m_TableData[MapIdxInt, RpmIdxInt + 1];
            int t_0_1 = m_TableArray[(int)TableId.TT_FUEL_AFR_RAM].m_TableData[MapIdxInt + 1, RpmIdxInt];
            int t_1_1 = m_TableArray[(int)TableId.TT_FUEL_AFR_RAM].m_TableData[MapIdxInt + 1, RpmIdxInt + 1];

            double WeightRpm = (lRpm % (RpmXScaling)) / RpmXScaling;
            double WeightMap = (lMap % (MapYScaling)) / MapYScaling;

            double ValueU = t_0_0 * (1 - WeightRpm) + t_1_0 * WeightRpm;
            double ValueO = t_0_1 * (1 - WeightRpm) + t_1_1 * WeightRpm;
            Value = ValueU * (1 - WeightMap) + ValueO * WeightMap;
            return Value / 10.0;
        }
            
        public bool Is300kPaFixActive()
        {
            bool ret = false;
            if ((m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].m_TableData[0, IDX_MULTIPARAMETER_01] & 0x08) != 0) ret = true;
            return ret;
        }

        // This faktor takes care of wrong map save values if 300 kPa fix was used with too old PC prog version
        public double BUG_FIX_MapRangeCorrFactor()
        {
            if (Is300kPaFixActive()) return 1.2f; else return 1.0f; // Nur für EcuStage3 relevant
        }

        public double BUG_FIX_MapSensorCorrFactor()
        {
            if (Is300kPaFixActive()) return 1.2f; else return 1.0f; // Nur für EcuStage3 relevant
        }

        public int GetInjectorFactor()
        {
            int ret = m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].m_TableData[0, IDX_INJECTOR_FACTOR] * 256;
            ret += m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].m_TableData[0, IDX_INJECTOR_FACTOR + 1];
            return ret;
        }

        public FM_MAIN_FUEL_MODE GetMainFuelMode()
        {
            byte Status = (byte)m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].m_TableData[0, IDX_FUEL_MODE];
            FM_MAIN_FUEL_MODE ret; 
            if ((Status & 0x01) == 0) ret = FM_MAIN_FUEL_MODE.FM_ALPHA_N; else ret = FM_MAIN_FUEL_MODE.FM_SPEED_DENSITY;
            return ret;
        }

        public FM_IDLE_FUEL_MODE GetIdleFuelMode()
        {
            byte Status = (byte)m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].m_TableData[0, IDX_FUEL_MODE];
            FM_IDLE_FUEL_MODE ret;
            if ((Status & 0x02) == 0) ret = FM_IDLE_FUEL_MODE.IFM_SPEED_DENSITY; else ret = FM_IDLE_FUEL_MODE.IFM_ALPHA_N;
            return ret;
        }

        public double GetMapRangeFactor()
        {
            int MapRange = m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].m_TableData[0, IDX_MAP_RANGE];
            return (MapRange * BUG_FIX_MapRangeCorrFactor());
        }


        public Util.IATSensor GetIATSensorType()
        {
            return ((Util.IATSensor)m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].m_TableData[0, IDX_AIR_INTAKE_TEMP_SENSOR]);
        }

        public string GetErrorCode(int ErrorIdx)
        {
            return "P" + m_ErrorCodeDescription[ErrorIdx].Substring(18, 2) + m_ErrorCodeDescription[ErrorIdx].Substring(21, 2);
        }

        private int GetErrorCodeFromSlot(int aSlot)
        {
            int ret = 0;
            if ((aSlot > 0) && (aSlot <= MAX_ERRORS_IN_HISTORY))
            {
                aSlot -= 1; // aSlot ist 1 bis 8!
                ret = (m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 2 + aSlot * 2] * 256)
                    + m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, (2 + aSlot * 2) + 1];
            }
            return ret;
        }

        public int GetLastErrorIndex()
        {
            int ret = 0;
            if (m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].GetTableState() == DataTable.TableState.TS_FILLED)
                ret = m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 18];
            return ret;
        }

        public int GetNrOfErrorsInHistory()
        {
            int ret = 0;
            if (GetErrorCodeFromSlot(MAX_ERRORS_IN_HISTORY) == 0) ret = GetLastErrorIndex(); else ret = MAX_ERRORS_IN_HISTORY;
            return ret;
        }

        public int GetErrorInHistory(int ErrorInHistory)
        {
            int Result = 0;
            if (m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].GetTableState() == DataTable.TableState.TS_FILLED)
            {
                if (GetErrorCodeFromSlot(MAX_ERRORS_IN_HISTORY) == 0)
                {
                    Result = GetErrorCodeFromSlot(ErrorInHistory);
                }
                else
                {
                    if ((GetLastErrorIndex() + ErrorInHistory) > MAX_ERRORS_IN_HISTORY)
                        Result = GetErrorCodeFromSlot((GetLastErrorIndex() + ErrorInHistory) - MAX_ERRORS_IN_HISTORY);
                    else
                        Result = GetErrorCodeFromSlot(GetLastErrorIndex() + ErrorInHistory);
                }
            }
            return Result;
        }

        public int GetNrOffRowsInHistory()
        {
            return m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_NrCols;
        }

        // Data is Signed 0 - 2600 Umdrehungen pro Minute
        public double GetExtremeEngineRpm()
        {
            return m_Util.ConvertWord2EngineRpm((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 20],
                                                (byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 21]);
        }

        // Data is Unsigned 0-253;  254 = Fehler; 255 = n.v.
        public double GetExtremeVehicleSpeed()
        {
            return m_Util.ConvertToVehicleSpeed((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 22]);
        }

        // 5 Volt = 100%    Data is Unsigned 0-253;  254 = Fehler; 255 = n.v.
        public double GetExtremeBatteryVoltage()
        {
            return m_Util.ConvertByte2ObdBatteryVoltage((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 23]);
        }

        // 100.0 / 0.5 ;  100 / 253 = 0.39525
        public double GetExtremeCoolantTemp()
        {
            return m_Util.ConvertToTemp((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 24]);
        }

        // Achtung kann unterschiedlich sein je nach IATSensor!
        // ℃= Source * 100/253 * 1/0.3125) - 50
        public double GetExtremeIntakeTemp()
        {
            return m_Util.ConvertAirIntakeTemp((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 25], GetIATSensorType());
        }

        // 510.0 kPa = 100% ;  100.0 / 0.5 ; -2;  100.0 / 0.5 - 2 ; 100.0 / 253 = 0.39525
        // Data is Unsigned 0-253;  254 = Fehler; 255 = n.v.
        public double GetExtremeMapValue()
        {
            return m_Util.ConvertByte2MapValue((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 26],  Is300kPaFixActive());
        }

        public double GetExtremeKnockRetardCil1()
        {
            return m_Util.ConvertByte2KnockRetardDegrees((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 27]);
        }

        public double GetExtremeKnockRetardCil2()
        {
            return m_Util.ConvertByte2KnockRetardDegrees((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 28]);
        }

        public double GetExtremeKnockRetardCil3()
        {
            return m_Util.ConvertByte2KnockRetardDegrees((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 29]);
        }

        public double GetExtremeKnockRetardCil4()
        {
            return m_Util.ConvertByte2KnockRetardDegrees((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 30]);
        }

        public double GetExtremeNrOffMisfiresCil1()
        {
            return m_Util.ConvertToNrOffMisfires((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 31]);
        }

        public double GetExtremeNrOffMisfiresCil2()
        {
            return m_Util.ConvertToNrOffMisfires((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 32]);
        }

        public double GetExtremeNrOffMisfiresCil3()
        {
            return m_Util.ConvertToNrOffMisfires((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 33]);
        }

        public double GetExtremeNrOffMisfiresCil4()
        {
            return m_Util.ConvertToNrOffMisfires((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 34]);
        }

        // 100 kPa difference is taken for diagnosis 100.0 / 0.4
        // Data is Unsigned 0-253;  254 = Fehler; 255 = n.v.
        public double GetExtremeFlyMapDelta()
        {
            return m_Util.ConvertByte2MapValue((byte)m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 35],  Is300kPaFixActive());
        }

#endregion

        public void SyncModelWithConfigFile(bool IncludingEgrFormula)
        {
            m_TC08Enabled = false; // Nur im Debugfall, damit PicoTech deaktiviert wird !!

            m_TC08_EnableCJC = System.Convert.ToBoolean(ConfigurationManager.AppSettings[Util.PICOTECH_TC08_ENABLE_CJC]);
            m_TC08_EnableChannel01 = System.Convert.ToBoolean(ConfigurationManager.AppSettings[Util.PICOTECH_TC08_ENABLE_01]);
            m_TC08_EnableChannel02 = System.Convert.ToBoolean(ConfigurationManager.AppSettings[Util.PICOTECH_TC08_ENABLE_02]);
            m_TC08_EnableChannel03 = System.Convert.ToBoolean(ConfigurationManager.AppSettings[Util.PICOTECH_TC08_ENABLE_03]);
            m_TC08_EnableChannel04 = System.Convert.ToBoolean(ConfigurationManager.AppSettings[Util.PICOTECH_TC08_ENABLE_04]);
            m_TC08_EnableChannel05 = System.Convert.ToBoolean(ConfigurationManager.AppSettings[Util.PICOTECH_TC08_ENABLE_05]);
            m_TC08_EnableChannel06 = System.Convert.ToBoolean(ConfigurationManager.AppSettings[Util.PICOTECH_TC08_ENABLE_06]);
            m_TC08_EnableChannel07 = System.Convert.ToBoolean(ConfigurationManager.AppSettings[Util.PICOTECH_TC08_ENABLE_07]);
            m_TC08_EnableChannel08 = System.Convert.ToBoolean(ConfigurationManager.AppSettings[Util.PICOTECH_TC08_ENABLE_08]);

            m_TC08_DiscriptionCJC = ConfigurationManager.AppSettings[Util.PICOTECH_TC08_DISCRIPTION_CJC];
            m_TC08_DiscriptionChannel01 = ConfigurationManager.AppSettings[Util.PICOTECH_TC08_DISCRIPTION_01];
            m_TC08_DiscriptionChannel02 = ConfigurationManager.AppSettings[Util.PICOTECH_TC08_DISCRIPTION_02];
            m_TC08_DiscriptionChannel03 = ConfigurationManager.AppSettings[Util.PICOTECH_TC08_DISCRIPTION_03];
            m_TC08_DiscriptionChannel04 = ConfigurationManager.AppSettings[Util.PICOTECH_TC08_DISCRIPTION_04];
            m_TC08_DiscriptionChannel05 = ConfigurationManager.AppSettings[Util.PICOTECH_TC08_DISCRIPTION_05];
            m_TC08_DiscriptionChannel06 = ConfigurationManager.AppSettings[Util.PICOTECH_TC08_DISCRIPTION_06];
            m_TC08_DiscriptionChannel07 = ConfigurationManager.AppSettings[Util.PICOTECH_TC08_DISCRIPTION_07];
            m_TC08_DiscriptionChannel08 = ConfigurationManager.AppSettings[Util.PICOTECH_TC08_DISCRIPTION_08];

            if (IncludingEgrFormula)
            {
                m_EgrUnit = ConfigurationManager.AppSettings[Util.EGR_OUTPUT_UNIT];
                m_EgrInLow = System.Convert.ToDouble(m_Util.ScaleDn(ConfigurationManager.AppSettings[Util.EGR_INPUT_LOW], 1000, "F2"));
                m_EgrInHigh = System.Convert.ToDouble(m_Util.ScaleDn(ConfigurationManager.AppSettings[Util.EGR_INPUT_HIGH], 1000, "F2"));
                m_EgrOutLow = System.Convert.ToDouble(m_Util.ScaleDn(ConfigurationManager.AppSettings[Util.EGR_OUTPUT_LOW], 1000, "F2"));
                m_EgrOutHigh = System.Convert.ToDouble(m_Util.ScaleDn(ConfigurationManager.AppSettings[Util.EGR_OUTPUT_HIGH], 1000, "F2"));
                m_EgrInDelay = System.Convert.ToDouble(m_Util.ScaleDn(ConfigurationManager.AppSettings[Util.EGR_INPUT_DELAY], 1, "F0"));
                m_EgrMeasurementsProcessed = System.Convert.ToBoolean(ConfigurationManager.AppSettings[Util.EGR_MEASUREMENTS_PROCESSED]);
            }
        }

        public void InitStrings()
        {
            m_Str = new Strings();
            m_ObdPort.InitControlText();
            m_PicoTech.InitControlText();
        }

        public void PromoteSaveState()
        {
        switch (m_SaveState)
            {
                case SAVE_STATE.SS_NEW_DATA_LOADED_FROM_ECU:
                case SAVE_STATE.SS_NEW_DATA_LOADED_FROM_FILE_MODIFIED:
                case SAVE_STATE.SS_DATA_ALREADY_SAVED_BUT_MODIFIED:
                    break;
                case SAVE_STATE.SS_NEW_DATA_LOADED_FROM_FILE:
                case SAVE_STATE.SS_DATA_LOGGED_FROM_ECU:
                    m_SaveState = SAVE_STATE.SS_NEW_DATA_LOADED_FROM_FILE_MODIFIED;
                    break;
                case SAVE_STATE.SS_DATA_SAVED_TO_FILE:
                    m_SaveState = SAVE_STATE.SS_DATA_ALREADY_SAVED_BUT_MODIFIED;
                    break;
                case SAVE_STATE.SS_NOT_INITIALISED:
                    break;
                default:
                    break;
            }
        }

        public void SetSaveState(SAVE_STATE aSaveState)
        {
            m_SaveState = aSaveState;
        }

        public SAVE_STATE GetSaveState()
        {
            return (m_SaveState);
        }

        public bool DataChanged()
        {
            return (((m_SaveState == SAVE_STATE.SS_DATA_ALREADY_SAVED_BUT_MODIFIED)
                || (m_SaveState == SAVE_STATE.SS_NEW_DATA_LOADED_FROM_ECU)
                || (m_SaveState == SAVE_STATE.SS_NEW_DATA_LOADED_FROM_FILE_MODIFIED)
                || (m_SaveState == SAVE_STATE.SS_DATA_LOGGED_FROM_ECU))
                || (m_SaveState == SAVE_STATE.SS_DATA_MODIFIED_BY_USER));
        }

        // Diese Methode wird für Optionenänderung benötigt
        // Geänderte Optionen schließen eine alte Kennfeldtabelle aus!
        public bool CheckIfTablesAreEmpty()
        {
            bool RetVal = true;
            try
            {
                if (m_TableArray[(int)TableId.TT_FUEL_LAMBDA_1_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_FUEL_LAMBDA_1_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_AFR_COOLANT_TEMP_CORR_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_AFR_COOLANT_TEMP_CORR_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_IGNITION_CORRECTION_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_IGNITION_CORRECTION_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_IGN_CTRL_IDLE_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_IGN_CTRL_IDLE_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_IGN_MAP_AIRTEMP_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_IGN_MAP_AIRTEMP_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_FUEL_AFR_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_FUEL_AFR_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_IDLE_RPM_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_IDLE_RPM_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_IDLE_FUEL_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_IDLE_FUEL_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_THROTTLE_SPEED_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_THROTTLE_SPEED_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_IGN_BASE_IDLE_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_IGN_BASE_IDLE_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_AFR_AIR_TEMP_CORR_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_AFR_AIR_TEMP_CORR_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_DELTA_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_DELTA_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DELTA_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DELTA_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_POS_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_POS_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DURATION_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DURATION_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_THROTTLE_PEDAL_RESPONSE_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_THROTTLE_PEDAL_RESPONSE_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_INJECTOR_DEAD_TIME_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_INJECTOR_DEAD_TIME_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_WARMUP_CORRECTION_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)TableId.TT_WARMUP_CORRECTION_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;

                if (m_EcuTableConfigNr >= 5)
                {
                    if (m_TableArray[(int)TableId.TT_SHORT_PULS_ADDER_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                    if (m_TableArray[(int)TableId.TT_SHORT_PULS_ADDER_RAM].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                }

            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: CheckIfTablesAreEmpty " + e, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                RetVal = false;
            }

            return RetVal;
        }

        // Wird eventuell von ECU nicht ausgeführt, da Format-Check der Tabelle nicht erfolgreich wäre
        private void ResetRamTables()
        {
            try
            {
                m_TableArray[(int)TableId.TT_FUEL_LAMBDA_1_RAM].InitTable();
                m_TableArray[(int)TableId.TT_AFR_COOLANT_TEMP_CORR_RAM].InitTable();
                m_TableArray[(int)TableId.TT_IGNITION_CORRECTION_RAM].InitTable();
                m_TableArray[(int)TableId.TT_IGN_CTRL_IDLE_RAM].InitTable();
                m_TableArray[(int)TableId.TT_IGN_MAP_AIRTEMP_RAM].InitTable();
                m_TableArray[(int)TableId.TT_FUEL_AFR_RAM].InitTable();
                m_TableArray[(int)TableId.TT_IDLE_RPM_RAM].InitTable();
                m_TableArray[(int)TableId.TT_IDLE_FUEL_RAM].InitTable();
                m_TableArray[(int)TableId.TT_THROTTLE_SPEED_RAM].InitTable();
                m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].InitTable();
                m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].InitTable();
                m_TableArray[(int)TableId.TT_IGN_BASE_IDLE_RAM].InitTable();
                m_TableArray[(int)TableId.TT_AFR_AIR_TEMP_CORR_RAM].InitTable();
                m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_DELTA_RAM].InitTable();
                m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DELTA_RAM].InitTable();
                m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_POS_RAM].InitTable();
                m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DURATION_RAM].InitTable();
                m_TableArray[(int)TableId.TT_THROTTLE_PEDAL_RESPONSE_RAM].InitTable();
                m_TableArray[(int)TableId.TT_INJECTOR_DEAD_TIME_RAM].InitTable();
                m_TableArray[(int)TableId.TT_WARMUP_CORRECTION_RAM].InitTable();
                m_TableArray[(int)TableId.TT_SHORT_PULS_ADDER_RAM].InitTable();
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ResetRamTables " + e, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Wird eventuell von ECU nicht ausgeführt, da Format-Check der Tabelle nicht erfolgreich wäre
        private void ResetFlashTables()
        {
            try
            {
                m_TableArray[(int)TableId.TT_FUEL_LAMBDA_1_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_AFR_COOLANT_TEMP_CORR_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_IGNITION_CORRECTION_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_IGN_CTRL_IDLE_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_IGN_MAP_AIRTEMP_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_FUEL_AFR_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_IDLE_RPM_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_IDLE_FUEL_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_THROTTLE_SPEED_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_IGN_BASE_IDLE_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_AFR_AIR_TEMP_CORR_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_DELTA_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DELTA_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_POS_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DURATION_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_THROTTLE_PEDAL_RESPONSE_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_INJECTOR_DEAD_TIME_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_WARMUP_CORRECTION_FLASH].InitTable();
                m_TableArray[(int)TableId.TT_SHORT_PULS_ADDER_FLASH].InitTable();
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ResetFlashTables " + e, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ResetInternalLoggingTables()
        {
            try
            {
                m_TableArray[(int)TableId.TT_INTERNAL_SAMPLES_COUNT].InitTable();
                m_TableArray[(int)TableId.TT_INTERNAL_SLOT_1].InitTable();
                m_TableArray[(int)TableId.TT_INTERNAL_SLOT_2].InitTable();
                m_TableArray[(int)TableId.TT_INTERNAL_SLOT_3].InitTable();
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ResetInternalLoggingTables " + e, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ResetInternalPowerMeasurementTables()
        {
            try
            {
                m_TableArray[(int)TableId.TT_INTERNAL_POWER_MEASUREMENT].InitTable();
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ResetInternalPowerMeasurementTables " + e, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
