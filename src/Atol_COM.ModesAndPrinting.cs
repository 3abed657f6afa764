/*
 * Reads the cash register's status and moves it between operating modes, tests a connection, and
 * prints barcodes and images, all through the RunCommand/IsCommandBad request-reply pair on the
 * shared port. EnterMode is the hub: GetDataKKT probes it, and it polls GetMode, leaves the
 * current mode and enters the requested one. Error is shared state. Most steps clear it before or
 * after a command, and IsCommandBad inspects it. PrintBarCode sends native barcode commands and
 * falls back to PrintBarCodeGR, which, like PrintImage, sends a bitmap one raster row per command.
 * Methods close the port only when their own PortOpen call returned true.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace NordeTo
{
    public partial class Atol_COM : UnitPort
    {
        /// <summary>
        /// Builds the status snapshot for RezultCommand from register 18 (shift state), the extra
        /// error-document query on NewModel devices, the 0x3f reply (paper and device clock) and
        /// the 0x4d reply (cash balance). Between these it checks that mode 4 can be entered and
        /// then returns to mode 0. RezultCommand.Status becomes Ok only when the method reaches its
        /// end. The early returns leave it as IsCommandBad or the mode check left it.
        /// </summary>
        public override void GetDataKKT(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            Error = "";
            bool isOpen = PortOpen();            
            if (IsCommandBad(RezultCommand, null, isOpen, false, "", false)) return;

            // Initialization runs only while IsInit is false. The paper check further down can
            // reset IsInit, so a later call runs it again.
            if (!IsInit)
                ProcessInitDevice(false, false);
            if (IsCommandBad(RezultCommand, null, isOpen, false, "", false)) return;
            ReadStatusOFD(true, false, false);
   
            // Register 18 supplies both the shift-open flag (byte 2) and the date and time fields
            // (bytes 3 to 8) that the next steps read.
            byte[] buffer = GetValueInRegistr(18, 0, 0, typeof(byte[]), 0, 0);
            if (IsCommandBad(RezultCommand, null, isOpen, false, "", false)) return;
            // Byte 2 of register 18 gives 1 when it is zero and 2 otherwise. The check below
            // may then raise the value to 3.
            SessionOpen = buffer[2] == 0 ? 1 : 2;
            DateTime data = new DateTime();
            try
            {
                // The year byte is offset from 2000, so 24 becomes 2024. An invalid date leaves
                // data at DateTime.MinValue, which is always earlier than now.
                data = new DateTime((int)IntFromStream(buffer, 5, 1) + 2000, (int)IntFromStream(buffer, 4, 1), (int)IntFromStream(buffer, 3, 1), (int)IntFromStream(buffer, 6, 1), (int)IntFromStream(buffer, 7, 1), (int)IntFromStream(buffer, 8, 1));
            }
            catch
            {
            }
            // An open shift whose date from register 18 is already in the past gets state 3.
            // Because of the empty catch above, a date that cannot be parsed also ends up here.
            if ((SessionOpen != 1) && (data < DateTime.Now))
            {
                SessionOpen = 3;
            }
            // Only NewModel devices are asked for the error document. Kkm.OFD_NumErrorDoc and
            // Kkm.OFD_DateErrorDoc are first reset to 0 and DateTime.MinValue, so a failed query
            // leaves them at these defaults and not at values from a previous call.
            if (NewModel)
            {                
                Kkm.OFD_NumErrorDoc = 0;
                Kkm.OFD_DateErrorDoc = new DateTime();
                buffer = RunCommand(0xa4, new MemoryStream(new byte[1] { 0x20 }), true, 0, 5001);
                if(!IsCommandBad(null, buffer, false,false,"",false))
                {
                    // The document number is two little-endian bytes. For example, byte 4 = 0x10
                    // and byte 5 = 0x02 give 0x0210 = 528.
                    Kkm.OFD_NumErrorDoc= (buffer[5] <<8)+ buffer[4];
                    try
                    {
                        // The date starts at byte 10 as year (offset from 2000), month, day, hour
                        // and minute. Seconds are fixed at 0. An invalid combination is swallowed,
                        // so the date stays at its reset value.
                        Kkm.OFD_DateErrorDoc = new DateTime(buffer[10] + 2000, buffer[11], buffer[12], buffer[13], buffer[14],0);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // A failed error-document query only clears Error, so it never stops the rest
                    // of the status collection.
                    Error = "";
                }         
            }

            // PaperOver defaults to false. A reply of 14 bytes or fewer leaves it false and leaves
            // DateTimeKKT unchanged.
            Kkm.PaperOver = false;
            byte[] buff = RunCommand(0x3f, new MemoryStream(), true, 0, 5001);
            if (buff.Length > 14)
            {
                // Bit 3 (value 8) of byte 9 set means paper is present. For example, 0x0C has the
                // bit set and gives false, while 0x04 gives true.
                Kkm.PaperOver = (buff[9] & 8) == 0 ;
                // Here the date fields run year, month, day, which is the reverse of the day,
                // month, year order used for register 18 above.
                Kkm.DateTimeKKT = new DateTime((int)IntFromStream(buff, 3, 1) + 2000, (int)IntFromStream(buff, 4, 1), (int)IntFromStream(buff, 5, 1), (int)IntFromStream(buff, 6, 1), (int)IntFromStream(buff, 7, 1), 0);
            }

            // With this setting on, running out of paper marks the device as not initialized. The
            // check at the top then re-runs initialization on the next call.
            if(Global.Settings.SetNotActiveOnPaperOver)
                IsInit = !Kkm.PaperOver;

            // Entering mode 4 is used as a check that the device accepts mode changes. It is then
            // returned to mode 0 before the rest of the data is read.
            bool isMode = EnterMode(4);
            if (!isMode)
            {
                // The mode error is saved in LastError, and the method returns without setting
                // RezultCommand.Status.
                LastError = Error;
                if (isOpen)
                    PortClose();
                return;
            }
            EnterMode(0);
            Error = "";

            base.GetDataKKT(DataCommand, RezultCommand);
            GetCheckAndSession(RezultCommand, true, true);
            // SessionState is assigned after GetCheckAndSession, so the value derived from
            // register 18 is the one left in Info.
            RezultCommand.Info.SessionState = SessionOpen;

            buffer = RunCommand(0x4d, new MemoryStream(), true, 0, 5001);
            if (buffer.Length >= 7)
            {
                // Seven bytes from offset 1 form the balance in hundredths. For example, 123456
                // becomes 1234.56.
                long saldo = IntFromStream(buffer, 1, 7);                
                RezultCommand.Info.BalanceCash = (decimal)saldo / 100;
            }
            // Error is cleared whatever the balance reply was, so a failed balance read does not
            // fail the call.
            Error = "";
            
            if (isOpen)
                PortClose();
            RezultCommand.Status = ExecuteStatus.Ok;
        }

        #region Тест соединения
        /// <summary>
        /// Checks whether any device answers at the given address. An IP connection is used when IP
        /// is non-empty, otherwise the COM port. A temporary Atol_COM is built with operator
        /// password "30" and an empty access password, and it probes with a 300 ms timeout. If the
        /// first probe fails, it switches Protocol to v20 and probes again with command 0xa5.
        /// Either probe succeeding returns true. A port-open error returns false before any probe
        /// is sent.
        /// </summary>
        public static bool TestСommunication(string IP, string Port, string Com)
        {
            Atol_COM Kkm = new Atol_COM(null, 0)
            {
                AccessPassword = "",
                OperatorPasswor = "30"
            };
            if (IP != "")
            {
                Kkm.SetPort.TypeConnect = UnitPort.SetPorts.enTypeConnect.IP;
                Kkm.SetPort.IP = IP;
                Kkm.SetPort.Port = Port;
            }
            else
            {
                Kkm.SetPort.TypeConnect = UnitPort.SetPorts.enTypeConnect.Com;
                Kkm.SetPort.ComId = Com;
            }
            bool result = false;
            bool isOpen = Kkm.PortOpen();
            if (Kkm.Error != "")
                return false;
            
            // The first probe passes 0xc4 in the position where other calls pass 0, and a null
            // stream instead of an empty MemoryStream.
            Kkm.RunCommand(0, null, true, 0xc4, 300);
            if (!Kkm.IsCommandBad(null, null, false, false, "ККМ не подключена!",false))
                result = true;
            else
            {
                // Error is cleared after switching to v20, so the first probe's failure does not
                // carry into the second check.
                Kkm.Protocol = enProtocol.v20;
                Kkm.Error = "";
                byte[] b = Kkm.RunCommand(0xa5, new MemoryStream(), true, 0, 300);
                if (!Kkm.IsCommandBad(null, b, false, false, "ККМ не подключена!", true))                
                    result = true;
            }
            if(isOpen)
                Kkm.PortClose();
            return result;
        }
        #endregion

        /// <summary>
        /// Returns the device mode as {mode, submode} hex characters from byte 1 of the 0x45 reply.
        /// On a port error, or a reply that is null or shorter than 3 bytes, it returns the default
        /// {'9','0'} with Error set.
        /// </summary>
        public char[] GetMode()
        {
            // EnterMode reads the default "9.0" as a state that needs a reset, so a failed mode
            // query sends it down the exit-and-re-enter path.
            char[] result = new char[] { '9', '0' };
            Error = "";
            PortOpen();
            if (Error != "")
            {
                return result;
            }
            byte[] buffer = RunCommand(0x45, new MemoryStream(), true, 0, 5001);
            if ((buffer == null) || (buffer.Length < 3))
            {
                Error = "Не удалось получить режим ККМ";
                return result;
            }
            Error = "";
            string s = buffer[1].ToString("X2");
            if (s.Length == 1)
            {
                s = "0" + s;
            }
            result[0] = s[1];
            // The mode byte is rendered as two hex digits and they are swapped: the low nibble is
            // the mode, the high one the submode. For example, 0x23 becomes "23", which gives
            // {'3','2'} and is read as mode 3, submode 2; 0xA7 gives {'7','A'}.
            result[1] = s[0];
            return result;
        }

        /// <summary>
        /// Puts the device into mode pMode, with submode 0, and returns whether it succeeded. The
        /// outer loop polls the current mode and reacts to it in the inner loop. That can mean
        /// waiting, checking paper, setting the date and time, or failing on a blocking mode. It
        /// then exits to mode 0 with command 0x48, unless the device is already there, and enters
        /// pMode with command 0x56. Exit and entry failures share retries. A reply code of 0x88
        /// from the entry command triggers PaymentCashAndCloseShift and a recursive retry.
        /// </summary>
        public bool EnterMode(int pMode)
        {
            int retries;
            bool isPaperMode, isDateTimeSet, isSoftMode, isSelectShiftMode, isSoftReset, isStatus;
            string error_soob;            
            byte[] buffer, b;
            char[] current_mode;
            BinaryWriter binWriteStream;

            bool isOpen = PortOpen();
            if (Error != "")
                return false;

            retries = 2;
            while (true)
            {
                // polls limits how often the inner loop waits one second on the modes marked
                // isShiftModeClosed. At most 15 waits, about 15 seconds, are made before moving on
                // to the exit step.
                int polls = 15;
                // isPaperMode and isDateTimeSet are reset only per outer pass, not per inner poll.
                // This makes the paper check and the date and time setting one-shot within a pass.
                isPaperMode = false;
                isDateTimeSet = false;
                isSoftMode = false;
                while (true)
                {
                    isStatus = false;
                    error_soob = "";
                    isSelectShiftMode = false;
                    isSoftReset = false;

                    bool isShiftModeClosed = false;

                    current_mode = GetMode();
                    string current_modeStr = current_mode[0].ToString() + "." + current_mode[1].ToString();
                    // An exact match returns at once. Mode 1 is an exception: "1.0" with pMode 1
                    // still goes through the status handling and an exit and re-entry.
                    if ((pMode == int.Parse(current_mode[0].ToString())) && (current_mode[1] == '0') && (current_modeStr != "1.0"))
                        return true;
                    else
                        switch (current_modeStr)
                        {
                            // Each mode string sets at most one way of handling it. A mode not
                            // listed here falls to the default case, which treats it like "9.0".
                            case "0.0":
                                isSoftMode = true;
                                break;

                            case "1.0":
                                isStatus = true;
                                break;

                            case "1.1":
                                isStatus = true;
                                break;

                            case "1.2":
                                isStatus = true;
                                break;

                            case "1.3":
                               isStatus = true;
                                break;

                            case "1.4":
                               isStatus = true;
                                break;

                            // Modes 1.5, 1.6, 2.2, 3.2 and 3.6 set isShiftModeClosed and are
                            // waited out in one-second polls. Modes 1.5 and 1.6 also set isStatus.
                            case "1.5":
                                isShiftModeClosed = true;
                                isStatus = true;
                                break;

                            case "1.6":
                                isShiftModeClosed = true;
                                isStatus = true;
                                break;

                            case "2.2":
                                isShiftModeClosed = true;
                                break;

                            case "3.2":
                                isShiftModeClosed = true;
                                break;

                            case "3.6":
                                isShiftModeClosed = true;
                                break;

                            // These modes carry a fixed error message. They are reported as Error
                            // and make the method return false without trying to exit.
                            case "5.1":
                                error_soob = "ККТ в режиме ввода пароля. Выполнения команд не возможно";
                                break;

                            case "5.2":
                                error_soob = "ККТ в режиме ввода заводского номера. Выполнения команд не возможно";
                                break;

                            // Modes 7.5, 7.6 and 7.C set isSelectShiftMode. The device's date and
                            // time are then set from the host clock once before the mode is polled
                            // again.
                            case "7.5":
                                isSelectShiftMode = true;
                                break;

                            case "7.6":
                                isSelectShiftMode = true;
                                break;

                            case "7.7":
                                error_soob = "Начальная инициализация ККТ. Выполнения команд не возможно";
                                break;

                            case "7.9":
                                error_soob = "Разные накопители памяти. Выполнения команд не возможно";
                                break;

                            case "7.A":
                                error_soob = "ККТ не инициализирована. Выполнения команд не возможно";
                                break;

                            case "7.B":
                                error_soob = "ККТ заблокирована при вводе даты, меньшей даты последней записи ФН ";
                                break;

                            case "7.C":
                                isSelectShiftMode = true;
                                break;

                            case "7.D":
                                error_soob = "Блокировка при ошибке ФН";
                                break;

                            case "7.F":
                                error_soob = "Блокировка при аппаратных ошибках ";
                                break;

                            case "9.0":
                                isSoftReset = true;
                                break;

                            default:
                                isSoftReset = true;
                                break;
                        }

                    // Once polls runs out, the loop stops waiting and goes on to the exit command.
                    if(isShiftModeClosed && polls == 0)
                        break;
                    if(isShiftModeClosed && polls > 0)
                    {
                        System.Threading.Thread.Sleep(1000);
                        polls--;
                        continue;
                    }
                    // The first time a 1.x mode is seen, command 0x59 is sent. A reply code of
                    // 0x67 is treated as no paper and stops polling. Any other reply marks the
                    // paper check done and polls the mode again.
                    if (isStatus && !isPaperMode)
                    {
                        buffer = RunCommand(0x59, new MemoryStream(), true, 0, 5001);
                        if ((buffer.Length >= 2) && (buffer[1] == 0x67))
                        {
                            Error = "103: Нет бумаги";
                            break;
                        }
                        Error = "";
                        isPaperMode = true;
                        continue;
                    }
                    // A 1.x mode still present after the paper check stops polling and goes on to
                    // the exit step.
                    if (isStatus)
                    {
                        if (isPaperMode)
                            break;
                    }
                    if (isSelectShiftMode && !isDateTimeSet)
                    {
                        DateTime now = DateTime.Now;
                        MemoryStream stream = new MemoryStream();
                        binWriteStream = new BinaryWriter(stream);
                        IntToStream(binWriteStream, now.Day, 1, false);
                        IntToStream(binWriteStream, now.Month, 1, false);
                        // The year is sent as one byte offset from 2000, so 2024 is sent as 24.
                        IntToStream(binWriteStream, now.Year - 2000, 1, false);
                        b = RunCommand(0x64, stream, true, 0, 5001);
                        // A failed date command is sent once more, with the stream position reset
                        // to 0 before the second send. Errors from the retry are discarded.
                        if (IsCommandBad(null, b, false, false, "",false))
                        {
                            Error = "";
                            stream.Position = 0;
                            b = RunCommand(0x64, stream, true, 0, 5001);
                            Error = "";
                        }

                        stream = new MemoryStream();
                        binWriteStream = new BinaryWriter(stream);
                        IntToStream(binWriteStream, now.Hour, 1, false);
                        IntToStream(binWriteStream, now.Minute, 1, false);
                        IntToStream(binWriteStream, now.Second, 1, false);
                        // The time follows as hour, minute and second, one byte each. Its result
                        // is checked, but the Error it leaves is cleared at once.
                        b = RunCommand(0x4b, stream, true, 0, 5001);
                        IsCommandBad(null, b, false, false, "", false);
                        Error = "";

                        isDateTimeSet = true;
                        continue;
                    }
                    else
                    {
                        if (isSelectShiftMode)
                        {
                            if (isDateTimeSet)
                                break;
                        }
                    }
                    // The "9.0" and unknown modes skip further polling and go straight to the exit
                    // step.
                    if (isSoftReset)
                        break;
                    if (!isSoftMode)
                    {
                        if (error_soob != "")
                        {
                            Error = error_soob;
                            if (isOpen)
                                PortClose();
                            return false;
                        }
                        else
                            continue;
                    }
                    else
                        break;
                }
                // isSoftMode is set only for "0.0", where no exit is needed. Every other path here
                // sends 0x48.
                if (!isSoftMode)
                {
                    buffer = RunCommand(0x48, new MemoryStream(), true, 0, 5001);
                    // A reply code of 0x89 to the exit command leads to a paper check with 0x59.
                    // If paper is not missing, the exit command is sent again.
                    if ((buffer != null) && (buffer.Length >= 2) && (buffer[1]==0x89))
                    {
                        b = RunCommand(0x59, new MemoryStream(), true, 0, 5001);
                        if ((b != null) && (b.Length >= 2) && (b[1] == 0x67))
                        {
                            Error = "103: Нет бумаги";
                            if (isOpen)
                                PortClose();
                            return false;
                        }
                        Error = "";
                        buffer = RunCommand(0x48, new MemoryStream(), true, 0, 5001);
                        Error = "";
                    }
                    // The mode is read again to confirm the device reached "0.0". If not, exit is
                    // tried again, with one more paper check on a non-zero reply.
                    current_mode = GetMode();
                    if ((current_mode[0] != '0') || (current_mode[1] != '0'))
                    {
                        buffer = RunCommand(0x48, new MemoryStream(), true, 0, 5001);
                        if (Error != "")
                        {
                            if (isOpen)
                                PortClose();
                            return false;
                        }
                        if (buffer[1] != 0)
                        {
                            b = RunCommand(0x59, new MemoryStream(), true, 0, 5001);
                            if ((b.Length >= 2) && (b[1] == 0x67))
                            {
                                Error = "103: Нет бумаги";
                                if (isOpen)
                                    PortClose();
                                return false;
                            }
                            Error = "";
                            buffer = RunCommand(0x48, new MemoryStream(), true, 0, 5001);
                            if (Error != "")
                            {
                                if (isOpen)
                                    PortClose();
                                return false;
                            }
                        }
                        // retries starts at 2, so exit and entry failures get two retries 200 ms apart.
                        // The counter is shared across both retry points of the outer loop.
                        if (buffer[1] != 0)
                        {
                            if (retries > 0)
                            {
                                retries--;
                                System.Threading.Thread.Sleep(200);
                                continue;
                            }
                            if (isOpen)
                                PortClose();
                            CreateTextError(buffer[1],"Не выполнен выход из режима");
                            return false;
                        }
                    }
                }

                // Mode 0 needs no entry command, so reaching it after the exit step counts as
                // success.
                if (pMode == 0)
                {
                    if (isOpen)
                        PortClose();
                    return true;
                }
                MemoryStream writeStream = new MemoryStream();
                BinaryWriter binWrite = new BinaryWriter(writeStream);
                // The entry payload is one byte for the mode followed by the operator password
                // parsed as a number in four bytes. For example, mode 4 with password "30" gives
                // the byte 4 and then 30 in four bytes.
                IntToStream(binWrite, pMode, 1, false);
                IntToStream(binWrite, Global.IntParse(OperatorPasswor), 4, false);
                Error = "";
                buffer = RunCommand(0x56, writeStream, true, 0, 5001);
                // An empty reply (Error says why), a zero result code or 0x88 ends the retry loop.
                // Any other code is retried while retries lasts.
                if ((buffer.Length == 0) || (buffer[1] == 0) || (buffer[1] == 0x88))
                    break;
                else
                if (retries > 0)
                {
                    retries--;
                    System.Threading.Thread.Sleep(200);
                    continue;
                }
                if (isOpen)
                    PortClose();
                CreateTextError(buffer[1],"Не выполнен вход в режим "+pMode);
                return false;
            }
            // After reply code 0x88, PaymentCashAndCloseShift runs with an empty command and
            // result, and the entry command is sent once more. After a 5-second pause the whole
            // method runs again from the start, with retries back at 2.
            if ((buffer.Length > 0) && (buffer[1] == 0x88))
            {
                PaymentCashAndCloseShift(new DataCommand(), new RezultCommandKKm());
                MemoryStream writeStream = new MemoryStream();
                BinaryWriter binWrite = new BinaryWriter(writeStream);
                IntToStream(binWrite, pMode, 1, false);
                IntToStream(binWrite, Global.IntParse(OperatorPasswor), 4, false);
                buffer = RunCommand(0x56, writeStream, true, 0, 5001);
                if (Error != "")
                {
                    if (isOpen)
                        PortClose();
                    return false;
                }
                System.Threading.Thread.Sleep(5000);
                return EnterMode(pMode);
            }
            // Any remaining failure returns false. An error text is built from the reply code only
            // when a reply byte exists. With an empty reply, Error keeps the reason RunCommand
            // gave.
            if ((buffer.Length == 0) || (buffer[1] != 0))
            {                
                if (isOpen)
                    PortClose();
                if (buffer.Length > 0) CreateTextError(buffer[1],"Не выполнен вход в режим "+pMode);
                return false;
            }

            if (isOpen)
                PortClose();
            return true;
        }

        /// <summary>
        /// EAN13, QR and PDF417 are sent as native barcode commands. Every other type, and a first
        /// reply with code 0x7a, goes to PrintBarCodeGR for bitmap printing. The data is split into
        /// 100-character chunks. The first chunk goes with a type-specific header in command 0xc1,
        /// and later chunks go in command 0xc2, each with a one-byte flag.
        /// </summary>
        public bool PrintBarCode(DataCommand.PrintBarcode PrintBarCode)
        {
            if ((PrintBarCode.BarcodeType != "EAN13") && (PrintBarCode.BarcodeType != "QR") && (PrintBarCode.BarcodeType != "PDF417"))
                return PrintBarCodeGR(PrintBarCode);
            MemoryStream writeStreamCommand = new MemoryStream();
            BinaryWriter binWriteStream = new BinaryWriter(writeStreamCommand);
            string barcode = PrintBarCode.Barcode;
            string chunk = "";
            // For example, 250 characters are sent as 100 in the first command, then 100 and 50 in
            // two continuation commands.
            if (barcode.Length > 100)
            {
                chunk = barcode.Substring(0, 100);
                barcode = barcode.Substring(100);
            }
            else
            {
                chunk = barcode;
                barcode = "";
            }
            // The flag is 0x80 while more data remains after this chunk and 0x00 on the last one.
            // For a 90-character code it is 0x00 straight away.
            byte continuation = (byte)(barcode.Length == 0 ? 0x00 : 0x80);
            // The first header byte adds the continuation flag to 0x02 for EAN13 and to 0x01 for
            // PDF417, and is the flag alone for QR. The remaining header bytes differ per type.
            if (PrintBarCode.BarcodeType == "EAN13")
            {
                binWriteStream.Write((byte)(0x02 + continuation));
                binWriteStream.Write((byte)0x02);
                binWriteStream.Write((byte)0x02);
                binWriteStream.Write((byte)30);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)6);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)0x00);
            }
            else
            if (PrintBarCode.BarcodeType == "QR")
            {
                binWriteStream.Write(continuation);
                binWriteStream.Write((byte)0x02);
                binWriteStream.Write((byte)4);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)1);
                binWriteStream.Write((byte)1);
                binWriteStream.Write((byte)0);
                binWriteStream.Write((byte)0);
                binWriteStream.Write((byte)0);
                binWriteStream.Write((byte)0);
                binWriteStream.Write((byte)0);
                binWriteStream.Write((byte)0);
                binWriteStream.Write((byte)0);
            }
            else
            if (PrintBarCode.BarcodeType == "PDF417")
            {
                binWriteStream.Write((byte)(0x01 + continuation));
                binWriteStream.Write((byte)0x02);
                binWriteStream.Write((byte)4);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)3);
                binWriteStream.Write((byte)0);
                binWriteStream.Write((byte)8);
                binWriteStream.Write((byte)0);
                binWriteStream.Write((byte)0x00);
                binWriteStream.Write((byte)0);
                binWriteStream.Write((byte)0);
                binWriteStream.Write((byte)90);
                binWriteStream.Write((byte)0);
            }
            // The chunk follows the header, with 500 passed as StringToStream's length limit.
            StringToStream(binWriteStream, chunk, 500, -1, -1);
            byte[] rezult = RunCommand(0xc1, writeStreamCommand, true, 0, 5001);
            if (rezult.Length > 0)
            {
                // A failed first command returns false, except for reply code 0x7a, which retries
                // the whole barcode as a bitmap. An empty reply is not checked and the
                // continuation chunks are still sent.
                if(IsCommandBad(null,rezult,false,false,"Печать ШК: ",false))
                {
                    Error = "";
                    if(rezult[1]==0x7a)
                        return PrintBarCodeGR(PrintBarCode);
                    return false;
                }
            }


            // Each continuation command carries only the flag byte and the chunk. The first
            // failure returns false, and the chunks already sent are not repeated.
            while (barcode.Length > 0)
            {
                writeStreamCommand = new MemoryStream();
                binWriteStream = new BinaryWriter(writeStreamCommand);
                chunk = "";
                if (barcode.Length > 100)
                {
                    chunk = barcode.Substring(0, 100);
                    barcode = barcode.Substring(100);
                }
                else
                {
                    chunk = barcode;
                    barcode = "";
                }
                binWriteStream.Write((byte)(barcode.Length == 0 ? 0x00 : 0x80));

                StringToStream(binWriteStream, chunk, 500, -1, -1);
                rezult = RunCommand(0xc2, writeStreamCommand, true, 0, 5001);
                if (IsCommandBad(null, rezult, false, false, "Печать ШК: ",false))                
                    return false;                
            }
            return true;
        }

        /// <summary>
        /// Draws the barcode with BarCode.GetImageBarCode at a size picked from the paper width. It
        /// then sends the image row by row with command 0x8e, each row prefixed by the mirror value
        /// and a centering offset. It returns true without printing when the type is null or empty,
        /// the width register reply is too short, the type is not one of the five it handles, or a
        /// square code would need the mirror value. It returns false only when a row command fails.
        /// </summary>
        public bool PrintBarCodeGR(DataCommand.PrintBarcode PrintBarCode)
        {
            if ((PrintBarCode.BarcodeType != null) && (PrintBarCode.BarcodeType != ""))
            {
                byte[] buffer;
                MemoryStream writeStreamCommand;
                BinaryWriter binWriteStream;

                byte mirror = 1;
                Int16 width = 0;

                // width counts bytes of 8 dots across the paper, fixed for the listed IdModel
                // values. The first five cases also set mirror to 32, and the others keep 1.
                switch (IdModel)
                {
                    case 30: 
                        width = 34;
                        mirror = 32;
                        break;

                    case 31:
                        width = 42;
                        mirror = 32;
                        break;

                    case 32:
                        width = 57;
                        mirror = 32;
                        break;

                    case 33:
                        width = 40;
                        mirror = 32;
                        break;

                    case 35:
                        width = 48;
                        mirror = 32;
                        break;

                    case 47:
                        width = 48;
                        break;

                    case 52:
                        width = 66;
                        break;

                    case 51:
                        width = 42;
                        break;

                    case 53:
                        width = 66;
                        break;

                    default:
                        buffer = GetValueInRegistr(24, 0, 0, typeof(byte[]), 0, 0);
                        if (buffer.Length >= 6)
                        {
                            // For other models, bytes 3 and 4 of register 24 are divided by 8 to
                            // get bytes per row. For example, 384 gives 48.
                            width = (Int16)(IntFromStream(buffer, 3, 2) / 8);
                        }
                        else
                            return true;
                        break;
                }

                ImageBarCode imageBarCode = null;
                string barcodeType = PrintBarCode.BarcodeType.ToUpper();

                int x, y, x_code39, y_code39, x_code128, y_code128, x_pdf, y_pdf, x_qr, y_qr;

                // The image size tier is chosen by paper width in dots. For example, width 48
                // gives 384 dots and the largest sizes, width 34 gives 272 and the middle tier,
                // and anything under 272 dots the smallest.
                if ((width * 8) >= 320)
                {
                    x = 240; y = 80; x_code39 = 320; y_code39 = 80; x_code128 = 320; y_code128 = 80; x_pdf = 320; y_pdf = 136;
                    x_qr = 200; y_qr = 200;
                }
                else
                if ((width * 8) >= 272)
                {
                    x = 240; y = 80; x_code39 = 272; y_code39 = 64; x_code128 = 272; y_code128 = 64; x_pdf = 272; y_pdf = 120;
                    x_qr = 200; y_qr = 200;
                }
                else
                {
                    x = 200; y = 72; x_code39 = 240; y_code39 = 56; x_code128 = 240; y_code128 = 56; x_pdf = 240; y_pdf = 104;
                    x_qr = 160; y_qr = 160;
                }

                // With mirror not equal to 1, PDF417 and QR are skipped, yet the method still
                // reports success.
                if (mirror != 1)
                {
                    if ((barcodeType == "PDF417") || (barcodeType == "QR"))
                        return true;//нет возможности печатать квадратные штрих-коды с разворотом            
                }

                switch (barcodeType)
                {
                    case "EAN13":
                        // The switch matches the upper-cased type, but GetImageBarCode receives
                        // the type as the caller wrote it.
                        imageBarCode = NordeTo.BarCode.GetImageBarCode(PrintBarCode.BarcodeType, PrintBarCode.Barcode,x, y);
                        break;
                    case "CODE39":
                        imageBarCode = NordeTo.BarCode.GetImageBarCode(PrintBarCode.BarcodeType, PrintBarCode.Barcode,x_code39, y_code39);
                        break;
                    case "CODE128":
                        imageBarCode = NordeTo.BarCode.GetImageBarCode(PrintBarCode.BarcodeType, PrintBarCode.Barcode,x_code128, y_code128);
                        break;
                    case "PDF417":
                        imageBarCode = NordeTo.BarCode.GetImageBarCode(PrintBarCode.BarcodeType, PrintBarCode.Barcode,x_pdf, y_pdf);
                        break;
                    case "QR":
                        imageBarCode = NordeTo.BarCode.GetImageBarCode(PrintBarCode.BarcodeType, PrintBarCode.Barcode,x_qr, y_qr);
                        break;
                }
                if (imageBarCode != null)
                {
                    int nBytesInRow = imageBarCode.Width / 8; // кол-во байт в 1 строке кода
                    // With mirror not equal to 1, only two rows from the middle of the image are
                    // sent. For a height of 80 these are rows 40 and 41.
                    int i1 = 0, i2 = imageBarCode.Height;
                    if (mirror != 1)
                    {
                        i1 = i2 / 2;
                        i2 = i1 + 2;
                    }
                    for (int i = i1; i < i2; i++)
                    {
                        writeStreamCommand = new MemoryStream();
                        binWriteStream = new BinaryWriter(writeStreamCommand);
                        binWriteStream.Write((byte)1);
                        binWriteStream.Write((byte)0);
                        binWriteStream.Write(mirror);
                        binWriteStream.Write((byte)0);
                        // The row is centered by a byte offset of half the unused dots. For
                        // example, width 48 (384 dots) with a 240-pixel image gives (384 - 240) /
                        // 2 = 72.
                        binWriteStream.Write((byte)((width * 8 - imageBarCode.Width) / 2));
                        for (int j = 0; j < nBytesInRow; j++)
                        {
                            // Pixels holds nBytesInRow bytes per row, so row i starts at i *
                            // nBytesInRow.
                            int b = imageBarCode.Pixels[i * nBytesInRow + j];
                            int n = 0;
                            // The bits of each byte are reversed before sending, so bit 0 becomes
                            // bit 7. For example, 0x01 becomes 0x80 and 0x03 becomes 0xC0.
                            n += (b & 1) != 0 ? 128 : 0;
                            n += (b & 2) != 0 ? 64 : 0;
                            n += (b & 4) != 0 ? 32 : 0;
                            n += (b & 8) != 0 ? 16 : 0;
                            n += (b & 16) != 0 ? 8 : 0;
                            n += (b & 32) != 0 ? 4 : 0;
                            n += (b & 64) != 0 ? 2 : 0;
                            n += (b & 128) != 0 ? 1 : 0;
                            binWriteStream.Write((byte)n);
                        }
                        buffer = RunCommand(0x8e, writeStreamCommand, true, 0, 5001);
                        if (buffer.Length > 0)
                        {
                            // Only a non-empty reply is checked. The first failing row stops
                            // printing and returns false.
                            if (IsCommandBad(null, buffer, false, true, "Не удалось напечатать штрих-код", false))
                                return false;                                                                                   
                        }
                    }
                }
            }
            return true;
        }
    
        /// <summary>
        /// Печать рисунка
        /// </summary>
        /// <param name="PrintImage">картинка</param>
        /// <returns></returns>
        public bool PrintImage(DataCommand.PrintImage PrintImage)
        {
            // Sends a base64 image row by row with command 0x8e, using the same width table and
            // row layout as PrintBarCodeGR. It returns true without printing when the width
            // register reply is too short, and false when mirror is not 1 or a row fails.
            byte[] buffer;
            MemoryStream writeStreamCommand;
            BinaryWriter binWriteStream;

            byte mirror = 1;
            Int16 width = 0;

            switch (IdModel)
            {
                case 30:
                    width = 34;
                    mirror = 32;
                    break;

                case 31:
                    width = 42;
                    mirror = 32;
                    break;

                case 32:
                    width = 57;
                    mirror = 32;
                    break;

                case 33:
                    width = 40;
                    mirror = 32;
                    break;

                case 35:
                    width = 48;
                    mirror = 32;
                    break;

                case 47:
                    width = 48;
                    break;

                case 52:
                    width = 66;
                    break;

                case 51:
                    width = 42;
                    break;

                case 53:
                    width = 66;
                    break;

                default:
                    buffer = GetValueInRegistr(24, 0, 0, typeof(byte[]), 0, 0);
                    if (buffer.Length >= 6)
                    {
                        width = (Int16)(IntFromStream(buffer, 3, 2) / 8);
                    }
                    else
                        return true;
                    break;
            }

            using Image<Rgba32> img = BarCode.ImageFromBase64(PrintImage.Image);
            // The row width is rounded down to whole bytes. For example, a 250-pixel-wide image
            // sends 31 bytes per row and drops its last 2 columns.
            int nBytesInRow = img.Width / 8; // кол-во байт в 1 строке кода
            int i1 = 0, i2 = img.Height;
            // The image is decoded before this check, and the using declaration disposes it on
            // every return.
            if (mirror != 1)
            {
                return false;//авто печать картинки с разворотом не работает в обычном режиме
            }

            for (int i = i1; i < i2; i++)
            {
                writeStreamCommand = new MemoryStream();
                binWriteStream = new BinaryWriter(writeStreamCommand);
                binWriteStream.Write((byte)1);
                binWriteStream.Write((byte)0);
                binWriteStream.Write(mirror);
                binWriteStream.Write((byte)0);
                binWriteStream.Write((byte)((width * 8 - img.Width) / 2));
                for (int j = 0; j < nBytesInRow; j++)
                {
                    int a = 0;
                    for (int k = 0; k < 8; k++)
                    {                        
                        // A pixel brighter than 0.5 is left blank (0) and a darker one is printed
                        // (1). The leftmost pixel of each group of 8 goes into bit 0.
                        int p = BarCode.GetBrightness(img[j * 8 + k, i]) > 0.5 ? 0 : 1;
                        a += p << k;
                    }
                    
                    // Reversing the bits moves the leftmost pixel to the high bit. For example,
                    // pixels dark, light, ... light give a = 1 and n = 0x80.
                    int n = 0;
                    n += (a & 1) != 0 ? 128 : 0;
                    n += (a & 2) != 0 ? 64 : 0;
                    n += (a & 4) != 0 ? 32 : 0;
                    n += (a & 8) != 0 ? 16 : 0;
                    n += (a & 16) != 0 ? 8 : 0;
                    n += (a & 32) != 0 ? 4 : 0;
                    n += (a & 64) != 0 ? 2 : 0;
                    n += (a & 128) != 0 ? 1 : 0;
                    binWriteStream.Write((byte)n);
                }
                // Unlike the barcode rows, this call passes false as the third argument. As there,
                // only a non-empty reply is checked for failure.
                buffer = RunCommand(0x8e, writeStreamCommand, false, 0, 5001);
                if (buffer.Length > 0 && IsCommandBad(null, buffer, false, true, "Не удалось напечатать штрих-код", false))
                    return false;
            }

            return true;
        }
    }
}
