/*
 * Exercises the Atol_COM driver against an AtolStub reached over loopback TCP, where every
 * exchange is recorded as a command code with its parameter bytes. Each test makes its own stub
 * and may preset its state or hooks (Reply, FailNext, model, mode, shift, balances). It then calls
 * RegisterCheck, GetDataKKT or TestСommunication and checks the recorded frames, the stub's
 * counters and documents, and the driver's result or error text. Expected money and quantities are
 * written as packed BCD through Bcd, and TLV tags are read back from the E8h frames. The last test
 * also needs the socat program to bridge a pseudo-terminal to the stub's port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NordeTo;
using NordeTo.Stubs;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

public class AtolTests
{
    /// <summary>
    /// Code page 866, used below to decode printed text, is not available on .NET Core without this
    /// provider, so it is registered once, before any test runs.
    /// </summary>
    static AtolTests() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }

    private static Atol_COM Driver(AtolStub stub)
    {
        var kkt = new Atol_COM(null, 0);
        kkt.SetPort.IP = "127.0.0.1";
        kkt.SetPort.Port = stub.Port.ToString();
        return kkt;
    }

    /// <summary>
    /// RegisterCheck reports into the result object passed to it, so this creates that object and
    /// hands it back for the status, error and receipt numbers to be asserted.
    /// </summary>
    private static Unit.RezultCommandKKm Run(Atol_COM kkt, Unit.DataCommand data)
    {
        var rezult = new Unit.RezultCommandKKm();
        kkt.RegisterCheck(data, rezult);
        return rezult;
    }

    /// <summary>
    /// One fiscal line with the calculation object and method signs fixed at 1 and 4; tax defaults
    /// to 20, and tests pass 10 for another rate or 22 for one the device lacks.
    /// </summary>
    private static Unit.DataCommand.CheckString Item(string name, decimal qty, decimal price, decimal amount, decimal tax = 20) =>
        new Unit.DataCommand.CheckString
        {
            Register = new Unit.DataCommand.Register
            {
                Name = name, Quantity = qty, Price = price, Amount = amount, Tax = tax,
                SignCalculationObject = 1, SignMethodCalculation = 4
            }
        };

    private static Unit.DataCommand.CheckString Text(string text) =>
        new Unit.DataCommand.CheckString { PrintText = new Unit.DataCommand.PrintString { Text = text } };

    /// <summary>
    /// Packs a value into len bytes of two decimal digits each, most significant first. For
    /// Bcd(15000, 7), i = 4 gives 15000 / 100^2 % 100 = 1 → 0x01, i = 5 gives 150 % 100 = 50 →
    /// 0x50, and i = 6 gives 0, so the result is 00 00 00 00 01 50 00. Digits beyond 2·len are lost
    /// to the modulo.
    /// </summary>
    private static byte[] Bcd(long value, int len) =>
        Enumerable.Range(0, len).Select(i => (byte)(value / (long)Math.Pow(100, len - 1 - i) % 100)).Select(v => (byte)(v / 10 << 4 | v % 10)).ToArray();

    /// <summary>
    /// Every frame the stub received with this command code, in send order; tests index into it to
    /// tell repeated frames apart.
    /// </summary>
    private static AtolStub.Command[] Sent(AtolStub stub, byte code) => stub.Received.Where(c => c.Code == code).ToArray();

    // The TLV tags a receipt handed over with E8h (flags, block, tag LE, length LE, value).
    private static int[] Tags(AtolStub stub) => Sent(stub, 0xE8).Select(c => c.Params[2] | c.Params[3] << 8).ToArray();

    [Fact]
    public void RegisterCheck_SaleOnNewModelFfd12()
    {
        using var stub = new AtolStub(0);
        var kkt = Driver(stub);
        // Reads the allowed tax systems ("0,2"); the receipt names none, so the device's
        // default (table 2, field 110: bit 2) is taken.
        kkt.GetDataKKT(new Unit.DataCommand(), new Unit.RezultCommandKKm());
        // A 300.00 line (2 × 150.00) paid with 100.00 electronically and 250.00 in cash, so 50.00
        // of change is due; the text line goes ahead of the item.
        var rezult = Run(kkt, new Unit.DataCommand
        {
            IsFiscalCheck = true, CashierName = "Иванов",
            CheckStrings = new[] { Text("Спасибо"), Item("Молоко", 2, 150m, 300m) },
            ElectronicPayment = 100m, Cash = 250m
        });

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // The text of a print frame starts at byte 11; "Спасибо" is seven single bytes in code
        // page 866, hence offset 11 and length 7.
        Assert.Equal("Спасибо", Encoding.GetEncoding(866).GetString(Sent(stub, 0x87).Single().Params, 11, 7));
        Assert.Single(Sent(stub, 0xEA));
        byte[] item = Sent(stub, 0xEB).Single().Params;
        // Bytes 1..19 of the item: price 150.00 as 15000 in 7 BCD bytes, quantity 2 with three
        // decimals as 2000 in 5, and amount 300.00 as 30000 in 7.
        Assert.Equal(Bcd(15000, 7).Concat(Bcd(2000, 5)).Concat(Bcd(30000, 7)), item.Skip(1).Take(19));
        Assert.Equal(1, item[20]); // НДС 20%
        // Two payment frames in send order, typed 2 then 1; the next assertion reads the second
        // one's amount as the 250.00 cash.
        Assert.Equal(new byte[] { 2, 1 }, Sent(stub, 0x99).Select(c => c.Params[1]));
        Assert.Equal(Bcd(25000, 5), Sent(stub, 0x99)[1].Params.Skip(2));
        Assert.Contains(1021, Tags(stub));
        // Each E8h frame for tag 1055 carries value byte 4 at Params[6], that is bit 2 (1 << 2),
        // the default named above; Distinct makes the check hold however many such frames go.
        Assert.Equal(new byte[] { 4 }, Sent(stub, 0xE8).Where(c => (c.Params[2] | c.Params[3] << 8) == 1055).Select(c => c.Params[6]).Distinct());
        Assert.Single(Sent(stub, 0x4A));
        Assert.Equal(20000, stub.CashBalance); // 250 cash less 50 change

        var doc = stub.Documents.Last();
        Assert.Equal(30000, doc.Sum);
        // All three counters read 1 for this first receipt on the stub.
        Assert.Equal(1, rezult.CheckNumber);
        Assert.Equal(1, rezult.SessionNumber);
        Assert.Equal(1, rezult.SessionCheckNumber);
        // The QR string is rebuilt from the stub's last document: its date to the minute, the
        // 300.00 sum, the stub's FN number, the document number and its fiscal sign.
        Assert.Equal($"t={doc.Date:yyyyMMddTHHmm}&s=300.00&fn={stub.FnNumber}&i={doc.Number}&fp={doc.FiscalSign}&n=1", rezult.QRCode);
    }

    [Fact]
    public void RegisterCheck_Ffd1ItemCarriesTheMarkup()
    {
        using var stub = new AtolStub(0) { FfdVersion = 1 };
        var rezult = Run(Driver(stub), new Unit.DataCommand
        {
            IsFiscalCheck = true, TaxVariant = "0", CheckStrings = new[] { Item("Хлеб", 3, 33.33m, 100m, 10) }, Cash = 100m
        });

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        Assert.Empty(Sent(stub, 0xEB));
        byte[] item = Sent(stub, 0xE6).Single().Params;
        // The name takes 64 bytes from offset 1 in code page 866, padded with zero bytes that
        // TrimEnd drops.
        Assert.Equal("Хлеб", Encoding.GetEncoding(866).GetString(item, 1, 64).TrimEnd('\0'));
        // Bytes 65..75: price 33.33 as 3333 in 6 BCD bytes, then quantity 3 as 3000 in 5.
        Assert.Equal(Bcd(3333, 6).Concat(Bcd(3000, 5)), item.Skip(65).Take(11));
        Assert.Equal(1, item[77]); // 99.99 against 100.00: a markup of 0.01
        // The 0.01 markup as 1 in 6 BCD bytes from offset 78, between the markup flag and the tax
        // byte.
        Assert.Equal(Bcd(1, 6), item.Skip(78).Take(6));
        Assert.Equal(2, item[84]); // НДС 10%
        // The document and the QR carry the requested 100.00, not 3 × 33.33 = 99.99.
        Assert.Equal(10000, stub.Documents.Last().Sum);
        Assert.Contains("&s=100.00&", rezult.QRCode);
    }

    /// <summary>
    /// Each row gives check type, line amount, expected item command, sign byte of the 43h frame
    /// and document operation; with 1 × 10.00, 9.50 leaves a 0.50 discount and 10.50 a 0.50 markup.
    /// </summary>
    [Theory]
    [InlineData(0, 9.50, 0x52, 0, 1)]   // sale with a discount
    [InlineData(10, 10.50, 0x57, 1, 2)] // sale return with a markup
    public void RegisterCheck_OldModelItemAndDiscount(int typeCheck, double amount, byte command, byte sign, byte operation)
    {
        // Model 51 takes the path where the item and the discount go as separate frames; the
        // drawer starts at 1000.00.
        using var stub = new AtolStub(0) { Model = 51, CashBalance = 100000 };
        var rezult = Run(Driver(stub), new Unit.DataCommand
        {
            IsFiscalCheck = true, TypeCheck = typeCheck, CheckStrings = new[] { Item("Сок", 1, 10m, (decimal)amount) }, Cash = (decimal)amount
        });

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // Bytes 1..10 of the item frame: price 10.00 and quantity 1.000, each 1000 in 5 BCD bytes.
        Assert.Equal(Bcd(1000, 5).Concat(Bcd(1000, 5)), Sent(stub, command).Single().Params.Skip(1).Take(10));
        byte[] discount = Sent(stub, 0x43).Single().Params;
        Assert.Equal(sign, discount[3]);
        // From byte 4 the 0.50 difference as 50 in 5 BCD bytes, the same for the discount and the
        // markup row.
        Assert.Equal(Bcd(50, 5), discount.Skip(4));
        // (long)(amount * 100) is exact for 9.5 and 10.5 (950 and 1050), so the double parameter
        // adds no rounding.
        Assert.Equal((long)(amount * 100), stub.Documents.Last().Sum);
        Assert.Equal(operation, stub.Documents.Last().Operation);
        // The check number is whatever the stub's receipt counter reached, and this model yields
        // no QR string.
        Assert.Equal(stub.ReceiptNumber, rezult.CheckNumber);
        Assert.Equal("", rezult.QRCode);
    }

    [Fact]
    public void RegisterCheck_CorrectionReceipt()
    {
        using var stub = new AtolStub(0);
        // No item lines: the 500.00 Amount alone produces a 500.00 × 1 line, and SumTax20 83.33
        // goes out as tag 1102.
        var rezult = Run(Driver(stub), new Unit.DataCommand
        {
            IsFiscalCheck = true, TypeCheck = 2, TaxVariant = "0", CorrectionType = 1, CorrectionBaseNumber = "12",
            Amount = 500m, Cash = 500m, SumTax20 = 83.33m
        });

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        Assert.Equal(7, Sent(stub, 0x92).Single().Params[1]);
        int[] tags = Tags(stub);
        Assert.Contains(1173, tags);
        Assert.Contains(1174, tags);
        // First, not Single: only one of the frames for tag 1174 needs to mention base number
        // "12".
        byte[] basis = Sent(stub, 0xE8).First(c => (c.Params[2] | c.Params[3] << 8) == 1174).Params;
        Assert.Contains("12", Encoding.GetEncoding(866).GetString(basis));
        // Skip(4) drops flags, block and tag, leaving length 2, 0 (LE) and value 0x8D, 0x20 (LE),
        // which is 0x208D = 8333.
        byte[] tax = Sent(stub, 0xE8).Single(c => (c.Params[2] | c.Params[3] << 8) == 1102).Params;
        Assert.Equal(new byte[] { 2, 0, 0x8D, 0x20 }, tax.Skip(4)); // 8333 kopecks
        Assert.Empty(Sent(stub, 0xEB));
        // Bytes 65..75 as on the FFD 1 line: 500.00 as 50000 in 6 BCD bytes and quantity 1.000 as
        // 1000 in 5.
        Assert.Equal(Bcd(50000, 6).Concat(Bcd(1000, 5)), Sent(stub, 0xE6).Single().Params.Skip(65).Take(11));
        Assert.Equal(50000, stub.Documents.Last().Sum);
    }

    [Fact]
    public void NonFiscalDocument_SlicesTextToTheLineWidth()
    {
        using var stub = new AtolStub(0);
        // Without IsFiscalCheck the 60-character line is printed as a non-fiscal document.
        var rezult = Run(Driver(stub), new Unit.DataCommand { CheckStrings = new[] { Text(new string('x', 60)) } });

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // With 11 bytes ahead of the text in each frame, 60 characters split into 48 and a
        // 12-character remainder, giving lengths 59 and 23.
        Assert.Equal(new[] { 48 + 11, 12 + 11 }, Sent(stub, 0x87).Select(c => c.Params.Length));
        Assert.Equal(2, Sent(stub, 0x56).Last().Params[0]);
        Assert.Single(Sent(stub, 0x73));
        Assert.Empty(Sent(stub, 0x92));
    }

    [Fact]
    public void BarcodesAndImage()
    {
        using var stub = new AtolStub(0);
        var png = new MemoryStream();
        // A white 16 × 2 image whose second row has its first 8 pixels black; at 8 pixels a byte,
        // row 0 packs to 00 00 and row 1 to FF 00.
        using (var img = new Image<Rgba32>(16, 2, new Rgba32(255, 255, 255)))
        {
            for (int x = 0; x < 8; x++) img[x, 1] = new Rgba32(0, 0, 0);
            img.SaveAsPng(png);
        }
        var rezult = Run(Driver(stub), new Unit.DataCommand
        {
            CheckStrings = new[]
            {
                new Unit.DataCommand.CheckString { BarCode = new Unit.DataCommand.PrintBarcode { BarcodeType = "EAN13", Barcode = "4601234567893" } },
                new Unit.DataCommand.CheckString { BarCode = new Unit.DataCommand.PrintBarcode { BarcodeType = "CODE128", Barcode = "ABC-123" } },
                new Unit.DataCommand.CheckString { PrintImage = new Unit.DataCommand.PrintImage { Image = Convert.ToBase64String(png.ToArray()) } },
            }
        });

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        byte[] ean = Sent(stub, 0xC1).Single().Params;
        // The EAN13 digits follow 14 leading bytes of the C1h frame as ASCII.
        Assert.Equal("4601234567893", Encoding.ASCII.GetString(ean, 14, ean.Length - 14));
        var raster = Sent(stub, 0x8E);
        Assert.Equal(80 + 2, raster.Length); // 80 rows of CODE128, 2 of the picture
        // Raster data starts at Params[5]; the picture's rows follow the 80 CODE128 rows, hence
        // indexes 80 and 81.
        Assert.Equal(new byte[] { 0, 0 }, raster[80].Params.Skip(5));
        Assert.Equal(new byte[] { 0xFF, 0 }, raster[81].Params.Skip(5));
    }

    [Fact]
    public void RegisterCheck_DeviceRefusesToOpenTheReceipt()
    {
        using var stub = new AtolStub(0);
        // Only the next 92h frame is answered with error 155.
        stub.FailNext(0x92, 155);
        var rezult = Run(Driver(stub), new Unit.DataCommand { IsFiscalCheck = true, TaxVariant = "0", CheckStrings = new[] { Item("Сок", 1, 10m, 10m) }, Cash = 10m });

        Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
        // The driver's message joins its own prefix, the code and the device's text for it.
        Assert.Equal("Не удалось открыть регистрацию чека: 155: Чек открыт - операция невозможна", rezult.Error);
        // The failure stops the receipt before any item frame goes.
        Assert.Empty(Sent(stub, 0xEB));
    }

    [Fact]
    public void RegisterCheck_TaxRateTheDeviceLacks_CancelsTheReceipt()
    {
        using var stub = new AtolStub(0);
        var rezult = Run(Driver(stub), new Unit.DataCommand { IsFiscalCheck = true, TaxVariant = "0", CheckStrings = new[] { Item("Сок", 1, 10m, 10m, 22) }, Cash = 10m });

        Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
        Assert.Equal("Не удалось зарегистрировать фискальную строку: Ставка налога \"22\" не запрограммирована в ККМ", rezult.Error);
        // Exactly one 59h goes, no 4Ah follows, and the stub's receipt counter stays 0.
        Assert.Single(Sent(stub, 0x59));
        Assert.Empty(Sent(stub, 0x4A));
        Assert.Equal(0, stub.ReceiptNumber);
    }

    [Fact]
    public void RegisterCheck_UnsupportedTypeCheck()
    {
        using var stub = new AtolStub(0);
        var kkt = Driver(stub);
        var rezult = Run(kkt, new Unit.DataCommand { IsFiscalCheck = true, TypeCheck = 5, TaxVariant = "0" });

        // TypeCheck 5 is refused before any 92h goes; the message lands in kkt.Error, not
        // rezult.Error, and the status is only checked to be other than Ok.
        Assert.NotEqual(Unit.ExecuteStatus.Ok, rezult.Status);
        Assert.Equal("Команда не поддерживается оборудованием", kkt.Error);
        Assert.Empty(Sent(stub, 0x92));
    }

    /// <summary>
    /// A minimal fiscal sale with tax system 0: one 10.00 line paid with 10.00 cash, shared by the
    /// mode and shift tests.
    /// </summary>
    private static Unit.DataCommand Sale() =>
        new Unit.DataCommand { IsFiscalCheck = true, TaxVariant = "0", CheckStrings = new[] { Item("Сок", 1, 10m, 10m) }, Cash = 10m };

    [Fact]
    public void RegisterCheck_ModeWithHexSubmodeBlocksTheReceipt()
    {
        using var stub = new AtolStub(0) { Mode = 7, SubMode = 0xA }; // 0xA7: not initialised
        var rezult = Run(Driver(stub), Sale());

        Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
        Assert.Equal("ККТ не инициализирована. Выполнения команд не возможно", rezult.Error);
        Assert.Empty(Sent(stub, 0x92));
    }

    [Fact]
    public void RegisterCheck_ShiftOver24Hours_IsClosedThenTheSaleGoes()
    {
        // Shift 1 is open and ended an hour ago, with 50.00 in the drawer. Traced: 50.00 is paid
        // out (5000 → 0) before the close, the sale adds 10.00 for 1000, and the new shift is
        // number 2.
        using var stub = new AtolStub(0) { ShiftOpen = true, ShiftNumber = 1, ShiftEnd = DateTime.Now.AddHours(-1), CashBalance = 5000 };
        var rezult = Run(Driver(stub), Sale());

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        Assert.Equal(new byte[] { 5, 2, 3 }, stub.Documents.Select(d => d.Type)); // shift closed, opened, receipt
        Assert.Equal(1000, stub.CashBalance); // 50.00 paid out before the close
        Assert.Equal(2, rezult.SessionNumber);
    }

    [Fact]
    public void RegisterCheck_ModeCommandsUnanswered_ReportsNoAnswer()
    {
        // In mode 1 the paper check (59h) comes first, then the mode entry (56h); neither answers.
        using var stub = new AtolStub(0) { Mode = 1, Reply = (c, p) => c == 0x59 || c == 0x56 ? new byte[0] : null };
        // A Reply that returns an empty array leaves 59h and 56h unanswered; null lets the stub
        // answer as usual, as in the other Reply hooks.
        var rezult = Run(Driver(stub), Sale());

        Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
        Assert.Contains("не отвечает", rezult.Error);
        Assert.Empty(Sent(stub, 0x92));
    }

    [Fact]
    public void GetDataKKT_DeviceDataReachTheResult()
    {
        // Paper false must show as PaperOver and 123456 kopecks as 1234.56; ClockShift moves the
        // stub's clock two days back, so the device time is compared with stub.Clock, not the host
        // clock.
        using var stub = new AtolStub(0) { Paper = false, CashBalance = 123456, OfdError = 20400, ClockShift = TimeSpan.FromDays(-2) };
        var unsent = new DateTime(2025, 3, 4, 5, 6, 0);
        // One unsent document with UnsentCount 1 should give OFD_NumErrorDoc 1 and that document's
        // date as OFD_DateErrorDoc.
        stub.Documents.Add(new AtolStub.Document { Number = 2, Type = 3, Date = unsent });
        stub.UnsentCount = 1;
        var rezult = new Unit.RezultCommandKKm();
        Driver(stub).GetDataKKT(new Unit.DataCommand(), rezult);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        var info = rezult.Info;
        Assert.True(info.PaperOver);
        Assert.Equal(1234.56m, info.BalanceCash);
        Assert.Equal(1, info.OFD_NumErrorDoc);
        Assert.Equal(unsent, info.OFD_DateErrorDoc);
        // Allows up to 120 seconds between the device-time read and this check.
        Assert.InRange((stub.Clock - info.DateTimeKKT).TotalSeconds, 0, 120);
        Assert.Equal(stub.FnNumber, info.Fn_Number);
        Assert.Equal(stub.RegNumber, info.RegNumber);
        Assert.Equal("0,2", info.TaxVariant);
        Assert.True(info.InternetMode);
        Assert.Equal(new DateTime(2027, 6, 30), info.FN_DateEnd);
        Assert.True(info.FN_IsFiscal);
        Assert.Equal("21101", info.PortServerOfd);
        Assert.Equal("www.nalog.gov.ru", info.UrlTax);
        Assert.Equal(4, info.FfdVersion);
        // The OfdError set on the stub surfaces as separate network and OFD entries in one text.
        Assert.Contains("2 net: ", info.OFD_Error);
        Assert.Contains("4 ofd: Неверный номер ФН", info.OFD_Error);
    }

    [Fact]
    public void GetDataKKT_ShortRegistrationRecordAndNoPortTable_RestIsRead()
    {
        // Answers A4h with first parameter 43h by 40 bytes, a leading 55h then 39 zeros; any other
        // command falls through to the stub's own answer.
        using var stub = new AtolStub(0) { Reply = (c, p) => c == 0xA4 && p[0] == 0x43 ? new byte[] { 0x55 }.Concat(new byte[39]).ToArray() : null };
        // Without the (19, 1, 2) entry the OFD port is unreadable; PortServerOfd comes out empty
        // while fiscal state and firmware version are still filled.
        stub.Tables.Remove((19, 1, 2));
        var rezult = new Unit.RezultCommandKKm();
        Driver(stub).GetDataKKT(new Unit.DataCommand(), rezult);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        Assert.Equal("", rezult.Info.PortServerOfd);
        Assert.True(rezult.Info.FN_IsFiscal);
        Assert.Equal("58", rezult.Info.Firmware_Version);
    }

    [Fact]
    public void GetDataKKT_ShiftRegisterUnread_ReportsTheError()
    {
        // Answers 91h for register 18 with 55h, 7Ah, 0; the second byte, 7Ah = 122, is the code
        // the error text quotes.
        using var stub = new AtolStub(0) { Reply = (c, p) => c == 0x91 && p[0] == 18 ? new byte[] { 0x55, 0x7A, 0 } : null };
        var rezult = new Unit.RezultCommandKKm();
        Driver(stub).GetDataKKT(new Unit.DataCommand(), rezult);

        Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
        Assert.Equal("Не удалось прочитать регистр 18: 122: Данная модель ККТ не может выполнить команду", rezult.Error);
    }

    [Theory]
    [InlineData(false, 0, 1)]
    [InlineData(true, 5, 2)]
    [InlineData(true, -1, 3)]
    public void GetDataKKT_ShiftStateFromRegister18(bool open, int hoursLeft, int state)
    {
        // Closed gives 1, open with its end 5 hours ahead gives 2, open with its end an hour past
        // gives 3.
        using var stub = new AtolStub(0) { ShiftOpen = open, ShiftEnd = DateTime.Now.AddHours(hoursLeft) };
        var rezult = new Unit.RezultCommandKKm();
        Driver(stub).GetDataKKT(new Unit.DataCommand(), rezult);
        Assert.Equal(state, rezult.Info.SessionState);
    }

    [Fact]
    public void TestCommunication_TcpV3()
    {
        using var stub = new AtolStub(0);
        Assert.True(Atol_COM.TestСommunication("127.0.0.1", stub.Port.ToString(), ""));
        Assert.Empty(stub.Received); // the v3 probe empties the buffer (C4h) and sends no command
    }

    [Fact]
    public void TestCommunication_DeviceSpeaksOnlyV2()
    {
        // With OnlyV2 the probe still succeeds, and exactly one A5h frame arrives.
        using var stub = new AtolStub(0) { OnlyV2 = true };
        Assert.True(Atol_COM.TestСommunication("127.0.0.1", stub.Port.ToString(), ""));
        Assert.Equal(0xA5, stub.Received.Single().Code);
    }

    [Fact]
    public void TestCommunication_NothingAnswers()
    {
        // A listener that never answers: the connection sits in the backlog and the probe has to
        // give up and return false.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try { Assert.False(Atol_COM.TestСommunication("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port.ToString(), "")); }
        finally { silent.Stop(); }
    }

    [Fact]
    public void TestCommunication_ComPortBridgedBySocat()
    {
        using var stub = new AtolStub(0);
        string pty = Path.Combine(Path.GetTempPath(), "atol-pty-" + Guid.NewGuid().ToString("N"));
        // socat links a pseudo-terminal at a temporary path to the stub's TCP port, so the serial
        // route runs without hardware; socat must be on PATH.
        using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,link={pty},raw,echo=0 tcp:127.0.0.1:{stub.Port}") { UseShellExecute = false });
        try
        {
            // Waits up to 50 × 100 ms = 5 s for socat to create the link before probing.
            for (int i = 0; i < 50 && !File.Exists(pty); i++) System.Threading.Thread.Sleep(100);
            // Empty IP and port together with a device path select the serial route.
            Assert.True(Atol_COM.TestСommunication("", "", pty));
        }
        finally { socat.Kill(); }
    }
}
