// Stand-in for a Dreamkas fiscal register, a device that is not here. It serves the Dreamkas wire
// contract that the Dreamkas driver keeps on 127.0.0.1 and keeps the state its answers need: shift, open
// document, receipt/shift/document numbers, cash, settings tables, FN and registration data, the
// fiscal documents' TLVs, counters and marking-code checks. Nothing is answered from a script:
// every number, sum and document field comes from the commands received.
// Layout chosen here and in the driver: table 1 index f = characters per line in
// font f, table 2 index 0 = printable width in dots; 4Bh prints a raster (bytes per row, rows,
// hex); 41h prints a barcode (type, text); 32h cancels the open document; 00h [5] = type of the
// open document (0 = none).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NordeTo.Stubs
{
    public class DreamkasStub : IDisposable
    {
        public class ReceivedCommand
        {
            public int Command;
            public string[] Fields;
        }

        public class FiscalDocument
        {
            public int Number;
            public int Type;
            public DateTime Date;
            public uint FiscalSign;
            public decimal Total;
            public List<KeyValuePair<int, byte[]>> Tlv = new List<KeyValuePair<int, byte[]>>();
        }

        class Line
        {
            public string Name;
            public decimal Quantity, Price, Sum;
            public int Tax;
        }

        class OpenDocument
        {
            public int Type;            // 1 slip, 2 sale, 3 sale return, 4 deposit, 5 payment, 6 buy, 7 buy return
            public bool Correction;
            public List<Line> Lines = new List<Line>();
            public Dictionary<int, decimal> Payments = new Dictionary<int, decimal>();
            public decimal Amount;      // 48h: deposited or paid out cash
            public List<string> MarkingCodes = new List<string>();
        }

        class DeviceError : Exception
        {
            public string Code;
            public DeviceError(string code) { Code = code; }
        }

        const byte STX = 0x02, ETX = 0x03, FS = 0x1C;
        static readonly Encoding Cp866;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static DreamkasStub()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Cp866 = Encoding.GetEncoding(866);
        }

        readonly object sync = new object();
        readonly TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();
        volatile bool stopped;

        // ---- test hooks ----
        public int Port { get; }
        /// <summary>FFD version to emulate: 1 = 1.0, 2 = 1.05, 3 = 1.1, 4 = 1.2.</summary>
        public int FfdVersion { get; set; } = 4;
        /// <summary>Fault bits answered in 00h [3].</summary>
        public int FatalBits { get; set; }
        public bool PaperOut { get; set; }
        readonly List<ReceivedCommand> received = new List<ReceivedCommand>();
        readonly Dictionary<int, string> failNext = new Dictionary<int, string>();

        // ---- device state ----
        TimeSpan clockShift = TimeSpan.Zero;
        bool startDone;
        bool shiftOpen;
        DateTime shiftOpened;
        int shiftReceipts;
        int allDocuments;
        int ofdSentUpTo;
        int fnPhase = 3;
        int taxMask = 3, modes = 32, additionalModes = 2;
        OpenDocument open;
        FiscalDocument selected;
        string[] lastCheck;
        string lastCheckCode;
        readonly List<string> acceptedCodes = new List<string>();
        readonly Dictionary<string, string> tables = new Dictionary<string, string>();
        readonly Dictionary<int, FiscalDocument> archive = new Dictionary<int, FiscalDocument>();
        // [scope: 0 shift, 1 total][receipt type 1..4 - 1][count, sum, cash, electronic, advance,
        // credit, provision, six sums by tax index, corrections count, corrections sum]
        readonly decimal[,,] counters = new decimal[2, 4, 15];

        public int ShiftNumber { get; private set; }
        public int ReceiptNumber { get; private set; }
        public int DocumentNumber { get; private set; }
        public decimal CashBalance { get; private set; }
        public int DrawerOpens { get; private set; }
        public string FnNumber { get; } = "9999078902004519";
        public string RegNumber { get; private set; } = "0000000001012345";
        public string Inn { get; private set; } = "7700000000";
        /// <summary>
        /// Nothing reaches paper. Every text line, raster and barcode that a register would print
        /// is only added to this list as a string, so the list is the only record of the printed
        /// output.
        /// </summary>
        public List<string> Printed { get; } = new List<string>();

        public DreamkasStub(int port)
        {
            int[] widths = { 48, 64, 48, 48, 64, 48, 48, 48 };
            for (int f = 0; f < 8; f++) tables["1/" + f] = widths[f].ToString(Inv);
            tables["2/0"] = "576";
            foreach (int t in new[] { 70, 71, 77, 78, 81, 82, 83, 85 }) tables[t + "/0"] = "";
            for (int i = 0; i < 4; i++) tables["30/" + i] = "";
            for (int i = 0; i < 10; i++) tables["52/" + i] = "";
            tables["83/0"] = "www.nalog.gov.ru";
            tables["77/0"] = "ofd.example";
            tables["78/0"] = "7777";
            // The register comes out of the box registered, a month ago.
            AddDocument(1, Now().AddDays(-30), 0, 0, d =>
            {
                AddTlv(d, 1018, Cp866.GetBytes(Inn.PadRight(12)));
                AddTlv(d, 1037, Cp866.GetBytes(RegNumber.PadRight(20)));
                AddTlv(d, 1062, new[] { (byte)taxMask });
            });
            ofdSentUpTo = DocumentNumber;

            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "DreamkasStub" }.Start();
        }

        public List<ReceivedCommand> Received { get { lock (sync) return received.ToList(); } }

        /// <summary>The next call of Command answers ErrorCode (2 hex digits) and changes nothing.</summary>
        public void FailNext(int Command, string ErrorCode)
        {
            lock (sync) failNext[Command] = ErrorCode;
        }

        /// <summary>Makes the shift run over 24 hours (opening one first if none is open).</summary>
        public void MakeShiftOver24Hours()
        {
            lock (sync)
            {
                if (!shiftOpen) OpenShift();
                shiftOpened = Now().AddHours(-25);
            }
        }

        public string GetTable(int Table, int Index) { lock (sync) return tables[Table + "/" + Index]; }
        public void SetTable(int Table, int Index, string Value) { lock (sync) tables[Table + "/" + Index] = Value; }
        public FiscalDocument GetDocument(int Number) { lock (sync) return archive[Number]; }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            lock (sync) foreach (var c in clients) c.Close();
        }

        void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch { return; }
                lock (sync) clients.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient c)
        {
            try
            {
                var s = c.GetStream();
                var frame = new List<byte>();
                while (!stopped)
                {
                    int b = s.ReadByte();
                    if (b < 0) break;
                    if (b == STX) { frame.Clear(); frame.Add(STX); continue; }
                    if (frame.Count == 0) continue;
                    frame.Add((byte)b);
                    int etx = frame.IndexOf(ETX);
                    if (etx < 0 || frame.Count < etx + 3) continue;
                    byte[] answer = Process(frame.ToArray(), etx);
                    frame.Clear();
                    if (answer != null) s.Write(answer, 0, answer.Length);
                }
            }
            catch { }
            finally { c.Close(); }
        }

        static byte Crc(byte[] buf, int from, int to)
        {
            byte crc = 0;
            for (int i = from; i <= to; i++) crc ^= buf[i];
            return crc;
        }

        byte[] Process(byte[] f, int etx)
        {
            string crcText = Encoding.ASCII.GetString(f, etx + 1, 2);
            if (etx < 8 || Crc(f, 1, etx).ToString("X2") != crcText.ToUpperInvariant())
            {
                Console.Error.WriteLine("dreamkas stand-in: frame with a bad CRC or too short dropped");
                return null;
            }
            string password = Encoding.ASCII.GetString(f, 1, 4);
            byte id = f[5];
            int cmd = int.Parse(Encoding.ASCII.GetString(f, 6, 2), NumberStyles.HexNumber);
            string body = Cp866.GetString(f, 8, etx - 8);
            var fields = body.Split((char)FS).ToList();
            if (fields.Count > 0 && body.EndsWith((char)FS)) fields.RemoveAt(fields.Count - 1);
            if (body == "") fields.Clear();

            string code = "00";
            string[] answer = new string[0];
            lock (sync)
            {
                received.Add(new ReceivedCommand { Command = cmd, Fields = fields.ToArray() });
                if (failNext.TryGetValue(cmd, out string forced))
                {
                    failNext.Remove(cmd);
                    code = forced;
                }
                else if (password != "PIRI")
                    code = "01";
                else
                {
                    try { answer = Handle(cmd, fields.ToArray()); }
                    catch (DeviceError e) { code = e.Code; answer = new string[0]; }
                    catch (FormatException) { code = "03"; answer = new string[0]; }
                    catch (OverflowException) { code = "03"; answer = new string[0]; }
                }
            }
            var o = new List<byte> { STX, id };
            o.AddRange(Encoding.ASCII.GetBytes(cmd.ToString("X2") + code));
            foreach (string a in answer) { o.AddRange(Cp866.GetBytes(a ?? "")); o.Add(FS); }
            o.Add(ETX);
            byte[] arr = o.ToArray();
            o.AddRange(Encoding.ASCII.GetBytes(Crc(arr, 1, arr.Length - 1).ToString("X2")));
            return o.ToArray();
        }

        // ---- helpers ----
        DateTime Now() { return DateTime.Now + clockShift; }
        bool Over24() { return shiftOpen && Now() - shiftOpened > TimeSpan.FromHours(24); }
        static string F(string[] f, int i) { return i < f.Length ? f[i] : ""; }
        static decimal Dec(string s) { return s == "" ? 0 : decimal.Parse(s, NumberStyles.Number, Inv); }
        static int Int(string s) { return s == "" ? 0 : int.Parse(s, Inv); }
        static string Str(decimal d) { return d.ToString("0.00", Inv); }
        static void Need(bool ok, string code) { if (!ok) throw new DeviceError(code); }
        static bool IsReceipt(int t) { return t == 2 || t == 3 || t == 6 || t == 7; }

        static DateTime Parse(string date, string time)
        {
            return DateTime.ParseExact(date + time, "ddMMyyHHmmss", Inv);
        }

        static void AddTlv(FiscalDocument d, int tag, byte[] value)
        {
            d.Tlv.Add(new KeyValuePair<int, byte[]>(tag, value));
        }

        static byte[] Le(ulong v, int len)
        {
            var b = new byte[len];
            for (int i = 0; i < len; i++) b[i] = (byte)(v >> (8 * i));
            return b;
        }

        static byte[] Vln(decimal sum)
        {
            ulong k = (ulong)Math.Round(sum * 100);
            int len = 1;
            while (len < 8 && (k >> (8 * len)) != 0) len++;
            return Le(k, len);
        }

        // Every fiscal document gets a number, its date, the FN number, and a fiscal sign computed
        // (FNV-1a) over all its other TLVs.
        FiscalDocument AddDocument(int type, DateTime date, decimal total, int sign, Action<FiscalDocument> more)
        {
            var d = new FiscalDocument { Number = ++DocumentNumber, Type = type, Date = date, Total = total };
            AddTlv(d, 1012, Le((ulong)(date - new DateTime(1970, 1, 1)).TotalSeconds, 4));
            AddTlv(d, 1040, Le((ulong)d.Number, 4));
            AddTlv(d, 1041, Encoding.ASCII.GetBytes(FnNumber));
            if (sign != 0)
            {
                AddTlv(d, 1054, new[] { (byte)sign });
                AddTlv(d, 1020, Vln(total));
            }
            more?.Invoke(d);
            // Unlike a real fiscal drive, which makes the fiscal sign with its own cryptographic
            // key, this sign is a plain FNV-1a hash that anyone can recompute from the TLVs above.
            // Only its place in tag 1077 follows the real layout.
            uint h = 2166136261;
            foreach (var t in d.Tlv) foreach (byte b in Le((ulong)t.Key, 2).Concat(t.Value)) h = (h ^ b) * 16777619;
            d.FiscalSign = h;
            AddTlv(d, 1077, new byte[] { 0, 0, (byte)(h >> 24), (byte)(h >> 16), (byte)(h >> 8), (byte)h });
            archive[d.Number] = d;
            return d;
        }

        static string Hex(KeyValuePair<int, byte[]> t)
        {
            return BitConverter.ToString(Le((ulong)t.Key, 2).Concat(Le((ulong)t.Value.Length, 2)).Concat(t.Value).ToArray()).Replace("-", "");
        }

        void OpenShift()
        {
            ShiftNumber++;
            shiftOpen = true;
            shiftOpened = Now();
            shiftReceipts = 0;
            for (int t = 0; t < 4; t++) for (int k = 0; k < 15; k++) counters[0, t, k] = 0;
            AddDocument(2, Now(), 0, 0, d => AddTlv(d, 1038, Le((ulong)ShiftNumber, 4)));
        }

        void CheckWidth(string text, int attr)
        {
            int width = int.Parse(tables["1/" + (attr & 7)], Inv) / ((attr & 0x32) > 0 ? 2 : 1);
            Need(text.Length <= width, "03");
        }

        // Marking code check (79h mode 1): a GS1 code "01" + GTIN-14 + "21" serial, GS "91…", GS "92…".
        // Without that form the FN cannot check it (rejection 8); the FN's answer is positive when the
        // GTIN check digit is right; asked again with the last field 1, the result of the marking
        // system (bits 4, 8) is added on the same rule.
        string[] CheckCode(string code, string status, bool online)
        {
            string[] parts = code.Split('\u001D');
            // The stub checks only the GS1 layout and that groups starting "91" and "92" are
            // present; their contents are never verified. A real fiscal drive checks the code's
            // crypto part with its own keys.
            bool form = code.Length > 18 && code.StartsWith("01") && code.Substring(2, 14).All(char.IsDigit)
                        && code.Substring(16, 2) == "21" && parts.Any(p => p.StartsWith("91")) && parts.Any(p => p.StartsWith("92"));
            int bits = 0, rejection = 0;
            bool good = false;
            if (!form)
                rejection = 8;
            else
            {
                int sum = 0;
                for (int i = 0; i < 13; i++) sum += (code[3 + i] - '0') * (i % 2 == 0 ? 3 : 1);
                good = (10 - sum % 10) % 10 == code[16] - '0';
                bits = 1 | (good ? 2 : 0);
            }
            // With the online flag set, the marking-system bits are filled in at once from the
            // same check-digit result, and no request leaves the process. A real register sends
            // this check to the marking system over the network.
            if (online) bits |= 4 | (good ? 8 : 0);
            return new[] { form ? "1" : "0", bits.ToString(Inv), rejection.ToString(Inv), status, "0", online ? "1" : "0" };
        }

        void Count(int type, bool correction, decimal total, decimal cash, OpenDocument doc)
        {
            for (int s = 0; s < 2; s++)
            {
                int t = new[] { 0, 0, 0, 1, 0, 0, 2, 3 }[type];
                if (correction)
                {
                    counters[s, t, 13]++;
                    counters[s, t, 14] += total;
                    continue;
                }
                counters[s, t, 0]++;
                counters[s, t, 1] += total;
                counters[s, t, 2] += cash;
                int[] kinds = { 1, 13, 14, 15 };
                for (int k = 0; k < 4; k++) counters[s, t, 3 + k] += doc.Payments.TryGetValue(kinds[k], out decimal v) ? v : 0;
                foreach (var l in doc.Lines) counters[s, t, 7 + l.Tax] += l.Sum;
            }
        }

        static int SignOf(int type) { return type == 2 ? 1 : type == 3 ? 2 : type == 6 ? 3 : 4; }

        string[] Handle(int cmd, string[] f)
        {
            switch (cmd)
            {
                case 0x00:
                    return new[] { FatalBits.ToString(Inv), ((startDone ? 0 : 1) | (shiftOpen ? 4 : 0) | (Over24() ? 8 : 0)).ToString(Inv),
                        (open == null ? 0 : open.Type).ToString(Inv) };
                case 0x02:
                    switch (F(f, 0))
                    {
                        case "2": return new[] { "2", "665", "5", "31" };
                        case "4": return new[] { "4", RegNumber };
                        case "7": return new[] { "7", Str(CashBalance) };
                        case "14": return new[] { "14", archive[1].Date.AddMonths(15).ToString("ddMMyy") };
                        case "23": return new[] { "23", taxMask.ToString(Inv), modes.ToString(Inv), additionalModes.ToString(Inv) };
                    }
                    throw new DeviceError("03");
                case 0x03:
                    Need(F(f, 0) == "2", "03");
                    return new[] { "2", ShiftNumber.ToString(Inv), DocumentNumber.ToString(Inv), ReceiptNumber.ToString(Inv) };
                case 0x04:
                    return new[] { (PaperOut ? 2 : 0).ToString(Inv) };
                case 0x10:
                    clockShift = Parse(F(f, 0), F(f, 1)) - DateTime.Now;
                    startDone = true;
                    return new string[0];
                case 0x11:
                    Need(tables.TryGetValue(F(f, 0) + "/" + F(f, 1), out string value), "03");
                    return new[] { value };
                case 0x12:
                    Need(tables.ContainsKey(F(f, 0) + "/" + F(f, 1)), "03");
                    tables[F(f, 0) + "/" + F(f, 1)] = F(f, 2);
                    return new string[0];
                case 0x13:
                    return new[] { Now().ToString("ddMMyy"), Now().ToString("HHmmss") };
                case 0x14:
                    Need(!shiftOpen && open == null, "01");
                    clockShift = Parse(F(f, 0), F(f, 1)) - DateTime.Now;
                    return new string[0];
                case 0x20:
                    Need(open == null, "01");
                    Printed.Add("X-отчет: смена " + ShiftNumber + ", чеков " + shiftReceipts + ", наличных " + Str(CashBalance));
                    allDocuments++;
                    return new string[0];
                case 0x21:
                    Need(shiftOpen && open == null, "01");
                    shiftOpen = false;
                    AddDocument(5, Now(), 0, 0, d => AddTlv(d, 1038, Le((ulong)ShiftNumber, 4)));
                    return new[] { ShiftNumber.ToString(Inv), DocumentNumber.ToString(Inv) };
                case 0x23:
                    Need(!shiftOpen && open == null && startDone && fnPhase == 3, "01");
                    OpenShift();
                    return new[] { ShiftNumber.ToString(Inv), DocumentNumber.ToString(Inv) };
                case 0x24:
                    Need(open != null && IsReceipt(open.Type), "01");
                    return new string[0];
                case 0x30:
                {
                    Need(open == null, "01");
                    int type = Int(F(f, 0)) & 0x7F;
                    Need(type >= 1 && type <= 7, "03");
                    if (type != 1)
                    {
                        Need(shiftOpen && fnPhase == 3, "01");
                        Need(!Over24(), "56");
                    }
                    open = new OpenDocument { Type = type };
                    return new string[0];
                }
                case 0x31:
                    return CloseDocument();
                case 0x32:
                    Need(open != null, "01");
                    open = null;
                    return new string[0];
                case 0x40:
                    Need(open != null && open.Type == 1, "01");
                    CheckWidth(F(f, 0), Int(F(f, 1)));
                    Printed.Add(F(f, 0));
                    return new string[0];
                case 0x42:
                {
                    Need(open != null && IsReceipt(open.Type), "01");
                    var l = new Line { Name = F(f, 0), Quantity = Dec(F(f, 2)), Price = Dec(F(f, 3)), Tax = Int(F(f, 4)) };
                    Need(l.Quantity > 0 && l.Price >= 0 && l.Tax >= 0 && l.Tax <= 5, "03");
                    l.Sum = Math.Round(l.Quantity * l.Price, 2, MidpointRounding.AwayFromZero);
                    // Storno flag 2 takes the storno sum off the line, 4 adds it.
                    if (F(f, 7) == "2") l.Sum -= Dec(F(f, 9));
                    else if (F(f, 7) == "4") l.Sum += Dec(F(f, 9));
                    open.Lines.Add(l);
                    Printed.Add(l.Name + " " + Str(l.Quantity) + " x " + Str(l.Price) + " = " + Str(l.Sum));
                    return new string[0];
                }
                case 0x47:
                {
                    Need(open != null && IsReceipt(open.Type), "01");
                    int kind = Int(F(f, 0));
                    decimal sum = Dec(F(f, 1));
                    Need(new[] { 0, 1, 13, 14, 15 }.Contains(kind) && sum >= 0, "03");
                    open.Payments[kind] = (open.Payments.TryGetValue(kind, out decimal had) ? had : 0) + sum;
                    return new string[0];
                }
                case 0x48:
                {
                    Need(open != null && (open.Type == 4 || open.Type == 5), "01");
                    decimal sum = Dec(F(f, 1));
                    Need(sum > 0, "03");
                    open.Amount += sum;
                    return new string[0];
                }
                case 0x49:
                    Need(open != null, "01");
                    if (F(f, 0) == "0") CheckWidth(F(f, 2), Int(F(f, 1)));
                    for (int i = 2; i < f.Length; i++) if (f[i] != "") Printed.Add(f[i]);
                    return new string[0];
                case 0x4B:
                {
                    int bytes = Int(F(f, 0)), rows = Int(F(f, 1));
                    Need(bytes > 0 && rows > 0 && bytes * 8 <= int.Parse(tables["2/0"], Inv) && F(f, 2).Length == bytes * rows * 2, "03");
                    Printed.Add("[raster " + (bytes * 8) + "x" + rows + "]");
                    return new string[0];
                }
                case 0x41:
                {
                    // Barcode: 0 EAN13, 1 CODE39, 2 CODE128, 3 PDF417, 4 QR, then the text.
                    int type = Int(F(f, 0));
                    string text = F(f, 1);
                    bool ok = type == 0 ? (text.Length == 12 || text.Length == 13) && text.All(char.IsDigit)
                        : type == 1 ? text.Length > 0 && text.All(ch => "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%".IndexOf(ch) >= 0)
                        : type == 2 ? text.Length > 0 && text.All(ch => ch >= ' ' && ch <= '~')
                        : (type == 3 || type == 4) && text.Length > 0;
                    Need(ok, "03");
                    Printed.Add("[barcode " + type + " " + text + "]");
                    return new string[0];
                }
                case 0x57:
                    Need(open != null, "01");
                    if (F(f, 2) != "" || F(f, 3) != "") Printed.Add(F(f, 2) + F(f, 3));
                    return new string[0];
                case 0x58:
                {
                    Need(open == null && shiftOpen && fnPhase == 3, "01");
                    Need(!Over24(), "56");
                    int flags = Int(F(f, 6));
                    int type = ((flags & 0x02) > 0 ? 6 : 2) + ((flags & 0x40) > 0 ? 1 : 0);
                    if (FfdVersion >= 3)
                    {
                        // From FFD 1.1 the correction is a document: items, payments, then 31h.
                        open = new OpenDocument { Type = type, Correction = true };
                        return new string[0];
                    }
                    decimal cash = Dec(F(f, 1));
                    decimal total = cash + Dec(F(f, 2)) + Dec(F(f, 3)) + Dec(F(f, 4)) + Dec(F(f, 5));
                    CashBalance += (type == 2 || type == 7) ? cash : -cash;
                    Count(type, true, total, cash, new OpenDocument());
                    AddDocument(31, Now(), total, SignOf(type), null);
                    return new[] { DocumentNumber.ToString(Inv) };
                }
                case 0x60:
                {
                    Need(!shiftOpen && open == null && fnPhase != 7, "01");
                    string reg = F(f, 1), inn = F(f, 2);
                    Need(reg.Length > 0 && (inn.Length == 10 || inn.Length == 12) && inn.All(char.IsDigit), "03");
                    DateTime when = Parse(F(f, 6), F(f, 7));
                    RegNumber = reg;
                    Inn = inn;
                    taxMask = Int(F(f, 3));
                    modes = Int(F(f, 4));
                    string[] slots = { "30/0", "30/1", "30/2", "30/3", "85/0", "70/0", "81/0", "71/0", "82/0", "83/0" };
                    // From FFD 1.05 the names and addresses come in the command, not in tables.
                    if (FfdVersion >= 2)
                        for (int i = 0; i < slots.Length && 8 + i < f.Length; i++) tables[slots[i]] = f[8 + i];
                    if (f.Length > 18) additionalModes = Int(F(f, 18));
                    if (f.Length > 19) FfdVersion = Int(F(f, 19));
                    fnPhase = 3;
                    AddDocument(DocumentNumber == 0 ? 1 : 11, when, 0, 0, d =>
                    {
                        AddTlv(d, 1018, Cp866.GetBytes(Inn.PadRight(12)));
                        AddTlv(d, 1037, Cp866.GetBytes(RegNumber.PadRight(20)));
                        AddTlv(d, 1062, new[] { (byte)taxMask });
                    });
                    return new[] { DocumentNumber.ToString(Inv) };
                }
                case 0x71:
                    Need(!shiftOpen && open == null && fnPhase == 3, "01");
                    fnPhase = 7;
                    AddDocument(6, Now(), 0, 0, null);
                    return new[] { DocumentNumber.ToString(Inv) };
                case 0x78:
                    return FnQuery(f);
                case 0x79:
                    switch (F(f, 0))
                    {
                        case "1":
                        {
                            var code = new StringBuilder();
                            string raw = F(f, 1);
                            for (int i = 0; i < raw.Length; i++)
                            {
                                if (raw[i] == '$' && i + 2 < raw.Length)
                                {
                                    code.Append((char)Convert.ToInt32(raw.Substring(i + 1, 2), 16));
                                    i += 2;
                                }
                                else code.Append(raw[i]);
                            }
                            lastCheckCode = code.ToString();
                            lastCheck = CheckCode(lastCheckCode, F(f, 3), F(f, 6) == "1");
                            return lastCheck;
                        }
                        case "2":
                        {
                            Need(lastCheck != null, "01");
                            if (F(f, 1) == "1") acceptedCodes.Add(lastCheckCode);
                            string[] a = lastCheck;
                            lastCheck = null;
                            return a;
                        }
                        case "3":
                        {
                            int n = acceptedCodes.Count;
                            acceptedCodes.Clear();
                            return new[] { n.ToString(Inv) };
                        }
                        case "15":
                            Need(open != null && IsReceipt(open.Type), "01");
                            Need(acceptedCodes.Contains(F(f, 1)), "03");
                            open.MarkingCodes.Add(F(f, 1));
                            return new string[0];
                    }
                    throw new DeviceError("03");
                case 0x80:
                    Need(Int(F(f, 0)) > 0, "03");
                    DrawerOpens++;
                    return new string[0];
                case 0x82:
                    return new string[0];
            }
            throw new DeviceError("02");
        }

        string[] CloseDocument()
        {
            Need(open != null, "01");
            var doc = open;
            allDocuments++;
            if (doc.Type == 1)
            {
                open = null;
                return new[] { allDocuments.ToString(Inv) };
            }
            if (doc.Type == 4 || doc.Type == 5)
            {
                Need(doc.Type == 4 || doc.Amount <= CashBalance, "08");
                CashBalance += doc.Type == 4 ? doc.Amount : -doc.Amount;
                open = null;
                return new[] { allDocuments.ToString(Inv) };
            }
            decimal total = doc.Lines.Sum(l => l.Sum);
            decimal paid = doc.Payments.Values.Sum();
            Need(doc.Lines.Count > 0 && paid >= total, "08");
            decimal cash = doc.Payments.TryGetValue(0, out decimal c) ? c : 0;
            decimal change = Math.Min(paid - total, cash);
            cash -= change;
            CashBalance += (doc.Type == 2 || doc.Type == 7) ? cash : -cash;
            Count(doc.Type, doc.Correction, total, cash, doc);
            ReceiptNumber++;
            shiftReceipts++;
            AddDocument(doc.Correction ? 31 : 3, Now(), total, SignOf(doc.Type), d =>
            {
                AddTlv(d, 1042, Le((ulong)ReceiptNumber, 4));
                AddTlv(d, 1038, Le((ulong)ShiftNumber, 4));
            });
            Printed.Add("ИТОГ " + Str(total) + (change > 0 ? ", сдача " + Str(change) : ""));
            open = null;
            return new[] { ReceiptNumber.ToString(Inv), DocumentNumber.ToString(Inv), Str(change) };
        }

        string[] FnQuery(string[] f)
        {
            string sub = F(f, 0);
            switch (sub)
            {
                case "1": return new[] { sub, FnNumber };
                case "2": return new[] { sub, fnPhase.ToString(Inv) };
                case "5": return new[] { sub, DocumentNumber.ToString(Inv) };
                case "6": return new[] { sub, ShiftNumber.ToString(Inv), (shiftReceipts + 1).ToString(Inv) };
                case "7":
                {
                    int count = DocumentNumber - ofdSentUpTo;
                    var first = count > 0 ? archive[ofdSentUpTo + 1] : null;
                    return new[] { (count > 0 ? 2 : 0).ToString(Inv), count.ToString(Inv), (first?.Number ?? 0).ToString(Inv),
                        first == null ? "0000" : first.Date.ToString("HHmm"), first == null ? "000000" : first.Date.ToString("ddMMyy") };
                }
                case "14":
                {
                    string v = FfdVersion.ToString(Inv);
                    return new[] { v, v, v, v, v, v };
                }
                case "15":
                    Need(archive.TryGetValue(Int(F(f, 1)), out FiscalDocument d), "42");
                    selected = d;
                    return new[] { d.Type.ToString(Inv), d.Number.ToString(Inv), d.Tlv.Count.ToString(Inv) };
                case "16":
                {
                    int i = Int(F(f, 1));
                    Need(selected != null && i >= 0 && i < selected.Tlv.Count, "03");
                    return new[] { Hex(selected.Tlv[i]) };
                }
                case "23":
                {
                    int scope = Int(F(f, 1)), type = Int(F(f, 2));
                    Need((scope == 0 || scope == 1) && type >= 1 && type <= 4, "03");
                    var a = new List<string> { type.ToString(Inv) };
                    for (int k = 0; k < 15; k++)
                        a.Add(k == 0 || k == 13 ? ((long)counters[scope, type - 1, k]).ToString(Inv) : Str(counters[scope, type - 1, k]));
                    return a.ToArray();
                }
            }
            throw new DeviceError("03");
        }
    }
}
