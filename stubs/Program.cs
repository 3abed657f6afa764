// Starts one device stand-in on 127.0.0.1 until the process is stopped:
//   dotnet run --project stubs -- atol 7001 | dreamkas 7002 | microteh 7003
using System;
using System.Threading;

namespace NordeTo.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[1], out int port))
            {
                Console.Error.WriteLine("usage: stubs <atol|dreamkas|microteh> <port>");
                return 2;
            }
            // "atol" → AtolStub, "dreamkas" → DreamkasStub, "microteh" → MicrotehStub.
            string name = args[0].ToLowerInvariant();
            Type type = Type.GetType("NordeTo.Stubs." + char.ToUpperInvariant(name[0]) + name.Substring(1) + "Stub");
            if (type == null)
            {
                Console.Error.WriteLine("unknown device: " + args[0]);
                return 2;
            }
            var stub = (IDisposable)Activator.CreateInstance(type, port);
            Console.WriteLine(args[0] + " stand-in on 127.0.0.1:" + port + " (Ctrl+C stops it)");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            stub.Dispose();
            return 0;
        }
    }
}
