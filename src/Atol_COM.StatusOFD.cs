/*
 * Queries a fiscal cash register over its port for storage, operator-link, error and firmware
 * state, and writes the results into the fields of Kkm. ReadStatusOFD opens the port and sends a
 * series of 0xA4 and other commands through RunCommand, checking each reply with IsCommandBad.
 * Most failed reads are tolerated: the method clears Error and leaves the defaults in place. The
 * heavier operator block runs only on a full read that has not yet completed. OfdStatusFullRead,
 * IsInitOfd and LastReadErrorOFD carry state between calls.
 */
using System;
using System.Text;

namespace NordeTo
{
    public partial class Atol_COM : UnitPort
    {
        /// <summary>
        /// Reads the storage, operator and firmware state into Kkm. The operator registration block
        /// runs only when Full is set and has not yet been read fully. Registration details are
        /// read only with ReadInfoReg.
        /// </summary>
        public override void ReadStatusOFD(bool Full = false, bool ReadInfoReg = false, bool NoInit = false)
        {
            // Only NewModel devices are queried. Older ones leave Kkm and Error unchanged, and no
            // port is opened.
            if (!NewModel) return;
            // Error is the shared failure flag that the read helpers set. It is cleared here and
            // again after each tolerated failure, so one failed read does not make later checks
            // fail.
            Error = "";
            byte[] buf;
            // isOpen decides at every exit whether PortClose is called, so each return path below
            // closes the port only when this is true.
            bool isOpen = PortOpen();
            if (IsCommandBad(null, null, isOpen, false, "", false)) return;
            try
            {
                Kkm.Fn_Number = GetValueInRegistr(47, 0, 0, typeof(string), 16, 0);

                // A failed register read falls back to a 0xA4 query with subcommand 49. The number
                // is then taken as 16 bytes of text starting at byte 2 of the reply.
                if (Error != "")
                {
                    buf = RunCommand(0xA4, new System.IO.MemoryStream(new byte[] { 49 }), true, 0, 5001);
                    if (!IsCommandBad(null, buf, false, false, "Ошибка получения номера ФН"))
                    {
                        Kkm.Fn_Number = StringFromStream(buf, 2, 16, false);
                    }
                    // Error is cleared whether or not the fallback worked, so a missing number
                    // does not stop the rest of the read.
                    Error = "";
                }
                    
                // Table 19 is read only inside mode 4. If the mode cannot be entered, the method
                // returns early and closes the port as at the other exits.
                if (!EnterMode(4)) { if (isOpen) PortClose(); return; }
                Kkm.UrlOfd = GetValueInTable(19, 1, 6, typeof(string), 0, false, true).Trim();
                Kkm.UrlServerOfd = GetValueInTable(19, 1, 1, typeof(string), 0, false, true).Trim();
                byte[] value = GetValueInTable(19, 1, 2, typeof(byte[]), 2, false, true) as byte[];
                // The port is a big-endian 16-bit number in bytes 2 and 3 of the reply. For
                // example, bytes 0x1F and 0x90 give (31 << 8) + 144 = 8080. A failed read gives "".
                Kkm.PortServerOfd = value?.Length >= 4 ? ((value[2] << 8) + value[3]).ToString() : "";
                // Mode 0 is restored before any further command, and its result is not checked.
                EnterMode(0);
                // Only devices configured as KktUmka get the 0xDC query. Its reply is not stored,
                // and Error is cleared only when IsCommandBad reports success.
                if (SettDr.TypeDevice.UnitDevice == TypeDevice.enUnitDevice.KktUmka)
                {
                    buf = RunCommand(0xDC, new System.IO.MemoryStream(new byte[1]), true, 0, 5001);
                    if (!IsCommandBad(null, buf, false, false, "Ошибка получения данных регистрации"))
                    {
                        Error = "";
                    }
                }

                // UrlTax comes from property 1060 first. A null or empty result falls back to
                // field 8 of table 19, and the final value is trimmed with null treated as empty.
                Kkm.UrlTax = ReadProp(1060, typeof(string));

                Error = "";
                if ((Kkm.UrlTax == null) || (Kkm.UrlTax == ""))
                {
                    Kkm.UrlTax = GetValueInTable(19, 1, 8, typeof(string), 0, false, true);
                    Error = "";
                }
                Kkm.UrlTax = (Kkm.UrlTax ?? "").Trim();

                #region Версия ФФД
                // A reply of at least 9 bytes sets both the supported and the active version from
                // byte 8. A reply of 3 to 8 bytes gives only the supported version from byte 2,
                // and the active version is then looked up in table 2. For example, a 12-byte
                // reply with byte 8 = 4 and byte 10 = 2 sets FfdVersion and FfdSupportVersion to 4
                // and FfdMinimumVersion to 2.
                Kkm.FfdMinimumVersion = 1;
                bool bPeekVersion = false;
                // An exception here, such as from a null bts, leaves FfdVersion at 1 and sets
                // FfdSupportVersion to 1. The table lookup below is then skipped unless
                // bPeekVersion was already set.
                try
                {
                    Kkm.FfdVersion = 1;
                    byte[] bts = GetValueInRegistr(54, 0, 0, typeof(byte[]));
                    if ((Error == "") && (bts.Length >= 9))
                    {
                        Kkm.FfdSupportVersion = bts[8];
                        Kkm.FfdVersion = Kkm.FfdSupportVersion;
                    }
                    else if ((Error == "") && (bts.Length >= 3))
                    {
                        Kkm.FfdSupportVersion = bts[2];
                        bPeekVersion = true;
                    }
                    else
                    {
                        Kkm.FfdSupportVersion = 1;
                        bPeekVersion = true;
                    }
                    if ((Error == "") && (bts.Length >= 11))
                    {
                        Kkm.FfdMinimumVersion = bts[10];
                    }
                }
                catch { Kkm.FfdSupportVersion = 1; }

                // When the version was only peeked, byte 2 of field 123 in table 2 replaces the
                // default if it is non-zero and no error occurred. A null table value leaves vf at
                // 1, so with no error FfdVersion becomes 1. The default of 2 survives only when
                // the table read sets Error.
                if (bPeekVersion)
                {
                    Kkm.FfdVersion = 2;
                    object par = GetValueInTable(2, 1, 123, typeof(byte[]), 0, true, true);
                    byte vf = 1;
                    if (par != null)
                        if (!par.Equals(null))
                        {
                            vf = (par as byte[])[2];
                        }
                    if ((Error == "") && (vf != 0))
                    {
                        Kkm.FfdVersion = vf;
                    }
                    Error = "";
                }
                #endregion
                Error = "";

                #region Статус ОФД только при полном чтении
                // OfdStatusFullRead is set to Full at the end of the method. A completed full read
                // therefore makes later full calls skip this block until a non-full call or an
                // exception resets the flag.
                if (Full && !OfdStatusFullRead)
                {
                    // Subcommand 67 returns a record, and indexed requests 1 to 19 follow. The
                    // loop stops at the first reply of 40 bytes or less, so buf keeps the last
                    // longer reply received before it.
                    buf = RunCommand(0xA4, new System.IO.MemoryStream(new byte[] { 67 }), true, 0, 5001);
                    for (int i = 1; i < 20; i++)
                    {
                        byte[] bufEx = RunCommand(0xA4, new System.IO.MemoryStream(new byte[] { 67, (byte)i }), true, 0, 5001);
                        if (bufEx.Length <= 40) break;
                        buf = bufEx;
                    }
                    Error = "";
                    if (buf.Length > 40)
                    {
                        // Byte 39 is a bit set, and each set bit among 0 to 5 adds its index to a
                        // comma list. For example, 0x05 gives "0,2".
                        Kkm.TaxVariant = "";
                        byte taxBits = buf[39];
                        for (int i = 0; i <= 5; i++)
                        {
                            if ((taxBits >> i & 1) == 1)
                            {
                                if (Kkm.TaxVariant != "") Kkm.TaxVariant += ",";
                                Kkm.TaxVariant += i.ToString();
                            }
                        }
                        // RegNumber is 20 bytes of text starting at offset 18.
                        Kkm.RegNumber = StringFromStream(buf, 18, 20, true).Trim();
                        // Byte 40 packs the mode flags, one per bit. This is why the record must
                        // be longer than 40 bytes.
                        Kkm.EncryptionMode = (buf[40] & 0x01) > 0;
                        Kkm.OfflineMode = (buf[40] & 0x02) > 0;
                        Kkm.AutomaticMode = (buf[40] & 0x04) > 0;
                        Kkm.ServiceMode = (buf[40] & 0x08) > 0;
                        Kkm.BSOMode = (buf[40] & 0x10) > 0;
                        Kkm.InternetMode = (buf[40] & 0x20) > 0;
                    }

                    #region Статус автоматического и принтера при ФФД 1.2
                    // Agent signs and the printer flag are read only when the active version is 2
                    // or above. A failed read counts as 0 and clears Error. For example, a value
                    // of 0x12 gives SignOfAgent "1,4".
                    if (Kkm.FfdVersion >= 2)
                    {
                        var agentSigns = ReadPropReg(1057, typeof(byte)) as byte?;
                        if (agentSigns == null)
                        {
                            agentSigns = (byte)0;
                            Error = "";
                        }
                        Kkm.SignOfAgent = "";
                        for (int i = 0; i <= 6; i++)
                        {
                            // The nullable int comes from the line above, where agentSigns is forced
                            // to 0 if the read fails. Bits 0..6 then become a comma list of agent
                            // signs.
                            int? j = (int?)agentSigns >> i;
                            int? bit = j & 0x01;
                            if (bit == 1)
                            {
                                if (Kkm.SignOfAgent != "") Kkm.SignOfAgent += ",";
                                Kkm.SignOfAgent += i.ToString();
                            }
                        }
                        var automaticPrinter = ReadPropReg(1221, typeof(byte)) as byte?;
                        if (automaticPrinter == null)
                        {
                            automaticPrinter = (byte)0;
                            Error = "";
                        }
                        Kkm.PrinterAutomatic = automaticPrinter > 0;
                    }
                    #endregion

                    #region Флаги ФФД 1.2
                    if (Kkm.FfdVersion >= 2)
                    {
                        Kkm.SignOfGambling = ReadPropReg(1193, typeof(byte)) > 0;
                        Kkm.SignOfLottery = ReadPropReg(1126, typeof(byte)) > 0;
                        Kkm.SaleExcisableGoods = ReadPropReg(1207, typeof(byte)) > 0;
                    }
                    #endregion

                    #region ФФД 1.1
                    // These three properties are read at every version. Error is cleared after
                    // them so that a missing one does not fail the later checks.
                    Kkm.InnOfd = ReadProp(1017, typeof(string)).Trim();
                    Kkm.AddressSettle = ReadProp(1009, typeof(string)).Trim();
                    Kkm.AutomaticNumber = ReadProp(1036, typeof(string)).Trim();
                    Error = "";
                    #endregion

                    #region Поля ФФД 1.2
                    // Below version 2 these fields are set to empty rather than left over from an
                    // earlier read.
                    if (Kkm.FfdVersion >= 2)
                    {
                        Kkm.PlaceSettle = ReadProp(1187, typeof(string)).Trim();
                    }
                    else
                    {
                        Kkm.PlaceSettle = "";
                    }
                    if (Kkm.FfdVersion >= 2)
                    {
                        Kkm.SenderEmail = ReadProp(1117, typeof(string)).Trim();
                    }
                    else
                    {
                        Kkm.SenderEmail = "";
                    }
                    if (Kkm.FfdVersion >= 2)
                    {
                        Kkm.NameOFD = ReadProp(1046, typeof(string)).Trim();
                    }
                    else
                    {
                        Kkm.NameOFD = "";
                    }
                    #endregion

                    // FN_DateEnd keeps DateTime's default when subcommand 50 fails. It also keeps
                    // it when bytes 2, 3 and 4 (year counted from 2000, month, day) form no valid
                    // date.
                    Kkm.FN_DateEnd = new DateTime();
                    buf = RunCommand(0xA4, new System.IO.MemoryStream(new byte[] { 50 }), true, 0, 5001);
                    if (!IsCommandBad(null, buf, false, false, ""))
                    {
                        try
                        {
                            Kkm.FN_DateEnd = new DateTime(2000 + buf[2], buf[3], buf[4]);
                        }
                        catch { }
                    }
                    else
                    {
                        Error = "";
                    }

                    // IsInitOfd is set only when the operator block runs to its end.
                    IsInitOfd = true;

                }
                #endregion

                #region Статус ФН
                // The low four bits of byte 2 give FN_Status, but FN_IsFiscal compares the whole
                // byte with 3. For example, byte 2 = 0x13 gives status 3 with FN_IsFiscal false.
                // Bit 2 of byte 6 marks memory overflow.
                Kkm.FN_IsFiscal = false;
                Kkm.FN_MemOverflowl = false;
                buf = RunCommand(0xA4, new System.IO.MemoryStream(new byte[] { 48 }), true, 0, 5001);
                if (!IsCommandBad(null, buf, false, false, ""))
                {
                    Kkm.FN_Status = (byte)(buf[2] & 0x0f);
                    if (buf[2] == 3) Kkm.FN_IsFiscal = true;
                    if ((buf[6] & 0x04) == 4) Kkm.FN_MemOverflowl = true;
                }
                else
                {
                    // A failed status query ends the whole read here. The error, firmware and
                    // registration sections are skipped, OfdStatusFullRead and LastReadErrorOFD
                    // are not updated, and Error keeps its value.
                    Kkm.FN_Status = 0;
                    if (isOpen) PortClose();
                    return;
                }
                #endregion

                #region Ошибки ОФД
                // The count is little-endian in bytes 4 and 5, so 0x10 and 0x02 give 2 × 256 + 16
                // = 528. Bytes 10 to 14 give a date and time with the year counted from 2000, and
                // an invalid date leaves the default.
                Kkm.OFD_NumErrorDoc = 0;
                Kkm.OFD_DateErrorDoc = new DateTime();
                buf = RunCommand(0xA4, new System.IO.MemoryStream(new byte[] { 32 }), true, 0, 5001);
                if (!IsCommandBad(null, buf, false, false, ""))
                {
                    Kkm.OFD_NumErrorDoc = (buf[5] << 8) + buf[4];
                    try
                    {
                        Kkm.OFD_DateErrorDoc = new DateTime(2000 + buf[10], buf[11], buf[12], buf[13], buf[14], 0);
                    }
                    catch { }
                }
                else
                {
                    Error = "";
                }

                // The reply to subcommand 33 with argument 1 is not used. Only a failure is
                // cleared from Error.
                buf = RunCommand(0xA4, new System.IO.MemoryStream(new byte[2] { 33, 1 }), true, 0, 5001);
                if (IsCommandBad(null, buf, false, false, ""))
                {
                    Error = "";
                }

                #region Сетевая ошибка
                // The register value is padded to six digits and split into three two-digit codes:
                // network, server and storage, each mapped to one message line. For example, 20006
                // becomes "020006", which gives the 02 network line and the 06 storage line, while
                // the middle 00 matches no case.
                int errorCode = GetValueInRegistr(43, 0, 0, typeof(int), 3, 0);
                string s = errorCode.ToString("D6");
                StringBuilder sb = new StringBuilder();
                switch (s.Substring(0, 2))
                {
                    case ("01"):
                        sb.Append("1 net: Отсутствует физический канал связи");
                        sb.Append("\r\n");
                        break;
                    case ("02"):
                        sb.Append("2 net: Ошибка сетевых настроек/нет соединение с сервером ОФД");
                        sb.Append("\r\n");
                        break;
                    case ("03"):
                        sb.Append("3 net: Ошибка при передачи документа на сервер");
                        sb.Append("\r\n");
                        break;
                    case ("04"):
                        sb.Append("4 net: Некорректный заголовок сессионного пакета");
                        sb.Append("\r\n");
                        break;
                    case ("05"):
                        sb.Append("5 net: Превышен тайм-аут ожидания квитанции");
                        sb.Append("\r\n");
                        break;
                    case ("06"):
                        sb.Append("5 net: Разрыв соединения при приеме квитанции");
                        sb.Append("\r\n");
                        break;
                    case ("07"):
                        sb.Append("6 net: Превышен таймаут передачи документа на сервер");
                        sb.Append("\r\n");
                        break;
                    case ("08"):
                        sb.Append("7 net: ОФД-процесс не инициализирован");
                        sb.Append("\r\n");
                        break;
                }
                // This separator is always added after the network part. A result with no matched
                // codes is therefore exactly "\r\n", which is turned into an empty string below.
                sb.Append("\r\n");
                #endregion
                #region Ошибка сервера
                switch (s.Substring(2, 2))
                {
                    case ("01"):
                        sb.Append("1 ofd: Неверный фискальный признак");
                        sb.Append("\r\n");
                        break;
                    case ("02"):
                        sb.Append("2 ofd: Неверный формат сообщения оператора");
                        sb.Append("\r\n");
                        break;
                    case ("03"):
                        sb.Append("3 ofd: Неверный номер ФД");
                        sb.Append("\r\n");
                        break;
                    case ("04"):
                        sb.Append("4 ofd: Неверный номер ФН");
                        sb.Append("\r\n");
                        break;
                    case ("05"):
                        sb.Append("5 ofd: Неисправимая ошибка");
                        sb.Append("\r\n");
                        break;
                    case ("06"):
                        sb.Append("6 ofd: Разрыв связи на этапе приема сообщения");
                        sb.Append("\r\n");
                        break;
                    case ("11"):
                        sb.Append("11 ofd: Неисправимая ошибка ");
                        sb.Append("\r\n");
                        break;
                    case ("14"):
                        sb.Append("14 ofd: Ошибка обработки документа ");
                        sb.Append("\r\n");
                        break;
                }
                #endregion
                #region Ошибка ФН
                switch (s.Substring(4, 2))
                {
                    case ("01"):
                        sb.Append("1 fn: Неизвестная команда");
                        sb.Append("\r\n");
                        break;
                    case ("02"):
                        sb.Append("2 fn: Неверное состояние ФН");
                        sb.Append("\r\n");
                        break;
                    case ("03"):
                        sb.Append("3 fn: Ошибка");
                        sb.Append("\r\n");
                        break;
                    case ("04"):
                        sb.Append("4 fn: Ошибка КС");
                        sb.Append("\r\n");
                        break;
                    case ("05"):
                        sb.Append("5 fn: Закончен срок эксплуатации ФН");
                        sb.Append("\r\n");
                        break;
                    case ("06"):
                        sb.Append("6 fn: Архив ФН переполнен");
                        sb.Append("\r\n");
                        break;
                    case ("08"):
                        sb.Append("8 fn: Нет запрошенных данных");
                        sb.Append("\r\n");
                        break;
                    case ("16"):
                        sb.Append("16 fn: Превышен размер TLV");
                        sb.Append("\r\n");
                        break;
                    case ("17"):
                        sb.Append("17 fn: Нет транспортного соединения");
                        sb.Append("\r\n");
                        break;
                    case ("18"):
                        sb.Append("18 fn: Исчерпан ресурс КС");
                        sb.Append("\r\n");
                        break;
                    case ("32"):
                        sb.Append("32 fn: Сообщение от ОФД не может быть принято");
                        sb.Append("\r\n");
                        break;
                }

                #endregion

                Kkm.OFD_Error = sb.ToString();
                if (Kkm.OFD_Error == "\r\n") Kkm.OFD_Error = "";

                #endregion

                #region Статус прошивки
                // Firmware_Status stays -1 and the version is set to a fixed undetermined text
                // when the 0x9D query fails. Otherwise the numbers in bytes 5 and 6 are joined as
                // text, so 3 and 12 give "312".
                Kkm.Firmware_Status = -1;
                buf = RunCommand(0x9D, new System.IO.MemoryStream(new byte[] { 0x91 }), true, 0, 5001);
                if (IsCommandBad(null, buf, false, false, ""))
                {
                    Error = "";
                    Kkm.Firmware_Version = "<Не определено>";
                }
                else
                {
                    Kkm.Firmware_Version = IntFromStream(buf, 5, 1).ToString() 
                        + IntFromStream(buf, 6, 1).ToString();
                    Kkm.Firmware_Status = 1;
                }
                #endregion

                #region Информация о регистрации
                // Registration info comes from record 1 of subcommand 67. Bytes 2 to 6 hold a date
                // and time, and bytes 42–45 and 46–49 are two little-endian 32-bit numbers. Any
                // exception, including a short reply or an invalid date, stores an error text
                // instead, and FN_DateStart is set only on success.
                if (ReadInfoReg == true) try
                    {
                        buf = RunCommand(0xA4, new System.IO.MemoryStream(new byte[] { 67, 1 }), true, 0, 5001);
                        DateTime dt = new DateTime(2000 + buf[2], buf[3], buf[4], buf[5], buf[6], 0);
                        uint fiscalnum = (uint)buf[42] + ((uint)buf[43] << 8) + ((uint)buf[44] << 16) + ((uint)buf[45] << 24);
                        uint fiscalnumI = (uint)buf[46] + ((uint)buf[47] << 8) + ((uint)buf[48] << 16) + ((uint)buf[49] << 24);
                        Error = "";
                        Kkm.InfoRegKkt = "Дата: " + dt.ToString("dd.MM.yyyy HH:mm") +
                            ", ФД: " + fiscalnum.ToString("D0") + ", ФПД: " + fiscalnumI.ToString("D0");
                        Kkm.FN_DateStart=dt.Date;
                    }
                    catch (Exception)
                    {
                        Kkm.InfoRegKkt = @"Ошибка чтения параметров регистрации";
                    }
                #endregion
                // A later non-full call that reaches here resets OfdStatusFullRead to false, so
                // the next full call repeats the operator block.
                OfdStatusFullRead = Full;
                // LastReadErrorOFD is stamped only when the read gets this far.
                LastReadErrorOFD = DateTime.Now;
            }
            catch
            {
                // Any exception inside the try makes the next full call repeat the operator block.
                // The port is still closed below when isOpen is true.
                OfdStatusFullRead = false;
            }
            if (isOpen) PortClose();
        }
    }
}
