using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace NordeTo
{
    public partial class Atol_COM : UnitPort
    {
        // The lower level of the exchange: v3 (frames FE …, tasks in the device's buffer) or v2
        // (ENQ/STX … ETX).
        public enum enProtocol { v30, v20 }
        public enProtocol Protocol = enProtocol.v30;

        public int IdModel;
        public bool NewModel;
        // Pictures printed in the current receipt.
        public int CurImage;
        // A receipt is open on the device (set when it is opened, cleared when it is closed).
        public bool ClearCheck;
        // The last receipt went through without an error.
        public bool IsNotErrorStatus;

        private byte FrameId, TaskId;
        private static readonly Encoding e866;

        static Atol_COM()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            e866 = Encoding.GetEncoding(866);
        }

        public Atol_COM(SettDevice SettDr, int NumUnit) : base(SettDr, NumUnit)
        {
            NameDevice = "АТОЛ";
        }

        #region Обмен с ККТ
        /// <summary>
        /// Sends one command (access password, code, parameters) and returns the device's answer
        /// (its first byte 55h, the error code at [1] for most commands). Empty when no answer
        /// came (then Error says why) or none was asked for. BufferCommand sends a v3 buffer
        /// command (C4h: empty the buffer) in place of a task.
        /// </summary>
        public byte[] RunCommand(byte Command, MemoryStream Data, bool NeedResult = true, byte BufferCommand = 0, int TimeOut = 5001)
        {
            var Block = new MemoryStream();
            var W = new BinaryWriter(Block);
            IntToStream(W, Global.IntParse(AccessPassword), 2, false);
            W.Write(Command);
            if (Data != null) W.Write(Data.ToArray());
            byte[] Answer = new byte[0];
            try
            {
                PortClearInput();
                PortLogs.Write(BufferCommand != 0 ? BufferCommand.ToString("X2") : BitConverter.ToString(Block.ToArray()));
                if (Protocol == enProtocol.v20)
                    Answer = ExchangeV2(Block.ToArray(), TimeOut);
                else
                    Answer = ExchangeV3(Block.ToArray(), NeedResult, BufferCommand, TimeOut);
                PortLogs.Read(BitConverter.ToString(Answer));
            }
            catch (Exception ex)
            {
                Error = "Ошибка обмена с ККТ: " + Global.GetInnerErrorMessage(ex);
                PortLogs.Read(Error);
                return new byte[0];
            }
            return NeedResult ? Answer : new byte[0];
        }

        private int ReadByteTill(DateTime End)
        {
            int Ms = (int)(End - DateTime.Now).TotalMilliseconds;
            int b = Ms > 0 ? PortReadByte(Ms) : -1;
            if (b < 0) throw new TimeoutException("ККТ не отвечает");
            return b;
        }

        private static byte Crc8(byte[] Data)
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

        // One v3 frame out (FE LEN0 LEN1 ID DATA CRC, FE and FD escaped) and, when asked, the DATA
        // of the answer frame that carries the same ID.
        private byte[] FrameV3(byte[] Data, int TimeOut, bool NeedAnswer = true)
        {
            byte Id = FrameId;
            FrameId = (byte)((FrameId + 1) % 0xE0);
            var Raw = new List<byte> { (byte)(Data.Length & 0x7F), (byte)(Data.Length >> 7), Id };
            Raw.AddRange(Data);
            Raw.Add(Crc8(Raw.Skip(2).ToArray()));
            var Frame = new List<byte> { 0xFE };
            foreach (byte b in Raw)
                Frame.AddRange(b == 0xFE ? new byte[] { 0xFD, 0xEE } : b == 0xFD ? new byte[] { 0xFD, 0xED } : new[] { b });
            PortWrite(Frame.ToArray());
            if (!NeedAnswer) return null;

            DateTime End = DateTime.Now.AddMilliseconds(TimeOut);
            Func<int> Next = () =>
            {
                int b = ReadByteTill(End);
                if (b != 0xFD) return b;
                return ReadByteTill(End) == 0xEE ? 0xFE : 0xFD;
            };
            while (true)
            {
                while (ReadByteTill(End) != 0xFE) { }
                int Len = Next();
                Len |= Next() << 7;
                var Body = new byte[Len + 1];
                for (int i = 0; i <= Len; i++) Body[i] = (byte)Next();
                if (Next() != Crc8(Body)) throw new IOException("Неверная контрольная сумма ответа ККТ");
                if (Body[0] == Id) return Body.Skip(1).ToArray();
            }
        }

        private byte[] ExchangeV3(byte[] Block, bool NeedResult, byte BufferCommand, int TimeOut)
        {
            if (BufferCommand != 0)
            {
                byte[] Buf = FrameV3(new[] { BufferCommand }, TimeOut);
                if (Buf.Length == 0 || Buf[0] < 0xA1 || Buf[0] > 0xA5)
                    throw new IOException("Ошибка буфера ККТ " + (Buf.Length > 0 ? Buf[0].ToString("X2") : ""));
                return new byte[0];
            }
            byte TId = TaskId;
            TaskId = (byte)((TaskId + 1) % 0xE0);
            DateTime End = DateTime.Now.AddMilliseconds(TimeOut);
            byte[] Ans = FrameV3(new byte[] { 0xC1, (byte)(NeedResult ? 1 : 0), TId }.Concat(Block).ToArray(), TimeOut);
            // A2h: the task is still running; its result is asked for again with C3h.
            while (Ans.Length > 0 && Ans[0] == 0xA2)
            {
                if (DateTime.Now > End) throw new TimeoutException("ККТ не выполнила команду за отведенное время");
                System.Threading.Thread.Sleep(20);
                Ans = FrameV3(new byte[] { 0xC3, TId }, Math.Max(1, (int)(End - DateTime.Now).TotalMilliseconds));
            }
            if (Ans.Length >= 2 && Ans[0] == 0xA3)
            {
                FrameV3(new byte[] { 0xC2, TId }, TimeOut, false);
                return Ans.Skip(2).ToArray();
            }
            if (Ans.Length >= 1 && Ans[0] == 0xA1)
                return new byte[0];
            throw new IOException("Ошибка буфера ККТ " + (Ans.Length > 0 ? Ans[0].ToString("X2") : ""));
        }

        private const byte ENQ = 0x05, ACK = 0x06, NAK = 0x15, STX = 0x02, ETX = 0x03, EOT = 0x04, DLE = 0x10;

        private byte[] ExchangeV2(byte[] Block, int TimeOut)
        {
            DateTime End = DateTime.Now.AddMilliseconds(TimeOut);
            int b = -1;
            for (int Try = 0; Try < 3 && b != ACK; Try++)
            {
                PortWrite(new[] { ENQ });
                b = PortReadByte(Math.Min(TimeOut, 500));
            }
            if (b != ACK) throw new TimeoutException("ККТ не отвечает");

            var Out = new List<byte> { STX };
            foreach (byte d in Block)
            {
                if (d == DLE || d == ETX) Out.Add(DLE);
                Out.Add(d);
            }
            Out.Add(ETX);
            byte Crc = 0;
            for (int i = 1; i < Out.Count; i++) Crc ^= Out[i];
            Out.Add(Crc);
            b = -1;
            for (int Try = 0; Try < 3 && b != ACK; Try++)
            {
                PortWrite(Out.ToArray());
                b = PortReadByte(Math.Min(TimeOut, 500));
            }
            if (b != ACK) throw new IOException("ККТ не приняла команду");
            PortWrite(new[] { EOT });

            while (ReadByteTill(End) != ENQ) { }
            PortWrite(new[] { ACK });
            for (int Try = 0; Try < 3; Try++)
            {
                while (ReadByteTill(End) != STX) { }
                var Data = new List<byte>();
                Crc = 0;
                while (true)
                {
                    b = ReadByteTill(End);
                    Crc ^= (byte)b;
                    if (b == ETX) break;
                    if (b == DLE)
                    {
                        b = ReadByteTill(End);
                        Crc ^= (byte)b;
                    }
                    Data.Add((byte)b);
                }
                if (ReadByteTill(End) == Crc)
                {
                    PortWrite(new[] { ACK });
                    PortReadByte(200); // EOT
                    return Data.ToArray();
                }
                PortWrite(new[] { NAK });
            }
            throw new IOException("Неверная контрольная сумма ответа ККТ");
        }

        /// <summary>
        /// True when the step failed: Error is set, or the answer's error code ([1]) is not 0.
        /// Then Error gets the prefix and the code's text, an open receipt is cancelled (59h) when
        /// asked, the port closed when asked, RezultCommand (when given) gets Status Error and the
        /// text, and LastError keeps the text when SaveLastError.
        /// </summary>
        public bool IsCommandBad(RezultCommand RezultCommand, byte[] Answer, bool ClosePort, bool CancelCheck = false, string Prefix = "", bool SaveLastError = true)
        {
            if (Error == "" && (Answer == null || Answer.Length < 2 || Answer[1] == 0))
                return false;
            if (Error != "")
                Error = Prefix + (Prefix == "" || Prefix.EndsWith(" ") ? "" : ": ") + Error;
            else
                CreateTextError(Answer[1], Prefix);
            if (CancelCheck && ClearCheck)
            {
                string Err = Error;
                RunCommand(0x59, new MemoryStream()); // Аннулировать чек
                ClearCheck = false;
                Error = Err;
            }
            if (ClosePort) PortClose();
            if (RezultCommand != null)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = Error;
            }
            if (SaveLastError) LastError = Error;
            return true;
        }

        private static readonly Dictionary<byte, string> ErrorTexts = new Dictionary<byte, string>
        {
            { 20, "Неверная длина" },
            { 102, "Команда не реализуется в данном режиме ККТ" },
            { 103, "Нет бумаги" },
            { 122, "Данная модель ККТ не может выполнить команду" },
            { 136, "Смена превысила 24 часа" },
            { 154, "Чек закрыт - операция невозможна" },
            { 155, "Чек открыт - операция невозможна" },
        };

        public void CreateTextError(byte Code, string Prefix)
        {
            Error = Prefix + (Prefix == "" || Prefix.EndsWith(" ") ? "" : ": ") + Code + ": "
                + (ErrorTexts.TryGetValue(Code, out string Text) ? Text : "Ошибка ККТ");
        }
        #endregion

        #region Инициализация
        /// <summary>
        /// Reads the model (A5h), the line width (register 24) and the format version (register
        /// 54), and builds the tax table; OnlyNalogs re-reads only the format version and the tax
        /// table. FullOfd then reads the full OFD and registration state too.
        /// </summary>
        public void ProcessInitDevice(bool OnlyNalogs = false, bool FullOfd = false)
        {
            Error = "";
            bool IsOpen = PortOpen();
            if (Error != "") return;
            byte[] buf;
            if (!OnlyNalogs)
            {
                buf = RunCommand(0xA5, new MemoryStream(), true, 0, 5001);
                if (IsCommandBad(null, buf, IsOpen, false, "Не удалось получить тип ККТ") || buf.Length < 5) return;
                IdModel = buf[4];
                // Models from 57 (АТОЛ 25Ф) on carry a fiscal storage (FN) and take the FFD commands.
                NewModel = IdModel >= 57;

                buf = GetValueInRegistr(24, 0, 0, typeof(byte[]));
                if (IsCommandBad(null, null, IsOpen, false, "Не удалось получить ширину ленты") || buf.Length < 5) return;
                // The line in dots over the 12-dot width of the standard font.
                MaxPrintingWidth = (int)(IntFromStream(buf, 3, 2) / 12);
                Kkm.PrintingWidth = MaxPrintingWidth;
            }

            Kkm.FfdVersion = 1;
            if (NewModel)
            {
                buf = GetValueInRegistr(54, 0, 0, typeof(byte[]));
                if (Error == "" && buf.Length >= 9 && buf[8] != 0)
                    Kkm.FfdVersion = buf[8];
                Error = "";
            }

            // Tax rate → the rate index as the Atol protocol numbers it (EBh/E6h): 1 20%, 2 10%,
            // 3 0%, 4 no VAT, 5 20/120, 6 10/110; FFD 1.2 adds 7 5%, 8 7%, 9 5/105, 10 7/107.
            Nalogs = new Dictionary<int, byte> { { 20, 1 }, { 18, 1 }, { 10, 2 }, { 0, 3 }, { -1, 4 }, { 120, 5 }, { 118, 5 }, { 110, 6 } };
            if (Kkm.FfdVersion >= 4)
                foreach (var n in new Dictionary<int, byte> { { 5, 7 }, { 7, 8 }, { 105, 9 }, { 107, 10 } })
                    Nalogs[n.Key] = n.Value;

            IsInit = true;
            IsInitDate = DateTime.Now;
            if (FullOfd) ReadStatusOFD(true, true);
            if (IsOpen) PortClose();
        }
        #endregion

        #region Регистры, таблицы, реквизиты
        // A value of an answer as Type: the answer itself (byte[]), text, one byte, or a BCD
        // number of Len bytes (int).
        private static dynamic ValueFromAnswer(byte[] buf, int Offset, Type Type, int Len, bool ZeroEnds)
        {
            if (Type == typeof(byte[])) return buf;
            if (Type == typeof(string)) return StringFromStream(buf, Offset, Len > 0 ? Len : buf.Length - Offset, ZeroEnds);
            if (Type == typeof(byte)) return buf.Length > Offset ? buf[Offset] : (byte)0;
            return (int)IntFromStream(buf, Offset, Len > 0 ? Len : buf.Length - Offset);
        }

        /// <summary>Reads a device register (91h); the value of Len bytes sits at 2 + Offset.</summary>
        public dynamic GetValueInRegistr(int Registr, int Param1, int Param2, Type Type, int Len = 0, int Offset = 0)
        {
            Error = "";
            byte[] buf = RunCommand(0x91, new MemoryStream(new byte[] { (byte)Registr, (byte)Param1, (byte)Param2 }), true, 0, 5001);
            if (IsCommandBad(null, buf, false, false, "Не удалось прочитать регистр " + Registr, false))
                buf = new byte[0];
            return ValueFromAnswer(buf, 2 + Offset, Type, Len, false);
        }

        /// <summary>Reads a field of a settings table (46h: table, row (2 bytes), field; binary,
        /// high byte first: field numbers reach past 99). NullOnError
        /// gives null for a failed read; ZeroEnds ends a text at its first zero byte.</summary>
        public dynamic GetValueInTable(int Table, int Row, int Field, Type Type, int Len = 0, bool NullOnError = false, bool ZeroEnds = false)
        {
            Error = "";
            var ms = new MemoryStream();
            var W = new BinaryWriter(ms);
            W.Write((byte)Table);
            W.Write((byte)(Row >> 8));
            W.Write((byte)Row);
            W.Write((byte)Field);
            byte[] buf = RunCommand(0x46, ms, true, 0, 5001);
            if (IsCommandBad(null, buf, false, false, "Не удалось прочитать таблицу " + Table, false))
            {
                if (NullOnError) return null;
                buf = new byte[0];
            }
            return ValueFromAnswer(buf, 2, Type, Len, ZeroEnds);
        }

        /// <summary>Reads a requisite kept by the device (Atol E9h: tag, 2 bytes LE).</summary>
        public dynamic ReadProp(int Teg, Type Type)
        {
            Error = "";
            var ms = new MemoryStream();
            IntToStream(new BinaryWriter(ms), Teg, 2, true);
            byte[] buf = RunCommand(0xE9, ms, true, 0, 5001);
            if (IsCommandBad(null, buf, false, false, "Не удалось прочитать реквизит " + Teg, false))
                buf = new byte[0];
            return ValueFromAnswer(buf, 2, Type, 0, true);
        }

        /// <summary>Reads a registration parameter from the FN by tag (A4h 44h: registration
        /// number, 0 = the last, and the tag; the answer is the TLV); null when it fails.</summary>
        public dynamic ReadPropReg(int Teg, Type Type)
        {
            Error = "";
            var ms = new MemoryStream();
            ms.WriteByte(0x44);
            ms.WriteByte(0);
            IntToStream(new BinaryWriter(ms), Teg, 2, true);
            byte[] buf = RunCommand(0xA4, ms, true, 0, 5001);
            if (IsCommandBad(null, buf, false, false, "Не удалось прочитать параметр регистрации " + Teg, false) || buf.Length < 7)
                return null;
            return ValueFromAnswer(buf, 6, Type, 0, true);
        }

        // One TLV: tag and length (2 bytes LE each) and the value: bytes as they are, text in
        // cp866 (cut to Len), numbers little-endian in Len bytes or as few as they need.
        private static byte[] Tlv(int Teg, object Value, int Len)
        {
            byte[] V;
            if (Value is byte[] Bytes) V = Bytes;
            else if (Value is byte B) V = new[] { B };
            else if (Value is string Str) V = e866.GetBytes(Len > 0 && Str.Length > Len ? Str.Substring(0, Len) : Str);
            else
            {
                long N = Convert.ToInt64(Value, CultureInfo.InvariantCulture);
                int L = Len > 0 ? Len : 1;
                while (Len <= 0 && L < 8 && (N >> (8 * L)) != 0) L++;
                V = Enumerable.Range(0, L).Select(i => (byte)(N >> (8 * i))).ToArray();
            }
            return new[] { (byte)Teg, (byte)(Teg >> 8), (byte)V.Length, (byte)(V.Length >> 8) }.Concat(V).ToArray();
        }

        /// <summary>Hands a requisite (tag) of the document to the device (Atol E8h: flags, bit 0
        /// print it; block number; the TLV). Error tells a failure.</summary>
        public void WriteProp(bool Print, int Teg, object Value, int Len = 0)
        {
            var ms = new MemoryStream();
            ms.WriteByte((byte)(Print ? 1 : 0));
            ms.WriteByte(0);
            byte[] T = Tlv(Teg, Value, Len);
            ms.Write(T, 0, T.Length);
            byte[] buf = RunCommand(0xE8, ms, true, 0, 5001);
            IsCommandBad(null, buf, false, false, "Тег " + Teg, false);
        }

        /// <summary>A compound requisite: Props as TLVs inside the tag; IntLen is the byte length of
        /// its numbers (0: as few as they need).</summary>
        public void WriteArrProp(bool Print, int Teg, Dictionary<int, object> Props, int IntLen)
        {
            WriteProp(Print, Teg, Props.SelectMany(p => Tlv(p.Key, p.Value, IntLen)).ToArray());
        }

        /// <summary>A free requisite: name and value as the user requisite (1084: 1085, 1086).</summary>
        public void WriteAdditionalProp(bool Print, string NameProp, string Prop)
        {
            WriteArrProp(Print, 1084, new Dictionary<int, object> { { 1085, NameProp ?? "" }, { 1086, Prop ?? "" } }, 0);
        }

        /// <summary>
        /// The QR text of the last fiscal document, from the FN: its number from the FN status
        /// (A4h 30h: [12..27] FN number, [28..31] last document) and the document (A4h 40h: [4..8]
        /// YY MM DD hh mm, [13..16] fiscal sign, [17] operation, [18..22] sum; LE). "" when it
        /// cannot be read; IgnoreError then leaves Error empty.
        /// </summary>
        public string GetUrlDoc(bool IgnoreError = false)
        {
            string Url = "";
            byte[] buf = RunCommand(0xA4, new MemoryStream(new byte[] { 0x30 }), true, 0, 5001);
            if (!IsCommandBad(null, buf, false, false, "Не удалось получить статус ФН", false) && buf.Length >= 32)
            {
                string Fn = StringFromStream(buf, 12, 16, true);
                long FdNumber = BitConverter.ToUInt32(buf, 28);
                var ms = new MemoryStream();
                ms.WriteByte(0x40);
                IntToStream(new BinaryWriter(ms), FdNumber, 4, true);
                buf = RunCommand(0xA4, ms, true, 0, 5001);
                if (!IsCommandBad(null, buf, false, false, "Не удалось прочитать документ из ФН", false) && buf.Length >= 23)
                {
                    long Sum = 0;
                    for (int i = 22; i >= 18; i--) Sum = (Sum << 8) + buf[i];
                    Url = string.Format(CultureInfo.InvariantCulture, "t=20{0:D2}{1:D2}{2:D2}T{3:D2}{4:D2}&s={5:0.00}&fn={6}&i={7}&fp={8}&n={9}",
                        buf[4], buf[5], buf[6], buf[7], buf[8], Sum / 100m, Fn, FdNumber, BitConverter.ToUInt32(buf, 13), buf[17]);
                }
            }
            if (IgnoreError) Error = "";
            return Url;
        }
        #endregion

        #region Смена
        /// <summary>
        /// Pays out the cash balance (4Dh, then 4Fh in mode 1) and closes the shift (5Ah in mode
        /// 3). EnterMode calls it when the device says the shift is over 24 hours.
        /// </summary>
        public void PaymentCashAndCloseShift(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            Error = "";
            bool IsOpen = PortOpen();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            byte[] buf = RunCommand(0x4D, new MemoryStream(), true, 0, 5001);
            if (IsCommandBad(RezultCommand, null, IsOpen, false, "Не удалось получить сумму наличности")) return;
            long Cash = buf.Length >= 8 ? IntFromStream(buf, 1, 7) : 0;
            if (Cash > 0)
            {
                // An expired shift lets the device into mode 1 with 88h: cash can still go out.
                if (GetMode()[0] != '1') EnterMode(1);
                Error = "";
                var ms = new MemoryStream();
                var W = new BinaryWriter(ms);
                W.Write((byte)0); // Флаги
                IntToStream(W, Cash, 5, false); // Сумма
                buf = RunCommand(0x4F, ms, true, 0, 5001); // Выплата
                if (IsCommandBad(RezultCommand, buf, IsOpen, false, "Не удалось выплатить наличные")) return;
            }
            if (!EnterMode(3) && IsCommandBad(RezultCommand, null, IsOpen, false, "Не удалось закрыть смену")) return;
            buf = RunCommand(0x5A, new MemoryStream(), true, 0, 60000); // Отчет с гашением
            if (IsCommandBad(RezultCommand, buf, IsOpen, false, "Не удалось закрыть смену")) return;
            EnterMode(0);
            Error = "";
            if (IsOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }
        #endregion

        #region Данные в потоке
        /// <summary>A number into Len bytes: BCD (high digits first), or with Binary little-endian.</summary>
        public static void IntToStream(BinaryWriter Stream, long Value, int Len, bool Binary)
        {
            Value = Math.Abs(Value);
            var Bytes = new byte[Len];
            for (int i = 0; i < Len; i++)
            {
                if (Binary)
                    Bytes[i] = (byte)(Value >> (8 * i));
                else
                {
                    Bytes[Len - 1 - i] = (byte)(Value % 10 | (Value / 10 % 10) << 4);
                    Value /= 100;
                }
            }
            Stream.Write(Bytes);
        }

        /// <summary>A BCD number of Len bytes at Offset.</summary>
        public static long IntFromStream(byte[] Buf, int Offset, int Len)
        {
            long Rez = 0;
            for (int i = Offset; i < Offset + Len && i < Buf.Length; i++)
                Rez = Rez * 100 + (Buf[i] >> 4) * 10 + (Buf[i] & 0x0F);
            return Rez;
        }

        /// <summary>Text (cp866) of Len bytes at Offset; ZeroEnds ends it at its first zero byte.</summary>
        public static string StringFromStream(byte[] Buf, int Offset, int Len, bool ZeroEnds)
        {
            Len = Math.Min(Len, Buf.Length - Offset);
            if (Len <= 0) return "";
            int End = ZeroEnds ? Array.IndexOf(Buf, (byte)0, Offset, Len) : -1;
            return e866.GetString(Buf, Offset, End >= 0 ? End - Offset : Len);
        }

        /// <summary>Text in cp866: MaxLen characters at most, in a field of Len bytes (when Len
        /// &gt; 0) that is cut to Len and, when Fill &gt;= 0, filled up with that byte.</summary>
        public static void StringToStream(BinaryWriter Stream, string Str, int Len = -1, int Fill = -1, int MaxLen = -1)
        {
            Str = Str ?? "";
            if (MaxLen >= 0 && Str.Length > MaxLen) Str = Str.Substring(0, MaxLen);
            byte[] Bytes = e866.GetBytes(Str);
            if (Len > 0 && Bytes.Length > Len) Bytes = Bytes.Take(Len).ToArray();
            Stream.Write(Bytes);
            for (int i = Bytes.Length; Fill >= 0 && i < Len; i++)
                Stream.Write((byte)Fill);
        }

        /// <summary>The text as the printer has it: characters that cp866 lacks become '?'.</summary>
        public static string StrToPrnStr(string Str)
        {
            return e866.GetString(e866.GetBytes(Str ?? ""));
        }
        #endregion
    }
}
