/*
 * Collects the helpers of an engine tuning tool that works on ECU and OBD data: constants, preset
 * throttle tables, conversions of raw bytes and 16-bit words into physical units, averaging of
 * accumulated sample totals, hex command checksums and an MD5 digest over table data. The WinForms
 * input helpers parse a control's text, and on failure they select and focus the control and
 * rethrow, so the caller shows the message. The license checks hash a seed plus VIN tokens 16 to
 * 19 with the shared SHA-1 instance. They compare the hash with hex text from the static
 * command-line key, which must be set before the check to count, or else from the "License" app
 * setting, and leave the outcome in public flags. The weather correction chains the dew point,
 * altitude, pressure and vapor pressure helpers into a dyno factor and an air density, and
 * GetComputerID reads hardware identifiers through WMI.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Management; //Add reference to System.Management.dll file

namespace PeldaRo
{
    class Util
    {
        public const string m_Busy = "Bezig met het verwerken van vorige opdrachten, probeer het later nog eens...";

        /// <summary>
        /// Static, so a key set once through SetCommandLineLicenseKey applies to every Util
        /// instance. When it is non-empty it takes the place of the "License" app setting in both
        /// license checks.
        /// </summary>
        private static string m_CmdLineLicenseKey = "";

        /// <summary>
        /// Fixed en-US culture with user overrides turned off, so text formatted with it does not
        /// follow the machine's regional settings.
        /// </summary>
        public System.Globalization.CultureInfo m_CultureInfo = new System.Globalization.CultureInfo("en-US", false);
        public const int MAX_INT32 = 2147483647;
        public const double PIE = 3.14159265;
        public const double PK2KW = 0.7355;
        public const double STOCHIOMETRIC_AFR = 14.7;
        public const double INJECTOR_FACTOR_CC_MIN_UNITS = 6.279336E6;
        public const double PULS_WITH_1024_UNITS = 10.24;
        public const double DEAD_TIME_FACTOR = 20.48;
        public const double SHORT_PULS_FACTOR = 5.12;
        /// <summary>
        /// ECU fuel pressure readings at or below this limit are treated as absent, and
        /// ConvertEcuFuelPressureToBar returns OEM_FUEL_PRESSURE in bar instead.
        /// </summary>
        public const int NO_FUEL_PRESSURE_LIMIT = 20;
        public const double OEM_FUEL_PRESSURE = 3.8;

        public const string EGR_MODE_VOLTAGE = "Volt";
        public const string EGR_MODE_AFR = "AFR";
        public const string EGR_MODE_PRESSURE = "Bar";
        public const string EGR_MODE_TEMPERATURE = "Celsius";

        public const string EGR_INPUT_LOW = "EgrInLow";
        public const string EGR_INPUT_HIGH = "EgrInHigh";
        public const string EGR_OUTPUT_LOW = "EgrOutLow";
        public const string EGR_OUTPUT_HIGH = "EgrOutHigh";
        public const string EGR_OUTPUT_UNIT = "EgrOutUnit";

        public const string EGR_INPUT_DELAY = "EgrInDelay";
        public const string EGR_MEASUREMENTS_PROCESSED = "EgrMeasurementsProcessed";

        /// <summary>
        /// Key names for the TC08 logger settings: one enable flag and one description for the cold
        /// junction and for each of the eight channels.
        /// </summary>
        public const string PICOTECH_TC08_ENABLE = "PicotechTC08Enable";
        public const string PICOTECH_TC08_ENABLE_CJC = "TC08_EnableCJC";
        public const string PICOTECH_TC08_ENABLE_01 = "TC08_EnableChannel01";
        public const string PICOTECH_TC08_ENABLE_02 = "TC08_EnableChannel02";
        public const string PICOTECH_TC08_ENABLE_03 = "TC08_EnableChannel03";
        public const string PICOTECH_TC08_ENABLE_04 = "TC08_EnableChannel04";
        public const string PICOTECH_TC08_ENABLE_05 = "TC08_EnableChannel05";
        public const string PICOTECH_TC08_ENABLE_06 = "TC08_EnableChannel06";
        public const string PICOTECH_TC08_ENABLE_07 = "TC08_EnableChannel07";
        public const string PICOTECH_TC08_ENABLE_08 = "TC08_EnableChannel08";
        public const string PICOTECH_TC08_DISCRIPTION_CJC = "TC08_DiscriptionCJC";
        public const string PICOTECH_TC08_DISCRIPTION_01 = "TC08_DiscriptionChannel01";
        public const string PICOTECH_TC08_DISCRIPTION_02 = "TC08_DiscriptionChannel02";
        public const string PICOTECH_TC08_DISCRIPTION_03 = "TC08_DiscriptionChannel03";
        public const string PICOTECH_TC08_DISCRIPTION_04 = "TC08_DiscriptionChannel04";
        public const string PICOTECH_TC08_DISCRIPTION_05 = "TC08_DiscriptionChannel05";
        public const string PICOTECH_TC08_DISCRIPTION_06 = "TC08_DiscriptionChannel06";
        public const string PICOTECH_TC08_DISCRIPTION_07 = "TC08_DiscriptionChannel07";
        public const string PICOTECH_TC08_DISCRIPTION_08 = "TC08_DiscriptionChannel08";

        /// <summary>
        /// One SHA-1 instance shared by both license checks. Its 20-byte digest means a stored
        /// license must hold exactly 20 hex tokens.
        /// </summary>
        System.Security.Cryptography.HashAlgorithm m_Hasher = new SHA1Managed();
        /// <summary>
        /// Results of ValidateFullLicense, ValidateLogLicense and ValidateConnectedEcu. Each of
        /// those methods clears its flag first and sets it true only after a complete match.
        /// </summary>
        public bool m_ValidFullLicense = false;
        public bool m_ValidLogLicense = false;
        public bool m_EcuValidated = false;
        public int m_NumberOfTries = 0;
        /// <summary>
        /// Eight-byte hash inputs. The constructor sets bytes 0 to 3 as a fixed seed, and each
        /// validation overwrites bytes 4 to 7 with VIN tokens 16 to 19, so the buffer holds
        /// whatever VIN was checked last.
        /// </summary>
        private byte[] m_FullLicenseArr = new byte[8];
        private byte[] m_LogLicenseArr = new byte[8];

        public static byte[] m_ObdUnlockCode = new byte[4];
        public static int m_LongMinValue = int.MinValue;

        /// <summary>
        /// Formats with a comma as the decimal separator and dots between groups of three, so
        /// 1234567.5 with format "N1" becomes "1.234.567,5".
        /// </summary>
        public System.Globalization.NumberFormatInfo m_NrFormatProvider = new System.Globalization.NumberFormatInfo();

        /// <summary>
        /// Each preset table holds 33 values that rise from 0 to 65535.
        /// </summary>
        public int[] m_PresetOrgTbOrginal;
        public int[] m_PresetOrgTbLinear;
        public int[] m_PresetOrgTbSport;

        public int[] m_Preset65mmTbOrginal;
        public int[] m_Preset65mmTbLinear;
        public int[] m_Preset65mmTbSport;

        public int[] m_Preset68mmTbOrginal;
        public int[] m_Preset68mmTbLinear;
        public int[] m_Preset68mmTbSport;

        public int[] m_Preset77mmTbOriginal;

        
        /// <summary>
        /// Fills the seed bytes, sets up the number format and builds the preset tables. Every Util
        /// instance gets its own arrays, so changing one instance's table does not affect another
        /// instance.
        /// </summary>
        public Util()
        {
            m_ValidFullLicense = false;
            m_EcuValidated = false;

            //Fixed seed bytes to unlock features

            //2007-01-xx
            m_FullLicenseArr[0] = 0x00;
            m_FullLicenseArr[1] = 0x00;
            m_FullLicenseArr[2] = 0x00;
            m_FullLicenseArr[3] = 0x00;

            //2007-10-19
            //Only logging allowed !
            m_LogLicenseArr[0] = 0x00;
            m_LogLicenseArr[1] = 0x00;
            m_LogLicenseArr[2] = 0x00;
            m_LogLicenseArr[3] = 0x00;
         
            m_NrFormatProvider.NumberDecimalSeparator = ",";
            m_NrFormatProvider.NumberGroupSeparator = ".";
            m_NrFormatProvider.NumberGroupSizes = new int[] { 3 };

            m_PresetOrgTbOrginal = new int[] {0, 603, 872, 1553, 2117, 2792, 3565, 4679, 6206, 8113,
                                                    10348, 12452, 14785, 17334, 20532, 23573, 26397, 28115, 29530, 31109,
                                                    32728, 34550, 36378, 38430, 40835, 44112, 47998, 51268, 54014, 56432,
                                                    58850, 61341, 65535};
                                                    
            // Same as the original table for the first 14 points, then rises in nearly equal steps
            // of about 2556 up to 65535.
            m_PresetOrgTbLinear = new int[] {0, 603, 872, 1553, 2117, 2792, 3565, 4679, 6206, 8113,
                                                    10348, 12452, 14785, 17334, 19660, 22216, 24772, 27328, 29884, 32440,
                                                    34996, 37552, 40107, 42663, 45219, 47775, 50331, 52887, 55443, 57998,
                                                    60554, 63110, 65535};

            m_PresetOrgTbSport = new int[] {0, 550, 797, 1307, 1868, 2490, 3408, 4456, 5898, 7537, 9503,
                                                    11469, 13762, 16384, 20971, 26214, 30146, 33423, 36044,
                                                    37355, 38666, 39976, 41287, 42598, 44236, 45874, 47841, 49807,
                                                    52428, 55049, 57671, 60948, 65535};

            //Big blower mapping: injector 65mm -----------------------------------
            m_Preset65mmTbOrginal = new int[]{0, 196, 385, 681, 1158, 1529, 2347, 3081, 4254, 5662,
                                                    7123, 8863, 10870, 13048, 15420, 17826, 20447, 23003, 25559, 28180,
                                                    30867, 33685, 36569, 39321, 42074, 44827, 47841, 50790, 53673, 56491,
                                                    59309, 62455, 65535};

            // Holds the same values as m_Preset65mmTbOrginal, and the 68mm original and linear
            // tables repeat them. The arrays are separate, so editing one leaves the others
            // unchanged.
            m_Preset65mmTbLinear = new int[]{0, 196, 385, 681, 1158, 1529, 2347, 3081, 4254, 5662,
                                                    7123, 8863, 10870, 13048, 15420, 17826, 20447, 23003, 25559, 28180, 
                                                    30867, 33685, 36569, 39321, 42074, 44827, 47841, 50790, 53673,56491,
                                                    59309, 62455, 65535};

            m_Preset65mmTbSport = new int[] {0, 196,385, 681, 1158, 1529, 2347, 3081, 4254, 5662,
                                                    7123, 8863, 10289, 13435, 17039, 20644, 24248, 26869, 29491, 31457,
                                                    33423, 35389, 37355, 39321, 41287, 43253, 45874, 48496, 51445, 54722,
                                                    57998, 61603, 65535};


            //Medium blower mapping: injector 68mm ---------------------------------
            m_Preset68mmTbOrginal = new int[] {0, 196, 385, 681, 1158, 1529, 2347, 3081, 4254, 5662,
                                                    7123, 8863, 10870, 13048, 15420, 17826, 20447, 23003, 25559, 28180,
                                                    30867, 33685, 36569, 39321, 42074, 44827, 47841, 50790, 53673,56491,
                                                    59309, 62455, 65535};

            m_Preset68mmTbLinear = new int[] {0, 196, 385, 681, 1158, 1529, 2347, 3081, 4254, 5662,
                                                    7123, 8863, 10870, 13048, 15420, 17826, 20447, 23003, 25559, 28180,
                                                    30867, 33685, 36569, 39321, 42074, 44827, 47841, 50790, 53673,56491,
                                                    59309, 62455, 65535};

            // Holds the same values as m_Preset65mmTbSport, in a separate array.
            m_Preset68mmTbSport = new int[] {0, 196, 385, 681, 1158, 1529, 2347, 3081, 4254, 5662,
                                                    7123, 8863, 10289, 13435, 17039, 20644, 24248, 26869, 29491, 31457,
                                                    33423, 35389, 37355, 39321, 41287, 43253, 45874, 48496, 51445, 54722,
                                                    57998, 61603, 65535};



            //Standard big blower mapping: injector 77mm-----------------------------
            m_Preset77mmTbOriginal = new int[] {0, 113, 221, 392, 667, 1012, 1550, 2303, 3343, 4323,
                                                    5502, 6752, 7798, 9175, 10486, 12452, 15073, 18022, 20971, 23920, 
                                                    26869, 29818, 32768, 36044, 39323, 42271, 45483,48694, 51841, 54922,
                                                    58199, 61476, 65535};
        }

        public string ScaleUpAndRound(string aStrVal, int aScaleVal)
        {
            string result;

            try
            {
                result = (Convert.ToDouble(aStrVal) * aScaleVal).ToString("F0"); //Standard Windows rounding of numbers: e.g. (1.25) -> (1)  &   (1.5) -> (2)
            }
            catch (Exception)
            {
                result = "0";

            }
            return result;
        }

        /// <summary>
        /// The int scale is promoted to double, so a scale of 0 yields an infinite or NaN value
        /// instead of throwing, and the "0" fallback covers only parse failures. For example,
        /// "1234" with scale 100 and format "F2" gives "12.34", shown with the culture's decimal
        /// separator.
        /// </summary>
        public string ScaleDn(string aStrVal, int aScaleVal, string aFormat)
        {
            string result;

            try
            {
                result = (Convert.ToDouble(aStrVal) / aScaleVal).ToString(aFormat);
            }
            catch (Exception)
            {
                result = "0";
            }
            return result;
        }

        /// <summary>
        /// Both bounds are inclusive. An out-of-range value throws with the message aText + min + "
        /// - " + max, for example "Range: 0 - 100". Unparsable text lets the parse exception
        /// through. On either failure the box is selected and focused first, so the user can retype
        /// at once.
        /// </summary>
        public double ValidateTextBox(ref TextBox aTextBox, double aMinVal, double aMaxVal, string aText)
        {
            double retVal = 0;

            try
            {
                double txtVal = Convert.ToDouble(aTextBox.Text);

                if( (txtVal < aMinVal) || (txtVal > aMaxVal) )
                {
                    aTextBox.SelectAll();
                    aTextBox.Focus();

                    throw new Exception(aText + aMinVal + " - " + aMaxVal);
                }
                retVal = txtVal;
            }

            catch (Exception ex)
            {
                aTextBox.SelectAll();
                aTextBox.Focus();
                
                throw ex;
            }
            return retVal;
        }

        /// <summary>
        /// Accepts only text that exactly matches, including case, the ToString of one of the
        /// items. An empty item list therefore always throws aText after the box is selected and
        /// focused.
        /// </summary>
        public void ValidateComboBox(ref ComboBox aComboBox, string aText)
        {
            try
            {
                int i = 0;

                for (; i < aComboBox.Items.Count; i++)
                {
                    if (aComboBox.Text == aComboBox.Items[i].ToString())
                    {
                        break;
                    }
                }
                if (i == aComboBox.Items.Count)
                    throw new Exception(aText);
            }

            catch (Exception ex)
            {
                
                aComboBox.SelectAll();
                aComboBox.Focus();

                throw ex;
            }
        }

        /// <summary>
        /// The average is an integer division, so it is truncated before it becomes a double. Zero
        /// samples give the neutral 128 and so 0%. Counts of 255 or more, and negative counts,
        /// divide the total by 255. For example, 10 samples totalling 1305 average to 130, giving 2
        /// × 0.781 = 1.562%.
        /// </summary>
        public double CalcFuelTrim(int NrOfSamples, int TotalOfLast255Samples)
        {
            const double ECU2PERCENTAGE = 0.781;

            double avarageValue;

            if (NrOfSamples == 0)
                avarageValue = 128;
            else if ((NrOfSamples > 0) && (NrOfSamples < 255))
                avarageValue = (TotalOfLast255Samples / NrOfSamples);
            else
                avarageValue = (TotalOfLast255Samples / 255);

            return ((avarageValue - 128) * ECU2PERCENTAGE);
        }

        /// <summary>
        /// Averages like CalcFuelTrim, then scales by 5 mV per step. Zero samples give 128 × 0.005
        /// = 0.64 V, and an average of 200 gives 1.0 V.
        /// </summary>
        public double CalcLambdaVoltage(int NrOfSamples, int TotalOfLast255Samples)
        {
            const double ECU2VOLTAGE = 5 / 1000.0;

            double avarageValue;

            if (NrOfSamples == 0)
                avarageValue = 128;
            else if ((NrOfSamples > 0) && (NrOfSamples < 255))
                avarageValue = (TotalOfLast255Samples / NrOfSamples);
            else
                avarageValue = (TotalOfLast255Samples / 255);

            return (avarageValue * ECU2VOLTAGE);
        }

        /// <summary>
        /// Each step is 5/57.5, about 0.087. An average of 115 gives exactly 10.0, and zero samples
        /// give 128 steps, about 11.13.
        /// </summary>
        public double CalcMeanKnockInputDegrees(int NrOfSamples, int TotalOfLast255Samples)
        {
            const double ECU2KNOCKVOLT = 5.0 / 57.5;

            double avarageValue;

            if (NrOfSamples == 0)
                avarageValue = 128;
            else if ((NrOfSamples > 0) && (NrOfSamples < 255))
                avarageValue = (TotalOfLast255Samples / NrOfSamples);
            else
                avarageValue = (TotalOfLast255Samples / 255);

            return (avarageValue * ECU2KNOCKVOLT);
        }
        /// <summary>
        /// Half a degree per step with 128 as the zero point. An average of 150 gives 11 degrees,
        /// and zero samples give 0.
        /// </summary>
        public double CalcMeanIgnitionAdvanceDegrees(int NrOfSamples, int TotalOfLast255Samples)
        {
            const double ECU2DEGR = 64.0 / 128.0;

            double avarageValue;

            if (NrOfSamples == 0)
                avarageValue = 128;
            else if ((NrOfSamples > 0) && (NrOfSamples < 255))
                avarageValue = (TotalOfLast255Samples / NrOfSamples);
            else
                avarageValue = (TotalOfLast255Samples / 255);

            return ((avarageValue * ECU2DEGR) - 64);
        }

        /// <summary>
        /// The truncated average is passed on as a raw byte value. ConvertEgrInput divides it by 50
        /// into volts before the linear mapping, so zero samples are treated as 2.56 V.
        /// </summary>
        public double CalcMeanEgrVoltageOrAfrValue(int NrOfSamples, int TotalOfLast255Samples,
                                            double anEgrInLow, double anEgrInHigh, 
                                            double anEgrOutLow, double anEgrOutHigh)
        {
            double avarageValue;

            if (NrOfSamples == 0)
                avarageValue = 128;
            else if ((NrOfSamples > 0) && (NrOfSamples < 255))
                avarageValue = (TotalOfLast255Samples / NrOfSamples);
            else
                avarageValue = (TotalOfLast255Samples / 255);

            avarageValue = ConvertEgrInput(avarageValue, anEgrInLow, anEgrInHigh, anEgrOutLow, anEgrOutHigh);

            return avarageValue;
        }

        /// <summary>
        /// Builds a new string that keeps each character not found in UnwantedChars. For example,
        /// "01 02\r" with { ' ', '\r' } becomes "0102". A null Str throws inside the try, and Str
        /// ends up as "".
        /// </summary>
        public void CleanupString(ref String Str, char[] UnwantedChars)
        {
            string  newStr = "";

            try
            {
                for (int i = 0; i < Str.Length; i++)
                {
                    for (int j = 0; j < UnwantedChars.Length; j++)
                    {
                        if (Str[i] == UnwantedChars[j])
                        {
                            break;
                        }
                        
                        if (j + 1 == UnwantedChars.Length)
                            newStr += Str[i];
                    }
                }
            }
            catch (Exception) { }

            Str = newStr;
        }

        /// <summary>
        /// Number of bits per data word. CalcAndAddCheckSum maps each size to 2, 4 or 8 hex digits,
        /// and MD5CheckFlashTables maps it to 1, 2 or 4 bytes per cell.
        /// </summary>
        public enum DataSize
        {
            TDS_08_BITS = 0,
            TDS_16_BITS,
            TDS_32_BITS,
            TDS_LAST
        }

        /// <summary>
        /// Returns false, leaving ObdCommand as it was, when parsing fails. If nothing remains
        /// after cleanup the loop never runs, and the checksum is 0, written as "00" for 8-bit
        /// data.
        /// </summary>
        public bool CalcAndAddCheckSum(ref String ObdCommand, DataSize aDataSize, bool Cleanup)
        {
            bool success = true;

            try
            {
                string tmpStr = ObdCommand;
                int nrOfHexDigits = 0;

                switch(aDataSize)
                {
                    case DataSize.TDS_08_BITS:
                        nrOfHexDigits = 2;
                        break;
                    case DataSize.TDS_16_BITS:
                        nrOfHexDigits = 4;
                        break;
                    case DataSize.TDS_32_BITS:
                        nrOfHexDigits = 8;
                        break;
                    default:
                        Debug.Assert(false);
                        break;
                }

                // Spaces and carriage returns are removed before parsing so that the groups of hex
                // digits line up. With Cleanup false, the original text, including any trailing
                // '\r', stays in front of the appended checksum.
                CleanupString(ref tmpStr, new char[2] {' ', '\r'});

                long HexToDec = 0;
                long CheckSum = 0;
                
                // The string is read in fixed-width hex groups and XOR-folded, so its length must
                // be a multiple of nrOfHexDigits. Otherwise Substring throws and the method returns
                // false with ObdCommand unchanged. For example, with 8-bit data, "01 02" gives 01
                // ^ 02 = 03 and becomes "010203".
                for (int i = 0; i < tmpStr.Length; i += nrOfHexDigits)
                {
                    // Parses one group as base 16, so "FF" becomes 255. A non-hex character throws
                    // and makes the method return false.
                    HexToDec = Convert.ToInt64(
                        tmpStr.Substring(i, nrOfHexDigits), 16);
                    
                    if (i == 0)
                        CheckSum = HexToDec;
                    else
                        CheckSum ^= HexToDec;
                }

                // With Cleanup the command is replaced by its stripped form plus the checksum.
                // Without it the checksum is appended to the text as given. The checksum is always
                // padded to nrOfHexDigits hex digits.
                if (Cleanup)
                    ObdCommand = tmpStr + (CheckSum.ToString("X" + nrOfHexDigits));
                else                    
                    ObdCommand += (CheckSum.ToString("X" + nrOfHexDigits));

            }
            catch(Exception) { success = false; }
            
            return success;
        }
        
        public double ConvertPowerToTorque(double aPower, double aRpm)
        {
            // 60000 / 2π (9549.3) turns kW and rpm into Nm, and PK2KW converts PS to kW
            // first. For example, 100 PS at 5000 rpm is about 140.5 Nm. An rpm of 0 divides by
            // zero.
            return ((aPower * (60000 / (2 * PIE)) * PK2KW) / aRpm);
        }

        /// <summary>
        /// Scales the injector flow with the square root of the pressure ratio. For example, 440 at
        /// 3 bar moved to 4 bar gives 440 × √(4/3) ≈ 508.1. A first pressure of 0 gives infinity.
        /// </summary>
        public double ConvertStaticFlow(double anInjectorStaticFlow, double aFuelPressure1, double aFuelPressure2)
        {
            return (anInjectorStaticFlow * Math.Sqrt(aFuelPressure2 / aFuelPressure1));
        }

        /// <summary>
        /// Values above the limit are tenths of a bar, so 35 gives 3.5 bar.
        /// </summary>
        public double ConvertEcuFuelPressureToBar(double anEcuFuelPressure)
        {
            if (anEcuFuelPressure <= NO_FUEL_PRESSURE_LIMIT)
                return OEM_FUEL_PRESSURE;
            
            return (anEcuFuelPressure / 10);
        }

        /// <summary>
        /// Inverse of the byte fuel trim scale: 0% maps to 128, and 10% gives 12.8 + 128 = 140.8,
        /// rounded to 141. Math.Round rounds exact halves to even, and the result is not clamped to
        /// a byte, so 200% gives 384.
        /// </summary>
        public int ConvertPercentageToEcuCorr(double aPercentage)
        {
            return (int)Math.Round(aPercentage / 0.78125 + 128, 0);
        }

        /// <summary>
        /// Combines MSB and LSB into a 16-bit word and divides by 4, so 0x1F, 0x40 (8000) gives
        /// 2000 rpm.
        /// </summary>
        public double ConvertWord2EngineRpm(byte aMSB, byte aLSB)
        {
            return (((aMSB * 256) + aLSB) / 4.0);
        }

        /// <summary>
        /// The int word is promoted to double, so a word of 0 gives infinity instead of throwing. A
        /// word of 6279 gives about 1000.05.
        /// </summary>
        public double ConvertWord2InjectorFactorGrSec(byte aMSB, byte aLSB)
        {
            /*
                INJECTOR_FACTOR_CC_MIN_UNITS = (MAX_IFR 0xFFFF) * PULS_WITH_1024_UNITS * 60 sec * 10(convert to cc/min) 
                                                    =  6.279336E6 = 10.24*60*0xFFFF)  
             */
            return (INJECTOR_FACTOR_CC_MIN_UNITS / ((aMSB * 256) + aLSB));
        }

        /// <summary>
        /// Each count is 10.24, so a word of 100 gives 1024.
        /// </summary>
        public double ConvertWord2InjectorPulsWith1024us(byte aMSB, byte aLSB)
        {
            return (((aMSB * 256) + aLSB) * PULS_WITH_1024_UNITS);                
        }
        /// <summary>
        /// Divides as int before the result becomes double, so 8003 gives 2000 and not 2000.75,
        /// unlike ConvertWord2EngineRpm.
        /// </summary>
        public double ConvertToRpm(int anObdRpm)
        {
            return (anObdRpm / 4);
        }

        public double ConvertToVehicleSpeed(byte aMSB)
        {
            return aMSB;
        }

        public int Convert2Word(byte aMSB, byte aLSB)
        {
            return ((aMSB * 256) + aLSB);
        }

        /// <summary>
        /// The Int16 cast reads the word as signed two's complement in tenths of a degree. 0x01,
        /// 0x2C (300) gives 30.0, and 0xFF, 0x38 wraps to -200 and gives -20.0.
        /// </summary>
        public double ConvertTC08ToTemperature(byte aMSB, byte aLSB)
        {
            return ((Int16)((aMSB * 256) + aLSB) /10.0);
        }

        public double ConvertToInjectorTime(byte aMSB, byte aLSB)
        {
            return ((aMSB * 256) + aLSB);
        }

        /// <summary>
        /// About 5.12 µs per count, expressed in ms, so a word of 1000 gives about 5.12 ms.
        /// </summary>
        public double ConvertToInjectorTimeMs(byte aMSB, byte aLSB)
        {
            return (((aMSB * 256) + aLSB) * 0.005119999870657921);
        }

        const double InjectorTime2DutyCycleFactor = 1.8E-09;
        /// <summary>
        /// About 100/65536 per count. ConvertInt2FuelTrimPercentage uses this class constant.
        /// CalcFuelTrim and ConvertByte2ObdFuelTrimCorr declare local constants with the same name,
        /// and those hide it.
        /// </summary>
        private const double ECU2PERCENTAGE = 0.001525879;

        /// <summary>
        /// The raw product is scaled by stoichiometric over commanded AFR, so a richer target
        /// raises the duty. For example, time 1000, factor 1000, 3000 rpm and AFR 14.7 give 1000 ×
        /// 1000 × 3000 × 1.8E-09 = 5.4%. An AFR that rounds to 0.0 skips the calculation and
        /// returns 100.
        /// </summary>
        public double ConvertToInjectorDutyCycle(double aInjectorTime, int InjectorFactor, double EngineRpm, double CommandedAFR)
        {
            double injectorDuty = 100; //BUGFIX VERSION 2.0 ! Default to 100% instead of 0%
            
            if (Math.Round(CommandedAFR, 1) != 0)
                injectorDuty = Math.Round(aInjectorTime * InjectorFactor * EngineRpm * (STOCHIOMETRIC_AFR / CommandedAFR) * InjectorTime2DutyCycleFactor, 1);

            // Only the upper bound is clamped. A negative product passes through.
            if (injectorDuty > 100) //Max duty cycle = 100%
                injectorDuty = 100;

            return injectorDuty;
        }
        
        public double ConvertToInjectorDutyCycle2(double aInjectorTime, double EngineRpm)
        {
            double injectorDuty = 0;
            // The length of one engine cycle in ms. At 3000 rpm that is 50 rev/s, so 20 ms per
            // revolution and 40 ms per cycle, and an injector time of 10 ms then gives 25%. At 0
            // rpm the period is infinite and the duty comes out as 0.
            double InjEvery2ndTDC = (1000.0 / (EngineRpm / 60.0)) * 2.0; //One cycle = 2 revolutions

            if (Math.Round(InjEvery2ndTDC, 1) != 0)
                injectorDuty = Math.Round(aInjectorTime / InjEvery2ndTDC * 100 ,2); 
            
            //Max duty cycle = 100%
            if (injectorDuty > 100)
                injectorDuty = 100;

            return injectorDuty;
        }

        /// <summary>
        /// Takes the smaller of the two bytes. The 2.52 divisor makes 252 equal 100%, and 253 to
        /// 255 are clamped to 100. For example, (200, 150) gives 150/2.52 ≈ 59.5%.
        /// </summary>
        public double ConvertPedalIndexToPercentage(byte aPedalObd, byte aPedalIdx)
        {
            double pedalPrctg;

            if(aPedalObd > aPedalIdx)
                pedalPrctg = aPedalIdx / 2.52;
            else
                pedalPrctg = aPedalObd / 2.52;
            
            if (pedalPrctg > 100)
                pedalPrctg = 100;

            return pedalPrctg;
        }

        public double ConvertByte2ObdBatteryVoltage(byte aByte)
        {
            return (aByte / 10.0);
        }

        public double ConvertByte2ObdCommandedAFR(byte aByte)
        {
            return (aByte / 10.0);
        }

        public double ConvertByte2ObdCommandedAfrWithFtiInfo(byte anAfrByte, int aFuelTrimIndex, int aFuelStatus)
        {
            double commandedAFR;

            // This single combination of fuel trim index and fuel status overrides the byte with
            // 25.5, the largest value a byte divided by 10 can give.
            if(aFuelTrimIndex == 17 && aFuelStatus == 4)
                commandedAFR = 25.5;
            else
                commandedAFR = (anAfrByte / 10.0);

            return commandedAFR;
        }
        
        /// <summary>
        /// 12.5 rpm per count, so 80 gives 1000 rpm.
        /// </summary>
        public double ConvertByte2ObdCommandedIdleRpm(byte aByte)
        {
            return (aByte * 12.5);
        }

        /// <summary>
        /// Fifty counts per volt, so the full byte range covers 0 to 5.1 V and 250 gives 5.0 V.
        /// </summary>
        public double ConvertByte2Obd5V(double aValue)
        {
            return aValue / 50.0;
        }

        /// <summary>
        /// Maps the input volts linearly from [InLow, InHigh] onto [OutLow, OutHigh] without
        /// clamping, so inputs outside the range extrapolate. For example, with 0.5–4.5 V mapped to
        /// 10–20, a raw 125 (2.5 V) gives 10 + 2.0 × 10/4 = 15. Equal input bounds return 0 so that
        /// the division by zero is avoided.
        /// </summary>
        public double ConvertEgrInput(double aValue, double anEgrInLow, double anEgrInHigh, 
                                        double anEgrOutLow, double anEgrOutHigh)
        {
            double newVal = 0.0;

            if(anEgrInHigh != anEgrInLow)
                newVal = anEgrOutLow + 
                            ((ConvertByte2Obd5V(aValue) - anEgrInLow)*
                                ((anEgrOutHigh - anEgrOutLow)/(anEgrInHigh - anEgrInLow)));

            return newVal;
        }
        public double ConvertByte2ObdLambdaVoltage(byte aByte)
        {
            return (aByte / 200.0);
        }

        /// <summary>
        /// Half a degree per step around 128, so 148 gives 10 degrees and 0 gives -64.
        /// </summary>
        public double ConvertByte2ObdIgnitionDegrees(byte aByte)
        {
            return ((aByte / 2.0) - 64.0);
        }

        public double ConvertByte2ObdPercentage(byte aByte)
        {
            return (aByte * 100.0) / 255.0;
        }

        /// <summary>
        /// Offset of 40, so 0 gives -40 °C and 255 gives 215 °C.
        /// </summary>
        public double ConvertToTemp(byte aByte)
        {
            return (aByte - 40.0);
        }
        

        public enum IATSensor
        {
            IAT_OEM,
            IAT_BOSCH
        };
        public double ConvertAirIntakeTemp(byte aByte, IATSensor aSensor)
        {
            double airTempC = 0.0;

            switch (aSensor)
            {
                case IATSensor.IAT_OEM:
                    airTempC = aByte - 40.0;
                    break;
                case IATSensor.IAT_BOSCH:
                    double radTempC = (aByte - 40.0); //id low stream 80Celcius 
                    // Adds about 0.1417 °C per degree above 80 °C and subtracts below it. A raw
                    // 140 (100 °C) gives 100 + 20 × 0.1417 ≈ 102.83, and 60 °C gives about 57.17.
                    airTempC = radTempC + ((radTempC - 80.0) * 0.14166666666666666); // 102deg--> medium +20, 80deg--> low +0
                    break;
                default:
                    airTempC = 0.0;
                    break;
            }
            return airTempC;
        }

        public double ConvertByte2MapValue(byte aByte, bool aFix300kPaBug)
        {
            // With the flag set, the byte is stretched so that 250 reads as 300 and 255 as 306.
            // Without it the byte is returned unchanged.
            if (aFix300kPaBug)
                return (aByte * 300.0 / 250.0); //Bug no 2.0.0.5
            else
                return aByte;
        }
        
        public double ConvertToNrOffMisfires(byte aByte)
        {
            return aByte;
        }

        public double ConvertByte2ObdFuelTrimCorr(byte aByte)
        {
            const double ECU2PERCENTAGE = 0.7811999917030334;

            // About 0.78% per step around 128, so 138 gives about 7.81% and 118 about -7.81%.
            return (ECU2PERCENTAGE * (aByte - 128));
        }

        public double ConvertInt2FuelTrimPercentage(int aValue)
        {
            // The 16-bit value is centred on 32768, so 32768 + 6554 gives about 10.0%.
            return (aValue - 32768) * ECU2PERCENTAGE;
        }

        public double ConvertByte2KnockRetardDegrees(byte aByte)
        {
            // 11.5 counts per degree, so 23 gives 2.0 degrees.
            return (aByte / 11.5);
        }

        /// <summary>
        /// Computes b⁴ + b + 1 in int, so 2 gives 16 + 2 + 1 = 19. From 216 upward the fourth power
        /// exceeds Int32 and wraps in the default unchecked context, and the sums in
        /// ValidateConnectedEcu depend on that wrapped value.
        /// </summary>
        private int ConvertByte(byte aByte)
        {
            int retVal = 0;

            retVal = (int)(aByte * aByte);
            retVal *= retVal;
            retVal += aByte;
            retVal++;

            return retVal;
        }
        
        /// <summary>
        /// The VIN text must split into exactly 20 hex tokens, and RandomNr needs at least 5 bytes.
        /// Otherwise the flag stays false, or an exception clears it.
        /// </summary>
        public void ValidateConnectedEcu(string aVin, ref byte[] RandomNr, ref byte[] EcuAnswer)
        {
            try
            {
                byte[] computedLicenceArr = new byte[9];
                string[] vinArr = aVin.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                //Set validation state to false
                m_EcuValidated = false;
                
                //Compute registration code to compare with generated registration code
                if (vinArr.Length == 20)
                {
                    int m_Add = ConvertByte(0x5c);
                    m_Add += ConvertByte(Convert.ToByte(vinArr[16], 16));
                    m_Add += ConvertByte(Convert.ToByte(vinArr[17], 16));
                    m_Add += ConvertByte(Convert.ToByte(vinArr[18], 16));
                    m_Add += ConvertByte(Convert.ToByte(vinArr[19], 16));
                    m_Add += ConvertByte(RandomNr[0]);

                    // m_Dith extends m_Add with the remaining four random bytes, so the first
                    // random byte feeds both sums.
                    int m_Dith = m_Add;
                    m_Dith += ConvertByte(RandomNr[1]);
                    m_Dith += ConvertByte(RandomNr[2]);
                    m_Dith += ConvertByte(RandomNr[3]);
                    m_Dith += ConvertByte(RandomNr[4]);

                    // m_Add goes most significant byte first into bytes 4 to 7, and m_Dith into
                    // bytes 0 to 3. The ninth byte is never set and is not compared.
                    computedLicenceArr[7] = (byte)(m_Add & 0x000000ff);
                    computedLicenceArr[6] = (byte)((m_Add & 0x0000ff00) >> (1 * 8));
                    computedLicenceArr[5] = (byte)((m_Add & 0x00ff0000) >> (2 * 8));
                    computedLicenceArr[4] = (byte)((m_Add & 0xff000000) >> (3 * 8));
                    computedLicenceArr[3] = (byte)(m_Dith & 0x000000ff);
                    computedLicenceArr[2] = (byte)((m_Dith & 0x0000ff00) >> (1 * 8));
                    computedLicenceArr[1] = (byte)((m_Dith & 0x00ff0000) >> (2 * 8));
                    computedLicenceArr[0] = (byte)((m_Dith & 0xff000000) >> (3 * 8));

                    //Validate ECU Answer against OEM registration method
                    m_EcuValidated = true;
                    // Compares EcuAnswer[9] down to EcuAnswer[2] against the computed bytes 7 down
                    // to 0, so EcuAnswer needs at least 10 bytes. A shorter array throws and the
                    // catch leaves the flag false.
                    for (int i = 1; i < computedLicenceArr.Length; i++)
                    {
                        byte arr1 = EcuAnswer[computedLicenceArr.Length + 1 - i];
                        byte arr2 = computedLicenceArr[computedLicenceArr.Length - 1 - i];
                        
                        if (arr1 != arr2)
                        {
                            m_EcuValidated = false;
                            break;
                        }
                    }
                }
            }

            catch (System.Exception)
            {
                m_EcuValidated = false;
            }
        }

        /// <summary>
        /// Writes the static field, so the key applies to later license checks on every instance.
        /// An empty string brings back the app setting.
        /// </summary>
        public void SetCommandLineLicenseKey(string aLicenseKey)
        {
            m_CmdLineLicenseKey = aLicenseKey;
        }

        /// <summary>
        /// VIN tokens 16 to 19 must exist and be hex. Fewer tokens or bad hex throw, and the outer
        /// catch leaves the flag false. A null VIN passes the empty check and fails in the same
        /// way.
        /// </summary>
        public void ValidateFullLicense(string aVin)
        {
            try
            {
                //Set validation state to false
                m_ValidFullLicense = false;

                if (aVin != "")
                {
                    //Compute registration code to compare with generated registration code
                    string[] vinArr = aVin.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    m_FullLicenseArr[4] = Convert.ToByte(vinArr[16], 16);
                    m_FullLicenseArr[5] = Convert.ToByte(vinArr[17], 16);
                    m_FullLicenseArr[6] = Convert.ToByte(vinArr[18], 16);
                    m_FullLicenseArr[7] = Convert.ToByte(vinArr[19], 16);

                    byte[] computedLicence = m_Hasher.ComputeHash(m_FullLicenseArr);

                    //Retrieve registration code. Stored as array of string bytes
                    string appSettingValue = "";
                    if(m_CmdLineLicenseKey.Length != 0)
                    {
                        appSettingValue = m_CmdLineLicenseKey;
                    }
                    else
                    {
                        // Forces the appSettings section to be read again from the config file, so
                        // a license written since startup is seen.
                        ConfigurationManager.RefreshSection("appSettings");                    
                        appSettingValue = ConfigurationManager.AppSettings["License"];
                    }

                    if (appSettingValue != null)
                    {
                        //Array of retrieved string bytes
                        string[] licenceArr = appSettingValue.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        //Retrieved registration code length should be equal to computed code length
                        if (computedLicence.Length == licenceArr.Length)
                        {
                            //Compare retrieved registration code with registration code created
                            //by PeldaRo
                            int i = 0;
                            // The loop ends early on the first mismatch or on a token that is not
                            // hex. Only a loop that runs to the end sets the flag.
                            for (; i < computedLicence.Length; i++)
                            {
                                try
                                {
                                    if (computedLicence[i] != Convert.ToByte(licenceArr[i], 16))
                                    {
                                        break;
                                    }
                                }
                                catch (System.Exception)
                                {
                                    m_ValidFullLicense = false;
                                    break;
                                }
                            }

                            //Validation succeeded ?
                            if (i == computedLicence.Length)
                            {
                                m_ValidFullLicense = true;
                            }
                        }
                    }
                }
            }

            catch (System.Exception)
            {
                m_ValidFullLicense = false;
            }
        }

        /// <summary>
        /// Works like ValidateFullLicense but hashes the log seed, and it also returns the
        /// resulting flag. Both checks read the same key, so which flag a given key sets depends on
        /// which seed's hash it matches.
        /// </summary>
        public bool ValidateLogLicense(string aVin)
        {
            try
            {
                //Set validation state to false
                m_ValidLogLicense = false;

                if (aVin != "")
                {
                    //Compute registration code to compare with generated registration code
                    string[] vinArr = aVin.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    m_LogLicenseArr[4] = Convert.ToByte(vinArr[16], 16);
                    m_LogLicenseArr[5] = Convert.ToByte(vinArr[17], 16);
                    m_LogLicenseArr[6] = Convert.ToByte(vinArr[18], 16);
                    m_LogLicenseArr[7] = Convert.ToByte(vinArr[19], 16);

                    byte[] computedLicence = m_Hasher.ComputeHash(m_LogLicenseArr);

                    //Retrieve registration code. Stored as array of string bytes
                    string appSettingValue = "";
                    if(m_CmdLineLicenseKey.Length != 0)
                    {
                        appSettingValue = m_CmdLineLicenseKey;
                    }
                    else
                    {
                        ConfigurationManager.RefreshSection("appSettings");                    
                        appSettingValue = ConfigurationManager.AppSettings["License"];
                    }

                    if (appSettingValue != null)
                    {
                        //Array of retrieved string bytes
                        string[] licenceArr = appSettingValue.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        //Retrieved registration code length should be equal to computed code length
                        if (computedLicence.Length == licenceArr.Length)
                        {
                            //Compare retrieved registration code with registration code created
                            //by PeldaRo
                            int i = 0;
                            for (; i < computedLicence.Length; i++)
                            {
                                try
                                {
                                    if (computedLicence[i] != Convert.ToByte(licenceArr[i], 16))
                                    {
                                        break;
                                    }
                                }
                                catch (System.Exception)
                                {
                                    m_ValidLogLicense = false;
                                    break;
                                }
                            }

                            //Validation succeeded ?
                            if (i == computedLicence.Length)
                            {
                                m_ValidLogLicense = true;
                            }
                        }
                    }
                }
            }

            catch (System.Exception)
            {
                m_ValidLogLicense = false;
            }
            return m_ValidLogLicense;
        }

        /// <summary>
        /// The inverse of CalcAndAddCheckSum: the last word must equal the XOR of all words before
        /// it, each word read as hex at its own width.
        /// </summary>
        public bool ChecksumCheck(ref string[] words)
        {
            bool retVal = false;

            try
            {
                long CheckSum = 0;

                // Unlike CalcAndAddCheckSum, word widths are not checked, so the words may differ
                // in length. For example, {"01","02","03"} passes because 01 ^ 02 = 03.
                for (int i = 0; i < words.Length - 1; i++)
                    CheckSum ^= Convert.ToInt64(words[i], 16);

                // A single word or an empty array returns false instead of comparing against an
                // empty XOR.
                retVal = (words.Length > 1) && (CheckSum == Convert.ToInt64(words[words.Length - 1], 16));
            }
            catch (Exception) { retVal = false; }

            return retVal;
        }

        /// <summary>
        /// MD5 over the data of every table of the given checksum type, in id order, each cell as
        /// many bytes as the table's data size, most significant byte first.
        /// </summary>
        public byte[] MD5CheckFlashTables(ref DataTable[] aTables, DataTable.TableChecksumType aType)
        {
            System.IO.MemoryStream lData = new System.IO.MemoryStream();

            foreach (DataTable lTable in aTables)
            {
                // Null entries and tables of any other checksum type add nothing to the digest.
                if (lTable == null || lTable.m_TableType != aType)
                    continue;

                // TDS_08_BITS, and any other unmatched size, uses one byte per cell.
                int lBytes = (lTable.m_TableDataSize == DataSize.TDS_32_BITS) ? 4 : (lTable.m_TableDataSize == DataSize.TDS_16_BITS) ? 2 : 1;

                // Row by row, then column. A 16-bit cell 0x1234 writes 0x12 then 0x34, and the
                // byte cast drops any bits above the chosen width.
                for (int lRow = 0; lRow < lTable.m_NrRows; lRow++)
                    for (int lCol = 0; lCol < lTable.m_NrCols; lCol++)
                        for (int b = lBytes - 1; b >= 0; b--)
                            lData.WriteByte((byte)(lTable.m_TableData[lRow, lCol] >> (8 * b)));
            }

            return MD5.Create().ComputeHash(lData.ToArray());
        }

        public bool CompareMd5Checksum(byte[] aLhs, byte[] aRhs)
        {
            bool retVal = true;

            // Arrays of different lengths never match. A null argument throws, because nothing
            // here catches it.
            if (!(aLhs.Length == aRhs.Length))
                retVal = false;
            else
            {
                for (int i = 0; i < aLhs.Length; i++)
                {
                    if (aLhs[i] != aRhs[i])
                    {
                        retVal = false;
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Holds both outputs of WeatherCorrection.
        /// </summary>
        public class WeatherCorrResult
        {
            public double DynoCorrectionFactor;
            public double AirDensity;
        }

        public WeatherCorrResult WeatherCorrection(double TempC, double BaroPressMb, 
                                                    double RelMoisPerc, double AltitudeM)
        {
            WeatherCorrResult result = new WeatherCorrResult();

            // Order matters. Dew point feeds the vapor pressure, and the geopotential altitude
            // feeds the pressure correction. The constant 0.0295299… converts millibar to inches
            // of mercury for CalcDynoCorrection.
            double TempDewPointC = RelMoist2DewPoint(RelMoisPerc, TempC);
            double GeopAltitude = CalcGeopAltitude(AltitudeM);
            double AbsPressMb = CalcActualPressure(BaroPressMb, GeopAltitude);
            double VaporPressMb = CalcVaporPressure(TempDewPointC);

            result.DynoCorrectionFactor = CalcDynoCorrection(TempC, (AbsPressMb * 0.029529980164712324), (VaporPressMb * 0.029529980164712324));
            result.AirDensity = CalcAirDensity(AbsPressMb, VaporPressMb, TempC);

            return result;
        }

        private double CalcGeopAltitude(double AltitudeM)
        {
            //Earth attributes
            double EarthRadiusM = 6369000.0;

            // Geopotential height z·R/(R+z), so 1000 m gives about 999.84 m, and 0 m stays 0.
            return (EarthRadiusM * AltitudeM) / (EarthRadiusM + AltitudeM);
        }

        private double CalcActualPressure(double BaroPressMb, double GeopAltitude)
        {
            double k1 = 0.190263;

            double k2 = 0.00008417286;

            //Advanced Motorcycle Tuning: Biondo p.172
            return Math.Pow(Math.Pow(BaroPressMb, k1) - (k2 * GeopAltitude), 1 / k1);
        }

        private double CalcVaporPressure(double TempDewPointC)
        {
            double Td = TempDewPointC;
            // Polynomial approximation of saturation vapor pressure at the dew point in millibar.
            // At 0 °C, u ≈ 0.99999683 and the result is about 6.108 mb.
            double u = 0.99999683 + (Td * (-0.90826951E-2 + (Td * (0.78736169E-4 + (Td * (-0.61117958E-6 + (Td * (0.43884187E-8 + (Td * (-0.29883885E-10 + (Td * (0.21874425E-12 + (Td * (-0.17892321E-14 + (Td * (0.11112018E-16 +
                     (Td * -0.30994571E-19)))))))))))))))));
            double Pw = 6.1078 / Math.Pow(u, 8);

            return Pw;
        }

        private double CalcDynoCorrection(double TempC, double AbsPressInchesHg, double VaporPressInchesHg)
        {
            // Standard dry pressure divided by the measured dry-air pressure, both in inHg.
            double Ps = 29.235 / (AbsPressInchesHg - VaporPressInchesHg);
            double To = Math.Pow((TempC + 273) / 298, 0.50);
            // At 29.235 inHg dry and 25 °C both ratios are 1, so the factor is 1.18 − 0.18 = 1.00.
            // Lower pressure or higher temperature raises it.
            double Dcf = (1.18 * (Ps * To)) - 0.18;
            
            return Dcf;
        }

        private double CalcAirDensity(double AbsPressMb, double VaporPressMb, double TempC)
        {
            double TempK = TempC + 273.15;
            double Pw = VaporPressMb * 100;
            double Pd = (AbsPressMb - VaporPressMb) * 100;
            // Sum of the partial densities of water vapor and dry air from the ideal gas law in
            // kg/m³. 1013.25 mb of dry air at 15 °C gives about 1.225.
            double RoAir = (Pw / (461.4964 * TempK)) + (Pd / (287.0531 * TempK));

            return RoAir;
        }
        
        public double RelMoist2DewPoint(double RelMoistPerc, double AmbientTempC)
        {
            // Dividing by Math.Log(2.718282) gives almost exactly the natural log. At 100%
            // humidity the log is 0 and the dew point equals the ambient temperature. At 0% the
            // log is negative infinity and the result is not finite.
            double Ln_Rh = Math.Log(RelMoistPerc / 100) / Math.Log(2.718282);
            double Bracket = Ln_Rh + ((17.62 * AmbientTempC) / (243.12 + AmbientTempC));

            return (243.12 * Bracket) / (17.62 - Bracket);
       }


        public string GetComputerID()
        {
            string retVal = "";

            try
            {
                //Get CPU serial number
                string wql = "SELECT ProcessorId FROM Win32_Processor";
                ManagementObjectSearcher query = new ManagementObjectSearcher(wql);
                ManagementObjectCollection queryCollection = query.Get();
                // When several processors are listed, the last ProcessorId read wins.
                foreach (ManagementObject mo in queryCollection)
                {
                    retVal = (string)mo["ProcessorId"];
                }

                //Catch special case
                if (retVal == null)
                {
                    //Get motherboard serial number
                    wql = "SELECT SerialNumber FROM Win32_BaseBoard";
                    query = new ManagementObjectSearcher(wql);
                    queryCollection = query.Get();
                    foreach (ManagementObject mo in queryCollection)
                    {
                        retVal = (string)mo["SerialNumber"];
                    }
                }
            }

            catch (System.Exception)
            {
                retVal = "";        //Ignore any exception and return empty string
            }

            return retVal;
        }
    }
}
