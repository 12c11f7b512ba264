// The ECU half of the stand-in (see Program.cs): its memory (calibration tables in FLASH and RAM
// copies, internal logging tables, fuel trims, stored error codes, VIN, state) and the answers to
// the requests PeldaRo sends. Every answer is built from that memory or from the simulated engine
// below; none is a canned line.
namespace EcuStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    /// <summary>
    /// One table as the ECU holds it: a 2-byte header, then the cells row by row, each cell
    /// BytesPerCell bytes, most significant byte first.
    /// </summary>
    internal class EcuTable
    {
        public const int HeaderSize = 2;
        public readonly int Id, Rows, Cols, BytesPerCell;
        public readonly byte[] Mem;

        public EcuTable(int id, int rows, int cols, int bytesPerCell)
        {
            Id = id;
            Rows = rows;
            Cols = cols;
            BytesPerCell = bytesPerCell;
            Mem = new byte[HeaderSize + rows * cols * bytesPerCell];
        }

        public int DataLength { get { return Mem.Length - HeaderSize; } }

        public long Get(int row, int col)
        {
            long v = 0;
            int o = HeaderSize + (row * Cols + col) * BytesPerCell;
            for (int i = 0; i < BytesPerCell; i++)
                v = (v << 8) | Mem[o + i];
            return v;
        }

        public void Set(int row, int col, long value)
        {
            int o = HeaderSize + (row * Cols + col) * BytesPerCell;
            for (int i = BytesPerCell - 1; i >= 0; i--)
            {
                Mem[o + i] = (byte)value;
                value >>= 8;
            }
        }

        public bool SameData(EcuTable other)
        {
            if (other.Mem.Length != Mem.Length) return false;
            for (int i = HeaderSize; i < Mem.Length; i++)
                if (Mem[i] != other.Mem[i]) return false;
            return true;
        }

        public void CopyDataFrom(EcuTable other)
        {
            Array.Copy(other.Mem, HeaderSize, Mem, HeaderSize, Math.Min(DataLength, other.DataLength));
        }

        public void ClearData()
        {
            Array.Clear(Mem, HeaderSize, DataLength);
        }
    }

    internal class Ecu
    {
        /// <summary>
        /// The ECU's table layout, { id, rows, columns, bits per cell }, used for every table the
        /// map file does not hold (the map gives the shape of those it does).
        /// </summary>
        private static readonly int[,] DefaultShapes =
        {
            { 1, 20, 37, 16 }, { 2, 20, 37, 16 }, { 3, 1, 17, 8 }, { 4, 1, 17, 8 },
            { 5, 20, 37, 8 }, { 6, 20, 37, 8 }, { 7, 1, 17, 8 }, { 8, 1, 17, 8 },
            { 9, 16, 14, 8 }, { 10, 16, 14, 8 }, { 11, 11, 17, 8 }, { 12, 11, 17, 8 },
            { 13, 1, 17, 8 }, { 14, 1, 17, 8 }, { 15, 17, 13, 8 }, { 16, 17, 13, 8 },
            { 17, 2, 11, 8 }, { 18, 2, 11, 8 }, { 20, 5, 36, 8 }, { 21, 1, 24, 8 }, { 22, 1, 24, 8 },
            { 23, 1, 17, 8 }, { 24, 1, 17, 8 }, { 25, 1, 17, 8 }, { 26, 1, 17, 8 },
            { 27, 1, 17, 8 }, { 28, 1, 17, 8 }, { 29, 1, 17, 8 }, { 30, 1, 17, 8 },
            { 31, 1, 17, 8 }, { 32, 1, 17, 8 }, { 33, 1, 2, 8 }, { 34, 1, 2, 8 },
            { 35, 1, 33, 16 }, { 36, 1, 33, 16 }, { 37, 1, 17, 8 }, { 38, 1, 17, 8 },
            { 39, 1, 17, 8 }, { 40, 1, 17, 8 }, { 41, 1, 17, 8 }, { 42, 1, 17, 8 },
            { 240, 20, 37, 16 }, { 241, 20, 37, 16 }, { 242, 20, 37, 16 }, { 243, 20, 37, 16 },
            { 248, 64, 32, 8 },
        };

        private const int ErrorHistoryId = 20;
        private const int FirstInternalId = 240;

        public readonly SortedDictionary<int, EcuTable> Tables = new SortedDictionary<int, EcuTable>();
        /// <summary>20 bytes, as mode 09 PID 02 sends them: 3 padding bytes and 17 characters.</summary>
        public byte[] Vin;
        public int BuildNr = 150, FunctionalityNr = 5, TableConfigNr = 5;
        public readonly int[] LongTermTrims = new int[21];
        /// <summary>Stored error codes, each the full mode 0x12 answer (byte 1 is set per request).</summary>
        public readonly List<byte[]> ErrorCodes = new List<byte[]>();
        public int LoggingMode;     // 5051: 0 off, 1 closed loop, 2 power measurement, 3 ignition and knock
        public int MilMode;         // 5052: alternative MIL mode
        public byte FlashTablesInPlace = 0;
        public byte RamTablesEnabled = 1;   // 5041 (programming mode) clears it
        public byte PairState = 2;          // paired
        /// <summary>The 16-bit address space that 5023 writes and 5016 reads.</summary>
        public readonly byte[] AddressSpace = new byte[0x10000];

        public string DumpFile;
        private bool m_Dirty;
        private readonly Stopwatch m_Clock = Stopwatch.StartNew();
        private readonly Random m_Random = new Random();

        public Ecu()
        {
            for (int i = 0; i < LongTermTrims.Length; i++)
                LongTermTrims[i] = 0x8000;
            SetVinText("STANDIN0ECU000001");
        }

        public void SetVinText(string vin17)
        {
            Vin = new byte[20];
            for (int i = 0; i < 17 && i < vin17.Length; i++)
                Vin[3 + i] = (byte)vin17[i];
        }

        /// <summary>
        /// Adds every table the map lacked: a FLASH or RAM copy from its partner when that one is
        /// there, else an empty table of the default shape.
        /// </summary>
        public void CompleteMemory()
        {
            for (int i = 0; i < DefaultShapes.GetLength(0); i++)
            {
                int id = DefaultShapes[i, 0];
                if (Tables.ContainsKey(id)) continue;
                EcuTable partner = null;
                if (id < FirstInternalId && id != ErrorHistoryId)
                    Tables.TryGetValue((id % 2) == 1 ? id + 1 : id - 1, out partner);
                EcuTable t;
                if (partner != null)
                {
                    t = new EcuTable(id, partner.Rows, partner.Cols, partner.BytesPerCell);
                    Array.Copy(partner.Mem, t.Mem, t.Mem.Length);
                }
                else
                {
                    t = new EcuTable(id, DefaultShapes[i, 1], DefaultShapes[i, 2], DefaultShapes[i, 3] / 8);
                }
                Tables[id] = t;
            }
        }

        /// <summary>True when any RAM table differs from its FLASH copy.</summary>
        public bool RamTablesModified()
        {
            foreach (KeyValuePair<int, EcuTable> kv in Tables)
            {
                int id = kv.Key;
                EcuTable flash;
                if (id < FirstInternalId && id != ErrorHistoryId && (id % 2) == 0 &&
                    Tables.TryGetValue(id - 1, out flash) && !kv.Value.SameData(flash))
                    return true;
            }
            return false;
        }

        public void Dump()
        {
            m_Dirty = false;
            if (DumpFile == null) return;
            try { MapFile.Write(DumpFile, this); }
            catch (Exception e) { Console.Error.WriteLine("EcuStandIn: dump failed: " + e.Message); }
        }

        // ---------------------------------------------------------------------------------------
        // Requests

        /// <summary>Answers one request (its bytes); each element is one answer line.</summary>
        public List<byte[]> Handle(byte[] req)
        {
            List<byte[]> answer;
            switch (req[0])
            {
                case 0x01: answer = Mode01(req); break;
                case 0x03: answer = Mode03(); break;
                case 0x04: ErrorCodes.Clear(); m_Dirty = true; answer = Lines(new byte[] { 0x44 }); break;
                case 0x09: answer = Mode09(req); break;
                case 0x12: answer = Mode12(req); break;
                case 0x1A: answer = Mode1A(req); break;
                case 0x21: answer = Mode21(req); break;
                case 0x30: answer = Mode30(req); break;
                case 0x50: answer = Mode50(req); break;
                default: answer = NotSupported(req[0]); break;
            }
            if (m_Dirty) Dump();
            return answer;
        }

        private static List<byte[]> Lines(params byte[][] lines)
        {
            return new List<byte[]>(lines);
        }

        private static List<byte[]> NotSupported(byte mode)
        {
            return Lines(new byte[] { 0x7F, mode, 0x12 });
        }

        private static byte Xor(byte[] b, int count)
        {
            byte x = 0;
            for (int i = 0; i < count; i++) x ^= b[i];
            return x;
        }

        /// <summary>Mode 0x90 answer: 0x90, pid, data, then the XOR of all bytes before it.</summary>
        private static byte[] Checksummed(byte pid, params byte[] data)
        {
            byte[] a = new byte[data.Length + 3];
            a[0] = 0x90;
            a[1] = pid;
            Array.Copy(data, 0, a, 2, data.Length);
            a[a.Length - 1] = Xor(a, a.Length - 1);
            return a;
        }

        /// <summary>The 6-byte status answer: 0x90, pid, parameter, 0, status, checksum.</summary>
        private static List<byte[]> Status(byte pid, byte param, byte status)
        {
            return Lines(Checksummed(pid, param, 0x00, status));
        }

        private List<byte[]> Mode01(byte[] req)
        {
            if (req.Length < 2) return NotSupported(0x01);
            Engine e = Engine.At(Seconds);
            byte pid = req[1];
            switch (pid)
            {
                case 0x00: return Lines(new byte[] { 0x41, 0x00, 0xBE, 0x3E, 0xB8, 0x11 });
                case 0x01:
                    // MIL on and the number of stored codes, then the monitor bytes.
                    byte a = (byte)((ErrorCodes.Count > 0 ? 0x80 : 0x00) | Math.Min(ErrorCodes.Count, 0x7F));
                    return Lines(new byte[] { 0x41, 0x01, a, 0x07, 0x65, 0x00 });
                case 0x04: return Lines(new byte[] { 0x41, 0x04, (byte)(e.Load * 255) });
                case 0x05: return Lines(new byte[] { 0x41, 0x05, (byte)(e.CoolantC + 40) });
                case 0x06: return Lines(new byte[] { 0x41, 0x06, e.ShortTermTrim });
                case 0x07: return Lines(new byte[] { 0x41, 0x07, (byte)(LongTermTrims[0] >> 8) });
                case 0x0B: return Lines(new byte[] { 0x41, 0x0B, (byte)e.MapKpa });
                case 0x0C:
                    // The program's rpm check wants 6 bytes.
                    int quarterRpm = (int)(e.Rpm * 4);
                    return Lines(new byte[] { 0x41, 0x0C, (byte)(quarterRpm >> 8), (byte)quarterRpm, 0x00, 0x00 });
                case 0x0D: return Lines(new byte[] { 0x41, 0x0D, (byte)e.SpeedKmh });
                case 0x0E: return Lines(new byte[] { 0x41, 0x0E, (byte)((e.IgnitionDeg + 64) * 2) });
                case 0x0F: return Lines(new byte[] { 0x41, 0x0F, (byte)(e.AirTempC + 40) });
                case 0x11: return Lines(new byte[] { 0x41, 0x11, (byte)(e.Throttle * 255) });
                case 0x1C: return Lines(new byte[] { 0x41, 0x1C, 0x06 });
                case 0x20: return Lines(new byte[] { 0x41, 0x20, 0x00, 0x00, 0x00, 0x00 });
                default: return NotSupported(0x01);
            }
        }

        private List<byte[]> Mode03()
        {
            List<byte> a = new List<byte> { 0x43 };
            foreach (byte[] code in ErrorCodes)
            {
                a.Add(code[6]);
                a.Add(code[7]);
            }
            while (a.Count < 7 || (a.Count - 1) % 6 != 0) a.Add(0x00);
            return Lines(a.ToArray());
        }

        private List<byte[]> Mode09(byte[] req)
        {
            if (req.Length < 2) return NotSupported(0x09);
            if (req[1] == 0x00)
                return Lines(new byte[] { 0x49, 0x00, 0x01, 0x54, 0x00, 0x00, 0x00 });
            if (req[1] != 0x02)
                return NotSupported(0x09);
            // Five frames "49 02 0N" + four VIN bytes.
            List<byte[]> lines = new List<byte[]>();
            for (int n = 0; n < 5; n++)
                lines.Add(new byte[] { 0x49, 0x02, (byte)(n + 1), Vin[n * 4], Vin[n * 4 + 1], Vin[n * 4 + 2], Vin[n * 4 + 3] });
            return lines;
        }

        private List<byte[]> Mode12(byte[] req)
        {
            // "12 NN 00": stored code NN, or one with a zero code when there are no more.
            int nn = req.Length > 1 ? req[1] : 0;
            byte[] a;
            if (nn < ErrorCodes.Count)
                a = (byte[])ErrorCodes[nn].Clone();
            else
                a = new byte[88];
            a[0] = 0x52;
            a[1] = (byte)nn;
            return Lines(a);
        }

        private List<byte[]> Mode1A(byte[] req)
        {
            if (req.Length < 2 || req[1] != 0x90) return NotSupported(0x1A);
            byte[] a = new byte[19];
            a[0] = 0x5A;
            a[1] = 0x90;
            Array.Copy(Vin, 3, a, 2, 17);
            return Lines(a);
        }

        private List<byte[]> Mode21(byte[] req)
        {
            if (req.Length < 2 || req[1] != 0x01) return NotSupported(0x21);
            return Lines(Tech2Row(Engine.At(Seconds)));
        }

        private List<byte[]> Mode30(byte[] req)
        {
            if (req.Length < 3 || req[1] != 0x28) return NotSupported(0x30);
            switch (req[2])
            {
                case 0x02:
                    // 69 bytes: 70 28 02, 24 bytes of short term trims, then the 21 long term
                    // trims as words from byte 27 on.
                    byte[] a = new byte[69];
                    a[0] = 0x70;
                    a[1] = 0x28;
                    a[2] = 0x02;
                    Engine e = Engine.At(Seconds);
                    for (int i = 3; i < 27; i++) a[i] = e.ShortTermTrim;
                    for (int i = 0; i < LongTermTrims.Length; i++)
                    {
                        a[27 + i * 2] = (byte)(LongTermTrims[i] >> 8);
                        a[28 + i * 2] = (byte)LongTermTrims[i];
                    }
                    return Lines(a);
                case 0x04:
                    for (int i = 0; i < LongTermTrims.Length; i++) LongTermTrims[i] = 0x8000;
                    m_Dirty = true;
                    return Lines(new byte[] { 0x70, 0x28, 0x04, 0x00 });
                default:
                    return NotSupported(0x30);
            }
        }

        private List<byte[]> Mode50(byte[] req)
        {
            if (req.Length < 2) return NotSupported(0x50);
            byte pid = req[1];
            // Most 50xx requests end in the XOR of the bytes before; the cell and RAM writes, the
            // sector read and the live row do not.
            bool hasChecksum = req.Length >= 3 && Xor(req, req.Length - 1) == req[req.Length - 1];
            int paramCount = req.Length - 2 - (hasChecksum ? 1 : 0);
            byte param = paramCount > 0 ? req[2] : (byte)0;

            switch (pid)
            {
                case 0x01:  // software version
                    return Lines(Checksummed(0x01, (byte)(BuildNr >> 8), (byte)BuildNr, (byte)FunctionalityNr, (byte)TableConfigNr));

                case 0x02:  // state: flash tables in place, RAM enabled, RAM modified, logging mode, MIL mode
                    return Lines(Checksummed(0x02, FlashTablesInPlace, RamTablesEnabled,
                                             (byte)(RamTablesModified() ? 1 : 0), (byte)LoggingMode, (byte)MilMode));

                case 0x04:  // pairing state
                    return Lines(Checksummed(0x04, PairState));

                case 0x0A:
                {
                    // The identity challenge. The answer has the right form but its content is
                    // random: this stand-in never proves a licensed identity.
                    byte[] r = new byte[8];
                    m_Random.NextBytes(r);
                    return Lines(Checksummed(0x0A, r));
                }

                case 0x0B:  // OBD interface unlock
                    return Lines(Checksummed(0x0B, 0x00));

                case 0x8F:  // extra functionality unlock
                    return Lines(Checksummed(0x8F, 0x00));

                case 0x16:  // read "5016 AAAAAAAA NN" bytes of the address space
                {
                    if (req.Length < 7) return NotSupported(0x50);
                    int addr = (req[4] << 8) | req[5];
                    int count = Math.Min((int)req[6], 240);
                    byte[] data = new byte[count];
                    for (int i = 0; i < count; i++) data[i] = AddressSpace[(addr + i) & 0xFFFF];
                    return Lines(Checksummed(0x16, data));
                }

                case 0x23:  // write "5023 AAAA DD.." into the address space
                {
                    if (req.Length < 5) return NotSupported(0x50);
                    int addr = (req[2] << 8) | req[3];
                    for (int i = 4; i < req.Length; i++) AddressSpace[(addr + i - 4) & 0xFFFF] = req[i];
                    return Lines(Checksummed(0x23, req[2], req[3], 0x00));
                }

                case 0x24:  // write "5024 TT OOOO VV[VV]" into a table at a byte offset
                {
                    if (req.Length < 6) return NotSupported(0x50);
                    int offset = (req[3] << 8) | req[4];
                    byte status = 0x00;
                    EcuTable t;
                    if (!Tables.TryGetValue(req[2], out t))
                        status = 0x03;  // no such table
                    else if (offset + req.Length - 5 > t.Mem.Length)
                        status = 0x01;  // out of range
                    else
                    {
                        Array.Copy(req, 5, t.Mem, offset, req.Length - 5);
                        m_Dirty = true;
                    }
                    return Lines(Checksummed(0x24, req[2], req[3], req[4], status));
                }

                case 0x30:  // one live data row, also one sample for the internal logger
                {
                    byte[] row = LiveRow(Engine.At(Seconds));
                    LogSample(row);
                    return Lines(row);
                }

                case 0x41:  // programming mode
                    RamTablesEnabled = 0;
                    return Status(0x41, param, 0x00);

                case 0x42:  // copy the RAM tables into FLASH
                    foreach (KeyValuePair<int, EcuTable> kv in Tables)
                    {
                        EcuTable flash;
                        int id = kv.Key;
                        if (id < FirstInternalId && id != ErrorHistoryId && (id % 2) == 0 && Tables.TryGetValue(id - 1, out flash))
                            flash.CopyDataFrom(kv.Value);
                    }
                    m_Dirty = true;
                    return Status(0x42, param, 0x00);

                case 0x43:
                {
                    if (req.Length < 4)
                    {
                        // "5043 TT" without a checksum: an acknowledgement with status 0.
                        return Status(0x43, param, 0x00);
                    }
                    // "5043 TT CS": the table row by row, then the end line with row 0.
                    List<byte[]> lines = new List<byte[]>();
                    EcuTable t;
                    if (Tables.TryGetValue(req[2], out t))
                    {
                        int rowBytes = t.Cols * t.BytesPerCell;
                        for (int r = 0; r < t.Rows; r++)
                        {
                            byte[] data = new byte[rowBytes + 2];
                            data[0] = req[2];
                            data[1] = (byte)(r + 1);
                            Array.Copy(t.Mem, EcuTable.HeaderSize + r * rowBytes, data, 2, rowBytes);
                            lines.Add(Checksummed(0x43, data));
                        }
                    }
                    lines.Add(Checksummed(0x43, req[2], 0x00));
                    return lines;
                }

                case 0x50:  // clear the internal logged data
                    foreach (KeyValuePair<int, EcuTable> kv in Tables)
                        if (kv.Key >= FirstInternalId) kv.Value.ClearData();
                    m_Dirty = true;
                    return Status(0x50, param, 0x00);

                case 0x51:  // internal logging mode
                    if (paramCount < 1 || param > 3) return Status(0x51, param, 0x01);
                    LoggingMode = param;
                    if (LoggingMode == 2) RecordPowerRun();
                    m_Dirty = true;
                    return Status(0x51, param, 0x00);

                case 0x52:  // alternative MIL mode
                    if (paramCount < 1 || param > 4) return Status(0x52, param, 0x01);
                    MilMode = param;
                    m_Dirty = true;
                    return Status(0x52, param, 0x00);

                case 0x53:
                {
                    // Injector test: 11 bytes, 90 53 sub, seconds left * 128, 0, 0, battery,
                    // MAP, coolant, checksum.
                    Engine e = Engine.At(Seconds);
                    int left = param == 0x03 ? 10 * 128 : 0;
                    return Lines(Checksummed(0x53, param, (byte)(left >> 8), (byte)left, 0x00, 0x00,
                                             (byte)(e.BatteryV * 10), (byte)e.MapKpa, (byte)(e.CoolantC + 40)));
                }

                default:
                    return NotSupported(0x50);
            }
        }

        private double Seconds { get { return m_Clock.Elapsed.TotalSeconds; } }

        /// <summary>
        /// The live row of "5030 04 00 03 00": 76 bytes, 77 from table configuration 5 on, at the
        /// positions ObdLogging.GetConvertedDataRow reads (its index minus one, index 0 there
        /// being the timestamp).
        /// </summary>
        private byte[] LiveRow(Engine e)
        {
            byte[] a = new byte[TableConfigNr >= 5 ? 77 : 76];
            int quarterRpm = (int)(e.Rpm * 4);
            bool idle = e.Rpm < 1100;
            double rpmFrac = Math.Min(e.Rpm / 6000.0, 1.0);
            int pedal = (int)(e.Throttle * 252);
            a[0] = 0x90;
            a[1] = 0x30;
            a[2] = (byte)(quarterRpm >> 8);
            a[3] = (byte)quarterRpm;
            a[4] = (byte)(e.BatteryV * 10);
            a[5] = (byte)e.SpeedKmh;
            a[6] = (byte)(e.CoolantC + 40);
            a[7] = (byte)(e.AirTempC + 40);
            a[8] = (byte)e.MapKpa;
            a[9] = (byte)pedal;
            a[10] = (byte)(e.Throttle * 255);
            a[11] = 0x00;                               // EGR set point
            a[12] = 0x00;                               // EGR feedback
            a[13] = (byte)((e.IgnitionDeg + 64) * 2);
            a[14] = (byte)(e.LambdaV * 200);
            a[15] = (byte)((0.9 - e.LambdaV + 0.1) * 200);
            a[16] = e.ShortTermTrim;
            a[17] = (byte)(LongTermTrims[0] >> 8);
            a[18] = (byte)(rpmFrac * 16);               // fuel trim index
            a[19] = (byte)(e.Load * 255);
            a[20] = 0x01;                               // dynamic injector factor
            a[21] = 0x00;
            a[22] = 0x02;                               // fuel system: closed loop
            a[23] = (byte)ErrorCodes.Count;
            a[24] = 0x00;                               // tank ventilation
            a[25] = 147;                                // commanded AFR 14.7
            a[26] = 0x00;                               // knock retard total
            a[27] = 68;                                 // commanded idle rpm 850
            a[28] = 0x00;                               // misfires
            a[29] = (byte)(0x01 | 0x02 | 0x08 | 0x10 | (e.CoolantC > 95 ? 0x20 : 0)); // relays, heaters, fan
            a[30] = 0x00;                               // fly map delta
            a[31] = (byte)(idle ? 0 : 1 + (int)(e.SpeedKmh / 30));
            a[32] = (byte)(rpmFrac * 4 * 36);           // large fuel X
            a[33] = (byte)(e.Load * 8 * 19);            // large fuel Y
            a[34] = (byte)(rpmFrac * 16 * 15);          // fuel lambda 1 X
            a[35] = (byte)(e.Load * 16 * 15);           // fuel lambda 1 Y
            a[36] = (byte)(rpmFrac * 4 * 36);           // large ignition X
            a[37] = (byte)(e.Load * 8 * 19);            // large ignition Y
            a[38] = (byte)(rpmFrac * 16 * 15);          // ignition correction X
            a[39] = (byte)(e.Load * 16 * 15);           // ignition correction Y
            a[40] = (byte)(48 + e.Load * 16 * 12);      // ignition air temp X
            a[41] = (byte)(24 + (e.AirTempC + 40) / 200.0 * 16 * 14); // ignition air temp Y
            a[42] = (byte)(rpmFrac * 16 * 15);          // fuel AFR X
            a[43] = (byte)(e.Load * 16 * 10);           // fuel AFR Y
            a[44] = (byte)(64 + Math.Min(e.Rpm, 1600) / 1600.0 * 16 * 11); // idling fuel X
            a[45] = (byte)(e.Load * 16 * 15);           // idling fuel Y
            a[48] = (byte)(e.Rising * 16 * 15);         // transient throttle delta
            a[49] = (byte)(e.Rising * 16 * 15);         // transient MAP delta
            a[50] = (byte)(e.Throttle * 16 * 15);       // transient throttle position
            a[51] = (byte)(e.Rising > 0 ? 1 : 0);       // transient MAP duration
            a[52] = (byte)(0x10 | (e.Rising > 0 ? 0x0F : 0));             // transient and pedal tables used
            a[53] = (byte)(idle ? 0x40 | 0x10 : 0x01 | 0x04 | 0x10 | 0x20); // fuel and ignition tables used
            a[54] = (byte)pedal;                        // throttle response index
            a[55] = (byte)(50 * (0.5 + 4 * e.Throttle));    // pedal potentiometers (V * 50)
            a[56] = (byte)(50 * (0.25 + 2 * e.Throttle));
            a[57] = (byte)(50 * (0.5 + 4 * e.Throttle));    // throttle fly potentiometers
            a[58] = (byte)(50 * (4.5 - 4 * e.Throttle));
            a[59] = (byte)(50 * e.MapKpa / 250.0 * 5);      // MAP sensor voltage
            a[60] = (byte)(50 * 2.1);                       // air temp sensor voltage
            a[61] = (byte)(50 * (4.5 - e.CoolantC / 30.0)); // coolant sensor voltage
            a[66] = (byte)(50 * 0.4);                       // knock sensor voltage
            a[67] = (byte)(50 * e.MapKpa / 250.0 * 5);      // fake MAP voltage
            a[68] = (byte)(e.LambdaV > 0.45 ? 140 : 155);   // ECU calculated AFR
            int inj = (int)(e.InjectorMs / 0.00512);
            a[69] = (byte)(inj >> 8);
            a[70] = (byte)inj;
            a[71] = (byte)(Math.Min(e.Rpm, 2000) / 2000.0 * 16 * 15);  // idling ignition X
            if (a.Length > 76)
                a[76] = 0x10;                               // short pulse width adder
            return a;
        }

        /// <summary>
        /// The internal logger: in closed loop logging (mode 1) and ignition and knock logging
        /// (mode 3) every live row counts one sample in table 240 at the cell of its fuel lambda 1
        /// axes and adds its readings to the slots, each a total over the last 255 samples: in
        /// mode 1 the short term fuel trim (241), lambda voltage (242) and knock input (243), in
        /// mode 3 the ignition advance (241), knock input (242) and EGR input (243).
        /// </summary>
        private void LogSample(byte[] liveRow)
        {
            EcuTable count;
            if ((LoggingMode != 1 && LoggingMode != 3) || !Tables.TryGetValue(240, out count))
                return;
            int row = Math.Min(liveRow[35] / 16, count.Rows - 1);
            int col = Math.Min(liveRow[34] / 16, count.Cols - 1);
            long n = count.Get(row, col);
            // The knock sensor voltage (20 mV a count) in the logger's knock input counts of 5/57.5 V.
            int knock = (int)Math.Round(liveRow[66] / 50.0 * 57.5 / 5);
            int[] samples = LoggingMode == 1
                ? new int[] { liveRow[16], liveRow[14], knock }
                : new int[] { liveRow[13], knock, liveRow[12] };
            for (int i = 0; i < samples.Length; i++)
            {
                EcuTable slot;
                if (Tables.TryGetValue(241 + i, out slot))
                    Accumulate(slot, row, col, n, samples[i]);
            }
            count.Set(row, col, Math.Min(n + 1, MaxCell(count)));
            m_Dirty = true;
        }

        /// <summary>
        /// Power measurement (mode 2): the next full throttle pull, which this stand-in makes at
        /// once, is recorded in table 248 as ViewPowerMeasurement reads it: gear, intake air and
        /// coolant temperature (+40), then 7-byte samples at 64 a second (rpm * 4 as a word, EGR
        /// feedback, ignition, lambda, knock, MAP). Second gear, 1500 to 6000 rpm.
        /// </summary>
        private void RecordPowerRun()
        {
            EcuTable t;
            if (!Tables.TryGetValue(248, out t)) return;
            int samples = (t.Rows * t.Cols - 3) / 7;
            List<byte> run = new List<byte> { 2, 25 + 40, 90 + 40 };
            for (int s = 0; s < samples; s++)
            {
                int quarterRpm = (1500 + 4500 * s / samples) * 4;
                run.AddRange(new byte[] { (byte)(quarterRpm >> 8), (byte)quarterRpm, 0, (30 + 64) * 2, 180, 0, 100 });
            }
            for (int i = 0; i < run.Count; i++)
                t.Set(i / t.Cols, i % t.Cols, run[i]);
        }

        private static void Accumulate(EcuTable t, int row, int col, long samples, int value)
        {
            if (row >= t.Rows || col >= t.Cols) return;
            long sum = t.Get(row, col);
            sum = samples >= 255 ? sum - sum / 255 + value : sum + value;
            t.Set(row, col, Math.Min(sum, MaxCell(t)));
        }

        private static long MaxCell(EcuTable t)
        {
            return t.BytesPerCell >= 4 ? 0xFFFFFFFFL : (1L << (8 * t.BytesPerCell)) - 1;
        }

        /// <summary>
        /// The 230-byte "2101" row, with the values at the positions ObdLogging maps a Tech2 row
        /// from.
        /// </summary>
        private byte[] Tech2Row(Engine e)
        {
            byte[] a = new byte[230];
            int quarterRpm = (int)(e.Rpm * 4);
            a[0] = 0x61;
            a[1] = 0x01;
            a[2] = (byte)(quarterRpm >> 8);
            a[3] = (byte)quarterRpm;
            a[33] = (byte)(e.BatteryV * 10);
            a[34] = (byte)e.SpeedKmh;
            a[35] = (byte)(e.CoolantC + 40);
            a[36] = (byte)e.MapKpa;
            a[38] = (byte)(e.Throttle * 255);
            a[40] = (byte)(50 * (0.5 + 4 * e.Throttle));
            a[41] = (byte)(e.Throttle * 255);
            a[42] = (byte)(e.Throttle * 255);
            a[49] = (byte)((e.IgnitionDeg + 64) * 2);
            a[50] = (byte)(e.LambdaV * 200);
            a[51] = (byte)((1.0 - e.LambdaV) * 200);
            a[53] = (byte)(LongTermTrims[0] >> 8);
            a[54] = e.ShortTermTrim;
            a[55] = 0x80;
            a[57] = (byte)(e.Load * 255);
            a[59] = 0x80;
            a[60] = 0x02;
            a[74] = 147;
            a[84] = 68;
            a[90] = (byte)(50 * 0.4);
            return a;
        }

        /// <summary>
        /// A simulated engine: it warms up and runs a 20 second cycle from idle to 4250 rpm and
        /// back, so every live reading moves with time.
        /// </summary>
        private struct Engine
        {
            public double Rpm, Load, Throttle, MapKpa, CoolantC, AirTempC, BatteryV, SpeedKmh;
            public double IgnitionDeg, LambdaV, InjectorMs, Rising;
            public byte ShortTermTrim;

            public static Engine At(double t)
            {
                Engine e = new Engine();
                double phase = t * 2 * Math.PI / 20.0;
                e.Load = (1 - Math.Cos(phase)) / 2;
                e.Rising = Math.Sin(phase) > 0.2 ? Math.Sin(phase) : 0;
                e.Throttle = e.Load;
                e.Rpm = 850 + 3400 * e.Load;
                e.MapKpa = 30 + 70 * e.Load;
                e.CoolantC = 90 - 70 * Math.Exp(-t / 60.0);
                e.AirTempC = 25 + 5 * e.Load;
                e.BatteryV = 14.1;
                e.SpeedKmh = 120 * e.Load;
                e.IgnitionDeg = 10 + 20 * e.Load;
                e.LambdaV = 0.45 + 0.4 * Math.Sin(t * 7);
                e.InjectorMs = 1.5 + 8 * e.Load;
                e.ShortTermTrim = (byte)(128 + 8 * Math.Sin(t * 3));
                return e;
            }
        }
    }
}
