using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace NordeTo
{
    // The exchange with the register and the device data the other Dreamkas files read. Where a
    // command code or field is this file's own choice, that is said beside it (the stand-in in
    // stubs/DreamkasStub.cs keeps the same).
    public partial class Dreamkas : UnitPort
    {
        public Encoding e866;
        // Characters per line by font (the low three bits of a text attribute).
        public int[] PrintingWidth = new int[8];
        // The receipt number in the shift that the next receipt gets, read by GetCheckAndSession.
        public long OldSessionCheckNumber;
        private byte PacketId = 0x1F;

        public Dreamkas(SettDevice SettDr, int NumUnit) : base(SettDr, NumUnit)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            e866 = Encoding.GetEncoding(866);
        }

        /// <summary>
        /// Sends one command and returns the answer as {packet id, command, error code, field 1,
        /// …}, or null when no valid answer came (Error says why). A device error code other than
        /// "00" is also put into Error.
        /// </summary>
        public string[] RunCommand(int Command, string[] Params, int TimeOut = 10000, string Password = null)
        {
            PacketId = (byte)(PacketId >= 0xF0 || PacketId < 0x20 ? 0x20 : PacketId + 1);
            List<byte> Frame = new List<byte>();
            Frame.Add(0x02);
            Frame.AddRange(Encoding.ASCII.GetBytes(Password ?? "PIRI"));
            Frame.Add(PacketId);
            Frame.AddRange(Encoding.ASCII.GetBytes(Command.ToString("X2")));
            foreach (string Field in Params)
            {
                Frame.AddRange(e866.GetBytes(Field ?? ""));
                Frame.Add(0x1C);
            }
            Frame.Add(0x03);
            byte Crc = 0;
            for (int i = 1; i < Frame.Count; i++) Crc ^= Frame[i];
            Frame.AddRange(Encoding.ASCII.GetBytes(Crc.ToString("X2")));
            PortLogs.Write(Command.ToString("X2") + " " + string.Join("|", Params));
            try
            {
                PortClearInput();
                PortWrite(Frame.ToArray());
                DateTime End = DateTime.Now.AddMilliseconds(TimeOut);
                while (true)
                {
                    // An answer: STX id command(2) error(2) fields… ETX CRC(2). One whose packet id
                    // is not ours is a late answer to an earlier command and is skipped.
                    List<byte> Ans = new List<byte>();
                    int B;
                    do
                    {
                        B = PortReadByte(Math.Max(1, (int)(End - DateTime.Now).TotalMilliseconds));
                        if (B < 0) break;
                        if (B == 0x02) Ans.Clear();
                        Ans.Add((byte)B);
                    } while (B != 0x03 || Ans[0] != 0x02);
                    int C1 = B < 0 ? -1 : PortReadByte(1000);
                    int C2 = C1 < 0 ? -1 : PortReadByte(1000);
                    if (C2 < 0)
                    {
                        Error = "Нет ответа от ККТ на команду " + Command.ToString("X2");
                        return null;
                    }
                    Crc = 0;
                    for (int i = 1; i < Ans.Count; i++) Crc ^= Ans[i];
                    if (Ans.Count < 7 || Crc.ToString("X2") != Encoding.ASCII.GetString(new byte[] { (byte)C1, (byte)C2 }).ToUpperInvariant())
                    {
                        Error = "Неверный ответ ККТ на команду " + Command.ToString("X2");
                        return null;
                    }
                    if (Ans[1] != PacketId) continue;
                    List<string> Rez = new List<string>();
                    Rez.Add(Ans[1].ToString("X2"));
                    Rez.Add(Encoding.ASCII.GetString(Ans.ToArray(), 2, 2));
                    Rez.Add(Encoding.ASCII.GetString(Ans.ToArray(), 4, 2));
                    string Body = e866.GetString(Ans.ToArray(), 6, Ans.Count - 7);
                    if (Body.EndsWith('\x1C')) Body = Body.Substring(0, Body.Length - 1);
                    if (Ans.Count > 7) Rez.AddRange(Body.Split('\x1C'));
                    PortLogs.Read(string.Join("|", Rez));
                    if (Rez[2] != "00") CreateTextError(Rez[2], "");
                    return Rez.ToArray();
                }
            }
            catch (Exception ex)
            {
                Error = "Ошибка обмена с ККТ: " + Global.GetInnerErrorMessage(ex);
                return null;
            }
        }

        /// <summary>
        /// True when Error is set or the answer carries an error code. Then Error gets the prefix,
        /// a document left open is cancelled when asked, the port is closed when asked, and the
        /// result object (when given) gets Status Error and the text.
        /// </summary>
        public bool IsCommandBad(RezultCommand RezultCommand, string[] Value, bool ClosePort, bool CancelCheck = false, string Prefix = "")
        {
            if (Error == "" && (Value == null || Value.Length < 3 || Value[2] == "00")) return false;
            if (Error == "") CreateTextError(Value[2], "");
            if (Prefix != "")
            {
                string P = Prefix.TrimEnd();
                Error = (P.EndsWith(":") || P.EndsWith(";") ? P + " " : P + ": ") + Error;
            }
            if (CancelCheck)
            {
                string Err = Error;
                Error = "";
                ClearOldCheck();
                Error = Err;
            }
            if (ClosePort) PortClose();
            LastError = Error;
            if (RezultCommand != null)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = Error;
            }
            return true;
        }

        /// <summary>
        /// Sets Error to the text of a device error code, with Text after it when given, and
        /// returns it. The texts are those of the codes the driver and its stand-in use.
        /// </summary>
        public string CreateTextError(string Code, string Text)
        {
            string Desc;
            switch (Code)
            {
                case "01": Desc = "Функция невыполнима при данном статусе ККТ"; break;
                case "02": Desc = "Неизвестная команда"; break;
                case "03": Desc = "Некорректный формат или параметр команды"; break;
                case "08": Desc = "Неверная сумма: оплаты или наличных в кассе не хватает"; break;
                case "42": Desc = "Документ не найден в архиве ФН"; break;
                case "56": Desc = "Смена превысила 24 часа"; break;
                default: Desc = "Ошибка ККТ с кодом " + Code; break;
            }
            Error = "Ошибка " + Code + ": " + Desc + (string.IsNullOrEmpty(Text) ? "" : "; " + Text);
            return Error;
        }

        /// <summary>
        /// Reads what the other jobs rely on: line widths by font (table 1, index = font), the
        /// fiscal data (ReadStatusOFD, in full on the first pass or when Reread), the tax rate
        /// indexes and, first, the shift state. IsInit is set only when all of it was read.
        /// Opens the port when it is closed and closes it again only if it opened it.
        /// </summary>
        public void ProcessInitDevice(bool Reread = false, bool ReadInfoReg = false)
        {
            bool IsOpen = PortOpen();
            try
            {
                GetSessionStatus();
                if (Error != "") return;
                for (int Font = 0; Font < 8; Font++)
                    PrintingWidth[Font] = GetValueInTable(1, Font, typeof(int));
                if (Error != "") return;
                MaxPrintingWidth = PrintingWidth[0];
                Kkm.PrintingWidth = PrintingWidth[0];
                if (Reread || !OfdStatusFullRead) ReadStatusOFD(true, ReadInfoReg, true);
                if (Error != "") return;
                // The register's rate indexes come in the order of its counters (78h 23): 20%, 10%,
                // 0%, no VAT, 20/120, 10/110.
                Nalogs = new Dictionary<int, byte>() { { 20, 0 }, { 10, 1 }, { 0, 2 }, { -1, 3 }, { 120, 4 }, { 110, 5 } };
                IsInit = true;
                IsInitDate = DateTime.Now;
            }
            finally
            {
                if (IsOpen) PortClose();
            }
        }

        /// <summary>SessionOpen from the state bits of 00h: 1 closed, 2 open, 3 over 24 hours.</summary>
        public void GetSessionStatus()
        {
            string[] Resp = RunCommand(0x00, new string[0]);
            if (IsCommandBad(null, Resp, false, false, "Не удалось получить состояние смены")) return;
            int State = IntFromStream(Resp[4]);
            SessionOpen = (State & 8) > 0 ? 3 : (State & 4) > 0 ? 2 : 1;
        }

        /// <summary>
        /// Cancels a document left open: 00h [5] is the type of the open document (0 = none), and
        /// 32h cancels it (codes chosen here).
        /// </summary>
        public void ClearOldCheck()
        {
            string[] Resp = RunCommand(0x00, new string[0]);
            if (IsCommandBad(null, Resp, false, false, "Не удалось получить состояние документа")) return;
            if (Resp.Length > 5 && IntFromStream(Resp[5]) != 0)
            {
                Resp = RunCommand(0x32, new string[0]);
                IsCommandBad(null, Resp, false, false, "Не удалось отменить незакрытый документ");
            }
        }

        /// <summary>A setting from the device's table (11h); Type is typeof(string) or typeof(int).</summary>
        public dynamic GetValueInTable(int Table, int Index, Type Type)
        {
            string[] Resp = RunCommand(0x11, new string[] { IntToStream(Table), IntToStream(Index) });
            string Value = "";
            if (!IsCommandBad(null, Resp, false, false, "Не удалось прочитать настройку " + Table + "/" + Index) && Resp.Length > 3)
                Value = Resp[3];
            if (Type == typeof(int)) return IntFromStream(Value);
            return Value;
        }

        /// <summary>Writes a setting into the device's table (12h); TimeOut 0 = the usual one.</summary>
        public bool SetValueInTable(int Table, int Index, object Value, int TimeOut = 0)
        {
            string Text = Value is int ? IntToStream((int)Value) : Value is decimal ? DecimalToStream((decimal)Value) : Convert.ToString(Value, CultureInfo.InvariantCulture);
            string[] Resp = RunCommand(0x12, new string[] { IntToStream(Table), IntToStream(Index), Text }, TimeOut > 0 ? TimeOut : 10000);
            return !IsCommandBad(null, Resp, false, false, "Не удалось записать настройку " + Table + "/" + Index);
        }

        /// <summary>The text in pieces of at most Len characters; at least 4 pieces, "" past the end.</summary>
        public string[] StrToArrayLen(string Str, int Len)
        {
            List<string> Rez = new List<string>();
            Str = Str ?? "";
            for (int i = 0; i < Str.Length; i += Len)
                Rez.Add(Str.Substring(i, Math.Min(Len, Str.Length - i)));
            while (Rez.Count < 4) Rez.Add("");
            return Rez.ToArray();
        }

        public int IntFromStream(string Val)
        {
            return string.IsNullOrEmpty(Val) ? 0 : int.Parse(Val, CultureInfo.InvariantCulture);
        }

        public long LongFromStream(string Val)
        {
            return string.IsNullOrEmpty(Val) ? 0 : long.Parse(Val, CultureInfo.InvariantCulture);
        }

        public decimal DecimalFromStream(string Val)
        {
            return string.IsNullOrEmpty(Val) ? 0 : decimal.Parse(Val, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        public DateTime DateTimeFromStream(string StDate, string StTime)
        {
            return DateFromStream(StDate) + TimeFromStream(StTime).TimeOfDay;
        }

        /// <summary>A little-endian number of Len bytes at character Offset of a TLV's hex text.</summary>
        public long LongFromTLV(string Tlv, int Offset, int Len)
        {
            long Val = 0;
            for (int i = Len - 1; i >= 0; i--)
                Val = (Val << 8) | Convert.ToByte(Tlv.Substring(Offset + 2 * i, 2), 16);
            return Val;
        }

        public int IntFromTLV(string Tlv, int Offset, int Len)
        {
            return (int)LongFromTLV(Tlv, Offset, Len);
        }

        // FFD dates (tag 1012) are seconds since 01.01.1970 in the register's own time.
        public DateTime DateTimeFromTLV(string Tlv, int Offset, int Len)
        {
            return new DateTime(1970, 1, 1).AddSeconds(LongFromTLV(Tlv, Offset, Len));
        }

        /// <summary>
        /// The QR text of the last fiscal document, read from its TLVs:
        /// t=…&amp;fn=…&amp;i=…&amp;fp=…, with s (sum, tag 1020) and n (type, tag 1054) for a receipt.
        /// "" when the document cannot be read.
        /// </summary>
        public string GetUrlDoc(bool IsCheck = false)
        {
            string[] Resp = RunCommand(0x78, new string[] { "5", "0", "0" });
            if (IsCommandBad(null, Resp, false, false, "Не удалось получить номер документа")) return "";
            string NumFD = Resp[4];
            Resp = RunCommand(0x78, new string[] { "15", NumFD, "" });
            if (IsCommandBad(null, Resp, false, false, "Ошибка запроса документа")) return "";
            int Count = IntFromStream(Resp[5]);
            DateTime Date = new DateTime();
            long Sum = 0;
            string FP = "";
            long TypeDoc = 0;
            for (int i = 0; i < Count; i++)
            {
                Resp = RunCommand(0x78, new string[] { "16", i.ToString(), "" });
                if (IsCommandBad(null, Resp, false, false, "Ошибка запроса документа")) return "";
                int Len = IntFromTLV(Resp[3], 4, 2);
                switch (IntFromTLV(Resp[3], 0, 2))
                {
                    case 1012: Date = DateTimeFromTLV(Resp[3], 8, Len); break;
                    case 1020: Sum = LongFromTLV(Resp[3], 8, Len); break;
                    case 1054: TypeDoc = LongFromTLV(Resp[3], 8, Len); break;
                    case 1077: FP = Convert.ToInt64(Resp[3].Substring(12, 8), 16).ToString(); break;
                }
            }
            return "t=" + Date.ToString("yyyyMMdd'T'HHmm") + (IsCheck ? "&s=" + (Sum / 100M).ToString("0.00", CultureInfo.InvariantCulture) : "")
                + "&fn=" + Kkm.Fn_Number + "&i=" + NumFD + "&fp=" + FP + (IsCheck ? "&n=" + TypeDoc : "");
        }

        /// <summary>
        /// Prints a picture as a raster, black where a pixel is darker than half; scaled down to
        /// the printable width in dots (table 2, index 0). Rows go 24 at a time with 4Bh: bytes
        /// per row, rows, hex (leftmost pixel in the high bit; code chosen here). A picture that
        /// cannot be printed does not stop the document: its failure goes to Warning.
        /// </summary>
        public bool PrintImage(DataCommand.PrintImage PrintImage)
        {
            try
            {
                int Dots = GetValueInTable(2, 0, typeof(int));
                if (Error != "" || Dots <= 0) throw new Exception(Error);
                using (Image<Rgba32> Img = BarCode.ImageFromBase64(PrintImage.Image))
                {
                    if (Img.Width > Dots) Img.Mutate(x => x.Resize(Dots, 0));
                    int BytesRow = (Img.Width + 7) / 8;
                    for (int Y0 = 0; Y0 < Img.Height; Y0 += 24)
                    {
                        int Rows = Math.Min(24, Img.Height - Y0);
                        StringBuilder Hex = new StringBuilder();
                        for (int Y = Y0; Y < Y0 + Rows; Y++)
                            for (int Bt = 0; Bt < BytesRow; Bt++)
                            {
                                int Val = 0;
                                for (int Bit = 0; Bit < 8; Bit++)
                                {
                                    int X = Bt * 8 + Bit;
                                    if (X >= Img.Width) continue;
                                    if (BarCode.GetBrightness(Img[X, Y]) < 0.5) Val |= 0x80 >> Bit;
                                }
                                Hex.Append(Val.ToString("X2"));
                            }
                        string[] Resp = RunCommand(0x4B, new string[] { IntToStream(BytesRow), IntToStream(Rows), Hex.ToString() });
                        if (IsCommandBad(null, Resp, false, false, "")) throw new Exception(Error);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Warning += "Не удалось напечатать картинку: " + ex.Message + "; ";
                Error = "";
                return false;
            }
        }

        /// <summary>
        /// Prints a barcode with the register's own barcode command 41h: type (0 EAN13, 1 CODE39,
        /// 2 CODE128, 3 PDF417, 4 QR; code and numbers chosen here) and the text. On a failure the
        /// open document is cancelled and false returned.
        /// </summary>
        public bool PrintBarCode(DataCommand.PrintBarcode BarCode)
        {
            int Type = Array.IndexOf(new string[] { "EAN13", "CODE39", "CODE128", "PDF417", "QR" }, BarCode.BarcodeType.ToUpperInvariant());
            if (Type < 0)
            {
                Error = "Тип штрихкода " + BarCode.BarcodeType + " не поддерживается";
                IsCommandBad(null, null, false, true, "Не удалось напечатать штрихкод");
                return false;
            }
            string[] Resp = RunCommand(0x41, new string[] { IntToStream(Type), BarCode.Barcode });
            return !IsCommandBad(null, Resp, false, true, "Не удалось напечатать штрихкод");
        }

        /// <summary>The receipt's payment-agent data as FFD tags (57h), each that is given.</summary>
        public bool SetAgentData(DataCommand.AgentDataType AgentData, bool ClosePort)
        {
            return SetTags(ClosePort, "Не удалось передать данные агента",
                1044, "Операция платежного агента", AgentData.PayingAgentOperation,
                1073, "Телефон платежного агента", AgentData.PayingAgentPhone,
                1074, "Телефон оператора по приему платежей", AgentData.ReceivePaymentsOperatorPhone,
                1075, "Телефон оператора перевода", AgentData.MoneyTransferOperatorPhone,
                1026, "Оператор перевода", AgentData.MoneyTransferOperatorName,
                1005, "Адрес оператора перевода", AgentData.MoneyTransferOperatorAddress,
                1016, "ИНН оператора перевода", AgentData.MoneyTransferOperatorVATIN);
        }

        /// <summary>The receipt's supplier data as FFD tags (57h), each that is given.</summary>
        public bool SetPurveyorData(DataCommand.PurveyorDataType PurveyorData, bool ClosePort)
        {
            return SetTags(ClosePort, "Не удалось передать данные поставщика",
                1171, "Телефон поставщика", PurveyorData.PurveyorPhone,
                1225, "Поставщик", PurveyorData.PurveyorName,
                1226, "ИНН поставщика", PurveyorData.PurveyorVATIN);
        }

        // Triples of tag, caption, value; a failure cancels the document.
        private bool SetTags(bool ClosePort, string Prefix, params object[] Tags)
        {
            for (int i = 0; i < Tags.Length; i += 3)
            {
                string Value = (string)Tags[i + 2];
                if (string.IsNullOrEmpty(Value)) continue;
                string[] Resp = RunCommand(0x57, new string[] { Tags[i].ToString(), "1", Tags[i + 1] + ": ", Value }, 10000);
                if (IsCommandBad(null, Resp, ClosePort, true, Prefix)) return false;
            }
            return true;
        }
    }
}
