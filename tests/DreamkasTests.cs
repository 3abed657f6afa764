/*
 * Exercises the Dreamkas driver end to end against a DreamkasStub that stands in for the register
 * on the loopback address. Each test builds its own stub, points a new driver at the stub's Port,
 * runs one or a few driver commands, and then checks both the result object and what the stub
 * recorded. Sent filters the stub's Received log by command code, so assertions can inspect which
 * frames went out, their fields and their order. The stub also keeps device state (shift, receipt
 * and document numbers, cash balance, tables, printed text) that tests read back afterwards.
 * FfdVersion on the stub sets the format the driver finds when it reads the device, and FailNext
 * and FatalBits make the stub refuse.
 */
using System;
using System.IO;
using System.Linq;
using NordeTo;
using NordeTo.Stubs;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using DC = NordeTo.Unit.DataCommand;

/// <summary>
/// Tests share no device state: each one creates its stub with using, so the stub is disposed when
/// the test ends.
/// </summary>
public class DreamkasTests
{
    // A GS1 code with a right GTIN check digit and the 91/92 tails, and one without the tails.
    private const string GoodCode = "010460043993125621JgXJ5.T\u001D91EE06\u001D92YWCXbmK6SN8vvwoxZFk7WAY8WoJNMGGr6Cgtiuja04c=";
    private const string CodeWithoutTails = "010460043993125621JgXJ5.T";

    private static Dreamkas Driver(DreamkasStub stub, Unit.SettDevice settings = null)
    {
        var kkt = new Dreamkas(settings, 0);
        kkt.SetPort.IP = "127.0.0.1";
        kkt.SetPort.Port = stub.Port.ToString();
        return kkt;
    }

    /// <summary>
    /// Accepts any driver command shaped (DataCommand, RezultCommandKKm), so tests can pass method
    /// groups such as kkt.OpenShift. With no data, a bare command carrying only a cashier name is
    /// used, so commands that need a cashier still get one.
    /// </summary>
    private static Unit.RezultCommandKKm Run(Action<DC, Unit.RezultCommandKKm> job, DC data = null)
    {
        var rezult = new Unit.RezultCommandKKm();
        job(data ?? new DC { CashierName = "Иванов" }, rezult);
        return rezult;
    }

    /// <summary>
    /// Builds one register line with a fixed name and tax 20. Measure stays null unless given; the
    /// marking tests pass 0. Amount is separate from quantity and price so a test can make them
    /// disagree, as Line(3, 3.5, 10) does.
    /// </summary>
    private static DC.CheckString Line(decimal quantity, decimal price, decimal amount, int? measure = null)
    {
        return new DC.CheckString
        {
            Register = new DC.Register { Name = "Товар", Quantity = quantity, Price = price, Amount = amount, Tax = 20, MeasureOfQuantity = measure }
        };
    }

    /// <summary>
    /// Builds a fiscal sale paid fully in cash: Cash is the sum of the line amounts, and a line
    /// without Register counts as 0, so lines of 10 and 20 give Cash 30. A test can raise Cash
    /// afterwards to pay with change.
    /// </summary>
    private static DC Sale(params DC.CheckString[] lines)
    {
        return new DC { Command = "RegisterCheck", IsFiscalCheck = true, CashierName = "Иванов", CheckStrings = lines, Cash = lines.Sum(l => l.Register?.Amount ?? 0) };
    }

    /// <summary>
    /// Keeps the order in which the stub received the frames, so indexes such as [0] and [2] follow
    /// send order.
    /// </summary>
    private static DreamkasStub.ReceivedCommand[] Sent(DreamkasStub stub, int command)
    {
        return stub.Received.Where(r => r.Command == command).ToArray();
    }

    /// <summary>
    /// Builds the registration QR text the driver is expected to return: date to the minute,
    /// document number, and the fiscal sign padded by D10 to ten digits, so a sign of 123 becomes
    /// 0000000123.
    /// </summary>
    private static string Ean(DreamkasStub.FiscalDocument doc)
    {
        return "Дата: " + doc.Date.ToString("dd.MM.yyyy HH:mm") + ", ФД: " + doc.Number + ", ФПД: " + doc.FiscalSign.ToString("D10");
    }

    [Fact]
    public void RegisterCheck_Ffd105_SplitsALineWhoseAmountIsNotQuantityTimesPrice()
    {
        using var stub = new DreamkasStub(0) { FfdVersion = 2 };
        var kkt = Driver(stub);
        // Here 3 × 3.5 = 10.5 but the amount is 10, so the driver must split the line. It sends 2
        // × 3.33 = 6.66 plus 1 × 3.34 = 3.34, which makes 10.00, and prints the 0.50 gap as a
        // discount.
        var rezult = Run(kkt.RegisterCheck, Sale(Line(3, 3.5M, 10M)));

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        var items = Sent(stub, 0x42);
        // Fields 2 and 3 of each item frame are quantity and price, read frame by frame in send
        // order.
        Assert.Equal(new[] { "2", "3.33", "1", "3.34" }, items.SelectMany(i => new[] { i.Fields[2], i.Fields[3] }));
        Assert.Contains("Скидка 0.50", stub.Printed);
        Assert.Equal(stub.ReceiptNumber, rezult.CheckNumber);
        Assert.Equal(1, rezult.SessionCheckNumber);
        // The 10 paid in cash is added to the stub's drawer balance.
        Assert.Equal(10M, stub.CashBalance);
        var doc = stub.GetDocument(stub.DocumentNumber);
        // The QR has the total with two decimals and n=1. The date, document number and sign come
        // from the stub's last document, so the check matches whatever the stub issued.
        Assert.Equal("t=" + doc.Date.ToString("yyyyMMdd'T'HHmm") + "&s=10.00&fn=" + stub.FnNumber + "&i=" + doc.Number + "&fp=" + doc.FiscalSign + "&n=1", rezult.QRCode);
    }

    [Fact]
    public void RegisterCheck_Ffd1_SendsTheStornoFlag()
    {
        using var stub = new DreamkasStub(0) { FfdVersion = 1 };
        var rezult = Run(Driver(stub).RegisterCheck, Sale(Line(3, 3.5M, 10M)));

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        var items = Sent(stub, 0x42);
        Assert.Equal(2, items.Length);
        // Quantity × price is above the amount: flag 2 on both rows.
        Assert.All(items, i => Assert.Equal("2", i.Fields[7]));
        // The split is the same as at format version 2; only the flag in field 7 is added.
        Assert.Equal(new[] { "2", "3.33", "1", "3.34" }, items.SelectMany(i => new[] { i.Fields[2], i.Fields[3] }));
    }

    [Fact]
    public void RegisterCheck_Ffd12_ChecksAndSendsTheMarkingCode()
    {
        using var stub = new DreamkasStub(0);
        // Measure 0 goes with a marking code, and TryBarCode holds the full code with its tails.
        var line = Line(1, 100M, 100M, 0);
        line.Register.GoodCodeData = new DC.GoodCodeData { BarCode = "4600439931256", TryBarCode = GoodCode };
        var rezult = Run(Driver(stub).RegisterCheck, Sale(line));

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // RegisterCheck runs the marking check itself and reports the result the same way
        // ValidationMarkingCode does, 15 for this code.
        var check = Assert.Single(rezult.MarkingCodeValidation);
        Assert.Equal(15u, check.ValidationResult);
        // Of the 0x79 frames, the one whose first field is "15" must carry the code exactly as
        // given in field 1 and the result 15 again in field 4.
        var sent = Assert.Single(Sent(stub, 0x79), r => r.Fields[0] == "15");
        Assert.Equal(GoodCode, sent.Fields[1]);
        Assert.Equal("15", sent.Fields[4]);
        Assert.Equal(stub.ReceiptNumber, rezult.CheckNumber);
        Assert.Equal(100M, stub.CashBalance);
    }

    [Fact]
    public void RegisterCheck_DeviceRefusals_StopTheReceiptWithTheirReason()
    {
        // A refused item line, payment or close: reported, the receipt cancelled, the port closed.
        foreach (var (command, code, prefix) in new[] { (0x42, "01", "Не удалось зарегистрировать фискальную строку: Ошибка 01"),
            (0x47, "03", "Не удалось передать оплату: Ошибка 03"), (0x31, "08", "Ошибка при закрытии чека: Ошибка 08") })
        {
            using var stub = new DreamkasStub(0) { FfdVersion = 2 };
            // Each case uses a fresh stub whose command with the given code is refused with the
            // given error code.
            stub.FailNext(command, code);
            var kkt = Driver(stub);
            // Two lines, so that a refused item frame comes before all lines have been sent.
            var rezult = Run(kkt.RegisterCheck, Sale(Line(1, 10M, 10M), Line(1, 20M, 20M)));

            Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
            Assert.StartsWith(prefix, rezult.Error);
            Assert.Equal(0, stub.ReceiptNumber);
            Assert.Single(Sent(stub, 0x32));
            Assert.False(kkt.IsPortOpen);
        }
    }

    [Fact]
    public void RegisterCheck_Ffd12_RefusedMarkingCodeStopsTheReceipt()
    {
        using var stub = new DreamkasStub(0);
        var line = Line(1, 100M, 100M, 0);
        // The stub's FN check refuses this code, which lacks the 91/92 tails.
        line.Register.GoodCodeData = new DC.GoodCodeData { BarCode = "b", TryBarCode = CodeWithoutTails };
        var kkt = Driver(stub);
        var rezult = Run(kkt.RegisterCheck, Sale(line));

        Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
        Assert.StartsWith("Код маркировки не прошел проверку в ФН", rezult.Error);
        // The refusal comes before any 0x30 frame, so no document is opened on the device.
        Assert.Empty(Sent(stub, 0x30));
        Assert.False(kkt.IsPortOpen);
    }

    [Fact]
    public void RegisterCheck_CorrectionReceipt()
    {
        using var stub = new DreamkasStub(0);
        var data = Sale(Line(1, 50M, 50M, 0));
        // TypeCheck 2 with CorrectionType 1 and TaxVariant "1" makes RegisterCheck send a
        // correction frame (0x58) instead of a plain sale.
        data.TypeCheck = 2;
        data.CorrectionType = 1;
        data.TaxVariant = "1";
        data.CorrectionBaseNumber = "17";
        var rezult = Run(Driver(stub).RegisterCheck, data);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        var corr = Assert.Single(Sent(stub, 0x58));
        // Own correction 1 + tax system 1 << 2 + correction flag 32.
        Assert.Equal("37", corr.Fields[6]);
        // The base number reaches field 8 unchanged.
        Assert.Equal("17", corr.Fields[8]);
        var doc = stub.GetDocument(stub.DocumentNumber);
        // The stub records the correction as document type 31 with the 50 total.
        Assert.Equal(31, doc.Type);
        Assert.Equal(50M, doc.Total);
        Assert.Equal(stub.ReceiptNumber, rezult.CheckNumber);
    }

    [Fact]
    public void RegisterCheck_NonFiscalSlip_CutsLongTextToTheLineWidth()
    {
        using var stub = new DreamkasStub(0);
        // The text has 97 characters, 48 + 48 + 1, so a 48-wide line yields three pieces.
        string text = new string('а', 48) + new string('б', 48) + "в";
        // With no Register and no IsFiscalCheck, the lines form a non-fiscal slip.
        var data = new DC { CheckStrings = new[] { new DC.CheckString { PrintText = new DC.PrintString { Text = text } } } };
        var rezult = Run(Driver(stub).RegisterCheck, data);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // The slip is opened with field "1" on 0x30, and each piece goes out as its own 0x40
        // frame.
        Assert.Equal("1", Sent(stub, 0x30).Single().Fields[0]);
        Assert.Equal(new[] { new string('а', 48), new string('б', 48), "в" }, Sent(stub, 0x40).Select(r => r.Fields[0]));
        Assert.Single(Sent(stub, 0x31));
        // The stub's document counter ends at 1.
        Assert.Equal(0, stub.DocumentNumber - 1);
    }

    [Fact]
    public void RegisterCheck_TextBarcodeAndImageLine()
    {
        using var stub = new DreamkasStub(0) { FfdVersion = 2 };
        string png;
        // Draws a 100×30 white image with the left 10 columns black, then encodes it as PNG and
        // Base64, the form PrintImage.Image takes.
        using (var img = new Image<Rgba32>(100, 30, new Rgba32(255, 255, 255)))
        {
            for (int y = 0; y < 30; y++) for (int x = 0; x < 10; x++) img[x, y] = new Rgba32(0, 0, 0);
            var ms = new MemoryStream();
            img.SaveAsPng(ms);
            png = Convert.ToBase64String(ms.ToArray());
        }
        var line = Line(1, 10M, 10M);
        line.PrintText = new DC.PrintString { Text = "Спасибо", Font = 2 };
        line.BarCode = new DC.PrintBarcode { BarcodeType = "QR", Barcode = "https://example.org/1" };
        line.PrintImage = new DC.PrintImage { Image = png };
        var rezult = Run(Driver(stub).RegisterCheck, Sale(line));

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        var text = Assert.Single(Sent(stub, 0x49));
        // Font 2 on the text line yields the fields "0" and "33" ahead of the text in the 0x49
        // frame.
        Assert.Equal(new[] { "0", "33", "Спасибо" }, text.Fields);
        Assert.Contains("[barcode 4 https://example.org/1]", stub.Printed);
        var raster = Sent(stub, 0x4B);
        // The 30 raster rows go out in two 0x4B frames, 24 rows and then 6.
        Assert.Equal(new[] { "24", "6" }, raster.Select(r => r.Fields[1]));
        // 100 dots = 13 bytes a row; the first ten dots black: FF C0 then zeros.
        Assert.StartsWith("FFC0" + new string('0', 22) + "FFC0", raster[0].Fields[2]);
    }

    /// <summary>
    /// ValidationMarkingCode takes its codes from GoodCodeDatas rather than from register lines.
    /// AcceptOnBad decides whether an FN refusal ends the command as an error or only as a warning.
    /// </summary>
    private static Unit.RezultMarkingCodeValidation Validate(DreamkasStub stub, Dreamkas kkt, string code, bool acceptOnBad)
    {
        var rezult = new Unit.RezultMarkingCodeValidation();
        var data = new DC { GoodCodeDatas = { new DC.GoodCodeData { Name = "Туфли", BarCode = "b", TryBarCode = code, AcceptOnBad = acceptOnBad } } };
        kkt.ValidationMarkingCode(data, rezult);
        return rezult;
    }

    [Fact]
    public void ValidationMarkingCode_GoodCode()
    {
        using var stub = new DreamkasStub(0);
        var rezult = Validate(stub, Driver(stub), GoodCode, false);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        var t = Assert.Single(rezult.MarkingCodeValidation);
        // 15 is reported when both checks pass, and the decoded text names both checks.
        Assert.Equal(15u, t.ValidationResult);
        Assert.Equal("ФН: проверка положительная; ОИСМ: проверка положительная", t.DecryptionResult);
        // Sent with the group separator escaped, asked twice (FN, then the system), accepted.
        Assert.Contains("$1D91EE06$1D92", Sent(stub, 0x79)[0].Fields[1]);
        Assert.Equal(new[] { "1", "1", "2" }, Sent(stub, 0x79).Select(r => r.Fields[0]));
        Assert.Equal("1", Sent(stub, 0x79)[2].Fields[1]);
    }

    [Fact]
    public void ValidationMarkingCode_BadCodeIsRefused()
    {
        using var stub = new DreamkasStub(0);
        var kkt = Driver(stub);
        var rezult = Validate(stub, kkt, CodeWithoutTails, false);

        // The refusal stops before any result or acceptance, with the FN's reason.
        Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
        // The FN's reason follows the prefix.
        Assert.StartsWith("Код маркировки не прошел проверку в ФН - Проверка невозможна", rezult.Error);
        Assert.Empty(rezult.MarkingCodeValidation);
        // Only the first 0x79 step, with field "1", was sent.
        Assert.Equal("1", Assert.Single(Sent(stub, 0x79)).Fields[0]);
    }

    [Fact]
    public void ValidationMarkingCode_BadCodeAcceptedOnBad_GivesAWarning()
    {
        using var stub = new DreamkasStub(0);
        var kkt = Driver(stub);
        var rezult = Validate(stub, kkt, CodeWithoutTails, true);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // The refusal goes to kkt.Warning while Status stays Ok.
        Assert.Contains("Код маркировки не прошел проверку в ФН - Проверка невозможна", kkt.Warning);
        var t = Assert.Single(rezult.MarkingCodeValidation);
        // The result is 4, with a negative system result.
        Assert.Equal(4u, t.ValidationResult);
        Assert.Contains("ОИСМ: проверка отрицательная", t.DecryptionResult);
        // The code is still accepted: the "2" step is sent with field 1 set to "1", as for a good
        // code.
        Assert.Equal("1", Sent(stub, 0x79).Single(r => r.Fields[0] == "2").Fields[1]);
    }

    [Fact]
    public void ValidationMarkingCode_BelowFfd12_IsRefusedOnceTheDeviceIsRead()
    {
        // FfdVersion 2 is below 1.2. The driver reads the device first, then refuses without
        // sending any 0x79 frame and closes the port; the message lands in kkt.Error.
        using var stub = new DreamkasStub(0) { FfdVersion = 2 };
        var kkt = Driver(stub);
        var rezult = Validate(stub, kkt, GoodCode, false);

        Assert.Equal("ККТ не поддерживает формат ФФД 1.2 и выше", kkt.Error);
        Assert.Empty(Sent(stub, 0x79));
        Assert.False(kkt.IsPortOpen);
    }

    [Fact]
    public void OpenShift()
    {
        using var stub = new DreamkasStub(0);
        // With no data, Run supplies the cashier name, which the test expects as field 0 of the
        // 0x23 frame.
        var rezult = Run(Driver(stub).OpenShift);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        Assert.Equal(1, stub.ShiftNumber);
        Assert.Equal(stub.ShiftNumber, rezult.SessionNumber);
        Assert.Equal("Иванов", Sent(stub, 0x23).Single().Fields[0]);
        var doc = stub.GetDocument(stub.DocumentNumber);
        Assert.Equal(2, doc.Type);
        // The shift QR has no s= and n= parts, unlike the sale QR.
        Assert.Equal("t=" + doc.Date.ToString("yyyyMMdd'T'HHmm") + "&fn=" + stub.FnNumber + "&i=" + doc.Number + "&fp=" + doc.FiscalSign, rezult.QRCode);
    }

    [Fact]
    public void CloseShift_WithSetDateTime_SetsTheClockAfterClosing()
    {
        using var stub = new DreamkasStub(0);
        var settings = new Unit.SettDevice();
        // With SetDateTime true in Paramets, CloseShift also sends 0x14 carrying today's date.
        settings.Paramets["SetDateTime"] = true;
        var kkt = Driver(stub, settings);
        Run(kkt.OpenShift);
        var rezult = Run((d, r) => kkt.CloseShift(d, r));

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        Assert.Equal(1, rezult.SessionNumber);
        Assert.Equal(5, stub.GetDocument(stub.DocumentNumber).Type);
        var order = stub.Received.Select(r => r.Command).ToList();
        // 0x14 must come after the last 0x21, so the clock is set only after the close. Its field
        // 0 is the current date formatted ddMMyy.
        Assert.True(order.LastIndexOf(0x14) > order.LastIndexOf(0x21));
        Assert.Equal(DateTime.Now.ToString("ddMMyy"), Sent(stub, 0x14).Single().Fields[0]);
    }

    [Fact]
    public void XReport()
    {
        using var stub = new DreamkasStub(0);
        var kkt = Driver(stub);
        Run(kkt.OpenShift);
        var rezult = Run(kkt.XReport);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // The report follows an opened shift with no sales or deposits: shift 1, 0 checks, 0.00 in
        // cash.
        Assert.Contains("X-отчет: смена 1, чеков 0, наличных 0.00", stub.Printed);
    }

    [Fact]
    public void OfdReport_PrintsTheExchangeState()
    {
        using var stub = new DreamkasStub(0);
        var kkt = Driver(stub);
        Run(kkt.OpenShift);
        var rezult = Run(kkt.OfdReport);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // Right after OpenShift, the stub reports one unsent OFD message. Its number is the latest
        // document, and the report prints that document's date.
        Assert.Contains("Есть сообщение для передачи в ОФД   : Да", stub.Printed);
        Assert.Contains("Количество сообщений для ОФД : 1", stub.Printed);
        Assert.Contains("Номер первого не переданного : " + stub.DocumentNumber, stub.Printed);
        Assert.Contains(stub.GetDocument(stub.DocumentNumber).Date.ToString("dd.MM.yyyy"), stub.Printed);
    }

    [Fact]
    public void OpenCashDrawer()
    {
        using var stub = new DreamkasStub(0);
        Assert.Equal(Unit.ExecuteStatus.Ok, Run(Driver(stub).OpenCashDrawer).Status);
        // DrawerOpens counts the drawer commands the stub received.
        Assert.Equal(1, stub.DrawerOpens);
    }

    [Fact]
    public void DepositingCash()
    {
        using var stub = new DreamkasStub(0);
        var kkt = Driver(stub);
        Run(kkt.OpenShift);
        var rezult = Run(kkt.DepositingCash, new DC { Amount = 500M });

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // The deposit opens a document with field "4" on 0x30 and raises the balance from 0 to
        // 500.
        Assert.Equal("4", Sent(stub, 0x30).Single().Fields[0]);
        Assert.Equal(500M, stub.CashBalance);
    }

    [Fact]
    public void PaymentCash()
    {
        using var stub = new DreamkasStub(0);
        var kkt = Driver(stub);
        Run(kkt.OpenShift);
        Run(kkt.DepositingCash, new DC { Amount = 500M });
        var rezult = Run(kkt.PaymentCash, new DC { Amount = 120.5M });

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // Field 1 of the last 0x48 frame carries 120.5 as written, and the balance falls from 500
        // to 379.5.
        Assert.Equal("120.5", Sent(stub, 0x48).Last().Fields[1]);
        Assert.Equal(379.5M, stub.CashBalance);
    }

    [Fact]
    public void GetLineLength_IsTheWidthTheDeviceTold()
    {
        using var stub = new DreamkasStub(0);
        // Row 0 of table 1 holds the width, here 42, and GetLineLength returns it.
        stub.SetTable(1, 0, "42");
        var rezult = Run(Driver(stub).GetLineLength);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        Assert.Equal(42, rezult.LineLength);
    }

    [Fact]
    public void KkmRegOfd_OpenAtFfd1_WritesTheTablesAndReadsTheSummaryBack()
    {
        using var stub = new DreamkasStub(0) { FfdVersion = 1 };
        // The address is 61 characters, longer than one 44-character table row, so it should split
        // into 44 + 17.
        string address = "г. Москва, ул. Тверская, д. 1, строение 2, подъезд 3, офис 45";
        var data = new DC
        {
            CashierName = "Иванов",
            RegKkmOfd = new DC.RegKkmOfdType
            {
                Command = "Open", SetFfdVersion = 1, RegNumber = "0000000002054321", InnOrganization = "7701234567",
                NameOrganization = "ООО Ромашка", AddressSettle = address, PlaceSettle = "Магазин", SenderEmail = "kassa@example.org",
                NameOFD = "ОФД", InnOfd = "7709364346", AutomaticNumber = "", UrlServerOfd = "ofd.example.org", PortServerOfd = "21101",
                TaxVariant = "0,2", EncryptionMode = true, InternetMode = true
            }
        };
        var kkt = Driver(stub);
        var rezult = Run(kkt.KkmRegOfd, data);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // Each registration setting lands in its table: organization in table 30 row 0, address in
        // rows 2 and 3, and place, OFD INN and OFD port in their own tables.
        Assert.Equal("ООО Ромашка", stub.GetTable(30, 0));
        Assert.Equal(address.Substring(0, 44), stub.GetTable(30, 2));
        Assert.Equal(address.Substring(44), stub.GetTable(30, 3));
        Assert.Equal("Магазин", stub.GetTable(85, 0));
        Assert.Equal("7709364346", stub.GetTable(71, 0));
        Assert.Equal("21101", stub.GetTable(78, 0));
        var reg = Sent(stub, 0x60).Single();
        // These are the first six 0x60 fields; at format version 1 the frame has 8 fields in all.
        Assert.Equal(new[] { "0", "0000000002054321", "7701234567", "5", "33", "Иванов" }, reg.Fields.Take(6));
        Assert.Equal(8, reg.Fields.Length);
        // The registration QR uses the Ean layout rather than t=..., and the driver's Kkm takes
        // the new registration number.
        Assert.Equal(Ean(stub.GetDocument(stub.DocumentNumber)), rezult.QRCode);
        Assert.Equal("0000000002054321", kkt.Kkm.RegNumber);
    }

    [Fact]
    public void KkmRegOfd_ChangeOfd_ThenClose()
    {
        using var stub = new DreamkasStub(0);
        var kkt = Driver(stub);
        // Keeps the stub's own registration number and INN, so only the OFD settings and the
        // format version 4 change.
        var change = new DC.RegKkmOfdType { Command = "ChangeOFD", SetFfdVersion = 4, RegNumber = stub.RegNumber, InnOrganization = stub.Inn, UrlServerOfd = "new.ofd.example", PortServerOfd = "7790", NameOFD = "Новый ОФД" };
        var rezult = Run(kkt.KkmRegOfd, new DC { RegKkmOfd = change });

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        Assert.Equal("new.ofd.example", stub.GetTable(77, 0));
        Assert.Equal("Новый ОФД", stub.GetTable(81, 0));
        // The change is recorded as document type 11, and Kkm picks up the new server address.
        Assert.Equal(11, stub.GetDocument(stub.DocumentNumber).Type);
        Assert.Equal("new.ofd.example", kkt.Kkm.UrlServerOfd);

        // Close needs only the command name.
        rezult = Run(kkt.KkmRegOfd, new DC { RegKkmOfd = new DC.RegKkmOfdType { Command = "Close" } });
        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        var doc = stub.GetDocument(stub.DocumentNumber);
        // Closing is recorded as type 6, its QR uses the Ean layout, and Kkm.FN_IsFiscal turns
        // false.
        Assert.Equal(6, doc.Type);
        Assert.Equal(Ean(doc), rezult.QRCode);
        Assert.False(kkt.Kkm.FN_IsFiscal);
    }

    [Fact]
    public void KkmRegOfd_OlderFormatOnANewerDevice()
    {
        using var stub = new DreamkasStub(0);
        // SetFfdVersion 2 on a default stub goes out as "2" in field 19 of the 0x60 frame, and the
        // stub then reports format 2.
        var change = new DC.RegKkmOfdType { Command = "ChangeOFD", SetFfdVersion = 2, RegNumber = stub.RegNumber, InnOrganization = stub.Inn };
        var rezult = Run(Driver(stub).KkmRegOfd, new DC { RegKkmOfd = change });

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        Assert.Equal("2", Sent(stub, 0x60).Single().Fields[19]);
        Assert.Equal(2, stub.FfdVersion);
    }

    [Fact]
    public void GetDataKKT_ReadsShiftPaperQueueClockAndCash()
    {
        using var stub = new DreamkasStub(0);
        var kkt = Driver(stub);
        Run(kkt.OpenShift);
        Run(kkt.DepositingCash, new DC { Amount = 250M });
        // PaperOut is set only after the earlier commands, so only GetDataKKT sees it.
        stub.PaperOut = true;
        var rezult = Run(kkt.GetDataKKT);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // An open shift reads as SessionState 2, OFD_NumErrorDoc is the latest unsent document,
        // and the clock must be within two minutes of now.
        Assert.Equal(2, rezult.Info.SessionState);
        Assert.True(rezult.Info.PaperOver);
        Assert.Equal(250M, rezult.Info.BalanceCash);
        Assert.Equal(stub.DocumentNumber, rezult.Info.OFD_NumErrorDoc);
        Assert.Equal(stub.FnNumber, rezult.Info.Fn_Number);
        Assert.True(Math.Abs((rezult.Info.DateTimeKKT - DateTime.Now).TotalMinutes) < 2);
        Assert.Equal(1, rezult.SessionNumber);
    }

    [Fact]
    public void GetDataKKT_FaultBitStopsTheCommand()
    {
        // FatalBits 64 makes the stub's status read report an FN fault.
        using var stub = new DreamkasStub(0) { FatalBits = 64 };
        var kkt = Driver(stub);
        var rezult = Run(kkt.GetDataKKT);

        // Status stays null because the command stops before setting a result; the message is only
        // in kkt.Error, and the driver is left uninitialized.
        Assert.Null(rezult.Status);
        Assert.Equal("Фатальная ошибка ФН", kkt.Error);
        Assert.False(kkt.IsInit);
    }

    [Fact]
    public void GetCounters_ReadsEightCounters()
    {
        using var stub = new DreamkasStub(0) { FfdVersion = 2 };
        var kkt = Driver(stub);
        // The sale is 2 × 30 = 60 with Cash raised to 100, yet the counters show 60 in cash, so
        // the 40 of change is not counted.
        var sale = Sale(Line(2, 30M, 60M));
        sale.Cash = 100M;
        Run(kkt.RegisterCheck, sale);
        var rezult = new Unit.RezultСounters();
        kkt.GetCounters(new DC(), rezult);

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        // Eight counters cover both the Total and Shift kinds, and only the "Shell" ones, total
        // and shift alike, record the one sale.
        Assert.Equal(8, rezult.Сounters.Count);
        foreach (var c in rezult.Сounters.Where(c => c.ReceiptType == "Shell"))
        {
            Assert.Equal(1u, c.Count);
            Assert.Equal(60M, c.Sum);
            Assert.Equal(60M, c.Cash);
            Assert.Equal(60M, c.Tax20);
        }
        Assert.All(rezult.Сounters.Where(c => c.ReceiptType != "Shell"), c => Assert.Equal(0u, c.Count));
        Assert.Equal(new[] { "Total", "Shift" }, rezult.Сounters.Select(c => c.СountersType).Distinct());
    }

    [Fact]
    public void DeviceErrorCode_ReachesStatusAndErrorWithThePrefix()
    {
        using var stub = new DreamkasStub(0);
        // 0x20 is refused with code 01, and the error text joins the command prefix, the code and
        // its description.
        stub.FailNext(0x20, "01");
        var rezult = Run(Driver(stub).XReport);

        Assert.Equal(Unit.ExecuteStatus.Error, rezult.Status);
        Assert.Equal("Не удалось Напечатать X отчет: Ошибка 01: Функция невыполнима при данном статусе ККТ", rezult.Error);
    }

    [Fact]
    public void RegisterCheck_ClosesAShiftOver24HoursFirst()
    {
        using var stub = new DreamkasStub(0) { FfdVersion = 2 };
        // The stub's shift is already older than 24 hours. RegisterCheck must close it (0x21) and
        // open a new one (0x23) before opening the receipt (0x30), which makes the shift number 2.
        stub.MakeShiftOver24Hours();
        var rezult = Run(Driver(stub).RegisterCheck, Sale(Line(1, 10M, 10M)));

        Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
        var order = stub.Received.Select(r => r.Command).ToList();
        Assert.True(order.IndexOf(0x21) < order.IndexOf(0x23) && order.IndexOf(0x23) < order.IndexOf(0x30));
        Assert.Equal(2, stub.ShiftNumber);
        Assert.Equal(2, rezult.SessionNumber);
    }
}
