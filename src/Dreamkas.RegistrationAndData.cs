/*
 * Drives a fiscal cash register through numbered commands sent with RunCommand, whose string-array
 * answers are checked with IsCommandBad before fields are read by index. KkmRegOfd writes
 * registration details into device tables or command parameters, issues the registration (0x60) or
 * closing (0x71) command, then reads the tags of the last document back into a summary text.
 * GetDataKKT polls status, paper, OFD exchange, clock and cash balance into Kkm and
 * RezultCommand.Info, and GetCounters collects receipt counters. The methods share Error,
 * SessionOpen, IsInit and Kkm, and each public method keeps the PortOpen result in IsConnect to
 * decide whether it calls PortClose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Linq;

namespace NordeTo
{
    public partial class Dreamkas : UnitPort
    {
        /// <summary>
        /// Регистрация ККМ в ОФД
        /// </summary>
        public override void KkmRegOfd(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            // Error is reset so that a message left by an earlier call is not reported with this
            // one.
            Error = "";
            string[] Resp = null;
            // IsConnect records what PortOpen returned; it is handed to IsCommandBad and decides
            // the PortClose calls at the exits below.
            bool IsConnect = PortOpen();
            if (IsCommandBad(RezultCommand, null, IsConnect))
                return;
            // Device state is refreshed before SessionOpen is tested, and the result is checked
            // again with the same connect flag.
            ProcessInitDevice(true, false);
            if (IsCommandBad(RezultCommand, null, IsConnect))
                return;
            ClearOldCheck();
            // Values 2 and 3 are the open-session states that GetDataKKT derives from status bits
            // 4 and 8, so registration is refused while a shift is open.
            if (SessionOpen == 2 || SessionOpen == 3)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                Error = "Нельзя выполнить команду при открытой смене.";
                if (IsConnect)
                    PortClose();
                return;
            }
            // Command 0x13 returns the device date in Resp[3] and time in Resp[4]; when that
            // moment is earlier than PC time, 0x14 writes the PC date and time. A failed read is
            // ignored and registration goes on.
            Resp = RunCommand(0x13, new string[] { }, 10000, null);
            if (!IsCommandBad(null, Resp, IsConnect, false, "Ошибка чтения даты"))
            {
                DateTime dt = DateTimeFromStream(Resp[3], Resp[4]);
                if (dt < DateTime.Now)
                {
                    Resp = RunCommand(0x14, new string[] { DateToStream(DateTime.Now), TimeToStream(DateTime.Now) }, 10000, null);
                    if (IsCommandBad(null, Resp, IsConnect, false, "Ошибка установки даты в ККТ"))
                        return;
                }
            }

            // With FfdSupportVersion 1 the requisites go into device tables before registering;
            // newer versions send them inside the 0x60 parameters instead (prm[8] to prm[17]).
            if (Kkm.FfdSupportVersion == 1)
            {
                if (DataCommand.RegKkmOfd.Command == "ChangeOrganization" || DataCommand.RegKkmOfd.Command == "ChangeFN" ||
                    DataCommand.RegKkmOfd.Command == "Open")
                {
                    if (DataCommand.RegKkmOfd.NameOrganization != "")
                    {
                        // The first two elements of StrToArrayLen(name, 44) go to rows 0 and 1 of
                        // table 30; an empty field leaves the table untouched.
                        string[] stret = StrToArrayLen(DataCommand.RegKkmOfd.NameOrganization.Trim(), 44);
                        SetValueInTable(30, 0, stret[0]);
                        SetValueInTable(30, 1, stret[1]);
                    }
                    if (DataCommand.RegKkmOfd.AddressSettle != "")
                    {
                        string[] stret = StrToArrayLen(DataCommand.RegKkmOfd.AddressSettle.Trim(), 44);
                        SetValueInTable(30, 2, stret[0]);
                        SetValueInTable(30, 3, stret[1]);
                    }
                    if (DataCommand.RegKkmOfd.PlaceSettle != "")
                        SetValueInTable(85, 0, DataCommand.RegKkmOfd.PlaceSettle.Trim());
                    if (DataCommand.RegKkmOfd.SenderEmail != "")
                        SetValueInTable(82, 0, DataCommand.RegKkmOfd.SenderEmail.Trim());
                }
                if (DataCommand.RegKkmOfd.Command == "ChangeOFD" || DataCommand.RegKkmOfd.Command == "Open")
                {
                    if (DataCommand.RegKkmOfd.NameOFD != "")
                        SetValueInTable(81, 0, DataCommand.RegKkmOfd.NameOFD.Trim());
                    if (DataCommand.RegKkmOfd.InnOfd != "")
                        SetValueInTable(71, 0, DataCommand.RegKkmOfd.InnOfd.Trim());
                }

                // Unlike the other fields, AutomaticNumber is written even when it is empty.
                if (DataCommand.RegKkmOfd.Command == "ChangeKkm" || DataCommand.RegKkmOfd.Command == "Open")
                    SetValueInTable(70, 0, DataCommand.RegKkmOfd.AutomaticNumber.Trim());
            }
            // Server address and port are written for every FFD version; int.Parse throws on a
            // port that is not a number, and nothing in this method catches it.
            if (DataCommand.RegKkmOfd.Command == "ChangeOFD" || DataCommand.RegKkmOfd.Command == "Open")
            {
                if (DataCommand.RegKkmOfd.UrlServerOfd != "")
                    SetValueInTable(77, 0, DataCommand.RegKkmOfd.UrlServerOfd.Trim());
                if (DataCommand.RegKkmOfd.PortServerOfd != "")
                    SetValueInTable(78, 0, int.Parse(DataCommand.RegKkmOfd.PortServerOfd));
            }

            // Every command except Close goes through registration command 0x60; Close takes the
            // 0x71 branch below.
            if (DataCommand.RegKkmOfd.Command == "Open" || DataCommand.RegKkmOfd.Command == "ChangeFN" || DataCommand.RegKkmOfd.Command == "ChangeOrganization" || DataCommand.RegKkmOfd.Command == "ChangeKkm" || DataCommand.RegKkmOfd.Command == "ChangeOFD")
            {
                string[] prm;
                // The array size follows Kkm.FfdSupportVersion, as do the slots filled below:
                // slots 8 to 17 need at least 18 entries and slots 18 to 19 need 20.
                if (Kkm.FfdSupportVersion == 1)
                    prm = new string[8];
                else if (Kkm.FfdSupportVersion <= 3)
                    prm = new string[18];
                else
                    prm = new string[20];

                // prm[0] is "1" only for ChangeFN, "0" for the other commands.
                prm[0] = (DataCommand.RegKkmOfd.Command == "ChangeFN" ? "1" : "0");
                prm[1] = DataCommand.RegKkmOfd.RegNumber.Trim();
                prm[2] = DataCommand.RegKkmOfd.InnOrganization.Trim();
                // Each listed number n adds bit n to TaxVariant, so "0,2" gives 1 + 4 = 5; an
                // empty request falls back to Kkm.TaxVariant.
                string[] tax = DataCommand.RegKkmOfd.TaxVariant.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                byte TaxVariant = 0;
                if (tax.Length == 0)
                    tax = Kkm.TaxVariant.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string vt in tax)
                    TaxVariant = (byte)(TaxVariant + (1 << int.Parse(vt)));

                prm[3] = IntToStream(TaxVariant);
                // Mode flags form a bitmask: encryption 1, offline 2, automatic 4, service 8, BSO
                // 16, internet 32; encryption plus internet gives 33.
                int Mod = 0;
                Mod = Mod + (DataCommand.RegKkmOfd.EncryptionMode ? 1 : 0);
                Mod = Mod + (DataCommand.RegKkmOfd.OfflineMode ? 2 : 0);
                Mod = Mod + (DataCommand.RegKkmOfd.AutomaticMode ? 4 : 0);
                Mod = Mod + (DataCommand.RegKkmOfd.ServiceMode ? 8 : 0);
                Mod = Mod + (DataCommand.RegKkmOfd.BSOMode ? 16 : 0);
                Mod = Mod + (DataCommand.RegKkmOfd.InternetMode ? 32 : 0);

                // Version 2 and later add excise 64, gambling 128 and lottery 32768; versions 2
                // and 3 also map each agent digit 0 to 6 found anywhere in SignOfAgent to bits 256
                // to 16384, so "1,3" adds 512 + 2048 = 2560.
                if (Kkm.FfdSupportVersion >= 2)
                {
                    Mod = Mod + (DataCommand.RegKkmOfd.SaleExcisableGoods ? 64 : 0);
                    Mod = Mod + (DataCommand.RegKkmOfd.SignOfGambling ? 128 : 0);
                    if (Kkm.FfdSupportVersion <= 3)
                    {
                        Mod = Mod + (DataCommand.RegKkmOfd.SignOfAgent.IndexOf("0") != -1 ? 256 : 0);
                        Mod = Mod + (DataCommand.RegKkmOfd.SignOfAgent.IndexOf("1") != -1 ? 512 : 0);
                        Mod = Mod + (DataCommand.RegKkmOfd.SignOfAgent.IndexOf("2") != -1 ? 1024 : 0);
                        Mod = Mod + (DataCommand.RegKkmOfd.SignOfAgent.IndexOf("3") != -1 ? 2048 : 0);
                        Mod = Mod + (DataCommand.RegKkmOfd.SignOfAgent.IndexOf("4") != -1 ? 4096 : 0);
                        Mod = Mod + (DataCommand.RegKkmOfd.SignOfAgent.IndexOf("5") != -1 ? 8192 : 0);
                        Mod = Mod + (DataCommand.RegKkmOfd.SignOfAgent.IndexOf("6") != -1 ? 16384 : 0);
                    }
                    Mod = Mod + (DataCommand.RegKkmOfd.SignOfLottery ? 32768 : 0);
                }

                prm[4] = IntToStream(Mod);
                // Cashier name and VATIN, then the PC date and time as the registration moment.
                prm[5] = CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN);
                prm[6] = DateToStream(DateTime.Now);
                prm[7] = TimeToStream(DateTime.Now);
                // Slots 8 to 17 repeat the requisites that version 1 wrote into tables, with the
                // same 44-character two-row split; slot 17 is a fixed site name.
                if (Kkm.FfdSupportVersion >= 2)
                {
                    string[] RowOrg = StrToArrayLen(DataCommand.RegKkmOfd.NameOrganization.Trim(), 44);
                    prm[8] = RowOrg[0];
                    prm[9] = RowOrg[1];
                    string[] RowMest = StrToArrayLen(DataCommand.RegKkmOfd.AddressSettle.Trim(), 44);
                    prm[10] = RowMest[0];
                    prm[11] = RowMest[1];
                    prm[12] = DataCommand.RegKkmOfd.PlaceSettle.Trim();
                    prm[13] = DataCommand.RegKkmOfd.AutomaticNumber.Trim();
                    prm[14] = DataCommand.RegKkmOfd.NameOFD.Trim();
                    prm[15] = DataCommand.RegKkmOfd.InnOfd.Trim();
                    prm[16] = DataCommand.RegKkmOfd.SenderEmail.Trim();
                    prm[17] = @"www.nalog.ru";
                }
                // Mod is reused for a second mask on version 4 and later: marking 2, pawnshop 4,
                // insurance 8; prm[19] carries the requested FFD version.
                if (Kkm.FfdSupportVersion >= 4)
                {
                    Mod = 0;
                    Mod = Mod + (DataCommand.RegKkmOfd.SaleMarking ? 2 : 0);
                    Mod = Mod + (DataCommand.RegKkmOfd.SignPawnshop ? 4 : 0);
                    Mod = Mod + (DataCommand.RegKkmOfd.SignAssurance ? 8 : 0);
                    prm[18] = IntToStream(Mod);
                    prm[19] = IntToStream(DataCommand.RegKkmOfd.SetFfdVersion);
                }
                Resp = RunCommand(0x60, prm, 10000, null);
                // The connect flag is passed as false so the port is closed here; Error is saved
                // across ProcessInitDevice so the registration message is the one reported.
                if (IsCommandBad(null, Resp, false, false, "Не удалось выполнить команду регистрации: "))
                {
                    string Err = Error;
                    ProcessInitDevice(true, false);
                    Error = Err;
                    if (IsConnect) PortClose();
                    return;
                }
            }
            // Closing the fiscal storage sends only the cashier; failure is handled the same way
            // as for 0x60.
            if (DataCommand.RegKkmOfd.Command == "Close")
            {
                Resp = RunCommand(0x71, new string[] { CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN) }, 10000, null);
                if (IsCommandBad(null, Resp, false, false, "Не удалось выполнить команду регистрации: "))
                {
                    string Err = Error;
                    ProcessInitDevice(true, false);
                    Error = Err;
                    if (IsConnect) PortClose();
                    return;
                }
            }
            // Reads back the last document; any exception in this block, including the
            // ArgumentException thrown on a failed step, sets QRCode to a fixed error text, and
            // the method still ends with Status Ok.
            try
            {
                    //Ответ на запрос документа
                    Resp = RunCommand(0x78, new string[] { "5", "0", "0" }, 10000, null);
                    if (IsCommandBad(RezultCommand, Resp, IsConnect, false, "Не удалось получить данные чека"))
                        throw new ArgumentException(Error);
                    // Resp[4] of request "5" is the document number passed to request "15", which
                    // opens that document for tag reading.
                    string NumKd = Resp[4];
                    string NumFD = "";
                    DateTime date = new DateTime();
                    string FP = "";
                    Resp = RunCommand(0x78, new string[] { "15", NumKd, "" }, 10000, null);
                    //Ответ на запрос тегов документа
                    if (IsCommandBad(null, Resp, false, false, "Ошибка запроса документа"))
                    {
                        Error = "";
                        // A failed tag request is not treated as an error: Error is cleared, and
                        // unless Resp[2] is "42" a note about firmware is put into Kkm.InfoRegKkt,
                        // leaving QRCode unset.
                        if (Resp[2] != "42")
                             Kkm.InfoRegKkt = "(Необходимо обновить прошивку для получения данных о первой регистрации)";
                    }
                    else
                    {
                        // Resp[5] gives the tag count; request "16" then fetches each tag by its
                        // index.
                        int CountTegs = int.Parse(Resp[5]);
                        int CountRead = 0;
                        for (int iTegs = 0; iTegs < CountTegs; iTegs++)
                        {
                            //Получаем тег по номеру
                            Resp = RunCommand(0x78, new string[] { "16", iTegs.ToString(), "" }, 10000, null);
                            if (IsCommandBad(null, Resp, false, false, "Ошибка запроса документа"))
                                throw new ArgumentException(Error);
                            // Resp[3] is read as a TLV string: the tag from position 0, its length
                            // from position 4, and the value from position 8.
                            int Teg = IntFromTLV(Resp[3], 0,2);
                            int LenTeg = IntFromTLV(Resp[3], 4,2);
                            // Only tags 1040, 1012 and 1077 are kept, filling NumFD, date and FP;
                            // other tags are skipped.
                            switch (Teg)
                            {
                                case 1040: NumFD = LongFromTLV(Resp[3], 8, LenTeg).ToString();
                                    CountRead++;
                                    break;
                                case 1012:date= DateTimeFromTLV(Resp[3], 8, LenTeg);
                                    CountRead++;
                                    break;
                                // FP is eight hex characters from position 12 parsed in base 16
                                // and padded to ten digits, so "0000FFFF" becomes "0000065535".
                                case 1077: FP = Convert.ToInt64(Resp[3].Substring(12, 8), 16).ToString("D10");
                                    CountRead++;
                                    break;
                            }
                            // The loop stops once all three tags are found; a missing tag leaves
                            // an empty string or the default DateTime in the summary.
                            if (CountRead==3)
                                break;
                        }
                        RezultCommand.QRCode = "Дата: " + date.ToString("dd.MM.yyyy HH:mm")
                                                + ", ФД: " + NumFD + ", ФПД: " + FP;
                    }
            }
            catch (Exception)
            {
                RezultCommand.QRCode = "Ошибка чтения реквизитов документа ";
            }

            // Device state and OFD status are refreshed so later calls see the new registration.
            ProcessInitDevice(true, false);
            ReadStatusOFD(true, false, false);
            if (IsConnect)
                PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Refreshes Kkm and RezultCommand.Info from live device queries; most individual request
        /// failures are skipped, but a device error flag in the status reply ends the call early.
        /// </summary>
        public override void GetDataKKT(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            Error = "";
            bool IsConnect = PortOpen();
            if (IsCommandBad(RezultCommand, null, IsConnect))
                return;

            // Start syncs the device clock when the status asks for it, before initialisation is
            // attempted.
            Start();
            if (!IsInit)
            {
                ProcessInitDevice(false, false);
            }
            if (IsCommandBad(RezultCommand, null, IsConnect))
                return;

            ReadStatusOFD(true, false, false);

            //Статус ККМ
            SessionOpen = 1;
            // SessionOpen stays 1 if this status request fails; otherwise Resp[4] bit 8 gives 3,
            // bit 4 gives 2, neither gives 1, and bit 8 is tested first, so 12 gives 3.
            string[] Resp = RunCommand(0, new string[0], 10000, null);
            if (!IsCommandBad(null, Resp, IsConnect, false, "ККМ не подключена!"))
            {
                if ((int.Parse(Resp[4]) & 8) > 0)
                    SessionOpen = 3;
                else if ((int.Parse(Resp[4]) & 4) > 0)
                    SessionOpen = 2;
                else
                    SessionOpen = 1;

                // Only the first matching error bit of Resp[3] is reported, in the order 1, 2, 32,
                // 64.
                if ((int.Parse(Resp[3]) & 1) > 0)
                    Error = "Неверная контрольная сумма NVR";
                else if ((int.Parse(Resp[3]) & 2) > 0)
                    Error = "Неверная контрольная сумма в конфигурации";
                else if ((int.Parse(Resp[3]) & 32) > 0)
                    Error = "ККТ не авторизовано";
                else if ((int.Parse(Resp[3]) & 64) > 0)
                    Error = "Фатальная ошибка ФН";
                // On a device error IsInit is cleared with IsInitDate stamped, LastError is set,
                // and the method returns without setting RezultCommand.Status.
                if (Error != "")
                {
                    if (IsInit)
                    {
                        IsInitDate = DateTime.Now;
                        IsInit = false;
                    }
                    LastError = Error;
                    if (IsConnect)
                        PortClose();
                    return;
                }
            }

            // PaperOver is reset first so that a failed 0x04 request reports paper as present; bit
            // 2 of Resp[3] marks it out.
            Kkm.PaperOver = false;
            Resp = RunCommand(0x04, new string[0], 10000, null);
            if (!IsCommandBad(null, Resp, IsConnect, false, "ККМ не подключена!"))
                if ((int.Parse(Resp[3]) & 2) > 0)
                    Kkm.PaperOver = true;

            // OFD fields are reset so that a failed request "7" leaves zero and empty values
            // instead of stale ones.
            Kkm.OFD_NumErrorDoc = 0;
            Kkm.OFD_DateErrorDoc = new DateTime();
            Kkm.OFD_Error = "";
            // Resp[5] gives the error document count, Resp[7] its date, and the bits of Resp[4]
            // become one text line each.
            Resp = RunCommand(0x78, new string[] { "7", "0", "0" }, 10000, null);
            if (!IsCommandBad(null, Resp, false, false, "Ошибка чтения TaxVariant!"))
            {
                Kkm.OFD_NumErrorDoc = IntFromStream(Resp[5]);
                Kkm.OFD_DateErrorDoc = DateFromStream(Resp[7]);
                int Sost = IntFromStream(Resp[4]);
                StringBuilder sb = new StringBuilder();
                if ((Sost & 0x02) > 0)
                    sb.Append("Есть сообщение для передачи в ОФД\r\n");
                if ((Sost & 0x04) > 0)
                    sb.Append("Ожидание ответного сообщения (квитанции) от ОФД\r\n");
                if ((Sost & 0x08) > 0)
                    sb.Append("Есть команда от ОФД\r\n");
                if ((Sost & 0x10) > 0)
                    sb.Append("Изменились настройки соединения с ОФД\r\n");
                if ((Sost & 0x20) > 0)
                    sb.Append("Ожидание ответа на команду от ОФД\r\n");
                if ((Sost & 0x40) > 0)
                    sb.Append("Начато чтение сообщения для ОФД\r\n");
                Kkm.OFD_Error = sb.ToString();
                if (Kkm.OFD_Error == "\r\n")
                    Kkm.OFD_Error = "";
            }

            // Only hours and minutes of Resp[4] are added to the date, so seconds are dropped;
            // Error is then cleared, discarding messages from the earlier non-fatal requests.
            Resp = RunCommand(0x13, new string[0], 10000, null);
            if (!IsCommandBad(null, Resp, IsConnect, false, "Не удалось получить дату/время"))
            {
                Kkm.DateTimeKKT = DateFromStream(Resp[3]);
                DateTime dt = TimeFromStream(Resp[4]);
                Kkm.DateTimeKKT = Kkm.DateTimeKKT.AddHours(dt.Hour);
                Kkm.DateTimeKKT = Kkm.DateTimeKKT.AddMinutes(dt.Minute);
                Error = "";
            }

            // With this setting on, IsInit follows paper presence: out of paper marks the device
            // uninitialised, paper present marks it initialised.
            if (Global.Settings.SetNotActiveOnPaperOver)
                IsInit = !Kkm.PaperOver;

            base.GetDataKKT(DataCommand, RezultCommand);
            // Base data and check/session details are filled before SessionState copies the value
            // derived above.
            GetCheckAndSession(RezultCommand, true, true);


            RezultCommand.Info.SessionState = SessionOpen;
            // Request 0x02 with "7" returns the cash balance in Resp[4]; a failure leaves
            // BalanceCash as it was.
            Resp = RunCommand(0x02, new string[] { "7" }, 10000, null);
            if (!IsCommandBad(null, Resp, false, false, "Не удалось получить номер чека"))
                RezultCommand.Info.BalanceCash = DecimalFromStream(Resp[4]);

            if (IsConnect)
                PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Reads total and shift counters for sale, sale return, buy and buy return, eight requests
        /// in all. The first failure returns with Status Error, closing the port it opened and
        /// keeping the counters already added.
        /// </summary>
        public override void GetCounters(DataCommand DataCommand, RezultСounters RezultCommand)
        {
            Error = "";
            bool IsConnect = PortOpen();
            if (IsCommandBad(RezultCommand, null, IsConnect))
                return;

            if (!IsInit)
                ProcessInitDevice(false, false);
            if (IsCommandBad(RezultCommand, null, IsConnect))
                return;

            // Total is iterated outside Shell, ShellReturn, Buy and BuyReturn, so counters are
            // added in that order.
            string[] CounterType = "Total,Shift".Split(',');
            string[] CheckType = "Shell,ShellReturn,Buy,BuyReturn".Split(',');

            string[] Resp;
            foreach (string ctype in CounterType)
                foreach (string chtype in CheckType)
                {
                    // Parameters are "23", then 1 for Total or 0 for Shift, then receipt code 1 to
                    // 4; Shift with Buy sends "23","0","3".
                    List<string> prmStr = new List<string>();
                    prmStr.Add("23");
                    switch (ctype)
                    {
                        case "Total": prmStr.Add("1"); break;
                        case "Shift": prmStr.Add("0"); break;
                    }
                    switch (chtype)
                    {
                        case "Shell": prmStr.Add("1"); break;
                        case "ShellReturn": prmStr.Add("2"); break;
                        case "Buy": prmStr.Add("3"); break;
                        case "BuyReturn": prmStr.Add("4"); break;
                    }
                    Resp = RunCommand(0x78, prmStr.ToArray(), 10000, null);
                    if (IsCommandBad(RezultCommand, Resp, IsConnect, false, "Не удалось получить счетчик"))
                        return;
                    // Reply fields Resp[4] to Resp[18] map to the counter in order; Count and
                    // CorrectionsCount are cast to uint.
                    Unit.RezultСounters.tСounter RetCounter = new Unit.RezultСounters.tСounter();
                    RetCounter.СountersType = ctype;
                    RetCounter.ReceiptType = chtype;
                    RetCounter.Count = (uint)LongFromStream(Resp[4]);
                    RetCounter.Sum = DecimalFromStream(Resp[5]);
                    RetCounter.Cash = DecimalFromStream(Resp[6]);
                    RetCounter.ElectronicPayment = DecimalFromStream(Resp[7]);
                    RetCounter.AdvancePayment = DecimalFromStream(Resp[8]);
                    RetCounter.Credit = DecimalFromStream(Resp[9]);
                    RetCounter.CashProvision = DecimalFromStream(Resp[10]);
                    RetCounter.Tax20 = DecimalFromStream(Resp[11]);
                    RetCounter.Tax10 = DecimalFromStream(Resp[12]);
                    RetCounter.Tax0 = DecimalFromStream(Resp[13]);
                    RetCounter.TaxNo = DecimalFromStream(Resp[14]);
                    RetCounter.Tax120 = DecimalFromStream(Resp[15]);
                    RetCounter.Tax110 = DecimalFromStream(Resp[16]);
                    RetCounter.CorrectionsCount = (uint)LongFromStream(Resp[17]);
                    RetCounter.CorrectionsSum = DecimalFromStream(Resp[18]);
                    RezultCommand.Сounters.Add(RetCounter);
                }

            if (IsConnect)
                PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;

        }
        /// <summary>
        /// Sends status command 0 and, when bit 1 of Resp[4] is set, writes PC date and time with
        /// 0x10; both failures are silenced by clearing Error.
        /// </summary>
        public void Start()
        {
            string[] Resp = RunCommand(0, new string[0], 10000, null);
            if (IsCommandBad(null, Resp, false, false, "ККМ не подключена!"))
            {
                Error = "";
                return;
            }
            // The 0x10 answer is not checked; Error is cleared whatever it returned.
            if ((IntFromStream(Resp[4]) & 1) > 0)
            {
                Resp = RunCommand(0x10, new string[] { DateToStream(DateTime.Now), TimeToStream(DateTime.Now) }, 10000, null);
                Error = "";
            }
        }
    }
}
