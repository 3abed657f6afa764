/*
 * Registers one receipt on a fiscal register, or prints a non-fiscal document, by sending a
 * sequence of binary commands over the port. RegisterCheck opens the port, initialises the device
 * if needed and picks a tax system. For fiscal documents it then opens the receipt with an
 * operation code derived from DataCommand.TypeCheck and sends header tags, item lines, trailing
 * tags, correction data and payments, and finally closes the receipt. Each command payload is
 * built in a MemoryStream through BinaryWriter, IntToStream and StringToStream and sent with
 * RunCommand; WriteProp and WriteArrProp send single and composite tags. Steps set the shared
 * Error field, and optional fields move it into Warning and carry on. Item lines have three
 * encodings, chosen by NewModel and Kkm.FfdVersion.
 */
#define DualConnector 

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using ZXing;


namespace NordeTo
{
    public partial class Atol_COM : UnitPort
    {
        /// <summary>
        /// The method reports through RezultCommand. Any failing step returns early through
        /// IsCommandBad, and in this method Status is set to Ok only at the very end. The steps run
        /// in this order: mode changes and the default tax system before the receipt opens, header
        /// tags after it, then items, trailing tags, correction data, payments and the close.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = false, Feature = "virtualization")]
        public override void RegisterCheck(Unit.DataCommand DataCommand, Unit.RezultCommandKKm RezultCommand)
        {
            CalkPrintOnPage(this, DataCommand);
            // Error and the image counter are reset so that leftovers from an earlier command on
            // this instance do not carry into this one. Later steps read Error to decide between
            // stopping and downgrading to a warning.
            Error = "";
            CurImage = 0;
            // IsOpen is passed to most IsCommandBad calls so that an error path can close the
            // port. The calls that must leave the port alone pass false instead.
            bool IsOpen = PortOpen();
            if (IsCommandBad(RezultCommand, null, IsOpen, false))
                return;

            // Initialisation runs only while IsInit is false. The same check is repeated right
            // after it, so a failed initialisation also stops the method.
            if (!IsInit)
            {
                ProcessInitDevice(false, false);
            }
            if (IsCommandBad(RezultCommand, null, IsOpen, false))
                return;

            // On newer models, a tax table with fewer than 12 entries causes the device to be
            // initialised again with the first flag set. Exceptions are swallowed so a failure
            // here does not stop registration; a rate that is still missing is reported later, per
            // item.
            if (NewModel)
            {
                if (Nalogs.Count < 12)
                {
                    try
                    {
                        ProcessInitDevice(true, false);
                    }
                    catch { }
                }
            }

            // The cashier is set before the receipt opens and set again by the later call, once
            // the receipt is open.
            if (DataCommand.IsFiscalCheck)
                SetCashier(DataCommand);


            if (NewModel && DataCommand.IsFiscalCheck)
            {
                // Runs only when no tax system was supplied. It reads the device default and keeps
                // it if it appears among the comma-separated variants in Kkm.TaxVariant; otherwise
                // it takes the first listed variant.
                if (DataCommand.TaxVariant == "" || DataCommand.TaxVariant == null)
                {
                    // If Kkm.TaxVariant is empty, Split yields one empty element. The fallback
                    // then sets TaxVariant to an empty string, and both tag 1055 writes further
                    // down are skipped.
                    string[] TaxVariants = Kkm.TaxVariant.Split(',');

                    // The table is read in mode 4. If that mode cannot be entered, the port is
                    // closed here and the error is reported with the port flag false.
                    if (!EnterMode(4))
                    {
                        if (IsOpen) PortClose();
                        IsCommandBad(RezultCommand, null, false, false, "Ошибка установки СНО по умолчанию: ");
                        return;
                    }

                    // The value read here is treated by the loop below as a bit mask, with one bit
                    // per tax system.
                    byte DefaultTaxVariant = GetValueInTable(2, 1, 110, typeof(byte));

                    if (IsCommandBad(RezultCommand, null, IsOpen, false, "Ошибка установки СНО по умолчанию: "))
                        return;

                    // Mode 0 is restored before the switch to mode 1 that precedes opening a
                    // fiscal receipt.
                    EnterMode(0);

                    // Converts a single-bit mask to the index of its bit, checking bits 0 to 5: a
                    // stored 4 becomes 2 and 32 becomes 5. A value with no single bit in that
                    // range, such as 0 or 3, is left unchanged and is then compared as a number
                    // string.
                    for (int i = 0; i <= 5; i++)
                    {
                        if ((byte)(1 << i) == DefaultTaxVariant)
                        {
                            DefaultTaxVariant = (byte)i;
                            break;
                        }
                    }

                    // Example: with Kkm.TaxVariant "0,2", a stored mask of 4 gives "2", which is
                    // listed and kept. A mask of 8 gives "3", which is not listed, so "0" is used.
                    if (TaxVariants.Contains(DefaultTaxVariant.ToString()))
                        DataCommand.TaxVariant = DefaultTaxVariant.ToString();
                    else
                        DataCommand.TaxVariant = TaxVariants[0];

                }
            }

            if (DataCommand.IsFiscalCheck)
            {
                // Mode 1 is entered before command 146 opens the receipt and before the early tag
                // 1055 write below.
                EnterMode(1);
                if (IsCommandBad(RezultCommand, null, IsOpen, false))
                    return;
            }

            if (DataCommand.IsFiscalCheck && NewModel && DataCommand.TaxVariant != "" && DataCommand.TaxVariant != null)
            {
                // The tax system index becomes a one-bit mask, the reverse of the loop above: "2"
                // is sent as 4. TaxVariant must be decimal text that byte.Parse accepts, or the
                // parse throws.
                byte TaxVariant = (byte)(1 << byte.Parse(DataCommand.TaxVariant));

                // This tag is written before the receipt opens. Error and Warning are cleared
                // afterwards, so a rejection here does not stop the command; the same tag is
                // written again after the items.
                WriteProp(false, 1055, TaxVariant);

                Error = "";
                Warning = "";
            }

            // Set for the four correction types. It suppresses the client, header and item tags,
            // and it routes the receipt through the correction block before payments.
            bool CorectionCheck = false;

            MemoryStream mStream; BinaryWriter streamIn; byte[] retBuf;
            if (DataCommand.IsFiscalCheck)
            {
                mStream = new MemoryStream();
                streamIn = new BinaryWriter(mStream);

                // Reads NotPrint.Value, so a fiscal receipt needs NotPrint to have a value. True
                // sends 4 here and false sends 0.
                streamIn.Write((byte)(DataCommand.NotPrint.Value ? 4 : 0)); // Печатать документ

                // Maps TypeCheck to the device operation code: 0→1, 1→2, 10→4 and 11→5. The
                // correction types 2→7, 3→8, 12→9 and 13→10 are accepted on newer models only.
                byte bTypeCheck = 0;

                if (DataCommand.TypeCheck == 0)
                    bTypeCheck = 1; //Приход
                else if (DataCommand.TypeCheck == 1)
                    bTypeCheck = 2; //Расход
                else if (DataCommand.TypeCheck == 2)
                {
                    if (!NewModel)
                    {
                        Error = "Команда не поддерживается оборудованием";
                        // On older models these early exits close the port and report the error on
                        // RezultCommand.
                        IsCommandBad(RezultCommand, null, IsOpen, false);
                        return;
                    }

                    bTypeCheck = 7; //Новый Коррекция прихода
                    CorectionCheck = true;
                }
                else if (DataCommand.TypeCheck == 3)
                {
                    if (!NewModel)
                    {
                        Error = "Команда не поддерживается оборудованием";
                        IsCommandBad(RezultCommand, null, IsOpen, false);
                        return;
                    }

                    bTypeCheck = 8; //Новый Коррекция расхода
                    CorectionCheck = true;
                }
                else if (DataCommand.TypeCheck == 10)
                    bTypeCheck = 4; //Возврат прихода
                else if (DataCommand.TypeCheck == 11)
                    bTypeCheck = 5; //Возврат расхода
                else if (DataCommand.TypeCheck == 12)
                {
                    if (!NewModel)
                    {
                        Error = "Команда не поддерживается оборудованием";
                        IsCommandBad(RezultCommand, null, IsOpen, false);
                        return;
                    }

                    bTypeCheck = 9; //Новый Возврат коррекции прихода
                    CorectionCheck = true;
                }
                else if (DataCommand.TypeCheck == 13)
                {
                    if (!NewModel)
                    {
                        Error = "Команда не поддерживается оборудованием";
                        IsCommandBad(RezultCommand, null, IsOpen, false);
                        return;
                    }

                    bTypeCheck = 10; //Новый Возврат коррекции расхода
                    CorectionCheck = true;
                }
                else
                {
                    // Any other TypeCheck sets Error and closes the port, then returns here
                    // without calling IsCommandBad.
                    Error = "Команда не поддерживается оборудованием";
                    if (IsOpen) PortClose();
                    return;
                }

                streamIn.Write(bTypeCheck); // Тип / Операция 
                // The payload is two bytes: the print flag and the operation code. The receipt
                // flag passed to IsCommandBad is false because nothing is open yet.
                retBuf = RunCommand(146, mStream, true, 0, 60000); // Открыть чек
                if (IsCommandBad(RezultCommand, retBuf, IsOpen, false, "Не удалось открыть регистрацию чека"))
                    return;

                // Stays true from here until the close at the end succeeds, so it marks that a
                // receipt is open on the device while the later steps run.
                ClearCheck = true;
            }

            // Client contact and tax number are written for any document, fiscal or not, but never
            // on a correction receipt. A rejection is checked with both flags false, so the
            // receipt stays open and the error is appended to Warning instead of stopping the
            // method.
            if (DataCommand.ClientInfo != null && DataCommand.ClientInfo != "" && !CorectionCheck)
            {
                WriteProp(DataCommand.NotPrint == false, 1227, DataCommand.ClientInfo);

                if (IsCommandBad(RezultCommand, null, false, false))
                {
                    Warning += "Не поддерживается передача поля ClientInfo; " + Error;
                    Error = "";
                }
            }

            if (DataCommand.ClientINN != null && DataCommand.ClientINN != "" && !CorectionCheck)
            {
                // The number is padded with spaces to 12 characters, so a 10-digit value gains two
                // trailing spaces. A longer value is sent unchanged.
                WriteProp(DataCommand.NotPrint == false, 1228, DataCommand.ClientINN.PadRight(12, ' '));

                if (IsCommandBad(RezultCommand, null, false, false))
                {
                    Warning += "Не поддерживается передача поля ClientINN; " + Error;
                    Error = "";
                }
            }

            if (DataCommand.IsFiscalCheck)
                SetCashier(DataCommand);

            // Address, sender e-mail and place of settlement must succeed. Unlike the client
            // fields, a failure here stops the method, with the receipt flag true.
            if (DataCommand.IsFiscalCheck && !CorectionCheck)
            {
                if (NewModel && !CorectionCheck && DataCommand.ClientAddress != null && DataCommand.ClientAddress != "")
                {
                    WriteProp(DataCommand.NotPrint == false, 1008, DataCommand.ClientAddress);

                    if (IsCommandBad(RezultCommand, null, IsOpen, true))
                        return;
                }

                if (NewModel && !CorectionCheck && DataCommand.SenderEmail != null && DataCommand.SenderEmail != "")
                {
                    WriteProp(DataCommand.NotPrint == false, 1117, DataCommand.SenderEmail);

                    if (IsCommandBad(RezultCommand, null, IsOpen, true))
                        return;
                }

                if (DataCommand.PlaceMarket != null && DataCommand.PlaceMarket != "")
                {
                    WriteProp(DataCommand.NotPrint == false, 1187, DataCommand.PlaceMarket);

                    if (IsCommandBad(RezultCommand, null, IsOpen, true))
                        return;
                }
            }

            if (DataCommand.AgentSign != null)
            {
                // AgentSign is an index turned into a one-bit mask, so 3 is sent as 8 under tag
                // 1057. It and the agent and purveyor fields below are written whether or not the
                // document is fiscal.
                byte bagent_sign = (byte)(1 << DataCommand.AgentSign);
                WriteProp(DataCommand.NotPrint == false, 1057, bagent_sign);
                if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось установить поле AgentSign тег 1057"))
                    return;
            }

            if (DataCommand.AgentData != null)
            {
                // Each agent field is sent as its own tag, and only when it is non-empty. Any
                // rejection stops the method.
                if (!string.IsNullOrEmpty(DataCommand.AgentData.PayingAgentOperation))
                {
                    WriteProp(DataCommand.NotPrint == false, 1044, DataCommand.AgentData.PayingAgentOperation);
                    if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось установить поле PayingAgentOperation тег 1224"))
                        return;
                }
                if (!string.IsNullOrEmpty(DataCommand.AgentData.PayingAgentPhone))
                {
                    WriteProp(DataCommand.NotPrint == false, 1073, DataCommand.AgentData.PayingAgentPhone);
                    if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось установить поле PayingAgentPhone тег 1073"))
                        return;
                }
                if (!string.IsNullOrEmpty(DataCommand.AgentData.ReceivePaymentsOperatorPhone))
                {
                    WriteProp(DataCommand.NotPrint == false, 1074, DataCommand.AgentData.ReceivePaymentsOperatorPhone);
                    if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось установить поле ReceivePaymentsOperatorPhone тег 1074"))
                        return;
                }
                if (!string.IsNullOrEmpty(DataCommand.AgentData.MoneyTransferOperatorPhone))
                {

                    WriteProp(DataCommand.NotPrint == false, 1075, DataCommand.AgentData.MoneyTransferOperatorPhone);
                    if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось установить поле MoneyTransferOperatorPhone тег 1075"))
                        return;
                }
                if (!string.IsNullOrEmpty(DataCommand.AgentData.MoneyTransferOperatorName))
                {

                    WriteProp(DataCommand.NotPrint == false, 1026, DataCommand.AgentData.MoneyTransferOperatorName);
                    if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось установить поле MoneyTransferOperatorName тег 1026"))
                        return;
                }
                if (!string.IsNullOrEmpty(DataCommand.AgentData.MoneyTransferOperatorAddress))
                {
                    WriteProp(DataCommand.NotPrint == false, 1005, DataCommand.AgentData.MoneyTransferOperatorAddress);
                    if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось установить поле MoneyTransferOperatorAddress тег 1005"))
                        return;
                }
                if (!string.IsNullOrEmpty(DataCommand.AgentData.MoneyTransferOperatorVATIN))
                {
                    // The tax number is padded to 12 characters, in the same way as the client
                    // number.
                    WriteProp(DataCommand.NotPrint == false, 1016, DataCommand.AgentData.MoneyTransferOperatorVATIN.PadRight(12, ' '));
                    if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось установить поле MoneyTransferOperatorVATIN тег 1016"))
                        return;
                }
            }

            // Only the purveyor phone goes into the receipt header. Name and tax number are sent
            // per item, further down.
            if (DataCommand.PurveyorData != null && !string.IsNullOrEmpty(DataCommand.PurveyorData.PurveyorPhone))
            {
                WriteProp(DataCommand.NotPrint == false, 1171, DataCommand.PurveyorData.PurveyorPhone);

                if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось установить поле PurveyorPhone тег 1171"))
                    return;
            }
            // FfdVersion selects the item encoding. Version 1 uses the single command 230, and
            // versions 2 and above use commands 234 and 235 with separate tags. Older models
            // ignore the version, and a newer model reporting version 0 takes neither new path.
            int FfdVersion = Kkm.FfdVersion;

            if (NewModel)
            {
                if (!CorectionCheck && DataCommand.IsFiscalCheck)
                {
                    // Check props marked PrintInHeader go out here, before any item; the rest
                    // follow after the items in the matching loop further down. Print is honoured
                    // only when NotPrint is not true.
                    if (DataCommand.CheckProps != null)
                    {
                        foreach (Unit.DataCommand.CheckProp CheckProp in DataCommand.CheckProps)
                        {
                            if (CheckProp.PrintInHeader)
                            {
                                WriteProp(CheckProp.Print && DataCommand.NotPrint.Value != true, CheckProp.Teg, CheckProp.Prop);
                                if (IsCommandBad(RezultCommand, null, IsOpen, true, "Ошибка передачи тега " + CheckProp.Teg.ToString() + ": "))
                                    return;
                            }
                        }
                    }
                }
            }

            // An unsupported AdditionalAttribute becomes a warning. The device's error text is
            // discarded here rather than appended to Warning.
            if (NewModel && DataCommand.IsFiscalCheck && DataCommand.AdditionalAttribute != null && DataCommand.AdditionalAttribute != "")
            {
                WriteProp(DataCommand.NotPrint == false, 1192, DataCommand.AdditionalAttribute);

                if (IsCommandBad(RezultCommand, null, false, false))
                {
                    Warning += "Не поддерживается передача поля AdditionalAttribute; ";
                    Error = "";
                }
            }

            if (DataCommand.UserAttribute != null)
            {
                // Name and value go into one composite tag 1084, as sub-tags 1085 and 1086. Empty
                // parts are left out; when both are empty, the composite is still written with no
                // entries.
                Dictionary<int, object> dictacc = new Dictionary<int, object>();
                if (!string.IsNullOrEmpty(DataCommand.UserAttribute.Name))
                    dictacc.Add(1085, DataCommand.UserAttribute.Name);
                if (!string.IsNullOrEmpty(DataCommand.UserAttribute.Value))
                    dictacc.Add(1086, DataCommand.UserAttribute.Value);

                WriteArrProp(DataCommand.NotPrint == false, 1084, dictacc, 0);
                if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось записать дополнительный реквизит пользователя"))
                    return;
            }

            if (DataCommand.IsFiscalCheck)
            {
                if (NewModel && !CorectionCheck)
                {
                    if (DataCommand.AdditionalProps != null)
                    {
                        foreach (Unit.DataCommand.AdditionalProp AdditionalProp in DataCommand.AdditionalProps)
                        {
                            // Additional props are split between header and trailer in the same
                            // way as the check props.
                            if (AdditionalProp.PrintInHeader)
                            {
                                WriteAdditionalProp(AdditionalProp.Print && DataCommand.NotPrint.Value != true, AdditionalProp.NameProp, AdditionalProp.Prop);
                                if (IsCommandBad(RezultCommand, null, IsOpen, true, "Ошибка передачи произвольных полей: "))
                                    return;
                            }
                        }
                    }
                }
            }

            // Called once, after all header data and before the item loop, with the command and
            // this device.
            ComDevice.PostCheck(DataCommand, this);

            // Each entry is handled in this order: image, text, item registration, barcode. The
            // null checks inside let a null entry pass without effect.
            foreach (Unit.DataCommand.CheckString CheckStrings in DataCommand.CheckStrings)
            {
                if (DataCommand.NotPrint == false && CheckStrings != null && CheckStrings.PrintImage != null)
                    PrintImage(CheckStrings.PrintImage);

                // Width starts from the configured printing width for every string. After a
                // rejection below it may drop to 48, for this string only.
                int Width = Kkm.PrintingWidth;

            // StartPrint restarts this string's text from the beginning with the narrower width.
            // Because Width is then 48, the jump can happen at most once per string.
            StartPrint:
                if (DataCommand.NotPrint == false && CheckStrings != null && CheckStrings.PrintText != null)
                {
                    string Str = StrToPrnStr(CheckStrings.PrintText.Text);

                    // The text is shaped to Width by Unit.GetPrintString and then cut into chunks
                    // of Width characters; with Width 32, a 70-character result is sent as 32, 32
                    // and 6. An empty text still sends one empty line, since the loop body runs
                    // once.
                    Str = Unit.GetPrintString(Str, Width);

                    string Str1 = "";

                    do
                    {
                        if (Str.Length > Width)
                        {
                            Str1 = Str.Substring(Width);
                            Str = Str.Substring(0, Width);
                        }
                        else
                            Str1 = "";

                        mStream = new MemoryStream();
                        streamIn = new BinaryWriter(mStream);

                        Str = StrToPrnStr(Str);

                        int IntNoPrint = (DataCommand.NotPrint.Value ? 0 : 1);

                        // The payload for command 135 is eleven single-byte attributes followed by
                        // the text. Font and intensity come from PrintText, and the size, italic,
                        // strike and rotation bytes are zero.
                        streamIn.Write((byte)0); // Тип операции  
                        streamIn.Write((byte)IntNoPrint); // Печатать  
                        streamIn.Write((byte)CheckStrings.PrintText.Font); // Шрифт 
                        streamIn.Write((byte)0); // Одинарная ширина 
                        streamIn.Write((byte)0); // Одинарная высота 
                        streamIn.Write((byte)CheckStrings.PrintText.Intensity); // Интенсивность 
                        streamIn.Write((byte)IntNoPrint); // Подчеркивание 
                        streamIn.Write((byte)IntNoPrint); // Выделение 
                        streamIn.Write((byte)0); // Курсивом 
                        streamIn.Write((byte)0); // Зачеркивание 
                        streamIn.Write((byte)0); // Поворот символов на 180°

                        StringToStream(streamIn, Str);

                        retBuf = RunCommand(135, mStream); // Напечатать не фискальную строку
                        // A reply whose second byte is 20, while Width is above 48, is handled by
                        // retrying the text at 48 characters. A null or one-byte reply skips this
                        // test.
                        if (retBuf != null && retBuf.Length >= 2 && retBuf[1] == 20 && Width > 48)
                        {
                            Width = 48;
                            goto StartPrint;
                        }

                        if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалось напечатать не фискальную строку"))
                            return;

                        Str = Str1;
                    } while (Str1 != "");
                }

                if (DataCommand.IsFiscalCheck && NewModel && FfdVersion >= 2)
                {

                    // A line with zero quantity is never registered by any of the three item
                    // paths, but it can still print its text and barcode.
                    if (CheckStrings != null && CheckStrings.Register != null && CheckStrings.Register.Quantity != 0)
                    {
                        // On a correction receipt, item lines are skipped silently here, and
                        // continue also skips the barcode of this string. The older paths below
                        // reject such lines with an error instead.
                        if (CorectionCheck)
                            continue;

                        // RegisterSumm is the rounded price times quantity minus the given amount:
                        // 3 × 33.33 = 99.99 against an amount of 100.00 gives -0.01. In this path
                        // only its sign is sent, in the byte after the calculation signs.
                        decimal RegisterSumm = Math.Round(CheckStrings.Register.Quantity * CheckStrings.Register.Price, 2, MidpointRounding.AwayFromZero) - CheckStrings.Register.Amount;
                        RegisterSumm = Math.Round(RegisterSumm, 2, MidpointRounding.AwayFromZero);

                        mStream = new MemoryStream();
                        streamIn = new BinaryWriter(mStream);
                        // Command 234 begins an item line with three bytes. The item's tags below
                        // are written between this command and command 235, which completes the
                        // line.
                        streamIn.Write((byte)0); // Шифр карты кода маркировки SС 
                        streamIn.Write((byte)1); // Режим 
                        streamIn.Write((byte)0); // Тип операции  
                        retBuf = RunCommand(234, mStream, false, 0, 5001); // Начать фискальную строку
                        if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалось начать регистрацию фискальной строки"))
                            return;

                        // The measurement unit tag is sent only for versions up to 3.
                        if (FfdVersion <= 3 && CheckStrings.Register.MeasurementUnit != "")
                        {
                            WriteProp(DataCommand.NotPrint == false, 1197, CheckStrings.Register.MeasurementUnit);
                        }

                        if (CheckStrings.Register.GoodCodeData != null && !string.IsNullOrEmpty(CheckStrings.Register.GoodCodeData.MarkingCodeBase64))
                        {
                            // The marking code arrives in Base64 and is sent as raw bytes. A
                            // string that is not valid Base64 makes Convert.FromBase64String
                            // throw.
                            WriteProp(DataCommand.NotPrint == false, 1162, Convert.FromBase64String(CheckStrings.Register.GoodCodeData.MarkingCodeBase64));
                        }

                        if (CheckStrings.Register.AgentSign != null)
                        {
                            // The per-item agent sign uses the same index-to-bit conversion as the
                            // header, so 1 becomes 2.
                            byte bagent_sign = (byte)(1 << CheckStrings.Register.AgentSign);
                            WriteProp(DataCommand.NotPrint == false, 1222, bagent_sign);
                            if (IsCommandBad(RezultCommand, null, IsOpen, true))
                                return;
                        }

                        if (CheckStrings.Register.AgentData != null)
                        {
                            // The non-empty agent fields go into one composite tag 1223 for this
                            // item, using the same sub-tags that the header writes one by one.
                            Dictionary<int, object> dictacc = new Dictionary<int, object>();
                            if (!string.IsNullOrEmpty(CheckStrings.Register.AgentData.PayingAgentOperation))
                                dictacc.Add(1044, CheckStrings.Register.AgentData.PayingAgentOperation);
                            if (!string.IsNullOrEmpty(CheckStrings.Register.AgentData.PayingAgentPhone))
                                dictacc.Add(1073, CheckStrings.Register.AgentData.PayingAgentPhone);
                            if (!string.IsNullOrEmpty(CheckStrings.Register.AgentData.ReceivePaymentsOperatorPhone))
                                dictacc.Add(1074, CheckStrings.Register.AgentData.ReceivePaymentsOperatorPhone);
                            if (!string.IsNullOrEmpty(CheckStrings.Register.AgentData.MoneyTransferOperatorPhone))
                                dictacc.Add(1075, CheckStrings.Register.AgentData.MoneyTransferOperatorPhone);
                            if (!string.IsNullOrEmpty(CheckStrings.Register.AgentData.MoneyTransferOperatorName))
                                dictacc.Add(1026, CheckStrings.Register.AgentData.MoneyTransferOperatorName);
                            if (!string.IsNullOrEmpty(CheckStrings.Register.AgentData.MoneyTransferOperatorAddress))
                                dictacc.Add(1005, CheckStrings.Register.AgentData.MoneyTransferOperatorAddress);
                            if (!string.IsNullOrEmpty(CheckStrings.Register.AgentData.MoneyTransferOperatorVATIN))
                                dictacc.Add(1016, CheckStrings.Register.AgentData.MoneyTransferOperatorVATIN.PadRight(12, ' '));

                            WriteArrProp(DataCommand.NotPrint == false, 1223, dictacc, 0);
                            if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось записать данные поставщика"))
                                return;
                        }

                        if (CheckStrings.Register.PurveyorData != null)
                        {
                            // Phone and name form composite 1224. The tax number follows as a
                            // separate tag 1226, padded to 12 characters.
                            Dictionary<int, object> dictacc = new Dictionary<int, object>();
                            if (!string.IsNullOrEmpty(CheckStrings.Register.PurveyorData.PurveyorPhone))
                                dictacc.Add(1171, CheckStrings.Register.PurveyorData.PurveyorPhone);
                            if (!string.IsNullOrEmpty(CheckStrings.Register.PurveyorData.PurveyorName))
                                dictacc.Add(1225, CheckStrings.Register.PurveyorData.PurveyorName);

                            WriteArrProp(DataCommand.NotPrint == false, 1224, dictacc, 0);
                            if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось записать данные поставщика"))
                                return;

                            if (!string.IsNullOrEmpty(CheckStrings.Register.PurveyorData.PurveyorVATIN))
                            {
                                WriteProp(DataCommand.NotPrint == false, 1226, CheckStrings.Register.PurveyorData.PurveyorVATIN.PadRight(12, ' '));
                                if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось записать данные поставщика"))
                                    return;
                            }
                        }

                        // Country, customs declaration, excise and the item attribute are
                        // optional. A rejection is downgraded to a warning and the line continues.
                        if (CheckStrings.Register.CountryOfOrigin != null && CheckStrings.Register.CountryOfOrigin != "")
                        {
                            WriteProp(DataCommand.NotPrint == false, 1230, CheckStrings.Register.CountryOfOrigin);
                            if (IsCommandBad(RezultCommand, null, false, false))
                            {
                                Warning += "Не поддерживается передача поля CountryOfOrigin; ";
                                Error = "";
                            }
                        }

                        if (CheckStrings.Register.CustomsDeclaration != null && CheckStrings.Register.CustomsDeclaration != "")
                        {
                            WriteProp(DataCommand.NotPrint == false, 1231, CheckStrings.Register.CustomsDeclaration);
                            if (IsCommandBad(RezultCommand, null, false, false))
                            {
                                Warning += "Не поддерживается передача поля CustomsDeclaration; ";
                                Error = "";
                            }
                        }

                        if (CheckStrings.Register.ExciseAmount != null)
                        {
                            // Excise is sent in hundredths, so 12.34 becomes 1234. The int cast
                            // truncates extra digits rather than rounding them.
                            WriteProp(DataCommand.NotPrint == false, 1229, (int)(CheckStrings.Register.ExciseAmount.Value * 100), 6);
                            if (IsCommandBad(RezultCommand, null, false, false))
                            {
                                Warning += "Не поддерживается передача поля ExciseAmount; ";
                                Error = "";
                            }
                        }

                        if (CheckStrings.Register.AdditionalAttribute != null && CheckStrings.Register.AdditionalAttribute != "")
                        {
                            WriteProp(DataCommand.NotPrint == false, 1191, CheckStrings.Register.AdditionalAttribute);
                            if (IsCommandBad(RezultCommand, null, false, false))
                            {
                                Warning += "Не поддерживается передача поля AdditionalAttribute в фискальной строке; ";
                                Error = "";
                            }
                        }

                        mStream = new MemoryStream();
                        streamIn = new BinaryWriter(mStream);
                        // Payload for command 235: a level byte, the price in hundredths over 7
                        // bytes, the quantity in thousandths over 5 bytes (1.5 becomes 1500), and
                        // the amount in hundredths over 7 bytes. The int casts truncate, so a
                        // price of 12.345 is sent as 1234.
                        streamIn.Write((byte)2); // Уровень команды  

                        // Версия 1
                        IntToStream(streamIn, (int)(CheckStrings.Register.Price * 100), 7, false); // Цена за единицу товара 
                        IntToStream(streamIn, (int)(CheckStrings.Register.Quantity * 1000), 5, false); // Количество товара 
                        IntToStream(streamIn, (int)(CheckStrings.Register.Amount * 100), 7, false); // Стоимость товара 

                        // Nalogs maps the item's Tax value to the byte the device uses. When the
                        // rate is missing, the device is initialised again, Error is set and no
                        // tax byte is written. The command is still sent, and the IsCommandBad
                        // check after command 235 follows.
                        if (Nalogs.ContainsKey((int)CheckStrings.Register.Tax))
                            streamIn.Write(Nalogs[(int)CheckStrings.Register.Tax]); // Налог
                        else
                        {
                            try { ProcessInitDevice(true, false); } catch { }
                            Error = string.Format("Ставка налога \"{0}\" не запрограммирована в ККМ", CheckStrings.Register.Tax);
                        }

                        IntToStream(streamIn, 0, 7, false); // Дополнительный реквизит предмета расчета 

                        streamIn.Write((byte)CheckStrings.Register.Department); // Отдел

                        // Both signs are required in this path. A missing sign sets Error and
                        // leaves its byte out of the payload.
                        if (CheckStrings.Register.SignCalculationObject != null)
                        {
                            IntToStream(streamIn, CheckStrings.Register.SignCalculationObject.Value, 1, false);//Признак предмета расчета
                        }
                        else
                        {
                            Error = "Не указан признак предмета расчета! ККТ работает по ФФД 1.05/1.1 Признак обязателен!!";
                        }

                        if (CheckStrings.Register.SignMethodCalculation != null)
                        {
                            IntToStream(streamIn, CheckStrings.Register.SignMethodCalculation.Value, 1, false);//Признак способа расчета
                        }
                        else
                        {
                            Error = "Не указан признак способа расчета! ККТ работает по ФФД 1.05/1.1 Признак обязателен!!";
                        }
                        // Sends 1 when the rounded price times quantity is below the amount,
                        // otherwise 0. The 7-byte discount sum after it is always zero.
                        streamIn.Write((byte)(RegisterSumm < 0 ? 1 : 0)); // Дополнительное действие после вычисления цены 
                        IntToStream(streamIn, 0, 7, false); // Сумма скидки/наценки 

                        // Версия 3
                        streamIn.Write((byte)0); // Цена товара за пределами чека 
                        // The trailing fields are zero bytes, followed by the product name passed
                        // through StrToPrnStr.
                        streamIn.Write((byte)0); // Тип операции 

                        StringToStream(streamIn, StrToPrnStr(CheckStrings.Register.Name), -1, -1, 128); // Название товара 

                        retBuf = RunCommand(235, mStream, false, 0, 5001); // Зарегистрировать фискальную строку  
                        if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалось зарегистрировать фискальную строку"))
                            return;
                    }

                }

                // Version 1 registers each line with the single command 230, which carries the
                // name, price, quantity, adjustment, tax, department and barcode together.
                if (DataCommand.IsFiscalCheck && NewModel && FfdVersion == 1)
                {

                    if (CheckStrings != null && CheckStrings.Register != null && CheckStrings.Register.Quantity != 0)
                    {
                        // Correction receipts may not contain item lines in this path, so the
                        // method stops with an error rather than skipping the line.
                        if (CorectionCheck)
                        {
                            Error = "Недопустимо в чеке коррекции фискальные строки!";
                            IsCommandBad(RezultCommand, null, IsOpen, true);
                            return;
                        }

                        decimal RegisterSumm = Math.Round(CheckStrings.Register.Quantity * CheckStrings.Register.Price, 2, MidpointRounding.AwayFromZero) - CheckStrings.Register.Amount;
                        RegisterSumm = Math.Round(RegisterSumm, 2, MidpointRounding.AwayFromZero);

                        mStream = new MemoryStream();
                        streamIn = new BinaryWriter(mStream);
                        // Written as 2 whatever the TypeCheck is.
                        streamIn.Write((byte)2); // Операция продажи 

                        // The name fills 64 bytes. The price uses 6 bytes here instead of the 7
                        // used by the newer path.
                        StringToStream(streamIn, CheckStrings.Register.Name, 64, 0, -1); // Название товара 

                        IntToStream(streamIn, (int)(CheckStrings.Register.Price * 100), 6, false); // Цена 
                        IntToStream(streamIn, (int)(CheckStrings.Register.Quantity * 1000), 5, false); // Количество 

                        streamIn.Write((byte)1); // Признак способа расчета 
                        streamIn.Write((byte)(RegisterSumm < 0 ? 1 : 0)); // Знак дополнительного действия 
                        // This value may be negative, in which case the sign goes in the byte
                        // before and the amount is sent as a positive number.
                        IntToStream(streamIn, (int)(Math.Abs(RegisterSumm) * 100), 6, false); // Сумма дополнительного действия 

                        if (Nalogs.ContainsKey((int)CheckStrings.Register.Tax))
                            streamIn.Write(Nalogs[(int)CheckStrings.Register.Tax]); // Налог
                        else
                        {
                            try { ProcessInitDevice(true, false); } catch { }
                            Error = string.Format("Ставка налога \"{0}\" не запрограммирована в ККМ", CheckStrings.Register.Tax);
                        }

                        streamIn.Write((byte)CheckStrings.Register.Department); // Отдел

                        // The barcode field is always written, empty when no EAN-13 is given.
                        if (CheckStrings.Register.EAN13 != null && CheckStrings.Register.EAN13 != "")
                            StringToStream(streamIn, CheckStrings.Register.EAN13, 16, 0, -1); // EAN-13 
                        else
                            StringToStream(streamIn, "", 16, 0, -1); // EAN-13 

                        streamIn.Write((byte)0); // Дополнительное действие после вычисления цены 

                        retBuf = RunCommand(230, mStream); // Зарегистрировать фискальную строку  
                        if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалось зарегистрировать фискальную строку"))
                            return;
                    }

                }

                // Older models register a line in up to three commands: the name on the display,
                // the sale or return, and a separate discount or markup.
                if (DataCommand.IsFiscalCheck && NewModel == false)
                {

                    if (CheckStrings != null && CheckStrings.Register != null && CheckStrings.Register.Quantity != 0)
                    {
                        if (CorectionCheck)
                        {
                            Error = "Недопустимо в чеке коррекции фискальные строки!";
                            IsCommandBad(RezultCommand, null, IsOpen, true);
                            return;
                        }

                        // The name is shown only when printing, and an empty name is not shown.
                        if (DataCommand.NotPrint == false && CheckStrings.Register.Name != "")
                        {

                            mStream = new MemoryStream();
                            streamIn = new BinaryWriter(mStream);
                            StringToStream(streamIn, CheckStrings.Register.Name, MaxPrintingWidth); // Отобразить название товара 
                            retBuf = RunCommand(76, mStream, false, 0, 5001); // Отобразить название товара на GM дисплее 

                            if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалось напечатать название товара"))
                                return;
                        }

                        mStream = new MemoryStream();
                        streamIn = new BinaryWriter(mStream);

                        // Only TypeCheck 0 is a sale. Every other type, including 1, is registered
                        // here as a return with command 87, which takes no department byte.
                        if (DataCommand.TypeCheck == 0)
                            streamIn.Write((byte)0); // Операция продажи 
                        else
                            streamIn.Write((byte)2); // Операция возврата продажи 

                        IntToStream(streamIn, (int)(CheckStrings.Register.Price * 100), 5, false); // Цена 
                        IntToStream(streamIn, (int)(CheckStrings.Register.Quantity * 1000), 5, false); // Количество 

                        if (DataCommand.TypeCheck == 0)
                        {
                            streamIn.Write((byte)CheckStrings.Register.Department); // Отдел
                            retBuf = RunCommand(82, mStream); // Зарегистрировать продажу 
                        }
                        else
                        {
                            retBuf = RunCommand(87, mStream); // Зарегистрировать возврат продажи 
                        }

                        if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалось зарегистрировать фискальную строку"))
                            return;

                        // In this path the full adjustment is sent, not just its sign.
                        decimal RegisterSumm = Math.Round(CheckStrings.Register.Quantity * CheckStrings.Register.Price, 2, MidpointRounding.AwayFromZero) - CheckStrings.Register.Amount;

                        RegisterSumm = Math.Round(RegisterSumm, 2, MidpointRounding.AwayFromZero);

                        // The adjustment worked out above is sent only when the price is not zero and
                        // the amount differs, for example 99.99 against 100.00.
                        if (CheckStrings.Register.Price != 0 && RegisterSumm != 0)
                        {
                            mStream = new MemoryStream();
                            streamIn = new BinaryWriter(mStream);

                            streamIn.Write((byte)0); // Режим оплаты (Режим продажи) 
                            streamIn.Write((byte)1); // Операция скидка  
                            streamIn.Write((byte)1); // Суммовая  

                            // A positive difference means price times quantity exceeds the amount,
                            // so it is sent as a discount; a negative one is negated and sent as a
                            // markup. Example: 3 × 33.34 = 100.02 with an amount of 100.00 gives a
                            // discount of 0.02, sent as 2.
                            if (RegisterSumm > 0)
                                streamIn.Write((byte)0); // Скидка
                            else
                            {
                                streamIn.Write((byte)1); // Наценка
                                RegisterSumm = -RegisterSumm;
                            }

                            IntToStream(streamIn, (int)(RegisterSumm * 100), 5, false); // Сумма скидки

                            retBuf = RunCommand(67, mStream); // Зарегистрировать скидку  

                            if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалось зарегистрировать фискальную скидку"))
                                return;
                        }
                    }
                }

                // A barcode that fails to print cancels an open receipt, closes the port and ends
                // the method with an error status.
                if (DataCommand.NotPrint == false && CheckStrings != null && CheckStrings.BarCode != null && CheckStrings.BarCode.BarcodeType != "")
                    if (!PrintBarCode(CheckStrings.BarCode))
                    {
                        // A failure that left Error empty gets a generic message, so the reported
                        // error is never blank.
                        if (Error == "") Error = "Не удалось напечатать штрих-код";
                        IsCommandBad(RezultCommand, null, IsOpen, true);
                        return;
                    }
            }

            // Check props not marked for the header are written after all items, under the same
            // rules as the header loop.
            if (NewModel && !CorectionCheck && DataCommand.IsFiscalCheck)
            {
                if (DataCommand.CheckProps != null)
                {
                    foreach (Unit.DataCommand.CheckProp CheckProp in DataCommand.CheckProps)
                    {
                        if (!CheckProp.PrintInHeader)
                        {
                            WriteProp(CheckProp.Print && DataCommand.NotPrint.Value != true, CheckProp.Teg, CheckProp.Prop);

                            if (IsCommandBad(RezultCommand, null, IsOpen, true, "Ошибка передачи тега " + CheckProp.Teg.ToString() + ": "))
                                return;
                        }
                    }
                }
            }

            if (NewModel == true && !CorectionCheck && DataCommand.IsFiscalCheck)
            {
                if (DataCommand.AdditionalProps != null)
                {
                    foreach (Unit.DataCommand.AdditionalProp AdditionalProp in DataCommand.AdditionalProps)
                    {
                        if (!AdditionalProp.PrintInHeader)
                        {
                            WriteAdditionalProp(AdditionalProp.Print && DataCommand.NotPrint.Value != true, AdditionalProp.NameProp, AdditionalProp.Prop);
                            if (IsCommandBad(RezultCommand, null, IsOpen, true, "Ошибка передачи произвольных полей: "))
                                return;
                        }
                    }
                }
            }



            // The tax system tag is written a second time after the items. Here it applies to
            // every document on a newer model that has a TaxVariant, fiscal or not. Its error is
            // cleared, so a rejection does not stop the command.
            if (NewModel && DataCommand.TaxVariant != "" && DataCommand.TaxVariant != null)
            {
                byte TaxVariant = (byte)(1 << byte.Parse(DataCommand.TaxVariant));

                WriteProp(DataCommand.NotPrint == false, 1055, TaxVariant);

                Error = "";
            }

            if (DataCommand.IsFiscalCheck)
            {


                // A correction receipt carries its data as tags plus one synthetic item line,
                // because correction types pass over normal item registration.
                if (CorectionCheck)
                {

                    decimal Sum = 0;

                    if (FfdVersion >= 2)
                    {

                        // CorrectionType is sent as a byte under tag 1173. It is followed by
                        // composite 1174, which describes the basis of the correction.
                        WriteProp(DataCommand.NotPrint == false, 1173, (byte)DataCommand.CorrectionType);
                        if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось закрыть чек"))
                            return;

                        Dictionary<int, object> dictacc = new Dictionary<int, object>();

                        // An empty basis name falls back to a fixed text and an empty number to a
                        // single space, so both sub-tags always carry a value.
                        string CorectionBaseName = (DataCommand.CorrectionBaseName != null && DataCommand.CorrectionBaseName != "" ? DataCommand.CorrectionBaseName : "Корректировка");
                        dictacc.Add(1177, CorectionBaseName);

                        string CorectionBaseNumber = (DataCommand.CorrectionBaseNumber != null && DataCommand.CorrectionBaseNumber != "" ? DataCommand.CorrectionBaseNumber : " ");
                        dictacc.Add(1179, CorectionBaseNumber);

                        // The basis date becomes whole seconds since the Unix epoch; a date one
                        // day after the epoch gives 86400. A null date uses a fixed default.
                        int CorectionBaseData = (int)((DataCommand.CorrectionBaseDate ?? new DateTime(2001, 01, 01)) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                        dictacc.Add(1178, CorectionBaseData);

                        WriteArrProp(DataCommand.NotPrint == false, 1174, dictacc, 0);
                        if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось закрыть чек"))
                            return;

                        // Walks the eight tax sums and writes each non-zero one in hundredths
                        // under its tag. 18 and 20 both use 1102, and 118 and 120 both use 1106.
                        // 10 uses 1103, 0 uses 1104, none uses 1105 and 110 uses 1107.
                        for (int icc = 1; icc <= 8; icc++)
                        {
                            Sum = 0;
                            int TegSumTax = -2;

                            if (icc == 1)
                            {
                                Sum = DataCommand.SumTax18;
                                TegSumTax = 1102;
                            }
                            else if (icc == 2)
                            {
                                Sum = DataCommand.SumTax10;
                                TegSumTax = 1103;
                            }
                            else if (icc == 3)
                            {
                                Sum = DataCommand.SumTax0;
                                TegSumTax = 1104;
                            }
                            else if (icc == 4)
                            {
                                Sum = DataCommand.SumTaxNone;
                                TegSumTax = 1105;
                            }
                            else if (icc == 5)
                            {
                                Sum = DataCommand.SumTax118;
                                TegSumTax = 1106;
                            }
                            else if (icc == 6)
                            {
                                Sum = DataCommand.SumTax110;
                                TegSumTax = 1107;
                            }
                            else if (icc == 7)
                            {
                                Sum = DataCommand.SumTax20;
                                TegSumTax = 1102;
                            }
                            else if (icc == 8)
                            {
                                Sum = DataCommand.SumTax120;
                                TegSumTax = 1106;
                            }

                            if (Sum != 0)
                            {
                                WriteProp(DataCommand.NotPrint == false, TegSumTax, (int)(Sum * 100));

                                if (IsCommandBad(RezultCommand, null, IsOpen, true, "Не удалось закрыть чек"))
                                    return;
                            }
                        }
                    }

                    Sum = 0;

                    // On version 2 and above the line total is the command's Amount. On version 1
                    // it is the sum of all payment fields, so Cash 60 and ElectronicPayment 40
                    // give 100.
                    if (FfdVersion >= 2)
                        Sum = DataCommand.Amount;
                    else
                        Sum = DataCommand.Cash + DataCommand.ElectronicPayment + DataCommand.CashLessType1 + DataCommand.CashLessType2 + DataCommand.CashLessType3 +
                            DataCommand.AdvancePayment + DataCommand.Credit + DataCommand.CashProvision;

                    // The synthetic line uses command 230 with an empty name, the total as price
                    // and quantity 1000, which is one unit in thousandths. Its tax byte comes from
                    // key 0, which must be present in Nalogs or the lookup throws.
                    mStream = new MemoryStream();
                    streamIn = new BinaryWriter(mStream);
                    streamIn.Write((byte)2); // Операция продажи 

                    StringToStream(streamIn, "", 64, 0, -1); // Название товара 

                    IntToStream(streamIn, (int)(Sum * 100), 6, false); // Цена 
                    IntToStream(streamIn, 1000, 5, false); // Количество 

                    streamIn.Write((byte)1); // Признак способа расчета 
                    streamIn.Write((byte)1); // Знак дополнительного действия 
                    IntToStream(streamIn, 0, 6, false); // Сумма дополнительного действия 

                    streamIn.Write(Nalogs[0]); // Налог

                    streamIn.Write((byte)0); // Отдел

                    StringToStream(streamIn, "", 16, 0, -1); // EAN-13 

                    streamIn.Write((byte)0); // Дополнительное действие после вычисления цены 


                    retBuf = RunCommand(230, mStream); // Зарегистрировать фискальную строку  
                    if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалось зарегистрировать фискальную строку"))
                        return;
                }
            }

            if (DataCommand.IsFiscalCheck)
            {
                #region Оплаты
                // Each non-zero payment is sent with command 153 as kind byte 0, a type byte and
                // the amount in hundredths over 5 bytes. Zero payments are skipped, and cash goes
                // last.
                if (DataCommand.ElectronicPayment != 0)
                {
                    mStream = new MemoryStream();
                    streamIn = new BinaryWriter(mStream);
                    streamIn.Write((byte)0); // Вид оплаты  
                    streamIn.Write((byte)2);        // Тип 
                    IntToStream(streamIn, (int)(DataCommand.ElectronicPayment * 100), 5, false); // Сумма 
                    retBuf = RunCommand(153, mStream, false, 0, 5001); // Оплата заданной суммой в заданной валюте 
                    if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалась зарегистрировать оплату наличными"))
                        return;
                }

                if (DataCommand.AdvancePayment != 0)
                {
                    mStream = new MemoryStream();
                    streamIn = new BinaryWriter(mStream);
                    streamIn.Write((byte)0); // Вид оплаты  
                    // Several type codes depend on the version, given as version 2 and above, then
                    // earlier. Advance is 3 or 2, credit 4 or 3, CashLessType1 6 or 2,
                    // CashLessType2 8 or 3 and CashLessType3 9 or 4. Electronic is always 2,
                    // provision 5 and cash 1.
                    streamIn.Write((byte)(FfdVersion >= 2 ? 3 : 2));        // Тип 
                    IntToStream(streamIn, (int)(DataCommand.AdvancePayment * 100), 5, false); // Сумма 
                    retBuf = RunCommand(153, mStream, false, 0, 5001); // Оплата заданной суммой в заданной валюте 
                    if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалась зарегистрировать оплату зачетом аванса"))
                        return;
                }

                if (DataCommand.Credit != 0)
                {
                    mStream = new MemoryStream();
                    streamIn = new BinaryWriter(mStream);
                    streamIn.Write((byte)0); // Вид оплаты  
                    streamIn.Write((byte)(FfdVersion >= 2 ? 4 : 3));        // Тип 
                    IntToStream(streamIn, (int)(DataCommand.Credit * 100), 5, false); // Сумма 
                    retBuf = RunCommand(153, mStream, false, 0, 5001); // Оплата заданной суммой в заданной валюте 
                    if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалась зарегистрировать оплату кредитом"))
                        return;
                }

                if (DataCommand.CashProvision != 0)
                {
                    mStream = new MemoryStream();
                    streamIn = new BinaryWriter(mStream);
                    streamIn.Write((byte)0); // Вид оплаты  
                    streamIn.Write((byte)5);        // Тип 
                    IntToStream(streamIn, (int)(DataCommand.CashProvision * 100), 5, false); // Сумма 
                    retBuf = RunCommand(153, mStream, false, 0, 5001); // Оплата заданной суммой в заданной валюте 
                    if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалась зарегистрировать оплату встечным представлением"))
                        return;
                }

                if (DataCommand.CashLessType1 != 0)
                {
                    mStream = new MemoryStream();
                    streamIn = new BinaryWriter(mStream);
                    streamIn.Write((byte)0); // Вид оплаты  
                    streamIn.Write((byte)(FfdVersion >= 2 ? 6 : 2)); // Тип 
                    IntToStream(streamIn, (int)(DataCommand.CashLessType1 * 100), 5, false); // Сумма 
                    retBuf = RunCommand(153, mStream, false, 0, 5001); // Оплата заданной суммой в заданной валюте 
                    if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалась зарегистрировать оплату по карте"))
                        return;
                }

                if (DataCommand.CashLessType2 != 0)
                {
                    mStream = new MemoryStream();
                    streamIn = new BinaryWriter(mStream);
                    streamIn.Write((byte)0); // Вид оплаты  
                    streamIn.Write((byte)(FfdVersion >= 2 ? 8 : 3)); // Тип 
                    IntToStream(streamIn, (int)(DataCommand.CashLessType2 * 100), 5, false); // Сумма 
                    retBuf = RunCommand(153, mStream, false, 0, 5001); // Оплата заданной суммой в заданной валюте 
                    if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалась зарегистрировать оплату кредитом"))
                        return;
                }

                if (DataCommand.CashLessType3 != 0)
                {
                    mStream = new MemoryStream();
                    streamIn = new BinaryWriter(mStream);
                    streamIn.Write((byte)0); // Вид оплаты  
                    streamIn.Write((byte)(FfdVersion >= 2 ? 9 : 4)); // Тип 
                    IntToStream(streamIn, (int)(DataCommand.CashLessType3 * 100), 5, false); // Сумма 
                    retBuf = RunCommand(153, mStream, false, 0, 5001); // Оплата заданной суммой в заданной валюте 
                    if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалась зарегистрировать оплату сертификатом"))
                        return;
                }

                if (DataCommand.Cash != 0)
                {
                    mStream = new MemoryStream();
                    streamIn = new BinaryWriter(mStream);
                    streamIn.Write((byte)0); // Вид оплаты  
                    streamIn.Write((byte)1); // Тип 
                    IntToStream(streamIn, (int)(DataCommand.Cash * 100), 5, false); // Сумма 
                    retBuf = RunCommand(153, mStream, false, 0, 5001); // Оплата заданной суммой в заданной валюте 
                    if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалась зарегистрировать оплату наличными"))
                        return;
                }
                #endregion

                // Command 74 closes the receipt with type 1 and a zero amount, after the payments
                // above have been registered.
                mStream = new MemoryStream();
                streamIn = new BinaryWriter(mStream);
                streamIn.Write((byte)0); // Вид оплаты 
                streamIn.Write((byte)1);   // Тип  
                IntToStream(streamIn, 0, 5, false); // Сумма  


                retBuf = RunCommand(74, mStream, true); // Закрыть чек данной суммой  
                if (IsCommandBad(RezultCommand, retBuf, IsOpen, true, "Не удалось закрыть чек"))
                    return;

                // Cleared only once the close has succeeded; any earlier return leaves it true.
                ClearCheck = false;
            }

            RezultCommand.Error = Error;
            IsNotErrorStatus = true;

            // Non-fiscal documents finish with command 115 in mode 2. Its reply is not checked,
            // and Error is cleared.
            if (!DataCommand.IsFiscalCheck)
            {
                EnterMode(2);
                retBuf = RunCommand(115, new MemoryStream(), true, 0, 2000);
                Error = "";
            }

            if (DataCommand.IsFiscalCheck && NewModel)
            {
                // The link from GetUrlDoc and the counter in register 53 are read only for fiscal
                // receipts on newer models.
                RezultCommand.QRCode = GetUrlDoc(true);

                RezultCommand.SessionCheckNumber = GetValueInRegistr(53, 0, 0, typeof(int), 3, 0);
            }

            // Each copy enters mode 3, reads the mode and sends command 149, without checking the
            // replies. A zero or negative NumberCopies skips the loop; when copies were made, mode
            // 1 is restored afterwards and Error is cleared.
            for (var y = DataCommand.NumberCopies; y > 0; y--)
            {
                EnterMode(3);
                GetMode();
                retBuf = RunCommand(149, new MemoryStream(), true, 0, 1000);
            }
            if (DataCommand.NumberCopies > 0)
            {
                EnterMode(1);
                Error = "";
            }

            // When Sound is set, command 71 is sent with an empty payload, and a failure is
            // ignored.
            if (DataCommand.Sound)
            {
                retBuf = RunCommand(71, new MemoryStream());
                Error = "";
            }



            // Runs for fiscal documents only, after the copies and the sound, and fills
            // RezultCommand from the device.
            if (DataCommand.IsFiscalCheck)
                GetCheckAndSession(RezultCommand);

            // The port is closed only if PortOpen returned true at the start. The result then
            // clears Error and reports Ok; Warning is not copied into RezultCommand here.
            if (IsOpen) PortClose();

            RezultCommand.Error = "";
            RezultCommand.Status = Unit.ExecuteStatus.Ok;
            return;
        }
    }
}
