/*
 * Drives the Microteh driver over HTTP against MicrotehStub servers on loopback and reads back the
 * raw requests each stub logged in Received. Firmware upload goes through DoAdditionalAction with
 * "SaveFirmware" and takes its file path from Global.Settings.PathFirmwareMicrotehFC. That setting
 * is static and shared by these tests, so each one sets it before calling. The RunCommand tests
 * cover the retry on the bare address, the polling of GET /prnstatus.js before fiscal documents,
 * and the text left in kkt.Error when the stub answers with an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NordeTo;
using NordeTo.Stubs;
using Xunit;

public class MicrotehTests
{
    private static KktMicroteh Driver(int port)
    {
        var kkt = new KktMicroteh(null, 0);
        kkt.SetPort.IP = "127.0.0.1";
        kkt.SetPort.Port = port.ToString();
        return kkt;
    }

    /// <summary>
    /// DoAdditionalAction fills the result through ref, and the helper returns it.
    /// </summary>
    private static Unit.RezultCommand SaveFirmware(KktMicroteh kkt)
    {
        Unit.RezultCommand rezult = new Unit.RezultCommand();
        kkt.DoAdditionalAction(new Unit.DataCommand { AdditionalActions = "SaveFirmware" }, ref rezult);
        return rezult;
    }

    [Fact]
    public void SaveFirmware_UploadsTheFileAndStartsTheBootLoader()
    {
        string file = Path.GetTempFileName();
        // The image is 5000 bytes, each i × 7 cut to a byte, so i = 37 gives 259, which wraps to
        // 3.
        byte[] image = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(file, image);
        using var stub = new MicrotehStub(0);
        Global.Settings.PathFirmwareMicrotehFC = file;
        try
        {
            var rezult = SaveFirmware(Driver(stub.Port));

            Assert.Equal(Unit.ExecuteStatus.Ok, rezult.Status);
            Assert.Equal(image, stub.Firmware);
            // The stub stores the image under mp_image.mp whatever the temp file is called.
            Assert.Equal("mp_image.mp", stub.FirmwareName);
            Assert.Contains(stub.Received, r => r.StartsWith("POST /Command") && r.Contains("\"StartBootLoader\":1"));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void SaveFirmware_Fails()
    {
        using var stub = new MicrotehStub(0);
        // A firmware file that is not there: nothing is sent to the register.
        Global.Settings.PathFirmwareMicrotehFC = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp");
        var kkt = Driver(stub.Port);
        SaveFirmware(kkt);
        Assert.StartsWith("Не удалось скопировать файл прошивки", kkt.Error);
        Assert.Empty(stub.Received);
    }

    [Fact]
    public void DeviceErrorCode_ReachesTheResult()
    {
        // GetTempFileName creates an empty file, so the copy succeeds and the failure comes from
        // the stub's error 17 on Command.
        string file = Path.GetTempFileName();
        using var stub = new MicrotehStub(0);
        Global.Settings.PathFirmwareMicrotehFC = file;
        stub.SetError("Command", 17, "Нет связи с ФН");
        try
        {
            var kkt = Driver(stub.Port);
            SaveFirmware(kkt);
            Assert.StartsWith("Ошибка команды обновления прошивки в ККТ", kkt.Error);
            Assert.Contains("17", kkt.Error);
            Assert.Contains("Нет связи с ФН", kkt.Error);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void SetParam_IsTriedAgainOnTheBareAddress_ThenWaitsForThePrinter()
    {
        using var stub = new MicrotehStub(0);
        // The retry goes to the address without a port: the default HTTP port.
        using var bare = new MicrotehStub(80);
        // The stub at the given port fails SetParam with -1 and an empty message.
        stub.SetError("SetParam", -1, "");
        var kkt = Driver(stub.Port);
        kkt.AccessPassword = "1234";

        kkt.RunCommand("SetParam", "", new Dictionary<string, object> { { "Param", 5 } });

        // Error ends empty because the retry succeeded; the retried request carries AnswerType 33
        // and the AccessPassword as userPass.
        Assert.Equal("", kkt.Error);
        string retry = Assert.Single(bare.Received);
        Assert.StartsWith("POST /SetParam", retry);
        Assert.Contains("\"AnswerType\":33", retry);
        Assert.Contains("\"userPass\":\"1234\"", retry);
        // The first good print state is not trusted: at least two polls.
        Assert.Equal(2, stub.Received.Count(r => r.StartsWith("GET /prnstatus.js")));
    }

    [Fact]
    public void FiscalTransaction_WaitsWhileThePrinterIsBusy()
    {
        using var stub = new MicrotehStub(0);
        var kkt = Driver(stub.Port);
        // With the printer busy for two polls, three status polls are made before the transaction
        // is posted.
        stub.SetBusy(2);
        var answer = kkt.RunCommand("Transaction", "fiscalDocument", new Dictionary<string, object> { { "Total", 100 } }, true);
        Assert.Equal(0L, answer["ErrorCode"]);
        Assert.Equal(3, stub.Received.Count(r => r.StartsWith("GET /prnstatus.js")));
        // The body is wrapped in the key given as the second argument, with AnswerType 1 added
        // after Total; ErrorCode reads back as long 0.
        Assert.Contains(stub.Received, r => r.StartsWith("POST /Transaction {\"fiscalDocument\":{\"Total\":100,\"AnswerType\":1}"));

        // A document that is not fiscal is not waited for.
        kkt.RunCommand("Transaction", "nonfiscalDocument", new Dictionary<string, object>());
        Assert.Equal(3, stub.Received.Count(r => r.StartsWith("GET /prnstatus.js")));
        // Every exchange lets its connection go: the register holds none of them open.
        Assert.DoesNotContain(File.ReadAllLines("/proc/net/tcp"), l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries) is var f
            && f[1].EndsWith(":" + stub.Port.ToString("X4")) && f[3] == "01");
    }

    [Fact]
    public void FiscalTransaction_Refused_KeepsTheError()
    {
        using var stub = new MicrotehStub(0);
        var kkt = Driver(stub.Port);
        // Error 5 comes with HTTP status 500, and kkt.Error takes the form (status) ( code-message
        // ).
        stub.SetError("Transaction", 5, "Смена превысила 24 часа", 500);
        kkt.RunCommand("Transaction", "fiscalDocument", new Dictionary<string, object> { { "Total", 100 } }, true);
        Assert.Equal("(500) ( 5-Смена превысила 24 часа )", kkt.Error);
    }
}
