/*
 * Runs register commands (marking-code checks, shift open and close, X and connection reports,
 * cash drawer, cash in and out, line width) by sending numbered protocol commands through
 * RunCommand and copying the replies into result objects. Each command method uses the same frame:
 * open the port, Start, init the device if IsInit is false, ClearOldCheck, then send its commands,
 * and return at once whenever IsCommandBad reports a failure. The port is closed only when
 * PortOpen returned true, and the status is set to Ok last. Error, Warning, IsInit, SessionOpen
 * and Kkm are shared state that these methods reset, read and leave behind between calls.
 */
using System;
using System.Text;

namespace NordeTo
{
    public partial class Dreamkas : UnitPort
    {
        /// <summary>
        /// For each good it sends its marking code to the register for checking (command 0x79),
        /// confirms or rejects it, and adds one result row. When the check is fiscal, it may first
        /// close and then open the shift. With InCheck true, a bad code that is not accepted throws
        /// instead of returning.
        /// </summary>
        public override void ValidationMarkingCode(DataCommand DataCommand, RezultMarkingCodeValidation RezultCommand, bool InCheck = false)
        {
            // The base call always gets InCheck as false, whatever this call was given.
            base.ValidationMarkingCode(DataCommand, RezultCommand, false);
            // Value stays null until the first command runs, so the two early checks see no reply
            // and judge only the port and Error.
            string[] Value = null;
            Error = "";
            bool IsOpen = PortOpen();

            if (IsCommandBad(RezultCommand, Value, IsOpen))
            {
                return;
            }
            Start();

            if (!IsInit)
            {
                ProcessInitDevice();
            }

            // Checked again after init, because ProcessInitDevice can fail and leave Error set.
            if (IsCommandBad(RezultCommand, Value, IsOpen))
            {
                return;
            }
            // FfdVersion below 4, as init read it, means the register is on a fiscal data format
            // older than 1.2, which has no marking code checks, so the method stops here and
            // closes the port it opened.
            if (Kkm.FfdVersion < 4)
            {
                Error = "ККТ не поддерживает формат ФФД 1.2 и выше";
                if (IsOpen) PortClose();
                return;
            }

            ClearOldCheck();


            //Проведем закрытия смены если она уже открыта.
            if (DataCommand.IsFiscalCheck)
            {
                // GetSessionStatus refreshes SessionOpen. State 3 leads to command 0x21, whose
                // failure message reports that the shift could not be closed, and the status is
                // read again afterwards.
                GetSessionStatus();
                if (SessionOpen == 3)
                {
                    Value = RunCommand(0x21, new string[] { CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN) });
                    if (IsCommandBad(RezultCommand, Value, IsOpen, true, "Не удалось закрыть смену"))
                    {
                        return;
                    }
                    GetSessionStatus();
                }
                // If the state is still 3 after that close attempt, the document cannot be
                // registered, so the call ends with error "56" and no goods are checked.
                if (DataCommand.IsFiscalCheck && SessionOpen == 3)
                {
                    CreateTextError("56", Error);
                    IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось зарегистрировать документ");
                    return;
                }

                // State 1 leads to command 0x23, the same command OpenShift uses, here with a wait
                // value of 60000 instead of 30000.
                if (DataCommand.IsFiscalCheck && SessionOpen == 1)
                {
                    Value = RunCommand(0x23, new string[] { CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN) }, 60000);
                    if (IsCommandBad(RezultCommand, Value, IsOpen, true, "Не удалось открыть смену"))
                    {
                        return;
                    }
                }
            }
            foreach (var item in DataCommand.GoodCodeDatas)
            {
                // Each row starts with ValidationResult 1 and its matching text, so a good with an
                // empty code still gets a row with these defaults.
                var t = new RezultMarkingCodeValidation.tMarkingCodeValidation();
                t.Name = item.Name;
                t.BarCode = item.BarCode;
                t.ValidationResult = 1;
                t.DecryptionResult = GetMarkingCodeDecryptionResult(t.ValidationResult);
                StringBuilder str = new StringBuilder();
                // Control characters up to 0x1F are written as '$' plus two uppercase hex digits,
                // so the code can pass as a text field. For example, "01AB" then char 0x1D then
                // "91" becomes "01AB$1D91".
                foreach (char ch in item.TryBarCode)
                {
                    if (ch > 0x1F)
                    {
                        str.Append(ch);
                        continue;
                    }
                    str.Append('$');
                    str.AppendFormat("{0:X2}", (int)ch);
                }

                string BarCode = str.ToString();
                // An empty code skips every register command but still falls through to the row
                // add below.
                if (!string.IsNullOrEmpty(BarCode))
                {
                    // The status sent to the register comes from the check type and whether the
                    // good is sold by package quantity.
                    int KmStatus = GetStatusMarkingCode(DataCommand.TypeCheck, item.PackageQuantity);
                    string StatusCode = KmStatus.ToString();

                    // With a package quantity, the amount is sent as a fraction of whole units
                    // over the package size. Quantity 2.7 with PackageQuantity 10 is sent as
                    // "2/10", because Math.Truncate drops the fraction.
                    if (item.PackageQuantity != null)
                    {
                        Value = RunCommand(0x79, new string[] { "1", BarCode, "0", StatusCode, Math.Truncate(item.Quantity).ToString() + "/" + item.PackageQuantity.ToString(), item.MeasureOfQuantity.ToString(), "0" }, 60000);
                    }
                    else
                    {
                        Value = RunCommand(0x79, new string[] { "1", BarCode, "0", StatusCode, Math.Truncate(item.Quantity).ToString(), item.MeasureOfQuantity.ToString(), "0" }, 60000);
                    }
                    if (IsCommandBad(RezultCommand, Value, IsOpen, true, "Не удалось начать проверку кода маркировки; "))
                    {
                        return;
                    }
                    // Reply field 4 holds the validation flags and field 5 the fiscal-storage
                    // rejection bits. int.Parse and uint.Parse throw on a reply that is not
                    // numeric.
                    int RezultValidation = int.Parse(Value[4]);
                    uint FnCodeRejection = uint.Parse(Value[5]);
                    // Only values above 3 count as a rejection. Bits 0x4, 0x8 and 0x10 each add
                    // their own message, and when several are set the messages are joined with no
                    // separator.
                    if (FnCodeRejection > 3)
                    {
                        string er = "Код маркировки не прошел проверку в ФН - ";
                        if ((FnCodeRejection & 0x00000004) > 0) er += "ФН не содержит ключ проверки кода проверки этого КМ";
                        if ((FnCodeRejection & 0x00000008) > 0) er += "Проверка невозможна, так как отсутствуют теги 91 и/или 92 или их формат неверный";
                        if ((FnCodeRejection & 0x00000010) > 0) er += "Внутренняя ошибка в ФН при проверке этого КМ";
                        // If the good does not allow bad codes, the whole call fails here, and
                        // rows already added for earlier goods stay in the result. Otherwise the
                        // message is only added to Warning and the check goes on.
                        if (!item.AcceptOnBad)
                        {
                            Error = er;
                            IsCommandBad(RezultCommand, null, IsOpen, true);
                            return;
                        }
                        Warning = Warning + er + "; ";
                    }
                    // If neither flag 0x4 nor flag 0x10 is set, the check is sent again with
                    // quantity "1", measure "0" and last argument "1", and only the validation
                    // flags are replaced. FnCodeRejection keeps its first value.
                    if ((RezultValidation & 0x4) == 0 && (RezultValidation & 0x10) == 0)
                    {
                        Value = RunCommand(0x79, new string[] { "1", BarCode, "0", StatusCode, "1", "0", "1" }, 60000);
                        if (IsCommandBad(RezultCommand, Value, IsOpen, true, "Не удалось начать проверку кода маркировки"))
                        {
                            return;
                        }

                        RezultValidation = int.Parse(Value[4]);
                    }

                    bool IsBad = MarkingCodeIsBad((uint)RezultValidation);
                    // A code is rejected only when it is bad and the good does not allow bad
                    // codes. Every other case is confirmed.
                    bool Accept = true;
                    if (IsBad && !item.AcceptOnBad)
                    {
                        Accept = false;
                    }

                    // Subcommand "2" ends the check begun by subcommand "1", sending "1" to accept
                    // the code and "0" to reject it.
                    Value = RunCommand(0x79, new string[] { "2", (Accept ? "1" : "0") });
                    if (IsCommandBad(RezultCommand, Value, IsOpen, true, "Не удалось подтвердить код маркировки"))
                    {
                        return;
                    }

                    t.ValidationResult = (uint)RezultValidation;
                    // Reply fields 7 and 8 are read only when the reply is long enough. When they
                    // are missing, the defaults 0 and 1 go into the decryption text.
                    uint TimeQuery = 0;
                    if (Value.Length >= 8)
                    {
                        TimeQuery = uint.Parse(Value[7]);
                    }

                    uint TimeRich = 1;
                    if (Value.Length >= 9)
                    {
                        TimeRich = uint.Parse(Value[8]);
                    }
                    t.DecryptionResult = GetMarkingCodeDecryptionResult(t.ValidationResult, TimeQuery, TimeRich, FnCodeRejection);

                    // A rejected code only throws in InCheck mode and only when it was judged bad.
                    // The throw skips the row add and the port close below.
                    if (!Accept)
                    {
                        if (InCheck && IsBad)
                        {
                            throw new Exception("Код маркировки не прошел проверку: " + t.DecryptionResult);
                        }
                    }
                }
                RezultCommand.MarkingCodeValidation.Add(t);
            }
            // Error is cleared so that messages from earlier steps do not mark a finished run as
            // failed. Warnings gathered for accepted bad codes are kept.
            Error = "";
            if (IsOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Opens a shift with command 0x23, then reads the check and session data and the document
        /// link into the result.
        /// </summary>
        public override void OpenShift(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            // The final true flag is passed the same way in CloseShift, while the cash-in and
            // cash-out methods pass false.
            CalkPrintOnPage(this, DataCommand, true);
            Error = "";
            bool IsOpen = PortOpen();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            Start();
            if (!IsInit) ProcessInitDevice();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            ClearOldCheck();

            string[] Value = RunCommand(0x23, new string[] { CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN) }, 30000);
            if (IsCommandBad(RezultCommand, Value, IsOpen, false, "Не удалось открыть смену")) return;
            // Read only after the open has succeeded, so the result holds the data of the new
            // shift.
            GetCheckAndSession(RezultCommand, true, true);

            RezultCommand.QRCode = GetUrlDoc();
            if (IsOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Closes the shift with command 0x21 and can then set the register clock to local time.
        /// The ClearText argument is not read here.
        /// </summary>
        public override void CloseShift(DataCommand DataCommand, RezultCommandKKm RezultCommand, bool ClearText = false)
        {
            CalkPrintOnPage(this, DataCommand, true);
            Error = "";
            bool IsOpen = PortOpen();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            Start();
            if (!IsInit) ProcessInitDevice();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            ClearOldCheck();
            // Session data is read once before the close with flags (true, false) and once after
            // with (false, true), so the result holds values from both sides of the close.
            GetCheckAndSession(RezultCommand, true, false);

            string[] Value = RunCommand(0x21, new string[] { CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN) }, 30000);
            if (IsCommandBad(RezultCommand, Value, IsOpen, false, "Не удалось закрыть смену")) return;
            GetCheckAndSession(RezultCommand, false, true);
            RezultCommand.QRCode = GetUrlDoc();
            // Setting the clock is optional. Command 0x14 gets the current local date and time,
            // any failure or exception is dropped with Error cleared, and Start runs again
            // afterwards.
            if (SettDr.Paramets["SetDateTime"] == true)
            {
                
                try
                {
                    Value = RunCommand(0x14, new string[] { DateToStream(DateTime.Now), TimeToStream(DateTime.Now) }, 10000);
                    Error = "";
                }
                catch
                {
                    Error = "";
                }
                Start();
            }
            if (IsOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }
        /// <summary>
        /// Prints an X report with command 0x20, using only the cashier data.
        /// </summary>
        public override void XReport(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            Error = "";
            bool IsOpen = PortOpen();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            Start();
            if (!IsInit) ProcessInitDevice();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            ClearOldCheck();
            string[] Value = RunCommand(0x20, new string[] { CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN) });
            if (IsCommandBad(RezultCommand, Value, IsOpen, false, "Не удалось Напечатать X отчет")) return;

            if (IsOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Reads the state of data exchange with the fiscal data operator (command 0x78, arguments
        /// "7","0","0") and prints it as a 15-line non-fiscal document through RegisterCheck.
        /// </summary>
        public override void OfdReport(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            Error = "";
            bool IsOpen = PortOpen();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            Start();
            if (!IsInit) ProcessInitDevice();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            ClearOldCheck();
            string[] Value = RunCommand(0x78, new string[] { "7", "0", "0" });
            if (IsCommandBad(RezultCommand, Value, IsOpen, false, "Не удалось Напечатать отчет диагностики соединения с ОФД")) return;
            // Field 3 is a bit set. Bits 1 through 64 each become one "Да"/"Нет" line, so a value
            // of 5 prints "Да" for the transport link and for waiting for a reply, and "Нет" for
            // the rest.
            int infoExchangeStatus = IntFromStream(Value[3]);
            DataCommand datacommand = new DataCommand();
            datacommand.Command = "RegisterCheck";
            datacommand.IsFiscalCheck = false;
            datacommand.NotPrint = false;
            datacommand.CheckStrings = new DataCommand.CheckString[15];
            datacommand.CheckStrings[0] = new DataCommand.CheckString();
            datacommand.CheckStrings[0].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[0].PrintText.Font = 1;
            datacommand.CheckStrings[0].PrintText.Intensity = 15;
            datacommand.CheckStrings[0].PrintText.Text = "Диагностика соединения с ОФД";


            datacommand.CheckStrings[1] = new DataCommand.CheckString();
            datacommand.CheckStrings[1].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[1].PrintText.Text = "".PadRight(Kkm.PrintingWidth, '-');

            datacommand.CheckStrings[2] = new DataCommand.CheckString();
            datacommand.CheckStrings[2].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[2].PrintText.Text = "Транспортное соединение установлено : " + ((infoExchangeStatus & 1) > 0 ? "Да" : "Нет");

            datacommand.CheckStrings[3] = new DataCommand.CheckString();
            datacommand.CheckStrings[3].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[3].PrintText.Text = "Есть сообщение для передачи в ОФД   : " + ((infoExchangeStatus & 2) > 0 ? "Да" : "Нет");

            datacommand.CheckStrings[4] = new DataCommand.CheckString();
            datacommand.CheckStrings[4].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[4].PrintText.Text = "Ожидание ответного сообщения от ОФД : " + ((infoExchangeStatus & 4) > 0 ? "Да" : "Нет");

            datacommand.CheckStrings[5] = new DataCommand.CheckString();
            datacommand.CheckStrings[5].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[5].PrintText.Text = "Есть команда от ОФД                 : " + ((infoExchangeStatus & 8) > 0 ? "Да" : "Нет");

            datacommand.CheckStrings[6] = new DataCommand.CheckString();
            datacommand.CheckStrings[6].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[6].PrintText.Text = "Изменились настройки соединения     : " + ((infoExchangeStatus & 16) > 0 ? "Да" : "Нет");

            datacommand.CheckStrings[7] = new DataCommand.CheckString();
            datacommand.CheckStrings[7].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[7].PrintText.Text = "Ожидание ответа на команду от ОФД   : " + ((infoExchangeStatus & 32) > 0 ? "Да" : "Нет");

            datacommand.CheckStrings[8] = new DataCommand.CheckString();
            datacommand.CheckStrings[8].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[8].PrintText.Text = "".PadRight(Kkm.PrintingWidth, '-');

            datacommand.CheckStrings[9] = new DataCommand.CheckString();
            datacommand.CheckStrings[9].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[9].PrintText.Text = "Состояние чтения сообщения   : " + ((infoExchangeStatus & 64) > 0 ? "Да" : "Нет");

            datacommand.CheckStrings[10] = new DataCommand.CheckString();
            datacommand.CheckStrings[10].PrintText = new DataCommand.PrintString();
            // Fields 4, 5 and 7 are printed as the count of unsent messages, the number of the
            // first unsent one and its date. Field 6 is not read.
            datacommand.CheckStrings[10].PrintText.Text = "Количество сообщений для ОФД : " + Value[4];

            datacommand.CheckStrings[11] = new DataCommand.CheckString();
            datacommand.CheckStrings[11].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[11].PrintText.Text = "Номер первого не переданного : " + Value[5];

            datacommand.CheckStrings[12] = new DataCommand.CheckString();
            datacommand.CheckStrings[12].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[12].PrintText.Text = "Дата первого не переданного  : ";

            datacommand.CheckStrings[13] = new DataCommand.CheckString();
            datacommand.CheckStrings[13].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[13].PrintText.Text = DateFromStream(Value[7]).ToString("dd.MM.yyyy");

            datacommand.CheckStrings[14] = new DataCommand.CheckString();
            datacommand.CheckStrings[14].PrintText = new DataCommand.PrintString();
            datacommand.CheckStrings[14].PrintText.Text = "".PadRight(Kkm.PrintingWidth, '-');

            // The built document goes through the normal receipt path with IsFiscalCheck false, so
            // RegisterCheck sets any failure text in Error.
            RegisterCheck(datacommand, RezultCommand);
            if (IsOpen) PortClose();
            // Ok is set here only if Error stayed empty through the printing call.
            if (Error == "") RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Sends command 0x80 with the argument "150" and reports success if the register accepts
        /// it.
        /// </summary>
        public override void OpenCashDrawer(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            Error = "";
            bool IsOpen = PortOpen();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            Start();
            if (!IsInit) ProcessInitDevice();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            ClearOldCheck();
            string[] Value = RunCommand(0x80, new string[] { "150" });

            if (IsCommandBad(RezultCommand, Value, IsOpen, false, "Не удалось Открыть денежный ящик")) return;

            if (IsOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Cash in is three commands: 0x30 with type "4" starts the document, 0x48 adds the amount,
        /// and 0x31 closes it with the client address. Each step ends the call on failure with the
        /// same message.
        /// </summary>
        public override void DepositingCash(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            CalkPrintOnPage(this, DataCommand, false);
            Error = "";
            bool IsOpen = PortOpen();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            Start();
            if (!IsInit) ProcessInitDevice();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            ClearOldCheck();
            string[] Value = RunCommand(0x30, new string[] {"4", "0", CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN), "0", "" });

            if (IsCommandBad(RezultCommand, Value, IsOpen, false, "Не удалась операция Внесение денег")) return;
            decimal Money = DataCommand.Amount;
            // The amount goes out in the stream format from DecimalToStream, with an empty first
            // field.
            Value = RunCommand(0x48, new string[] { "", DecimalToStream(Money) });

            if (IsCommandBad(RezultCommand, Value, IsOpen, false, "Не удалась операция Внесение денег")) return;
            Value = RunCommand(0x31, new string[] { "0", DataCommand.ClientAddress, "0" });

            if (IsCommandBad(RezultCommand, Value, IsOpen, false, "Не удалась операция Внесение денег")) return;
            if (IsOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Cash out follows the same three steps as cash in, with document type "5" instead of "4"
        /// in command 0x30.
        /// </summary>
        public override void PaymentCash(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            CalkPrintOnPage(this, DataCommand, false);
            Error = "";
            bool IsOpen = PortOpen();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            Start();
            if (!IsInit) ProcessInitDevice();
            if (IsCommandBad(RezultCommand, null, IsOpen)) return;
            ClearOldCheck();
            string[] Value = RunCommand(0x30, new string[] { "5", "0", CashierToStream(DataCommand.CashierName, DataCommand.CashierVATIN), "0", "" });
            if (IsCommandBad(RezultCommand, Value, IsOpen, false, "Не удалась операция Изъятие денег")) return;
            decimal Money = DataCommand.Amount;
            Value = RunCommand(0x48, new string[] { "", DecimalToStream(Money) });
            if (IsCommandBad(RezultCommand, Value, IsOpen, false, "Не удалась операция Изъятие денег")) return;
            Value = RunCommand(0x31, new string[] { "0", DataCommand.ClientAddress, "0" });
            if (IsCommandBad(RezultCommand, Value, IsOpen, false, "Не удалась операция Изъятие денег")) return;
            if (IsOpen) PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Returns the printable width that device init loaded. Init opens the port itself, and the
        /// width is returned as Ok even if init set Error.
        /// </summary>
        public override void GetLineLength(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            // Error is cleared first, so the only text left in it is what init sets, and the
            // status is still Ok.
            Error = "";
            if (!IsInit) ProcessInitDevice();
            RezultCommand.LineLength = Kkm.PrintingWidth;
            RezultCommand.Status = ExecuteStatus.Ok;
        }
    }
}
