// Stand-in for the ELM327-style serial OBD adapter and the engine controller (ECU) behind it,
// a device these machines lack. It answers the adapter and ECU requests that PeldaRo sends
// (src/ObdComm.cs and the Model), holding the ECU's table memory in RAM, loaded at start from a
// .smp map file in the program's own format.
//
// It talks on stdin/stdout; socat puts it on a pseudo-terminal:
//   socat pty,link=/tmp/ecu0,raw,echo=0 EXEC:"mono stubs/ecu/bin/EcuStandIn.exe map.smp"
// and the program's ComPort setting points at /tmp/ecu0 (Mono needs stubs/pty's LD_PRELOAD
// shim to open a pseudo-terminal as a serial port).
//
// Usage: EcuStandIn.exe <map.smp> [--log <file>] [--dump <file>]
//   --log  appends every request line received (as sent, without the CR) to <file>.
//   --dump writes the ECU memory as a .smp file to <file> after every request that changes
//          it and at end of input.
namespace EcuStandIn
{
    using System;
    using System.IO;
    using System.Text;

    internal static class Program
    {
        private static Stream s_Out;

        private static int Main(string[] args)
        {
            string mapFile = null, logFile = null, dumpFile = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--log" && i + 1 < args.Length) logFile = args[++i];
                else if (args[i] == "--dump" && i + 1 < args.Length) dumpFile = args[++i];
                else if (mapFile == null && !args[i].StartsWith("--")) mapFile = args[i];
                else
                {
                    Console.Error.WriteLine("usage: EcuStandIn.exe <map.smp> [--log <file>] [--dump <file>]");
                    return 2;
                }
            }

            Ecu ecu = new Ecu();
            if (mapFile != null)
            {
                try { MapFile.Load(mapFile, ecu); }
                catch (Exception e)
                {
                    Console.Error.WriteLine("EcuStandIn: cannot read map " + mapFile + ": " + e.Message);
                    return 1;
                }
            }
            ecu.CompleteMemory();
            ecu.DumpFile = dumpFile;
            ecu.Dump();

            Adapter adapter = new Adapter(ecu);
            Stream input = Console.OpenStandardInput();
            s_Out = Console.OpenStandardOutput();
            StreamWriter log = logFile != null ? new StreamWriter(logFile, true, Encoding.ASCII) : null;

            // The adapter has no line discipline: bytes are read as they come and a request ends
            // at CR. LF and NUL are dropped.
            byte[] buffer = new byte[512];
            StringBuilder line = new StringBuilder();
            for (;;)
            {
                int n = input.Read(buffer, 0, buffer.Length);
                if (n <= 0) break;
                for (int i = 0; i < n; i++)
                {
                    char c = (char)buffer[i];
                    if (c == '\r')
                    {
                        string request = line.ToString();
                        line.Length = 0;
                        if (request.Trim().Length == 0) continue;
                        if (log != null)
                        {
                            log.WriteLine(request);
                            log.Flush();
                        }
                        Send(adapter.Handle(request));
                    }
                    else if (c != '\n' && c != '\0')
                    {
                        line.Append(c);
                    }
                }
            }

            ecu.Dump();
            if (log != null) log.Close();
            return 0;
        }

        private static void Send(string answer)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(answer);
            s_Out.Write(bytes, 0, bytes.Length);
            s_Out.Flush();
        }
    }

    /// <summary>
    /// The ELM327 side: AT commands, ELMv13's response-count digit, and the framing of ECU answers
    /// (each line "XX XX ... \r\n", then the '>' prompt). No echo.
    /// </summary>
    internal class Adapter
    {
        private readonly Ecu m_Ecu;

        public Adapter(Ecu ecu)
        {
            m_Ecu = ecu;
        }

        public string Handle(string request)
        {
            string cmd = request.Replace(" ", "").Replace("\t", "").ToUpperInvariant();

            if (cmd.StartsWith("AT"))
                return AtCommand(cmd.Substring(2)) + "\r\n>";

            foreach (char c in cmd)
            {
                if (!Uri.IsHexDigit(c))
                    return "?\r\n>";
            }
            // ELMv13 fast commands carry one trailing digit, the number of responses to wait
            // for: an odd number of hex digits means it is there.
            if ((cmd.Length % 2) == 1)
                cmd = cmd.Substring(0, cmd.Length - 1);
            if (cmd.Length < 2)
                return "?\r\n>";

            byte[] req = new byte[cmd.Length / 2];
            for (int i = 0; i < req.Length; i++)
                req[i] = Convert.ToByte(cmd.Substring(i * 2, 2), 16);

            StringBuilder sb = new StringBuilder();
            foreach (byte[] answerLine in m_Ecu.Handle(req))
            {
                foreach (byte b in answerLine)
                    sb.Append(b.ToString("X2")).Append(' ');
                sb.Append("\r\n");
            }
            if (sb.Length == 0)
                sb.Append("NO DATA\r\n");
            return sb.Append('>').ToString();
        }

        private string AtCommand(string at)
        {
            switch (at)
            {
                case "Z":
                case "WS":
                    return "ELM327 v1.5";
                case "I":
                    return "ELM327 v1.5";
                case "RV":
                    return "14.1V";
                case "DP":
                    return "ISO 14230-4 (KWP FAST)";
                case "DPN":
                    return "5";
                case "@1":
                    return "OBDII to RS232 Interpreter";
                default:
                    // Every other setting (SP5, H0, E0, L1, AL, PPS, ...) is taken as it is.
                    return "OK";
            }
        }
    }
}
