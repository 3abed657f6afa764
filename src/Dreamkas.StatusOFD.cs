/*
 * Reads a fiscal cash register's fiscal drive and OFD status over the port into the shared Kkm
 * object, reads receipt and shift counters, and converts values to and from the text fields the
 * device exchanges. ReadStatusOFD opens the port and always reads the drive number, OFD server
 * settings, drive status and OFD exchange state. The Full and ReadInfoReg flags add the
 * registration, mode and firmware data and the first-registration TLV record. It then closes the
 * port only if its own PortOpen call returned true. The stream helpers give the fixed
 * day-month-year and hour-minute-second layouts and culture-invariant numbers that the commands
 * use.
 */
using System;
using System.Linq;
using System.Web;
using System.Text;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NordeTo
{
    public partial class Dreamkas: UnitPort
    {

        public override void ReadStatusOFD(bool Full = false, bool ReadInfoReg = false, bool NoInit = false)
        {
            bool OpenPortFlag = PortOpen();
            if (IsCommandBad(null, null, OpenPortFlag, false, ""))
            {
                return;
            }
            // Placeholders are written before each read so that a failed command leaves a readable
            // default in Kkm rather than the value from an earlier call.
            Kkm.Fn_Number = "<не указано>";
            String[] Text = RunCommand(120, new string[] { "1", "0", "0" });
            if (!IsCommandBad(null, Text, false, false, "Ошибка чтения TaxVariant!")) Kkm.Fn_Number = Text[4];
            Kkm.UrlOfd = "";
            Kkm.UrlServerOfd = GetValueInTable(77, 0, typeof(string)).Trim();
            Kkm.PortServerOfd = GetValueInTable(78, 0, typeof(string)).Trim();
            Kkm.UrlTax = GetValueInTable(83, 0, typeof(string)).Trim();
            if (Full)
            {
                // FfdVersion defaults to 1, so if this read fails every FFD version gate below (>=
                // 2, 3, 4) is skipped.
                Kkm.FfdVersion = 1;
                Kkm.FfdSupportVersion = 1;
                Text = RunCommand(120, new string[] { "14", "0", "0" });
                if (!IsCommandBad(null, Text, false, false, "Ошибка чтения FfdVersion!") && Text.Length > 8)
                {
                    Kkm.FfdVersion = byte.Parse(Text[6]);
                    Kkm.FfdSupportVersion = byte.Parse(Text[8]);
                }


                Kkm.RegNumber = "<Не определено>";
                Text = RunCommand(2, new string[] { "4" });
                if (!IsCommandBad(null, Text, false, false, "Ошибка чтения RegNumber!"))
                {
                    if (Text.Length > 4)
                    {
                        Kkm.RegNumber = Text[4];
                    }
                }
                Kkm.TaxVariant = "";
                Text = RunCommand(2, new string[] { "23" });
                if (!IsCommandBad(null, Text, false, false, "Ошибка чтения TaxVariant!"))
                {
                    // Only bits 0 to 5 are examined, and each set bit contributes its index:
                    // taxBits 5 (binary 101) gives TaxVariant "0,2".
                    byte taxBits = byte.Parse(Text[4]);
                    for (int I = 0; I <= 5; I++)
                    {
                        if ((taxBits >> I & 1) == 1)
                        {
                            if (Kkm.TaxVariant != "")
                            {
                                Kkm.TaxVariant += ",";
                            }
                            Kkm.TaxVariant += I.ToString();
                        }
                    }
                    // Field 5 is one bit mask: bits 0 to 5 map to the six mode booleans, bits 8 to
                    // 14 to agent signs, and bits 6, 7 and 15 to the FFD 3 signs.
                    Int64 Flags = Int64.Parse(Text[5]);
                    Kkm.EncryptionMode = (Flags & 1L) > 0L;
                    Kkm.OfflineMode = (Flags & 2L) > 0L;
                    Kkm.AutomaticMode = (Flags & 4L) > 0L;
                    Kkm.ServiceMode = (Flags & 8L) > 0L;
                    Kkm.BSOMode = (Flags & 16L) > 0L;
                    Kkm.InternetMode = (Flags & 32L) > 0L;


                    // PrinterAutomatic is derived from table 70: any non-blank value after
                    // trimming counts as an automatic device.
                    Kkm.AutomaticNumber = GetValueInTable(70, 0, typeof(string)).Trim();
                    Kkm.PrinterAutomatic = Kkm.AutomaticNumber.Length > 0;

                    if (Kkm.FfdVersion >= 2)
                    {
                        Kkm.SignOfAgent = "";
                        // Each set bit from 8 to 14 adds its offset from bit 8 to the
                        // comma-separated list, so Flags 0x300 gives SignOfAgent "0,1".
                        if ((Flags & (1L << 8)) > 0L)
                        {
                            Kkm.SignOfAgent += (Kkm.SignOfAgent == "" ? "" : ",") + "0";
                        }
                        if ((Flags & (1L << 9)) > 0L)
                        {
                            Kkm.SignOfAgent += (Kkm.SignOfAgent == "" ? "" : ",") + "1";
                        }
                        if ((Flags & (1L << 10)) > 0L)
                        {
                            Kkm.SignOfAgent += (Kkm.SignOfAgent == "" ? "" : ",") + "2";
                        }
                        if ((Flags & (1L << 11)) > 0L)
                        {
                            Kkm.SignOfAgent += (Kkm.SignOfAgent == "" ? "" : ",") + "3";
                        }
                        if ((Flags & (1L << 12)) > 0L)
                        {
                            Kkm.SignOfAgent += (Kkm.SignOfAgent == "" ? "" : ",") + "4";
                        }
                        if ((Flags & (1L << 13)) > 0L)
                        {
                            Kkm.SignOfAgent += (Kkm.SignOfAgent == "" ? "" : ",") + "5";
                        }
                        if ((Flags & (1L << 14)) > 0L)
                        {
                            Kkm.SignOfAgent += (Kkm.SignOfAgent == "" ? "" : ",") + "6";
                        }
                    }


                    if (Kkm.FfdVersion >= 3)
                    {
                        Kkm.SignOfGambling = (Flags & (1L << 7)) > 0L;
                        Kkm.SignOfLottery = (Flags & (1L << 15)) > 0L;
                        Kkm.SaleExcisableGoods = (Flags & (1L << 6)) > 0L;
                    }

                    if (Kkm.FfdVersion >= 4)
                    {
                        // Flags is reused for field 6, which holds the extra FFD 4 signs; the
                        // earlier field 5 flags have already been decoded.
                        Flags = Int64.Parse(Text[6]);
                        Kkm.SaleMarking = (Flags & 2L) > 0L;
                        Kkm.SignPawnshop = (Flags & 4L) > 0L;
                        Kkm.SignAssurance = (Flags & 8L) > 0L;
                    }
                }
                Kkm.InnOfd = GetValueInTable(71, 0, typeof(string)).Trim();


                // Rows 2 and 3 of table 30 are trimmed and joined with no separator between them.
                Kkm.AddressSettle = GetValueInTable(30, 2, typeof(string)).Trim();
                Kkm.AddressSettle += GetValueInTable(30, 3, typeof(string)).Trim();
                if (Kkm.FfdVersion >= 2)
                {
                    Kkm.PlaceSettle = GetValueInTable(85, 0, typeof(string)).Trim();
                }
                else
                {
                    Kkm.PlaceSettle = "";
                }
                if (Kkm.FfdVersion >= 2)
                {
                    Kkm.SenderEmail = GetValueInTable(82, 0, typeof(string)).Trim();
                }
                else
                {
                    Kkm.SenderEmail = "";
                }

                if (Kkm.FfdVersion >= 2)
                {
                    Kkm.NameOFD = GetValueInTable(81, 0, typeof(string)).Trim();
                }
                else
                {
                    Kkm.NameOFD = "";
                }




                // The default DateTime stands for an unknown end date when command 2/14 fails.
                Kkm.FN_DateEnd = new DateTime();
                Text = RunCommand(2, new string[] { "14" });
                if (!IsCommandBad(null, Text, OpenPortFlag, false, "Ошибка получения ресурса ФН!"))
                    Kkm.FN_DateEnd = DateFromStream(Text[4]);

                Text = RunCommand(2, new string[] { "2" });
                // Firmware_Version joins fields 4, 5 and 6 with dots, for example "3", "1", "5"
                // gives "3.1.5".
                if (!IsCommandBad(null, Text, OpenPortFlag, false, "ККМ не подключена!")) Kkm.Firmware_Version = Text[4] + "." + Text[5] + "." + Text[6];
            }
            Kkm.FN_IsFiscal = false;
            Kkm.FN_MemOverflowl = false;
            Text = RunCommand(120, new string[] { "2", "0", "0" });
            if (!IsCommandBad(null, Text, false, false, "Ошибка чтения TaxVariant!"))
            {
                // FN_Status keeps only the low four bits, and only the value 3 marks the drive as
                // fiscal: "19" gives 19 & 15 = 3. The overflow check below tests bit 2 of the full
                // field, so "19" leaves FN_MemOverflowl false.
                Byte st = (Byte)(int.Parse(Text[4]) & 0x0f);
                Kkm.FN_Status = st;
                if (st == 3)
                    Kkm.FN_IsFiscal = true;
                if ((Byte.Parse(Text[4]) & 4) > 0) Kkm.FN_MemOverflowl = true;
            }
            // These are reset before the read so that a failed command reports no pending document
            // rather than stale values.
            Kkm.OFD_NumErrorDoc = 0;
            Kkm.OFD_DateErrorDoc = new DateTime();
            Kkm.OFD_Error = "";
            Text = RunCommand(120, new string[] { "7", "0", "0" });
            if (!IsCommandBad(null, Text, false, false, "Ошибка чтения TaxVariant!"))
            {
                Kkm.OFD_NumErrorDoc = IntFromStream(Text[5]);
                Kkm.OFD_DateErrorDoc = DateFromStream(Text[7]);
                // Bits 1 to 6 of field 4 each append one status line ending in CRLF, and bit 0
                // adds nothing.
                int OfdSB = IntFromStream(Text[4]);
                StringBuilder Sb = new StringBuilder();
                if ((OfdSB & 0x2) > 0) Sb.Append("Есть сообщение для передачи в ОФД\r\n");
                if ((OfdSB & 0x4) > 0) Sb.Append("Ожидание ответного сообщения (квитанции) от ОФД\r\n");
                if ((OfdSB & 0x8) > 0) Sb.Append("Есть команда от ОФД\r\n");
                if ((OfdSB & 0x10) > 0) Sb.Append("Изменились настройки соединения с ОФД\r\n");
                if ((OfdSB & 0x20) > 0) Sb.Append("Ожидание ответа на команду от ОФД\r\n");
                if ((OfdSB & 0x40) > 0) Sb.Append("Начато чтение сообщения для ОФД\r\n");

                Kkm.OFD_Error = Sb.ToString();
                if (Kkm.OFD_Error == "\r\n") Kkm.OFD_Error = "";
            }
            if (ReadInfoReg)
            {
                String InfoRegFd = "";
                DateTime InfoRegDate = new DateTime();
                String InfoRegFpd = "";
                // This command returns the number of TLV entries in the first registration
                // document. The entries are then fetched one by one with command 16.
                Text = RunCommand(120, new string[] { "15", "1", "" });
                if (IsCommandBad(null, Text, false, false, "Ошибка запроса документа"))
                {
                    // Error is cleared so this failure does not surface as a command error. The
                    // firmware-update note is set only when field 2 is not "42", and with "42"
                    // InfoRegKkt keeps its previous value.
                    Error = "";
                    if (Text[2] != "42")
                        Kkm.InfoRegKkt = "(Необходимо обновить прошивку для получения данных о первой регистрации)";
                }
                else
                {
                    int cnt = int.Parse(Text[5]);

                    int fCount = 0;
                    for (int i = 0; i < cnt; i++)
                    {
                        Text = RunCommand(120, new string[] { "16", i.ToString(), "" });
                        // A failure inside the TLV loop throws instead of returning, closing first
                        // the port opened by this call.
                        if (IsCommandBad(null, Text, OpenPortFlag, false, "Ошибка запроса документа")) throw new System.ArgumentException(Error);
                        // The tag type is read at offset 0 and the length at offset 4, each with
                        // width 2, and the tag value starts at offset 8.
                        int TegType = IntFromTLV(Text[3], 0, 2);
                        int TegLen = IntFromTLV(Text[3], 4, 2);
                        switch (TegType)
                        {
                            case 1040:
                                InfoRegFd = LongFromTLV(Text[3], 8, TegLen).ToString();
                                fCount++;
                                break;
                            case 1012:
                                InfoRegDate = DateTimeFromTLV(Text[3], 8, TegLen);
                                fCount++;
                                break;
                            case 1077:
                                // Eight hex characters starting at offset 12 are parsed as base 16
                                // and padded to ten decimal digits, so "0000000A" becomes
                                // "0000000010".
                                InfoRegFpd = Convert.ToInt64(Text[3].Substring(12, 8), 16).ToString("D10");
                                fCount++;
                                break;

                        }
                        // The loop stops once all three tags have been seen. Any tag not found
                        // keeps its empty string or default DateTime in the summary built below.
                        if (fCount == 3) break;
                    }

                    Kkm.InfoRegKkt = "Дата: " + InfoRegDate.ToString("dd.MM.yyyy HH:mm") + ", ФД: " + InfoRegFd + ", ФПД: " + InfoRegFpd;
                    Kkm.FN_DateStart = InfoRegDate.Date;
                }
            }
            // OfdStatusFullRead records whether the registration and mode fields were refreshed by
            // this call.
            OfdStatusFullRead = Full;
            if (OpenPortFlag) PortClose();
        }

        /// <summary>
        /// Reads the receipt number (field 6 of command 3), the shift number and, into
        /// OldSessionCheckNumber, the receipt number in the shift. A failed read leaves 0, and
        /// the result is written only for the flags requested.
        /// </summary>
        public override void GetCheckAndSession(Unit.RezultCommandKKm RezultCommand, bool IsSessionNumber = true, bool IsCheckNumber = true)
        {
            Int64 CheckNumber = 0;
            int SessionNumber = 0;
            String[] Answer = RunCommand(3, new string[] { "2" });
            if (!IsCommandBad(null, Answer, false, false, "Не удалось получить номер чека"))
            {
                CheckNumber = LongFromStream(Answer[6]);
            }

            Answer = RunCommand(120, new string[] { "6", "0", "0" });
            if (!IsCommandBad(null, Answer, false, false, "Не удалось получить номер чека"))
            {
                SessionNumber = IntFromStream(Answer[4]);
                // OldSessionCheckNumber is updated whenever command 120/6 succeeds, regardless of
                // the two flags.
                OldSessionCheckNumber = LongFromStream(Answer[5]);
            }

            if (IsSessionNumber)
                RezultCommand.SessionNumber = SessionNumber;
            if (IsCheckNumber)
                RezultCommand.CheckNumber = CheckNumber;
        }

        /// <summary>
        /// The result is a six-character day, month and two-digit year string, which DateFromStream
        /// parses back.
        /// </summary>
        public string DateToStream(DateTime Date)
        {
            return Date.ToString("ddMMyy");
        }

        public string TimeToStream(DateTime Date)
        {
            return Date.ToString("HHmmss");
        }

        /// <summary>
        /// The invariant culture always gives a dot as the decimal separator, so 12.5m becomes
        /// "12.5" even where the local culture uses a comma.
        /// </summary>
        public string DecimalToStream(decimal Val)
        {
            return Val.ToString(CultureInfo.InvariantCulture);
        }

        public string IntToStream(int Val)
        {
            return Val.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An empty or null name gives an empty string even when an INN is present. Otherwise the
        /// INN, when given, is prefixed with "&amp;": "7700" and "Cashier" give "7700&amp;Cashier".
        /// </summary>
        public string CashierToStream(string CashierName, string CashierVATIN)
        {
            if (CashierName != null && CashierName != "")
            {
                return (CashierVATIN != null && CashierVATIN != "" ? CashierVATIN + "&" : "") + CashierName;
            }
            return "";
        }

        public DateTime DateFromStream(string StDate)
        {
            // "000000" cannot be parsed as ddMMyy because day and month 00 are invalid, so it maps
            // to the default DateTime. Any other malformed text throws a FormatException from
            // ParseExact.
            if (StDate == "000000")
            {
                return new DateTime();
            }
            return DateTime.ParseExact(StDate, "ddMMyy", CultureInfo.InvariantCulture);
        }

        public DateTime TimeFromStream(string StTime)
        {
            // The result carries the parsed time of day on the current date, so callers must
            // combine it with a date from DateFromStream.
            return DateTime.ParseExact(StTime, "HHmmss", CultureInfo.InvariantCulture);
        }

    }
}
