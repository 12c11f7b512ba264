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

            int t_0_0 = m_TableArray[(int)DataTable.TableNumber.TN_COMMANDED_AFR].m_TableData[MapIdxInt, RpmIdxInt];
            int t_1_0 = m_TableArray[(int)DataTable.TableNumber.TN_COMMANDED_AFR].m_TableData[MapIdxInt, RpmIdxInt + 1];
            int t_0_1 = m_TableArray[(int)DataTable.TableNumber.TN_COMMANDED_AFR].m_TableData[MapIdxInt + 1, RpmIdxInt];
            int t_1_1 = m_TableArray[(int)DataTable.TableNumber.TN_COMMANDED_AFR].m_TableData[MapIdxInt + 1, RpmIdxInt + 1];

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
            if ((m_TableArray[(int)DataTable.TableNumber.TN_PROGNR_DATA_MODE].m_TableData[0, IDX_MULTIPARAMETER_01] & 0x08) != 0) ret = true;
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
            int ret = m_TableArray[(int)DataTable.TableNumber.TN_PROGNR_DATA_MODE].m_TableData[0, IDX_INJECTOR_FACTOR] * 256;
            ret += m_TableArray[(int)DataTable.TableNumber.TN_PROGNR_DATA_MODE].m_TableData[0, IDX_INJECTOR_FACTOR];
            return ret;
        }

        public FM_MAIN_FUEL_MODE GetMainFuelMode()
        {
            byte Status = (byte)m_TableArray[(int)DataTable.TableNumber.TN_PROGNR_DATA_MODE].m_TableData[0, IDX_FUEL_MODE];
            FM_MAIN_FUEL_MODE ret; 
            if ((Status & 0x01) == 0) ret = FM_MAIN_FUEL_MODE.FM_ALPHA_N; else ret = FM_MAIN_FUEL_MODE.FM_SPEED_DENSITY;
            return ret;
        }

        public FM_IDLE_FUEL_MODE GetIdleFuelMode()
        {
            byte Status = (byte)m_TableArray[(int)DataTable.TableNumber.TN_PROGNR_DATA_MODE].m_TableData[0, IDX_FUEL_MODE];
            FM_IDLE_FUEL_MODE ret;
            if ((Status & 0x02) == 0) ret = FM_IDLE_FUEL_MODE.IFM_SPEED_DENSITY; else ret = FM_IDLE_FUEL_MODE.IFM_ALPHA_N;
            return ret;
        }

        public double GetMapRangeFactor()
        {
            int MapRange = m_TableArray[(int)DataTable.TableNumber.TN_PROGNR_DATA_MODE].m_TableData[0, IDX_MAP_RANGE];
            return (((double)MapRange) * BUG_FIX_MapRangeCorrFactor());
        }


        public Util.IATSensor GetIATSensorType()
        {
            return ((Util.IATSensor)m_TableArray[(int)DataTable.TableNumber.TN_PROGNR_DATA_MODE].m_TableData[0, IDX_AIR_INTAKE_TEMP_SENSOR]);
        }

        public string GetErrorCode(int ErrorIdx)
        {
            string ret = "";
            ret += "P" + m_ErrorCodeDescription[ErrorIdx].Substring(18, 2) + m_ErrorCodeDescription[ErrorIdx].Substring(21, 2);
            return ret;
        }

        private int GetErrorCodeFromSlot(int aSlot)
        {
            int ret = 0;
            if ((aSlot > 0) && (aSlot <= 8))
            {
                aSlot -= 1; // aSlot ist 1 bis 8!
                ret = (m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 2 + aSlot * 2] * 256)
                    + m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, (2 + aSlot * 2) + 1];
            }
            return ret;
        }

        public int GetLastErrorIndex()
        {
            int ret = 0;
            if (m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].GetTableState() == DataTable.TableState.TS_FILLED)
                ret = m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 18];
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
            if (m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].GetTableState() == DataTable.TableState.TS_FILLED)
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
            return m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_NrCols;
        }

        // Data is Signed 0 - 2600 Umdrehungen pro Minute
        public double GetExtremeEngineRpm()
        {
            return m_Util.ConvertWord2EngineRpm((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 20],
                                                (byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 21]);
        }

        // Data is Unsigned 0-253;  254 = Fehler; 255 = n.v.
        public double GetExtremeVehicleSpeed()
        {
            return m_Util.ConvertToVehicleSpeed((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 22]);
        }

        // 5 Volt = 100%    Data is Unsigned 0-253;  254 = Fehler; 255 = n.v.
        public double GetExtremeBatteryVoltage()
        {
            return m_Util.ConvertByte2ObdBatteryVoltage((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 23]);
        }

        // 100.0 / 0.5 ;  100 / 253 = 0.39525
        public double GetExtremeCoolantTemp()
        {
            return m_Util.ConvertToTemp((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 24]);
        }

        // Achtung kann unterschiedlich sein je nach IATSensor!
        // ℃= Source * 100/253 * 1/0.3125) - 50
        public double GetExtremeIntakeTemp()
        {
            return m_Util.ConvertAirIntakeTemp((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 25], GetIATSensorType());
        }

        // 510.0 kPa = 100% ;  100.0 / 0.5 ; -2;  100.0 / 0.5 - 2 ; 100.0 / 253 = 0.39525
        // Data is Unsigned 0-253;  254 = Fehler; 255 = n.v.
        public double GetExtremeMapValue()
        {
            return m_Util.ConvertByte2MapValue((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 26],  Is300kPaFixActive());
        }

        public double GetExtremeKnockRetardCil1()
        {
            return m_Util.ConvertByte2KnockRetardDegrees((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 27]);
        }

        public double GetExtremeKnockRetardCil2()
        {
            return m_Util.ConvertByte2KnockRetardDegrees((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 28]);
        }

        public double GetExtremeKnockRetardCil3()
        {
            return m_Util.ConvertByte2KnockRetardDegrees((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 29]);
        }

        public double GetExtremeKnockRetardCil4()
        {
            return m_Util.ConvertByte2KnockRetardDegrees((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 30]);
        }

        public double GetExtremeNrOffMisfiresCil1()
        {
            return m_Util.ConvertToNrOffMisfires((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 31]);
        }

        public double GetExtremeNrOffMisfiresCil2()
        {
            return m_Util.ConvertToNrOffMisfires((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 32]);
        }

        public double GetExtremeNrOffMisfiresCil3()
        {
            return m_Util.ConvertToNrOffMisfires((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 33]);
        }

        public double GetExtremeNrOffMisfiresCil4()
        {
            return m_Util.ConvertToNrOffMisfires((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 34]);
        }

        // 100 kPa difference is taken for diagnosis 100.0 / 0.4
        // Data is Unsigned 0-253;  254 = Fehler; 255 = n.v.
        public double GetExtremeFlyMapDelta()
        {
            return m_Util.ConvertByte2MapValue((byte)m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].m_TableData[ERROR_HISTORY_EXTREMES_ROW, 35],  Is300kPaFixActive());
        }

#endregion

        public void SyncModelWithConfigFile(bool IncludingEgrFormula)
        {
            m_TC08Enabled = false; // Nur im Debugfall, damit PicoTech deaktiviert wird !!

            m_TC08_EnableCJC = System.Convert.ToBoolean(ConfigurationManager.AppSettings["TC08_EnableCJC"]);
            m_TC08_EnableChannel01 = System.Convert.ToBoolean(ConfigurationManager.AppSettings["TC08_EnableChannel01"]);
            m_TC08_EnableChannel02 = System.Convert.ToBoolean(ConfigurationManager.AppSettings["TC08_EnableChannel02"]);
            m_TC08_EnableChannel03 = System.Convert.ToBoolean(ConfigurationManager.AppSettings["TC08_EnableChannel03"]);
            m_TC08_EnableChannel04 = System.Convert.ToBoolean(ConfigurationManager.AppSettings["TC08_EnableChannel04"]);
            m_TC08_EnableChannel05 = System.Convert.ToBoolean(ConfigurationManager.AppSettings["TC08_EnableChannel05"]);
            m_TC08_EnableChannel06 = System.Convert.ToBoolean(ConfigurationManager.AppSettings["TC08_EnableChannel06"]);
            m_TC08_EnableChannel07 = System.Convert.ToBoolean(ConfigurationManager.AppSettings["TC08_EnableChannel07"]);
            m_TC08_EnableChannel08 = System.Convert.ToBoolean(ConfigurationManager.AppSettings["TC08_EnableChannel08"]);

            m_TC08_DiscriptionCJC = ConfigurationManager.AppSettings["TC08_DiscriptionCJC"];
            m_TC08_DiscriptionChannel01 = ConfigurationManager.AppSettings["TC08_DiscriptionChannel01"];
            m_TC08_DiscriptionChannel02 = ConfigurationManager.AppSettings["TC08_DiscriptionChannel02"];
            m_TC08_DiscriptionChannel03 = ConfigurationManager.AppSettings["TC08_DiscriptionChannel03"];
            m_TC08_DiscriptionChannel04 = ConfigurationManager.AppSettings["TC08_DiscriptionChannel04"];
            m_TC08_DiscriptionChannel05 = ConfigurationManager.AppSettings["TC08_DiscriptionChannel05"];
            m_TC08_DiscriptionChannel06 = ConfigurationManager.AppSettings["TC08_DiscriptionChannel06"];
            m_TC08_DiscriptionChannel07 = ConfigurationManager.AppSettings["TC08_DiscriptionChannel07"];
            m_TC08_DiscriptionChannel08 = ConfigurationManager.AppSettings["TC08_DiscriptionChannel08"];

            if (IncludingEgrFormula)
            {
                m_EgrUnit = ConfigurationManager.AppSettings["EgrOutUnit"];
                m_EgrInLow = System.Convert.ToDouble(m_Util.ScaleDn(ConfigurationManager.AppSettings["EgrInLow"], FLASH_WAIT_DELAY, "F2"));
                m_EgrInHigh = System.Convert.ToDouble(m_Util.ScaleDn(ConfigurationManager.AppSettings["EgrInHigh"], FLASH_WAIT_DELAY, "F2"));
                m_EgrOutLow = System.Convert.ToDouble(m_Util.ScaleDn(ConfigurationManager.AppSettings["EgrOutLow"], FLASH_WAIT_DELAY, "F2"));
                m_EgrOutHigh = System.Convert.ToDouble(m_Util.ScaleDn(ConfigurationManager.AppSettings["EgrOutHigh"], FLASH_WAIT_DELAY, "F2"));
                m_EgrInDelay = System.Convert.ToDouble(m_Util.ScaleDn(ConfigurationManager.AppSettings["EgrInDelay"], 1, "F0"));
                m_EgrMeasurementsProcessed = System.Convert.ToBoolean(ConfigurationManager.AppSettings["EgrMeasurementsProcessed"]);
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
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_REV_LIMIT_IGNITION].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_RAM_REV_LIMIT_IGNITION].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_KEY_OFF_TIME].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_RAM_KEY_OFF_TIME].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_REV_LIMITER].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_RAM_REV_LIMITER].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_MAX_MAP_DELTA].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_RAM_MAX_MAP_DELTA].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_FUEL_TRIM_VOLUMETRIC].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_RAM_FUEL_TRIM_VOLUMETRIC].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_FUEL_TRIM_ALPHA_N].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_RAM_FUEL_TRIM_ALPHA_N].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_TARGET_LAMBDA].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_RAM_TARGET_LAMBDA].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_COMMANDED_AFR].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_RAM_COMMANDED_AFR].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_PROGNR_DATA_MODE_FLASH].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_PROGNR_DATA_MODE].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_TABLE_CONFIG].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_TABLE_CONFIG].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_INJECTION_TIMING_MAP].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_INJECTION_TIMING_MAP].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_EGR_PID_CLOSED_LOOP_TABLE].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_EGR_PID_CLOSED_LOOP_TABLE].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_ANALOG_DATA_FILTER_SCALING].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_ANALOG_DATA_FILTER_SCALING].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_KNOCK_RETARD_DESTRUCT].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_KNOCK_RETARD_DESTRUCT].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_COOLANT_TEMPERATURE_ENRICHMENT].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_COOLANT_TEMPERATURE_ENRICHMENT].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_IGNITION_RETARD_MAP].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_IGNITION_RETARD_MAP].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_IGNITION_BASE_MAP].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_IGNITION_BASE_MAP].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_TECH2_STARTUP].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                if (m_TableArray[(int)DataTable.TableNumber.TN_TECH2_STARTUP].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;

                if (m_EcuTableConfigNr >= 5)
                {
                    if (m_TableArray[(int)DataTable.TableNumber.TN_FLASH_WATER_NMETHANOL_CORRECTION].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
                    if (m_TableArray[(int)DataTable.TableNumber.TN_WATER_NMETHANOL_CORRECTION].GetTableState() != DataTable.TableState.TS_EMPTY) RetVal = false;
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
                m_TableArray[(int)DataTable.TableNumber.TN_RAM_REV_LIMIT_IGNITION].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_RAM_KEY_OFF_TIME].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_RAM_REV_LIMITER].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_RAM_MAX_MAP_DELTA].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_RAM_FUEL_TRIM_VOLUMETRIC].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_RAM_FUEL_TRIM_ALPHA_N].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_RAM_TARGET_LAMBDA].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_RAM_COMMANDED_AFR].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_MIN_PULSE_WIDTH_TAB].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_TABLE_ERROR_HIST].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_PROGNR_DATA_MODE].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_TABLE_CONFIG].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_INJECTION_TIMING_MAP].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_EGR_PID_CLOSED_LOOP_TABLE].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_ANALOG_DATA_FILTER_SCALING].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_KNOCK_RETARD_DESTRUCT].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_COOLANT_TEMPERATURE_ENRICHMENT].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_IGNITION_RETARD_MAP].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_IGNITION_BASE_MAP].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_TECH2_STARTUP].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_WATER_NMETHANOL_CORRECTION].InitTable();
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
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_REV_LIMIT_IGNITION].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_KEY_OFF_TIME].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_REV_LIMITER].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_MAX_MAP_DELTA].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_FUEL_TRIM_VOLUMETRIC].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_FUEL_TRIM_ALPHA_N].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_TARGET_LAMBDA].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_COMMANDED_AFR].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_MIN_PULSE_WIDTH_TAB].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_PROGNR_DATA_MODE_FLASH].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_TABLE_CONFIG].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_INJECTION_TIMING_MAP].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_EGR_PID_CLOSED_LOOP_TABLE].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_ANALOG_DATA_FILTER_SCALING].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_KNOCK_RETARD_DESTRUCT].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_COOLANT_TEMPERATURE_ENRICHMENT].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_IGNITION_RETARD_MAP].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_IGNITION_BASE_MAP].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_TECH2_STARTUP].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_FLASH_WATER_NMETHANOL_CORRECTION].InitTable();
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
                m_TableArray[(int)DataTable.TableNumber.TN_TAB_INTRNL_LOGGING_FAST].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_TAB_INTRNL_LOGGING_MIDDLE].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_TAB_INTRNL_LOGGING_SLOW].InitTable();
                m_TableArray[(int)DataTable.TableNumber.TN_TAB_INTRNL_LOGGING_ALMOST_STANDSTILL].InitTable();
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
                m_TableArray[(int)DataTable.TableNumber.TN_TAB_INTRNL_POWER_OPTIONS].InitTable();
            }
            catch (Exception e)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: ResetInternalPowerMeasurementTables " + e, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
