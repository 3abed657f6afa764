// The caller's part: creates a driver, points it at a device and runs one job.
//   dotnet run --project example -- <Atol_COM|Dreamkas|KktMicroteh> <host:port | COM port> '<DataCommand as JSON>'
//       [--firmware <file>] [--param <Name>=<Value>]...
// DataCommand.Command names the job (RegisterCheck, GetDataKKT, TestСommunication, ...).
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using NordeTo;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: example <Atol_COM|Dreamkas|KktMicroteh> <host:port | COM port> '<DataCommand JSON>' [--firmware <file>] [--param <Name>=<Value>]");
            return 2;
        }
        var settings = new Unit.SettDevice();
        for (int i = 3; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--firmware")
                Global.Settings.PathFirmwareMicrotehFC = args[i + 1];
            else if (args[i] == "--param")
            {
                string[] nv = args[i + 1].Split('=', 2);
                settings.Paramets[nv[0]] = bool.TryParse(nv[1], out bool b) ? b : nv[1];
            }
        }
        string ip = "", port = "", com = "";
        int colon = args[1].LastIndexOf(':');
        if (colon > 0) { ip = args[1].Substring(0, colon); port = args[1].Substring(colon + 1); }
        else com = args[1];

        var data = JsonConvert.DeserializeObject<Unit.DataCommand>(args[2]);
        // The job's name, with a Cyrillic "С" read as a Latin "C" so both spellings work.
        string job = (data.Command ?? "").Replace('С', 'C');

        Type type = typeof(Unit).Assembly.GetType("NordeTo." + args[0]);
        if (type == null || !typeof(UnitPort).IsAssignableFrom(type))
        {
            Console.Error.WriteLine("unknown driver: " + args[0]);
            return 2;
        }
        if (job == "TestCommunication")
        {
            // The driver's own probe: static, it makes its own connection.
            MethodInfo test = type.GetMethods().FirstOrDefault(m => m.IsStatic && m.Name.Replace('С', 'C') == job);
            if (test == null)
            {
                Console.Error.WriteLine(args[0] + " has no connection test");
                return 2;
            }
            bool ok = (bool)test.Invoke(null, new object[] { ip, port, com });
            Console.WriteLine(JsonConvert.SerializeObject(new { Status = ok ? "Ok" : "Error" }));
            return ok ? 0 : 1;
        }
        var driver = (UnitPort)Activator.CreateInstance(type, settings, 0);
        if (colon > 0)
        {
            driver.SetPort.TypeConnect = UnitPort.SetPorts.enTypeConnect.IP;
            driver.SetPort.IP = ip;
            driver.SetPort.Port = port;
        }
        else
        {
            driver.SetPort.TypeConnect = UnitPort.SetPorts.enTypeConnect.Com;
            driver.SetPort.ComId = com;
        }

        MethodInfo method = type.GetMethods().FirstOrDefault(m => m.Name.Replace('С', 'C') == job
            && m.GetParameters().Length >= 2 && m.GetParameters()[0].ParameterType == typeof(Unit.DataCommand));
        if (method == null)
        {
            Console.Error.WriteLine("unknown job: " + data.Command);
            return 2;
        }
        ParameterInfo[] ps = method.GetParameters();
        Type rezultType = ps[1].ParameterType.IsByRef ? ps[1].ParameterType.GetElementType() : ps[1].ParameterType;
        var rezult = (Unit.RezultCommand)Activator.CreateInstance(rezultType);
        object[] call = new object[ps.Length];
        call[0] = data;
        call[1] = rezult;
        for (int i = 2; i < ps.Length; i++) call[i] = ps[i].DefaultValue;
        try
        {
            method.Invoke(driver, call);
            rezult = (Unit.RezultCommand)call[1];
        }
        catch (TargetInvocationException ex)
        {
            driver.Error = ex.InnerException.Message;
        }
        // A job that returned without a status failed; its reason is in the driver's Error, and so
        // is that of a job that set Status Error but left the result's Error empty.
        if (rezult.Status == null)
            rezult.Status = Unit.ExecuteStatus.Error;
        if (rezult.Status == Unit.ExecuteStatus.Error && string.IsNullOrEmpty(rezult.Error))
            rezult.Error = driver.Error;
        Console.WriteLine(JsonConvert.SerializeObject(rezult, Formatting.Indented, new Newtonsoft.Json.Converters.StringEnumConverter()));
        if (driver.Warning != "")
            Console.WriteLine("Warning: " + driver.Warning);
        return rezult.Status == Unit.ExecuteStatus.Ok ? 0 : 1;
    }
}
