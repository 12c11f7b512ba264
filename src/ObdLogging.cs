/*
 * Collects log rows as space-separated hex strings in an in-memory list, and converts stored rows
 * back into ObdDataRow objects. One shared Stopwatch gives every added row a seconds-since-start
 * timestamp. Only StartLoggingTimer starts it and only ClearLoggedData resets it, so stopping and
 * resuming logging keeps the same time base. Rows come in through three add methods: a raw OBD row
 * with appended extra data, a Tech2 row remapped into a 77-slot layout, or a row that already
 * carries its timestamp. Readers use the count, the raw row and GetConvertedDataRow, which parses
 * the tokens with Util converters and Model settings. Exceptions are shown through the main form's
 * MessageBoxWrapper instead of being thrown to the caller.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;

namespace PeldaRo
{
    class ObdLogging
    {

        /// <summary>
        /// Used only to show exception messages from every method that catches.
        /// </summary>
        private CtrlFormMain m_CtrlMainForm;
        /// <summary>
        /// Token index of the last fixed field that GetConvertedDataRow reads for every row
        /// (misfires cylinder 4). Any stored row must split into at least 77 tokens, or conversion
        /// throws and returns null.
        /// </summary>
        public const int OBD_SAMPLE_LENGTH_TBL04 = 76;
        /// <summary>
        /// Slot count of the remapped Tech2 row. In GetConvertedDataRow it is also the first index
        /// after the fixed fields, where the optional trailing data starts.
        /// </summary>
        public const int OBD_SAMPLE_LENGTH_TBL05 = 77;
        public const int OBD_TECH2_SAMPLE_LENGTH = 230;
        /// <summary>
        /// Evaluates to 230 * 3 = 690.
        /// </summary>
        public const int OBD_TECH2_SAMPLE_LENGTH_BYTES = OBD_TECH2_SAMPLE_LENGTH*3;

        /// <summary>
        /// Set by StartResumeSlowObdLogging and cleared by StopSlowObdLogging. The add methods do
        /// not check it, so rows can still be added while it is false.
        /// </summary>
        bool m_ObdLoggingStarted = false;
        /// <summary>
        /// Supplies the culture for timestamp formatting and every byte-to-value converter used in
        /// GetConvertedDataRow.
        /// </summary>
        Util m_Util = new Util();

        /// <summary>
        /// Timebase for all row timestamps. It keeps running while logging is stopped, so a resumed
        /// log continues from the earlier elapsed time instead of starting again at zero.
        /// </summary>
        Stopwatch m_Stopwatch = new Stopwatch();
        /// <summary>
        /// Holds each logged row as one string in arrival order. The list index is the sample index
        /// used by the getters.
        /// </summary>
        List<string> m_LogArray = new List<string>();

        //---------------------------------------------------------------------------------------------------------
        public ObdLogging(CtrlFormMain MainForm)
        {
            m_CtrlMainForm = MainForm;
        }

        //---------------------------------------------------------------------------------------------------------
        public void ClearArray()
        {
            // Removes only the rows. Unlike ClearLoggedData, it leaves the stopwatch running and
            // does not touch the model's save state.
            m_LogArray.Clear();
        }

        //---------------------------------------------------------------------------------------------------------
        public bool StartLoggingTimer()
        {
            bool Succeeded = false;
            try
            {
                // Start only if the stopwatch is not running, so a second call in the middle of a
                // log does not reset the timestamps of later rows. The method still reports
                // success in that case.
                if( m_Stopwatch.IsRunning == false ) 
                {
                    m_Stopwatch.Reset();
                    m_Stopwatch.Start(); 
                }
                Succeeded = true;
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("ObdLogging: StartLoggingTimer: " + ex, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            return Succeeded;
        }

        //---------------------------------------------------------------------------------------------------------
        public void StartResumeSlowObdLogging()
        {
            try
            {
                // The flag is raised only when the timer call reports success. Because the
                // stopwatch is not reset here, calling this after a stop resumes the same
                // timeline.
                if (StartLoggingTimer()) m_ObdLoggingStarted = true;
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("ObdLogging: StartResumeSlowObdLogging: " + ex, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        //---------------------------------------------------------------------------------------------------------
        public void StopSlowObdLogging()
        {
            // Only the flag changes. The stopwatch is not stopped, so elapsed time keeps growing
            // during the pause.
            m_ObdLoggingStarted = false;
        }


        //---------------------------------------------------------------------------------------------------------
        public bool IsSlowObdLoggingStopped()
        {
            return !m_ObdLoggingStarted;
        }
        

        //---------------------------------------------------------------------------------------------------------
        public bool AddRawObdDataRowAndAddTimestamp(string aRawObdDataRow, string aRawPicoDataRow, int DataRowLength)
        {
            bool Succeeded = false;
            try
            {
                // Rows whose character length differs from DataRowLength are dropped silently and
                // the method returns false. The Pico part is not length-checked. A null OBD row
                // throws, the exception is caught, and the result is false.
                if (aRawObdDataRow.Length == DataRowLength )
                {
                    TimeSpan ts = m_Stopwatch.Elapsed;
                    double Seconds = ts.TotalSeconds;
                    // Fixed five integer digits and three decimals, with the decimal separator
                    // taken from m_Util's culture. For example, 12.3456 s becomes "00012.346", so
                    // rows from the first 99999 seconds keep an equal-width timestamp.
                    string TimeStampCurTime = Seconds.ToString("00000.000", m_Util.m_CultureInfo);
                    // The Pico data is appended directly after the OBD data with no separator.
                    // Whether the two parts split apart depends on the Pico string starting with a
                    // space.
                    m_LogArray.Add(TimeStampCurTime + " " + aRawObdDataRow+aRawPicoDataRow);
                    Succeeded = true;
                }
                
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("ObdLogging: AddRawObdDataRowAndTimestamp: " + ex, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            return Succeeded;
        }

        //---------------------------------------------------------------------------------------------------------
        public bool AddRawTech2DataRowAndAddTimestamp(string aRawTech2DataRow, int DataRowLength)
        {
            bool Succeeded = false;
            try
            {
                // Like the OBD variant, only rows of exactly DataRowLength characters are
                // accepted. Anything else returns false without a message.
                if (aRawTech2DataRow.Length == DataRowLength)
                {
                    TimeSpan ts = m_Stopwatch.Elapsed;
                    double Seconds = ts.TotalSeconds;
                    string TimeStampCurTime = Seconds.ToString("00000.000", m_Util.m_CultureInfo);
                    // Builds a 77-slot row in the same token layout as the other logged rows.
                    // Every slot starts as "FF", so fields the Tech2 row does not provide are
                    // filled with that value.
                    string[] TmpLogItem = new string[OBD_SAMPLE_LENGTH_TBL05];
                    for (int i = 0; i < OBD_SAMPLE_LENGTH_TBL05; i++)
                    {
                        TmpLogItem[i]="FF";
                    }

                    // The copies below read up to token 91, so the Tech2 row must split into at
                    // least 92 tokens. A shorter row throws, the exception is caught, and the
                    // method returns false with nothing logged.
                    string[] LogItemArr = aRawTech2DataRow.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Each assignment moves one Tech2 token into a slot. The slot order differs
                    // from the Tech2 order, for example Tech2 token 33 goes to slot 4 and token 34
                    // to slot 2.
                    TmpLogItem[0] = LogItemArr[0]; //Base Injection Time
                    TmpLogItem[1] = LogItemArr[1]; //Engine RPM
                    TmpLogItem[4] = LogItemArr[33]; //Battery Voltage
                    TmpLogItem[2] = LogItemArr[34]; //Speed Sensor
                    TmpLogItem[3] = LogItemArr[35]; //Coolant Temperature Sensor
                    TmpLogItem[27] = LogItemArr[36]; //Fuel correction factors manifold pressure

                    TmpLogItem[5] = LogItemArr[38]; //Throttle Potentiometer Sensor ADC
                    TmpLogItem[61] = LogItemArr[40]; //Throttle Flap (Butterfly) Potentiometer Sensor Voltage
                    TmpLogItem[6] = LogItemArr[41]; //Throttle Flap valve position
                    TmpLogItem[60] = LogItemArr[42]; //Coasting Throttle Plate Control wanted throttle position
                    TmpLogItem[7] = LogItemArr[43]; //EGR Duty

                    TmpLogItem[59] = LogItemArr[48]; //EGR Valve Position (voltage)
                    TmpLogItem[8] = LogItemArr[49]; //Ignition (deg BTDC)
                    TmpLogItem[55] = LogItemArr[50]; //Lambda Sensor Voltage
                    TmpLogItem[56] = LogItemArr[51]; //Upstream 2nd Lambda Sensor Voltage;
                    TmpLogItem[9] = LogItemArr[53]; //Fuel Long term trim bits
                    TmpLogItem[57] = LogItemArr[54]; //Fuel Short term trim bits
                    TmpLogItem[58] = LogItemArr[55]; //Fuel correction factor
                    TmpLogItem[10] = LogItemArr[57]; //Calculated engine load (pct)
                    TmpLogItem[11] = LogItemArr[59]; //Fuel pump duty
                    TmpLogItem[12] = LogItemArr[60]; //Fuel mode

                    TmpLogItem[24] = LogItemArr[62]; //Fuel System Error
                    TmpLogItem[13] = LogItemArr[68]; //Fuel System Tank ventilation
                    TmpLogItem[66] = LogItemArr[74]; //Indicated AFR from fuel trim bits
                    TmpLogItem[62] = LogItemArr[78]; //Knock Retard Total
                    TmpLogItem[63] = LogItemArr[79]; //Knock Retard Cyl1
                    TmpLogItem[64] = LogItemArr[80]; //Knock Retard Cyl2
                    TmpLogItem[65] = LogItemArr[81]; //Knock Retard Cyl3

                    TmpLogItem[16] = LogItemArr[84]; //Idling RPM
                    TmpLogItem[14] = LogItemArr[86]; //Misfires Cyl3 Cyl2
                    TmpLogItem[15] = LogItemArr[87]; //Misfires Cyl5 Cyl4
                    TmpLogItem[17] = LogItemArr[90]; //Knock sensor voltage Cyl6
                    TmpLogItem[28] = LogItemArr[91]; //Cruise control - Vehicle speed vector

                    //Create a row of TmpLogItem
                    string TmpLogRow = "";
                    // Each item is prefixed with a space, so the row starts with a space and the
                    // stored string has two spaces after the timestamp. GetConvertedDataRow splits
                    // with RemoveEmptyEntries, so the extra space creates no empty token.
                    for( int i=0; i<OBD_SAMPLE_LENGTH_TBL05; i++ )
                    {
                        TmpLogRow = TmpLogRow + " " + TmpLogItem[i];
                    }

                    // The stored row splits into the timestamp plus 77 slot tokens, 78 tokens in
                    // all.
                    m_LogArray.Add(TimeStampCurTime + " " + TmpLogRow);
                    Succeeded = true;
                }
            }
            catch (Exception ex)
            {
                // The message text names the OBD add method, so exception messages from the two
                // add methods look the same.
                m_CtrlMainForm.MessageBoxWrapper("ObdLogging: AddRawObdDataRowAndTimestamp: " + ex, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            return Succeeded;
        }

        //---------------------------------------------------------------------------------------------------------
        public void AddTimestampedObdDataRow(string aRawObdDataRow)
        {
            try
            {
                // Stored unchanged: no length check and no timestamp is added, so the caller must
                // supply a row in the full timestamped layout for GetConvertedDataRow to parse.
                m_LogArray.Add(aRawObdDataRow);
            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("ObdLogging: AddRawObdDataRow: " + ex, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }


        //---------------------------------------------------------------------------------------------------------
        public int GetNrOffLoggedSamples()
        {
            // Counts all stored rows, including those added with their own timestamp.
            return( m_LogArray.Count );
        }

        //---------------------------------------------------------------------------------------------------------
        public string GetRawTimestampedObdSample(int aSampleIdx)
        {
            // No range check here. An index outside 0..Count-1 makes the List indexer throw
            // ArgumentOutOfRangeException to the caller, because this method has no catch.
            return( m_LogArray[aSampleIdx] );
        }


        //---------------------------------------------------------------------------------------------------------
        public ObdDataRow GetConvertedDataRow(int aSampleIdx, ref Model aModel)
        {
            // Callers must handle three results. For an index in range the row is filled in. For
            // an index out of range the result is a default ObdDataRow with nothing filled in. If
            // parsing throws, for example because a token is not hex or the row is too short, the
            // result is null after a message box.
            try
            {
                ObdDataRow d = new ObdDataRow();
                if ((aSampleIdx >= 0) && (aSampleIdx < m_LogArray.Count))
                {
                    //0.02  774,4680  3E 03 00 D0 1A 0B 82 78 30 C6 0A 80 F0 00 E0 00 6F 00 00 00 14 00 07 00 32 55 FF F0 F0 F8 EC 60 02 00 80 FF FF 00 00 01 0E F8 D4 00 00 00 58 E2 64 00 00 FF FF 00 10 10 10 10 04
                    string[] LogItemArr = m_LogArray[aSampleIdx].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Token 0 is kept as the timestamp text without parsing. The converted fields
                    // begin at token 3.
                    d.m_TimeStamp = LogItemArr[0];
                    d.m_EngineRpm                   = m_Util.ConvertWord2EngineRpm(Convert.ToByte(LogItemArr[3], 16), Convert.ToByte(LogItemArr[4], 16));
                    d.m_BatteryVoltage              = m_Util.ConvertByte2ObdBatteryVoltage(Convert.ToByte(LogItemArr[5], 16));
                    d.m_VehicleSpeed                = m_Util.ConvertToVehicleSpeed(Convert.ToByte(LogItemArr[6], 16));
                    d.m_CoolantTemp                 = m_Util.ConvertToTemp(Convert.ToByte(LogItemArr[7], 16));
                    // aModel supplies the calibration that some conversions need: the IAT sensor
                    // type here, and below the 300 kPa fix flag, the EGR in/out ranges and the ECU
                    // table config number.
                    d.m_AirTemp                     = m_Util.ConvertAirIntakeTemp(Convert.ToByte(LogItemArr[8], 16), aModel.GetIATSensorType());
                    d.m_Map                         = m_Util.ConvertByte2MapValue(Convert.ToByte(LogItemArr[9], 16), aModel.Is300kPaFixActive() );
                    // Token 55 is read twice: here as the second input of the pedal conversion,
                    // and later scaled by 1/8 as ThrottleResponseIdx.
                    d.m_ThrottlePedalPosition       = m_Util.ConvertPedalIndexToPercentage(Convert.ToByte(LogItemArr[10], 16), Convert.ToByte(LogItemArr[55], 16));
                    d.m_ThrottleFlyPosition         = m_Util.ConvertByte2ObdPercentage(Convert.ToByte(LogItemArr[11], 16));
                    d.m_EgrSetpoint                 = m_Util.ConvertByte2ObdPercentage(Convert.ToByte(LogItemArr[12], 16));
                    d.m_EgrFeedback                 = m_Util.ConvertEgrInput(Convert.ToByte(LogItemArr[13], 16), aModel.m_EgrInLow, aModel.m_EgrInHigh, aModel.m_EgrOutLow, aModel.m_EgrOutHigh);
                    d.m_Ignition                    = m_Util.ConvertByte2ObdIgnitionDegrees(Convert.ToByte(LogItemArr[14], 16));
                    d.m_Lambda1                     = m_Util.ConvertByte2ObdLambdaVoltage(Convert.ToByte(LogItemArr[15], 16));
                    d.m_Lambda2                     = m_Util.ConvertByte2ObdLambdaVoltage(Convert.ToByte(LogItemArr[16], 16));
                    d.m_ShortTermFuelTrim           = m_Util.ConvertByte2ObdFuelTrimCorr(Convert.ToByte(LogItemArr[17], 16));
                    d.m_LongTermFuelTrim            = m_Util.ConvertByte2ObdFuelTrimCorr(Convert.ToByte(LogItemArr[18], 16));
                    // FuelTrimIndex and FuelSytemState must be set before the AFR conversions at
                    // tokens 26 and 69, which take both as inputs. Moving those lines above these
                    // two would pass default values.
                    d.m_FuelTrimIndex               = Convert.ToByte(LogItemArr[19], 16);
                    d.m_CalculatedLoad              = m_Util.ConvertByte2ObdPercentage(Convert.ToByte(LogItemArr[20], 16));
                    d.m_DynamicInjectorFactor       = m_Util.Convert2Word(Convert.ToByte(LogItemArr[21], 16), Convert.ToByte(LogItemArr[22], 16));
                    d.m_FuelSytemState              = Convert.ToByte(LogItemArr[23], 16);
                    d.m_NrOffErrors                 = Convert.ToByte(LogItemArr[24], 16);
                    d.m_TankVentilation             = (int)m_Util.ConvertByte2ObdPercentage(Convert.ToByte(LogItemArr[25], 16));
                    d.m_CommandedAFR                = m_Util.ConvertByte2ObdCommandedAfrWithFtiInfo(Convert.ToByte(LogItemArr[26], 16), d.m_FuelTrimIndex, d.m_FuelSytemState);
                    d.m_KnockTotal                  = m_Util.ConvertByte2KnockRetardDegrees(Convert.ToByte(LogItemArr[27], 16));
                    d.m_CommandedIdlingRpm          = m_Util.ConvertByte2ObdCommandedIdleRpm(Convert.ToByte(LogItemArr[28], 16));
                    d.m_NrOffMisfires               = Convert.ToByte(LogItemArr[29], 16);
                    d.m_ExternalDevices             = Convert.ToByte(LogItemArr[30], 16);
                    d.m_FlyMapDelta                 = Convert.ToByte(LogItemArr[31], 16);
                    d.m_SelectedGear                = Convert.ToByte(LogItemArr[32], 16);
                    // These axis positions are plain byte scalings. For example, 0x80 = 128 gives
                    // 128/4 = 32.0 on the large-fuel X axis and 128/8 = 16.0 on its Y axis.
                    d.m_LargeFuelXaxis              = Convert.ToByte(LogItemArr[33], 16)/4.0;
                    d.m_LargeFuelYaxis              = Convert.ToByte(LogItemArr[34], 16)/8.0;
                    d.m_FuelLambda1Xaxis            = Convert.ToByte(LogItemArr[35], 16) / 16.0;
                    d.m_FuelLambda1Yaxis            = Convert.ToByte(LogItemArr[36], 16) / 16.0;
                    d.m_LargeIgnitionXaxis          = Convert.ToByte(LogItemArr[37], 16) / 4.0;
                    d.m_LargeIgnitionYaxis          = Convert.ToByte(LogItemArr[38], 16) / 8.0;
                    d.m_IgnCorrectionXaxis          = Convert.ToByte(LogItemArr[39], 16) / 16.0;
                    d.m_IgnCorrectionYaxis          = Convert.ToByte(LogItemArr[40], 16) / 16.0;

                    // The offset is subtracted and clamped at zero before scaling, so the axis
                    // never goes negative. For example, 0x40 = 64 gives (64-48)/16 = 1.0, and 0x20
                    // = 32 gives max(-16,0)/16 = 0.0. The same pattern applies to the Y axis with
                    // 24 and to the idling-fuel X axis with 64.
                    d.m_IgnAirTempXaxis             = Math.Max(Convert.ToByte(LogItemArr[41], 16) - 48.0, 0) / 16.0;
                    d.m_IgnAirTempYaxis             = Math.Max(Convert.ToByte(LogItemArr[42], 16) - 24.0, 0) / 16.0;
                    d.m_FuelAfrXaxis                = Convert.ToByte(LogItemArr[43], 16) / 16.0;
                    d.m_FuelAfrYaxis                = Convert.ToByte(LogItemArr[44], 16) / 16.0;
                    d.m_IdlingFuelXaxis             = Math.Max(Convert.ToByte(LogItemArr[45], 16)-64.0, 0) / 16.0;
                    d.m_IdlingFuelYaxis             = Convert.ToByte(LogItemArr[46], 16) / 16.0;
                    d.m_TransThrottleDelta          = Convert.ToByte(LogItemArr[49], 16) / 16.0; 
                    d.m_TransMapDelta               = Convert.ToByte(LogItemArr[50], 16) / 16.0; 
                    d.m_TransThrottlePos            = Convert.ToByte(LogItemArr[51], 16) / 16.0; 
                    d.m_TransMapDuration            = Convert.ToByte(LogItemArr[52], 16); 

                    // Token 54 is a bit mask of "used" flags. For example, 0x25 sets
                    // FuelLambda1Used (0x01), IgnCorrectionUsed (0x04) and FuelAfrUsed (0x20), and
                    // leaves the rest false. Bits 0x02 and 0x08 are not read.
                    byte DataUsedByte               = (byte)Convert.ToInt16(LogItemArr[54], 16);

                    d.m_FuelLambda1Used             = (DataUsedByte & 0x01)  != 0;
                    d.m_IgnCorrectionUsed           = (DataUsedByte & 0x04)  != 0;
                    d.m_IgnAirTempUsed              = (DataUsedByte & 0x10)  != 0;
                    d.m_FuelAfrUsed                 = (DataUsedByte & 0x20)  != 0;
                    d.m_IdlingFuelUsed              = (DataUsedByte & 0x40)  != 0;
                    // The same local variable is reused for token 53, a second mask whose lowest
                    // five bits give the transient and throttle-response flags.
                    DataUsedByte                    = (byte)Convert.ToInt16(LogItemArr[53], 16);
                    d.m_TransThrottleDeltaUsed      = (DataUsedByte & 0x01)  != 0;
                    d.m_TransMapDeltaUsed           = (DataUsedByte & 0x02)  != 0;
                    d.m_TransMapCorrUsed            = (DataUsedByte & 0x04)  != 0;
                    d.m_TransMapDurationUsed        = (DataUsedByte & 0x08)  != 0;
                    d.m_ThrottleResponseUsed        = (DataUsedByte & 0x10)  != 0;
                    d.m_ThrottleResponseIdx         = Convert.ToByte(LogItemArr[55], 16) / 8.0;

                    d.m_AccPedalPotmeter1           = m_Util.ConvertByte2Obd5V(Convert.ToByte(LogItemArr[56], 16));
                    d.m_AccPedalPotmeter2           = m_Util.ConvertByte2Obd5V(Convert.ToByte(LogItemArr[57], 16));
                    d.m_ThrottleFlyPotmeter1        = m_Util.ConvertByte2Obd5V(Convert.ToByte(LogItemArr[58], 16));
                    d.m_ThrottleFlyPotmeter2        = m_Util.ConvertByte2Obd5V(Convert.ToByte(LogItemArr[59], 16));
                    d.m_MapSensorVoltage            = m_Util.ConvertByte2Obd5V(Convert.ToByte(LogItemArr[60], 16));
                    d.m_AirTempSensorVoltage        = m_Util.ConvertByte2Obd5V(Convert.ToByte(LogItemArr[61], 16));
                    d.m_CoolantTempSensorVoltage    = m_Util.ConvertByte2Obd5V(Convert.ToByte(LogItemArr[62], 16));
                    d.m_KnockRetardCil1             = m_Util.ConvertByte2KnockRetardDegrees(Convert.ToByte(LogItemArr[63], 16));
                    d.m_KnockRetardCil2             = m_Util.ConvertByte2KnockRetardDegrees(Convert.ToByte(LogItemArr[64], 16));
                    d.m_KnockRetardCil3             = m_Util.ConvertByte2KnockRetardDegrees(Convert.ToByte(LogItemArr[65], 16));
                    d.m_KnockRetardCil4             = m_Util.ConvertByte2KnockRetardDegrees(Convert.ToByte(LogItemArr[66], 16));
                    d.m_KnockSensorVoltage          = m_Util.ConvertByte2Obd5V(Convert.ToByte(LogItemArr[67], 16));
                    d.m_FakeMapVoltage              = m_Util.ConvertByte2Obd5V(Convert.ToByte(LogItemArr[68], 16));
                    d.m_EcuCalcAFR                  = m_Util.ConvertByte2ObdCommandedAfrWithFtiInfo(Convert.ToByte(LogItemArr[69], 16), d.m_FuelTrimIndex, d.m_FuelSytemState);
                    d.m_InjectorTime                = m_Util.ConvertToInjectorTimeMs(Convert.ToByte(LogItemArr[70], 16), Convert.ToByte(LogItemArr[71], 16));
                    // Depends on InjectorTime and EngineRpm, which are assigned above, so this
                    // line must stay after both.
                    d.m_CalcInjectorDutyCycle       = m_Util.ConvertToInjectorDutyCycle2(d.m_InjectorTime, d.m_EngineRpm);
                    d.m_IdlingIgnitionXaxis         = Convert.ToByte(LogItemArr[72], 16);
                    d.m_NrOffMisfiresCil1           = Convert.ToByte(LogItemArr[73], 16);
                    d.m_NrOffMisfiresCil2           = Convert.ToByte(LogItemArr[74], 16);
                    d.m_NrOffMisfiresCil3           = Convert.ToByte(LogItemArr[75], 16);
                    // Last fixed field, at index 76. From here the layout of the trailing tokens
                    // depends on the model's table config.
                    d.m_NrOffMisfiresCil4           = Convert.ToByte(LogItemArr[OBD_SAMPLE_LENGTH_TBL04], 16);
                    // With table config 4, the TC08 byte pairs start right at index 77. With any
                    // other config, index 77 holds the short pulse width adder and the pairs start
                    // one token later.
                    if (aModel.m_EcuTableConfigNr == 4)
                    {
                        // The check only requires a token at index 77. The nine pairs run through
                        // index 94, and a row with fewer than 95 tokens throws and ends in the
                        // catch.
                        if (LogItemArr.Length > OBD_SAMPLE_LENGTH_TBL05)
                        {
                            // Each temperature is built from two consecutive tokens, first the
                            // cold-junction pair and then channels 1 to 8.
                            d.m_Tc08ChannelCJC = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[OBD_SAMPLE_LENGTH_TBL05], 16), Convert.ToByte(LogItemArr[78], 16));
                            d.m_Tc08Channel01  = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[79], 16), Convert.ToByte(LogItemArr[80], 16));
                            d.m_Tc08Channel02  = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[81], 16), Convert.ToByte(LogItemArr[82], 16));
                            d.m_Tc08Channel03  = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[83], 16), Convert.ToByte(LogItemArr[84], 16));
                            d.m_Tc08Channel04  = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[85], 16), Convert.ToByte(LogItemArr[86], 16));
                            d.m_Tc08Channel05  = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[87], 16), Convert.ToByte(LogItemArr[88], 16));
                            d.m_Tc08Channel06  = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[89], 16), Convert.ToByte(LogItemArr[90], 16));
                            d.m_Tc08Channel07  = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[91], 16), Convert.ToByte(LogItemArr[92], 16));
                            d.m_Tc08Channel08  = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[93], 16), Convert.ToByte(LogItemArr[94], 16));
                        }
                    }
                    else
                    {
                        // Index 77 is read whenever the config is not 4, so such rows need at
                        // least 78 tokens. The value is converted as an injector time with a zero
                        // first byte and then multiplied by 1000.
                        d.m_ShortPulsWidthAdder         = m_Util.ConvertToInjectorTimeMs(0, Convert.ToByte(LogItemArr[OBD_SAMPLE_LENGTH_TBL05], 16))*1000.0; //Clash with 5th TC08 channel
                        // Here the pairs occupy indexes 78 to 95, so a full set needs 96 tokens.
                        // The length check only confirms index 78.
                        if (LogItemArr.Length > 78)
                        {
                            d.m_Tc08ChannelCJC              = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[78], 16), Convert.ToByte(LogItemArr[79], 16));
                            d.m_Tc08Channel01               = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[80], 16), Convert.ToByte(LogItemArr[81], 16));
                            d.m_Tc08Channel02               = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[82], 16), Convert.ToByte(LogItemArr[83], 16));
                            d.m_Tc08Channel03               = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[84], 16), Convert.ToByte(LogItemArr[85], 16));
                            d.m_Tc08Channel04               = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[86], 16), Convert.ToByte(LogItemArr[87], 16));
                            d.m_Tc08Channel05               = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[88], 16), Convert.ToByte(LogItemArr[89], 16));
                            d.m_Tc08Channel06               = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[90], 16), Convert.ToByte(LogItemArr[91], 16));
                            d.m_Tc08Channel07               = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[92], 16), Convert.ToByte(LogItemArr[93], 16));
                            d.m_Tc08Channel08               = m_Util.ConvertTC08ToTemperature(Convert.ToByte(LogItemArr[94], 16), Convert.ToByte(LogItemArr[95], 16));
                        }
                    }
                    // Token 30 is decoded again as bit flags. It is also stored above as the raw
                    // ExternalDevices value.
                    byte ExternalDevicesByte        = Convert.ToByte(LogItemArr[30], 16);
                    d.m_MainRelaisOn                = Convert.ToBoolean(ExternalDevicesByte & (1 << 0));
                    d.m_FuelPumpRelaisOn            = Convert.ToBoolean(ExternalDevicesByte & (1 << 1));
                    // The ignition flag is inverted: it is on when bit 2 is clear. For example,
                    // 0x03 gives main relay on, fuel pump on and ignition on, with both heaters
                    // and the fan off.
                    d.m_IgnitionOn                  = !Convert.ToBoolean(ExternalDevicesByte & (1 << 2));
                    d.m_Lamda1HeaterOn              = Convert.ToBoolean(ExternalDevicesByte & (1 << 3));
                    d.m_Lamda2HeaterOn              = Convert.ToBoolean(ExternalDevicesByte & (1 << 4));
                    d.m_CoolantFanOn                = Convert.ToBoolean(ExternalDevicesByte & (1 << 5));


                }
                return d;

            }
            catch (Exception ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("ObdLogging: GetConvertedDataRow Idx: "+aSampleIdx+" "+ex, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return null;
            }
        }


        //---------------------------------------------------------------------------------------------------------
        public void ClearLoggedData(ref Model aModel)
        {
            // Resetting the stopwatch also stops it, so the next StartLoggingTimer starts
            // timestamps again from zero.
            m_LogArray.Clear();
            m_Stopwatch.Reset();
            // The model's save state is set after the data is cleared.
            aModel.SetSaveState(Model.SAVE_STATE.SS_NEW_DATA_LOADED_FROM_FILE_MODIFIED);
        }

    }


}
