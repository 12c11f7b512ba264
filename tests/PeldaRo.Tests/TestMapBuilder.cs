using System;
using System.Text;

namespace PeldaRo.Tests
{
    /// <summary>
    /// Fills a Model as a map read from an ECU would be: version, every table, logged
    /// measurements, a power run, fuel trims, error codes and logged OBD samples. The test map in
    /// data/ was written from it by the program's own WriteToFile.
    /// </summary>
    internal static class TestMapBuilder
    {
        public static void Fill(Model aModel)
        {
            Priv.Set(aModel, "m_VinNr", "57 30 4C 30 54 47 46 33 35 38 32 31 30 34 35 36 37 38 39 41");
            aModel.m_EcuBuildNr = 150;
            aModel.m_EcuFunctionalityNr = 5;
            aModel.m_EcuTableConfigNr = 5;
            aModel.m_InternalLoggingMode = Model.INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING;
            aModel.m_PowerMeasurementWeight = 1200;
            aModel.m_TireCircumference = 1900;
            aModel.m_AmbientTemp = 20;
            aModel.m_Humidity = 50;
            aModel.m_BaroPress = 1013;
            aModel.m_EgrMeasurementsProcessed = false;
            Priv.Set(aModel, "m_NoteText", "Test map" + Environment.NewLine + "Filled by TestMapBuilder" + Environment.NewLine);

            foreach (DataTable lTable in aModel.m_TableArray)
            {
                if (lTable == null) continue;
                int lId = (lTable.m_TableIdx + 1) & ~1;
                for (int r = 0; r < lTable.m_NrRows; r++)
                    for (int c = 0; c < lTable.m_NrCols; c++)
                        lTable.m_TableData[r, c] = (lTable.m_TableDataSize == Util.DataSize.TDS_16_BITS) ? 20000 + 400 * r + 150 * c + lId : (20 + 3 * r + 5 * c + lId) % 200 + 20;
                lTable.SetTableState(DataTable.TableState.TS_FILLED);
            }

            // Generic parameters: MAP range 10 kPa a row, speed density, throttle body type 0.
            foreach (int lId in new int[] { 21, 22 })
            {
                int[,] lData = aModel.m_TableArray[lId].m_TableData;
                for (int c = 0; c < aModel.m_TableArray[lId].m_NrCols; c++) lData[0, c] = 0;
                lData[0, aModel.IDX_MAP_RANGE] = 10;
                lData[0, aModel.IDX_FUEL_MODE] = 1;
                lData[0, aModel.IDX_INJECTOR_FACTOR] = 0x40;
            }

            // Logged measurements: a block of learned cells with +3.9 % trims, some knock.
            for (int r = 0; r < 20; r++)
            {
                for (int c = 0; c < 37; c++)
                {
                    bool lLearned = (r >= 4 && r < 10 && c >= 5 && c < 15);
                    int lCount = lLearned ? 20 : 0;
                    aModel.m_TableArray[240].m_TableData[r, c] = lCount;
                    aModel.m_TableArray[241].m_TableData[r, c] = lCount * 133;
                    aModel.m_TableArray[242].m_TableData[r, c] = lCount * 90;
                    aModel.m_TableArray[243].m_TableData[r, c] = lCount * ((c == 10) ? 40 : 5);
                }
            }

            aModel.m_PowerTableArray.Add(CreatePowerRun(aModel));

            for (int i = 0; i < aModel.m_FuelTrimLongTermArray.Length; i++)
                aModel.m_FuelTrimLongTermArray[i] = 32768 + 200 * (i - 10);
            aModel.m_FuelTrimRawAnswer = "70 28 00";

            aModel.m_ErrorCodeDescription.Add(CreateErrorCode(0x01, 0x23));
            aModel.m_ErrorCodeDescription.Add(CreateErrorCode(0x03, 0x00));

            for (int i = 0; i < 5; i++)
                aModel.m_ObdLogger.AddTimestampedObdDataRow(CreateObdSample(i));
        }

        /// <summary>
        /// A power run: gear, intake and coolant temperature, then 7-byte samples at 64 a second
        /// with the rpm rising from 2000.
        /// </summary>
        private static DataTable CreatePowerRun(Model aModel)
        {
            DataTable lTemplate = aModel.m_TableArray[(int)Model.TableId.TT_INTERNAL_POWER_MEASUREMENT];
            DataTable lRun = new DataTable(0, lTemplate.m_TableHeader, lTemplate.m_NrCols, lTemplate.m_NrRows, Util.DataSize.TDS_08_BITS, 0, 255, DataTable.TableChecksumType.TT_DO_NOT_USE_FOR_CHECKSUM);
            byte[] lBytes = new byte[lRun.m_NrRows * lRun.m_NrCols];
            lBytes[0] = 2;
            lBytes[1] = 120;
            lBytes[2] = 130;
            for (int s = 0; 3 + 7 * s + 7 <= lBytes.Length; s++)
            {
                int lRaw = (2000 + 14 * s) * 4;
                int i = 3 + 7 * s;
                lBytes[i] = (byte)(lRaw >> 8);
                lBytes[i + 1] = (byte)lRaw;
                lBytes[i + 2] = (byte)(120 + s % 20);
                lBytes[i + 3] = 150;
                lBytes[i + 4] = 90;
                lBytes[i + 5] = 3;
                lBytes[i + 6] = (byte)(60 + s / 10);
            }
            for (int i = 0; i < lBytes.Length; i++)
                lRun.m_TableData[i / lRun.m_NrCols, i % lRun.m_NrCols] = lBytes[i];
            lRun.SetTableState(DataTable.TableState.TS_FILLED);
            return lRun;
        }

        /// <summary>
        /// A stored error code as the ECU answers it, with its freeze frame.
        /// </summary>
        public static string CreateErrorCode(int aHigh, int aLow)
        {
            StringBuilder lText = new StringBuilder("52 01 00 00 00 00 ");
            lText.Append(aHigh.ToString("X2") + " " + aLow.ToString("X2") + " ");
            for (int i = 8; i < 90; i++)
                lText.Append(((i * 37 + aLow) % 200 + 20).ToString("X2") + " ");
            return lText.ToString();
        }

        /// <summary>
        /// A logged OBD sample: time stamp, the 77 bytes of a live row and the nine TC-08 words.
        /// </summary>
        public static string CreateObdSample(int aSample)
        {
            byte[] lRow = new byte[77];
            for (int i = 0; i < lRow.Length; i++) lRow[i] = (byte)((i * 11 + aSample * 7) % 120);
            lRow[0] = 0x90;
            lRow[1] = 0x30;
            lRow[2] = 0x0B;                     // rpm word / 4: about 700 rpm
            lRow[3] = (byte)(0x00 + aSample);
            lRow[6] = 130;                      // coolant
            lRow[7] = 120;                      // intake air
            lRow[8] = (byte)(60 + aSample);     // MAP
            lRow[31] = 2;                       // gear
            lRow[34] = (byte)(0x50 + 0x10 * aSample);
            lRow[35] = (byte)(0x40 + 0x08 * aSample);
            lRow[52] = 0xFF;
            lRow[53] = 0xFF;
            StringBuilder lText = new StringBuilder((aSample * 0.5).ToString("00000.000", System.Globalization.CultureInfo.InvariantCulture) + " ");
            foreach (byte b in lRow) lText.Append(b.ToString("X2") + " ");
            for (int i = 0; i < 9; i++) lText.Append("00 00 ");
            return lText.ToString();
        }
    }
}
