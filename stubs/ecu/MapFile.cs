// Reads the ECU stand-in's memory from a .smp map file in PeldaRo's own format, and writes it
// back in that format (--dump). The format, as Model.WriteToFile and DataTable.WriteToFile write
// it: "==== ... SECTION ====" lines; the version section holds the VIN (20 hex bytes), the PC
// version, the build, functionality and table configuration numbers; the mode section starts with
// the internal logging mode's name; the tables section holds "TABLE_ID: XX" lines each followed by
// one line per row of hex words (2 digits 8-bit, 4 digits 16-bit, 8 digits 32-bit) ending in the
// XOR of the row's words, and a blank line; the fuel trim section 21 words; the error codes
// section the raw answers of the error code reads.
namespace EcuStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;

    internal static class MapFile
    {
        private const string WarningSection = "==== THIS IS A GENERATED FILE, DO NOT EDIT! ====";
        private const string VersionSection = "==== VERSION SECTION ====";
        private const string ModeSection = "==== MODE SECTION ====";
        private const string CommentSection = "==== COMMEND SECTION ====";
        private const string TableSection = "==== TABLES SECTION ====";
        private const string FuelTrimSection = "==== FUELTRIM SECTION ====";
        private const string ErrorCodesSection = "==== ERROR CODES SECTION ====";
        private const string PowerSection = "==== POWER MEASUREMENT SECTION ====";
        private const string ObdDataSection = "==== OBD DATA SECTION ====";

        private static readonly string[] ModeNames =
        {
            "ILM_LOGGING_OFF", "ILM_CLOSED_LOOP_LOGGING", "ILM_CLOSED_LOOP_LOCKED_LOGGING",
            "ILM_POWER_MEASUREMENT", "ILM_IGNITION_AND_KNOCK_LOGGING"
        };

        public static void Load(string path, Ecu ecu)
        {
            string[] lines = File.ReadAllLines(path);
            string section = "";
            int sectionLine = 0;
            int trims = 0;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("====") && line.EndsWith("===="))
                {
                    section = line;
                    sectionLine = 0;
                    continue;
                }
                if (line.Length == 0) continue;
                sectionLine++;

                switch (section)
                {
                    case VersionSection:
                        if (sectionLine == 1)
                        {
                            byte[] vin = ParseHexBytes(line);
                            if (vin != null && vin.Length == 20) ecu.Vin = vin;
                        }
                        else if (sectionLine >= 3 && sectionLine <= 5)
                        {
                            int n;
                            if (int.TryParse(line.Split(' ')[0], out n))
                            {
                                if (sectionLine == 3) ecu.BuildNr = n;
                                else if (sectionLine == 4) ecu.FunctionalityNr = n;
                                else ecu.TableConfigNr = n;
                            }
                        }
                        break;

                    case ModeSection:
                        if (sectionLine == 1)
                        {
                            switch (line)
                            {
                                case "ILM_CLOSED_LOOP_LOGGING":
                                case "ILM_CLOSED_LOOP_AUTOTUNE": ecu.LoggingMode = 1; ecu.MilMode = 2; break;
                                case "ILM_CLOSED_LOOP_LOCKED_LOGGING": ecu.LoggingMode = 1; ecu.MilMode = 3; break;
                                case "ILM_POWER_MEASUREMENT": ecu.LoggingMode = 2; ecu.MilMode = 0; break;
                                case "ILM_IGNITION_AND_KNOCK_LOGGING": ecu.LoggingMode = 3; ecu.MilMode = 4; break;
                                default: ecu.LoggingMode = 0; ecu.MilMode = 0; break;
                            }
                        }
                        break;

                    case "":
                    case TableSection:
                        if (line.StartsWith("TABLE_ID:"))
                            i = ReadTable(lines, i, ecu);
                        break;

                    case FuelTrimSection:
                        if (trims < ecu.LongTermTrims.Length)
                        {
                            int v;
                            if (int.TryParse(line, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                                ecu.LongTermTrims[trims++] = v & 0xFFFF;
                        }
                        break;

                    case ErrorCodesSection:
                    {
                        byte[] code = ParseHexBytes(line);
                        if (code != null && code.Length >= 8 && code[0] == 0x52 && (code[6] != 0 || code[7] != 0))
                        {
                            // At least as long as the freeze frame the program reads (byte 84).
                            if (code.Length < 88) Array.Resize(ref code, 88);
                            ecu.ErrorCodes.Add(code);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>Reads the table whose "TABLE_ID:" line is at index i; returns its last line's index.</summary>
        private static int ReadTable(string[] lines, int i, Ecu ecu)
        {
            int id = Convert.ToInt32(lines[i].Substring("TABLE_ID:".Length).Trim(), 16);
            List<string[]> rows = new List<string[]>();
            int j = i + 1;
            for (; j < lines.Length; j++)
            {
                string l = lines[j].Trim();
                if (l.Length == 0 || l.StartsWith("TABLE_ID:") || l.StartsWith("====")) break;
                rows.Add(l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
            if (rows.Count == 0 || rows[0].Length < 2)
                return j - 1;

            // The checksum word has the width of the cells.
            int bytesPerCell = Math.Max(1, rows[0][rows[0].Length - 1].Length / 2);
            int cols = rows[0].Length - 1;
            EcuTable t = new EcuTable(id, rows.Count, cols, bytesPerCell);
            long mask = bytesPerCell >= 4 ? 0xFFFFFFFFL : (1L << (8 * bytesPerCell)) - 1;
            for (int r = 0; r < rows.Count; r++)
            {
                long xor = 0;
                for (int c = 0; c < rows[r].Length - 1 && c < cols; c++)
                {
                    long v = Convert.ToInt64(rows[r][c], 16);
                    xor ^= v;
                    t.Set(r, c, v & mask);
                }
                if (rows[r].Length - 1 != cols || xor != Convert.ToInt64(rows[r][rows[r].Length - 1], 16))
                    Console.Error.WriteLine("EcuStandIn: table " + id.ToString("X2") + " row " + r + ": bad length or checksum");
            }
            ecu.Tables[id] = t;
            return j - 1;
        }

        private static byte[] ParseHexBytes(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] b = new byte[words.Length];
            for (int i = 0; i < words.Length; i++)
            {
                if (words[i].Length != 2 || !byte.TryParse(words[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b[i]))
                    return null;
            }
            return b;
        }

        /// <summary>Writes the memory as a .smp file the program can open (written aside, then moved).</summary>
        public static void Write(string path, Ecu ecu)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(WarningSection).Append("\r\n\r\n");

            sb.Append(VersionSection).Append("\r\n");
            foreach (byte b in ecu.Vin) sb.Append(b.ToString("X2")).Append(' ');
            sb.Append("\r\nEcuStandIn 1.0\r\n");
            sb.Append(ecu.BuildNr).Append("\r\n").Append(ecu.FunctionalityNr).Append("\r\n").Append(ecu.TableConfigNr).Append("\r\n\r\n");

            sb.Append(ModeSection).Append("\r\n");
            int mode = ecu.LoggingMode == 0 ? 0 : ecu.LoggingMode == 1 ? (ecu.MilMode == 3 ? 2 : 1) : ecu.LoggingMode + 1;
            sb.Append(ModeNames[Math.Min(mode, ModeNames.Length - 1)]).Append("\r\n");
            sb.Append("Sensor values: \r\n\r\n");

            sb.Append(CommentSection).Append("\r\nMemory of the ECU stand-in.\r\n\r\n");

            sb.Append(TableSection).Append("\r\n");
            foreach (EcuTable t in ecu.Tables.Values)
            {
                sb.Append("TABLE_ID: ").Append(t.Id.ToString("X2")).Append("\r\n");
                string format = "X" + (t.BytesPerCell * 2);
                for (int r = 0; r < t.Rows; r++)
                {
                    long xor = 0;
                    for (int c = 0; c < t.Cols; c++)
                    {
                        long v = t.Get(r, c);
                        xor ^= v;
                        sb.Append(v.ToString(format)).Append(' ');
                    }
                    sb.Append(xor.ToString(format)).Append("\r\n");
                }
                sb.Append("\r\n");
            }

            sb.Append(FuelTrimSection).Append("\r\n");
            foreach (int v in ecu.LongTermTrims) sb.Append(v.ToString("X4")).Append("\r\n");
            sb.Append("\r\n\r\n");

            sb.Append(ErrorCodesSection).Append("\r\n");
            for (int n = 0; n < ecu.ErrorCodes.Count; n++)
            {
                byte[] code = (byte[])ecu.ErrorCodes[n].Clone();
                code[1] = (byte)n;
                foreach (byte b in code) sb.Append(b.ToString("X2")).Append(' ');
                sb.Append("\r\n");
            }
            sb.Append("\r\n");
            sb.Append(PowerSection).Append("\r\n\r\n");
            sb.Append(ObdDataSection).Append("\r\n\r\n");

            string tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), Encoding.ASCII);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
