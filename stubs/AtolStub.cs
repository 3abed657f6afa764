// A stand-in for an Atol fiscal register, which is not here. It listens on 127.0.0.1, speaks
// the two lower levels of the Atol protocol (v3 frames FE…, v2 ENQ/STX/ETX; told apart by the
// first byte) as the Atol_COM driver keeps them, and answers each command
// the Atol_COM driver sends from the state it keeps: mode, shift, open receipt, numbers, cash,
// documents, fiscal storage (FN) and registration data, settings tables. Nothing is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NordeTo.Stubs
{
    public class AtolStub : IDisposable
    {
        public class Command
        {
            public byte Code;
            public byte[] Params;
        }

        // A fiscal document the stand-in made.
        public class Document
        {
            public long Number;
            public byte Type;       // 1 registration, 2 shift opened, 3 receipt, 5 shift closed
            public DateTime Date;
            public uint FiscalSign;
            public byte Operation;  // tag 1054: 1 sale, 2 sale return, 3 expense, 4 expense return
            public long Sum;        // kopecks
        }

        class Item
        {
            public long Amount;
        }

        // Test hooks
        public byte Model = 62;          // А5h model code; 57 and up are the FN models
        public int FfdVersion = 4;       // 1 = FFD 1.0, 2 = 1.05, 3 = 1.1, 4 = 1.2
        public bool OnlyV2;              // ignores v3 frames, as an old device does
        public readonly List<Command> Received = new List<Command>();
        public void FailNext(byte Code, byte ErrorCode) { lock (Fails) Fails[Code] = ErrorCode; }
        // A test's own answer to a command (code, parameters): a refusal or a short reply; empty
        // for no answer at all, as a silent device gives; null for the usual answer.
        public Func<byte, byte[], byte[]> Reply;

        // Device state
        public int Mode, SubMode;
        public bool ShiftOpen;
        public DateTime ShiftEnd;
        public int ShiftNumber;                // number of the open (or last) shift
        public int ShiftReceiptNumber;         // receipts in the shift
        public long ReceiptNumber;             // last closed receipt
        public long CashBalance;               // kopecks
        public bool Paper = true;
        public int LineDots = 576;
        public int OfdError;                   // register 43, e.g. 20400
        public string FnNumber = "9999078900012345";
        public DateTime FnEnd = new DateTime(2027, 6, 30);
        public string RegNumber = "0000000001012345";
        public string Inn = "7700000000";
        public byte TaxSystems = 0x05;         // bit per tax system
        public byte RegModes = 0x20;           // bit 5: internet mode
        public DateTime RegDate = new DateTime(2024, 1, 15, 10, 30, 0);
        public TimeSpan ClockShift;
        public readonly List<Document> Documents = new List<Document>();
        public int UnsentCount;
        public readonly Dictionary<int, byte[]> RegProps = new Dictionary<int, byte[]>();
        public readonly Dictionary<(int, int, int), byte[]> Tables = new Dictionary<(int, int, int), byte[]>();

        bool ReceiptOpen;
        byte ReceiptType;
        readonly List<Item> Items = new List<Item>();
        readonly Dictionary<byte, long> Payments = new Dictionary<byte, long>();
        readonly Dictionary<byte, byte> Fails = new Dictionary<byte, byte>();
        readonly Dictionary<byte, byte[]> TaskResults = new Dictionary<byte, byte[]>();
        static readonly Encoding Cp866;

        readonly TcpListener Listener;
        readonly Thread Worker;
        volatile bool Stopped;
        TcpClient Client;

        static AtolStub()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Cp866 = Encoding.GetEncoding(866);
        }

        public int Port { get; }
        public DateTime Clock => DateTime.Now + ClockShift;
        int LineChars => LineDots / 12;
        bool NewModel => Model >= 57;

        public AtolStub(int port)
        {
            foreach (var p in new (int, string)[] { (1060, "www.nalog.gov.ru"), (1017, "7704358518"),
                (1009, "г. Москва, ул. Примерная, д. 1"), (1036, ""), (1187, "Магазин"),
                (1117, "shop@example.ru"), (1046, "ООО \"ОФД\"") })
                RegProps[p.Item1] = Cp866.GetBytes(p.Item2);
            foreach (int Tag in new[] { 1057, 1221, 1193, 1126, 1207 })
                RegProps[Tag] = new byte[] { 0 };
            Tables[(2, 1, 110)] = new byte[] { 0x04 };
            Tables[(19, 1, 1)] = Cp866.GetBytes("connect.ofd.example.ru");
            Tables[(19, 1, 2)] = new byte[] { 0x52, 0x6D };
            Tables[(19, 1, 6)] = Cp866.GetBytes("ofd.example.ru");
            Tables[(19, 1, 8)] = Cp866.GetBytes("www.nalog.gov.ru");

            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
            Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Worker = new Thread(Serve) { IsBackground = true, Name = "AtolStub" };
            Worker.Start();
        }

        public void Dispose()
        {
            Stopped = true;
            try { Listener.Stop(); } catch { }
            try { Client?.Close(); } catch { }
        }

        void Serve()
        {
            while (!Stopped)
            {
                try
                {
                    using (Client = Listener.AcceptTcpClient())
                    {
                        Client.NoDelay = true;
                        var S = Client.GetStream();
                        int b;
                        while ((b = S.ReadByte()) >= 0)
                        {
                            if (b == 0xFE) ServeV3(S);
                            else if (b == 0x05) ServeV2(S);
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        #region Нижний уровень v3
        static byte Crc8(IEnumerable<byte> Data)
        {
            byte Crc = 0xFF;
            foreach (byte d in Data)
            {
                Crc ^= d;
                for (int i = 0; i < 8; i++)
                    Crc = (byte)((Crc & 0x80) != 0 ? (Crc << 1) ^ 0x31 : Crc << 1);
            }
            return Crc;
        }

        static int ReadUnescaped(Stream S)
        {
            int b = S.ReadByte();
            if (b != 0xFD) return b;
            b = S.ReadByte();
            return b == 0xEE ? 0xFE : b == 0xED ? 0xFD : -1;
        }

        void ServeV3(Stream S)
        {
            int Len0 = ReadUnescaped(S), Len1 = ReadUnescaped(S);
            if (Len0 < 0 || Len1 < 0) return;
            int Len = Len0 | (Len1 << 7);
            var Body = new byte[Len + 1];   // ID + DATA
            for (int i = 0; i <= Len; i++)
            {
                int b = ReadUnescaped(S);
                if (b < 0) return;
                Body[i] = (byte)b;
            }
            // An old device reads the frame as noise and answers nothing.
            if (ReadUnescaped(S) != Crc8(Body) || OnlyV2) return;
            byte Id = Body[0];
            byte[] Data = Body.Skip(1).ToArray();
            byte[] Answer;
            if (Data.Length >= 4 && Data[0] == 0xC1)
            {
                byte[] Result = Execute(Data.Skip(3).ToArray());
                if (Result == null) return;
                TaskResults[Data[2]] = Result;
                Answer = (Data[1] & 1) != 0 ? new byte[] { 0xA3, Data[2] }.Concat(Result).ToArray() : new byte[] { 0xA1, Data[2] };
            }
            else if (Data.Length >= 2 && Data[0] == 0xC3)
                Answer = TaskResults.TryGetValue(Data[1], out var R) ? new byte[] { 0xA3, Data[1] }.Concat(R).ToArray() : new byte[] { 0xB3 };
            else if (Data.Length >= 2 && Data[0] == 0xC2)
            {
                TaskResults.Remove(Data[1]);
                return;
            }
            else if (Data.Length >= 1 && Data[0] == 0xC4)
            {
                TaskResults.Clear();
                Answer = new byte[] { 0xA5 };
            }
            else
                Answer = new byte[] { 0xB1 };

            var Frame = new List<byte> { 0xFE };
            var Raw = new List<byte> { (byte)(Answer.Length & 0x7F), (byte)(Answer.Length >> 7), Id };
            Raw.AddRange(Answer);
            Raw.Add(Crc8(Raw.Skip(2)));
            foreach (byte b in Raw)
            {
                if (b == 0xFE) { Frame.Add(0xFD); Frame.Add(0xEE); }
                else if (b == 0xFD) { Frame.Add(0xFD); Frame.Add(0xED); }
                else Frame.Add(b);
            }
            S.Write(Frame.ToArray(), 0, Frame.Count);
        }
        #endregion

        #region Нижний уровень v2
        const byte ENQ = 0x05, ACK = 0x06, NAK = 0x15, STX = 0x02, ETX = 0x03, EOT = 0x04, DLE = 0x10;

        // The data of one STX … ETX CRC block, or null when the block is broken.
        static byte[] ReadBlockV2(Stream S)
        {
            int b;
            while ((b = S.ReadByte()) >= 0 && b != STX) { }
            if (b < 0) return null;
            var Data = new List<byte>();
            byte Crc = 0;
            while (true)
            {
                b = S.ReadByte();
                if (b < 0) return null;
                if (b == DLE)
                {
                    b = S.ReadByte();
                    if (b < 0) return null;
                    Crc ^= DLE;
                }
                else if (b == ETX)
                {
                    Crc ^= ETX;
                    break;
                }
                Crc ^= (byte)b;
                Data.Add((byte)b);
            }
            return S.ReadByte() == Crc ? Data.ToArray() : null;
        }

        static byte[] BlockV2(byte[] Data)
        {
            var Block = new List<byte> { STX };
            foreach (byte d in Data)
            {
                if (d == DLE || d == ETX) Block.Add(DLE);
                Block.Add(d);
            }
            Block.Add(ETX);
            byte Crc = 0;
            for (int i = 1; i < Block.Count; i++) Crc ^= Block[i];
            Block.Add(Crc);
            return Block.ToArray();
        }

        void ServeV2(Stream S)
        {
            S.WriteByte(ACK);
            byte[] Data = null;
            for (int Try = 0; Try < 3 && Data == null; Try++)
            {
                Data = ReadBlockV2(S);
                S.WriteByte(Data == null ? NAK : ACK);
            }
            if (Data == null) return;
            while (S.ReadByte() is int b && b >= 0 && b != EOT) { }
            byte[] Answer = Execute(Data);
            if (Answer == null) return;

            S.WriteByte(ENQ);
            if (S.ReadByte() != ACK) return;
            byte[] Block = BlockV2(Answer);
            for (int Try = 0; Try < 3; Try++)
            {
                S.Write(Block, 0, Block.Length);
                if (S.ReadByte() == ACK) break;
            }
            S.WriteByte(EOT);
        }
        #endregion

        #region Команды
        static byte[] Bcd(long Value, int Len)
        {
            var R = new byte[Len];
            Value = Math.Abs(Value);
            for (int i = Len - 1; i >= 0; i--)
            {
                R[i] = (byte)(Value % 10 | (Value / 10 % 10) << 4);
                Value /= 100;
            }
            return R;
        }

        static long FromBcd(byte[] Data, int Offset, int Len)
        {
            long R = 0;
            for (int i = Offset; i < Offset + Len && i < Data.Length; i++)
                R = R * 100 + (Data[i] >> 4) * 10 + (Data[i] & 0x0F);
            return R;
        }

        static byte[] Le(long Value, int Len) => Enumerable.Range(0, Len).Select(i => (byte)(Value >> (8 * i))).ToArray();

        static byte[] Ok(params byte[] Data) => new byte[] { 0x55, 0 }.Concat(Data).ToArray();
        static byte[] Err(byte Code) => new byte[] { 0x55, Code, 0 };

        const byte ErrLength = 20, ErrMode = 0x66, ErrModel = 0x7A, ErrShift24 = 0x88, ErrClosed = 0x9A,
            ErrOpen = 0x9B, ErrSum = 0x99;

        // Execute one command block: access password (2 bytes BCD), code, parameters.
        byte[] Execute(byte[] Block)
        {
            if (Block.Length < 3) return Err(ErrLength);
            byte Code = Block[2];
            byte[] P = Block.Skip(3).ToArray();
            lock (Received) Received.Add(new Command { Code = Code, Params = P });
            lock (Fails)
                if (Fails.TryGetValue(Code, out byte Fail))
                {
                    Fails.Remove(Code);
                    return Err(Fail);
                }
            byte[] Own = Reply?.Invoke(Code, P);
            if (Own != null) return Own.Length > 0 ? Own : null;
            try { return Run(Code, P); }
            catch (IndexOutOfRangeException) { return Err(ErrLength); }
            catch (ArgumentOutOfRangeException) { return Err(ErrLength); }
        }

        byte[] Run(byte Code, byte[] P)
        {
            DateTime Now = Clock;
            switch (Code)
            {
                case 0x3F: // состояние ККТ
                    var St = new List<byte> { 0x44, 1, 1 };
                    St.AddRange(Bcd(Now.Year % 100, 1)); St.AddRange(Bcd(Now.Month, 1)); St.AddRange(Bcd(Now.Day, 1));
                    St.AddRange(Bcd(Now.Hour, 1)); St.AddRange(Bcd(Now.Minute, 1)); St.AddRange(Bcd(Now.Second, 1));
                    St.Add((byte)((Paper ? 8 : 0) | (ShiftOpen ? 2 : 0)));
                    St.AddRange(Bcd(12345678, 4)); St.Add(Model); St.AddRange(new byte[] { 5, 8 });
                    St.Add((byte)(SubMode << 4 | Mode));
                    St.AddRange(Bcd(ReceiptNumber + 1, 2)); St.AddRange(Bcd(ShiftNumber, 2));
                    St.Add((byte)(ReceiptOpen ? 1 : 0)); St.AddRange(Bcd(Items.Sum(i => i.Amount), 5)); St.Add(2); St.Add(4);
                    return St.ToArray();
                case 0x45: // код состояния
                    return new byte[] { 0x55, (byte)(SubMode << 4 | Mode), (byte)(Paper ? 0 : 1) };
                case 0x4D: // наличность
                    return new byte[] { 0x55 }.Concat(Bcd(CashBalance, 7)).ToArray();
                case 0x47: case 0x4C: case 0xDC:
                    return Ok(0);
                case 0x4B: // время
                    ClockShift += new DateTime(Now.Year, Now.Month, Now.Day, (int)FromBcd(P, 0, 1), (int)FromBcd(P, 1, 1), (int)FromBcd(P, 2, 1)) - Now;
                    return Ok(0);
                case 0x64: // дата
                    ClockShift += new DateTime(2000 + (int)FromBcd(P, 2, 1), (int)FromBcd(P, 1, 1), (int)FromBcd(P, 0, 1)) - Now.Date;
                    return Ok(0);
                case 0x48: // выход из режима
                    if (ReceiptOpen) return Err(ErrOpen);
                    Mode = 0; SubMode = 0;
                    return Ok(0);
                case 0x56: // вход в режим
                    if (Mode != 0) return Err(ErrMode);
                    // Only the mode number is read. The mode password that follows it in the
                    // parameters is not checked, unlike an Atol register, which refuses entry into
                    // a mode with a wrong password.
                    Mode = (int)FromBcd(P, 0, 1);
                    // Cash may still be paid out in an expired shift; receipts are refused.
                    if (Mode == 1 && ShiftOpen && Now > ShiftEnd) return Err(ErrShift24);
                    return Ok(0);
                case 0x59: // аннулировать чек
                    if (!ReceiptOpen) return Err(ErrClosed);
                    ReceiptOpen = false; SubMode = 0; Items.Clear(); Payments.Clear();
                    return Ok(0);
                case 0x73: case 0x95:
                    return Mode == (Code == 0x73 ? 2 : 3) ? Ok(0) : Err(ErrMode);
                case 0x87: // строка текста: 11 байт атрибутов и текст
                    return P.Length - 11 > LineChars ? Err(ErrLength) : Ok(0);
                case 0x8E: // растровая строка: 4 байта флагов, отступ, точки
                    return P[4] + (P.Length - 5) * 8 > LineDots ? Err(ErrLength) : Ok(0);
                case 0xC1: case 0xC2: // штрихкод средствами ККТ
                    return NewModel ? Ok(0) : Err(ErrModel);
                case 0x9D:
                    return Ok(P[0], 0, 0, 0x05, 0x08);
                case 0xA5: // тип устройства
                    return Ok(new byte[] { (byte)(OnlyV2 ? 2 : 3), 1, Model, 0, 1, 5, 8, 0, 0, 1 }
                        .Concat(Cp866.GetBytes("АТОЛ stand-in")).ToArray());
                case 0x91: return Register(P[0]);
                case 0x46:
                    if (P[0] == 2 && P[3] == 123) return Ok((byte)FfdVersion);
                    return Tables.TryGetValue((P[0], (P[1] << 8) + P[2], P[3]), out var Val)
                        ? Ok(Val) : Err(ErrModel);
                case 0xA4: return Fn(P);
                case 0xE8: // реквизит: флаги, блок, TLV (хранится только для чтения из Received)
                    return P.Length >= 6 ? Ok(0) : Err(ErrLength);
                case 0xE9: // прочитать реквизит
                    return RegProps.TryGetValue(P[0] | P[1] << 8, out var Prop) ? Ok(Prop) : Err(ErrModel);
                case 0x4F: // выплата
                    if (Mode != 1 || ReceiptOpen) return Err(ErrMode);
                    long Out = FromBcd(P, 1, 5);
                    if (Out > CashBalance) return Err(ErrSum);
                    CashBalance -= Out;
                    return Ok(0);
                case 0x5A: // закрыть смену
                    if (Mode != 3) return Err(ErrMode);
                    if (!ShiftOpen) return Err(ErrClosed);
                    ShiftOpen = false;
                    AddDocument(5, 0, 0);
                    return Ok(0);
                case 0x92: // открыть чек
                    if (Mode != 1) return Err(ErrMode);
                    if (ReceiptOpen) return Err(ErrOpen);
                    if (ShiftOpen && Now > ShiftEnd) return Err(ErrShift24);
                    if (P[1] >= 7 && !NewModel) return Err(ErrModel);
                    if (!ShiftOpen)
                    {
                        ShiftOpen = true; ShiftNumber++; ShiftReceiptNumber = 0; ShiftEnd = Now.AddHours(24);
                        AddDocument(2, 0, 0);
                    }
                    ReceiptOpen = true; ReceiptType = P[1]; SubMode = 1;
                    return Ok(0);
            }
            if (!ReceiptOpen) return Err(ErrClosed);
            switch (Code)
            {
                case 0xEA: // начать позицию
                    return NewModel ? Ok(0) : Err(ErrModel);
                case 0xEB: // позиция: уровень, цена(7), количество(5), стоимость(7), …
                    if (!NewModel) return Err(ErrModel);
                    Items.Add(new Item { Amount = FromBcd(P, 13, 7) });
                    return Ok(0);
                case 0xE6: // позиция ФФД 1.0: операция, название(64), цена(6), количество(5), способ, знак, сумма(6), …
                    if (!NewModel) return Err(ErrModel);
                    long Adjust = FromBcd(P, 78, 6) * (P[77] == 0 ? -1 : 1);
                    Items.Add(new Item { Amount = (FromBcd(P, 65, 6) * FromBcd(P, 71, 5) + 500) / 1000 + Adjust });
                    return Ok(0);
                case 0x52: case 0x57: // продажа / возврат: флаги, цена(5), количество(5)
                    Items.Add(new Item { Amount = (FromBcd(P, 1, 5) * FromBcd(P, 6, 5) + 500) / 1000 });
                    return Ok(0);
                case 0x43: // скидка/надбавка на позицию: флаги, область, тип, знак, сумма(5)
                    if (Items.Count == 0) return Err(ErrSum);
                    Items[Items.Count - 1].Amount += FromBcd(P, 4, 5) * (P[3] == 0 ? -1 : 1);
                    return Ok(0);
                case 0x99: // оплата: флаги, тип, сумма(5)
                    Payments[P[1]] = Payments.GetValueOrDefault(P[1]) + FromBcd(P, 2, 5);
                    return Ok(0);
                case 0x4A: // закрыть чек: флаги, тип, сумма(5)
                    if (FromBcd(P, 2, 5) > 0) Payments[P[1]] = Payments.GetValueOrDefault(P[1]) + FromBcd(P, 2, 5);
                    long Total = Items.Sum(i => i.Amount), Paid = Payments.Values.Sum();
                    if (Paid < Total) return Err(ErrSum);
                    byte Operation = new byte[] { 0, 1, 3, 0, 2, 4, 0, 1, 3, 2, 4 }[ReceiptType];
                    long CashIn = Payments.GetValueOrDefault((byte)1) - (Paid - Total);
                    if (Operation == 2 || Operation == 3)
                    {
                        if (CashIn > CashBalance) return Err(ErrSum);
                        CashIn = -CashIn;
                    }
                    CashBalance += CashIn;
                    ReceiptNumber++; ShiftReceiptNumber++;
                    AddDocument(3, Operation, Total);
                    ReceiptOpen = false; SubMode = 0; Items.Clear(); Payments.Clear();
                    return Ok(0);
            }
            return Err(ErrModel);
        }

        void AddDocument(byte Type, byte Operation, long Sum)
        {
            var Doc = new Document { Number = Documents.Count + 2, Type = Type, Date = Clock, Operation = Operation, Sum = Sum };
            // The fiscal sign is a hash (FNV-1a) of the document's fields and the FN number.
            uint H = 2166136261;
            foreach (byte b in Encoding.ASCII.GetBytes(FnNumber + Doc.Number + Doc.Date.ToString("yyMMddHHmm") + Type + Operation + Sum))
                H = (H ^ b) * 16777619;
            Doc.FiscalSign = H;
            Documents.Add(Doc);
            UnsentCount++;
        }

        long LastDocumentNumber => Documents.Count > 0 ? Documents[^1].Number : 1;

        byte[] Register(byte Reg)
        {
            switch (Reg)
            {
                case 18:
                    var E = ShiftEnd;
                    return Ok(new[] { (byte)(ShiftOpen ? 1 : 0) }.Concat(ShiftOpen ? Bcd(E.Day, 1).Concat(Bcd(E.Month, 1)).Concat(Bcd(E.Year % 100, 1))
                        .Concat(Bcd(E.Hour, 1)).Concat(Bcd(E.Minute, 1)).Concat(Bcd(E.Second, 1)) : new byte[6]).ToArray());
                case 19: return Ok(new byte[2].Concat(Bcd(ReceiptNumber, 2)).ToArray());
                case 21: return Ok(Bcd(ShiftOpen ? ShiftNumber - 1 : ShiftNumber, 2));
                case 24: return Ok(new byte[] { 0 }.Concat(Bcd(LineDots, 2)).Concat(new[] { (byte)LineChars }).ToArray());
                case 43: return Ok(Bcd(OfdError, 3));
                case 47: return Ok(Encoding.ASCII.GetBytes(FnNumber));
                case 52: return Ok(Bcd(ReceiptNumber, 5).Concat(new[] { ReceiptType }).ToArray());
                case 53: return Ok(Bcd(ShiftReceiptNumber, 3));
                case 54: return Ok((byte)FfdVersion, 0, 0, 0, 0, 0, (byte)FfdVersion, 0, 1);
            }
            return Err(ErrModel);
        }

        byte[] Fn(byte[] P)
        {
            DateTime Now = Clock;
            switch (P[0])
            {
                case 0x20: // обмен с ОФД
                    var First = Documents.Skip(Documents.Count - UnsentCount).FirstOrDefault();
                    var D = First?.Date ?? default;
                    return Ok(new byte[] { (byte)(UnsentCount > 0 ? 1 : 0), 0 }.Concat(Le(UnsentCount, 2)).Concat(Le(First?.Number ?? 0, 4))
                        .Concat(First == null ? new byte[5] : new[] { (byte)(D.Year % 100), (byte)D.Month, (byte)D.Day, (byte)D.Hour, (byte)D.Minute }).ToArray());
                case 0x21:
                    return Ok(0);
                case 0x30: // статус ФН
                    return Ok(new byte[] { 3, 0, 0, (byte)(ShiftOpen ? 1 : 0), 0, (byte)(Now.Year % 100), (byte)Now.Month, (byte)Now.Day, (byte)Now.Hour, (byte)Now.Minute }
                        .Concat(Encoding.ASCII.GetBytes(FnNumber)).Concat(Le(LastDocumentNumber, 4)).ToArray());
                case 0x31:
                    return Ok(Encoding.ASCII.GetBytes(FnNumber));
                case 0x32:
                    return Ok((byte)(FnEnd.Year % 100), (byte)FnEnd.Month, (byte)FnEnd.Day, 29);
                case 0x40: // документ по номеру
                    var Doc = Documents.FirstOrDefault(d => d.Number == (P[1] | P[2] << 8 | P[3] << 16 | P[4] << 24));
                    if (Doc == null) return Err(ErrModel);
                    return Ok(new byte[] { Doc.Type, 0, (byte)(Doc.Date.Year % 100), (byte)Doc.Date.Month, (byte)Doc.Date.Day, (byte)Doc.Date.Hour, (byte)Doc.Date.Minute }
                        .Concat(Le(Doc.Number, 4)).Concat(Le(Doc.FiscalSign, 4)).Concat(new[] { Doc.Operation }).Concat(Le(Doc.Sum, 5)).ToArray());
                case 0x43: // итоги регистрации (одна регистрация)
                    if (P.Length > 1 && P[1] != 1) return Err(ErrModel);
                    var R = RegDate;
                    return Ok(new byte[] { (byte)(R.Year % 100), (byte)R.Month, (byte)R.Day, (byte)R.Hour, (byte)R.Minute }
                        .Concat(Encoding.ASCII.GetBytes(Inn.PadRight(11))).Concat(Encoding.ASCII.GetBytes(RegNumber.PadRight(20)))
                        .Concat(new byte[] { 0, TaxSystems, RegModes, 0 }).Concat(Le(1, 4)).Concat(Le(0x5A3C1F07, 4)).ToArray());
                case 0x44: // параметр регистрации по тегу: номер регистрации, тег
                    int Tag = P[2] | P[3] << 8;
                    if (!RegProps.TryGetValue(Tag, out var V)) return Err(ErrModel);
                    return Ok(Le(Tag, 2).Concat(Le(V.Length, 2)).Concat(V).ToArray());
            }
            return Err(ErrModel);
        }
        #endregion
    }
}
