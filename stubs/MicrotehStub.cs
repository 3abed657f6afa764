// A stand-in for a Microteh fiscal register, which is not here: a small HTTP server on
// 127.0.0.1 that keeps the register's HTTP contract closely enough for the KktMicroteh driver
// to run. It stores an uploaded firmware file, answers commands with an ErrorCode that a test
// may set, and reports its print state. It prints nothing and checks no firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NordeTo.Stubs
{
    public class MicrotehStub : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        private readonly Dictionary<string, (int Code, string Message, int Status)> NextErrors = new Dictionary<string, (int, string, int)>();
        private int BusyLeft;

        public int Port { get; }
        // The bytes of the last file uploaded to /upload.html, and its name.
        public byte[] Firmware { get; private set; }
        public string FirmwareName { get; private set; }
        // Every request: "POST /Command {json}", "GET /prnstatus.js".
        public List<string> Received { get; } = new List<string>();

        public MicrotehStub(int port)
        {
            Port = port != 0 ? port : FreePort();
            Listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // The next request to this path ("Command", "SetParam", "Transaction") answers this error;
        // code -1 drops the connection instead of answering; status is the answer's HTTP status.
        public void SetError(string path, int code, string message, int status = 200)
        {
            lock (NextErrors) NextErrors[path] = (code, message, status);
        }

        // The next polls of /prnstatus.js answer "busy" (ErrorCode 1) this many times.
        public void SetBusy(int polls) { BusyLeft = polls; }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        private void Serve()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = Listener.GetContext(); }
                catch { return; }
                try { Answer(ctx); ctx.Response.Close(); }
                catch { try { ctx.Response.Abort(); } catch { } }
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.Trim('/');
            byte[] body;
            using (var ms = new MemoryStream())
            {
                ctx.Request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            lock (Received)
                Received.Add(ctx.Request.HttpMethod + " /" + path + (path == "upload.html" ? "" : " " + Encoding.UTF8.GetString(body)));

            int code = 0;
            string message = "";
            string name = "Result";
            switch (path)
            {
                case "upload.html":
                    (FirmwareName, Firmware) = FilePart(ctx.Request.ContentType, body);
                    if (Firmware == null) { code = 2; message = "Нет файла"; }
                    break;
                case "prnstatus.js":
                    name = "prnstatus";
                    if (BusyLeft > 0) { BusyLeft--; code = 1; message = "Принтер занят"; }
                    break;
                case "Command":
                case "SetParam":
                case "Transaction":
                    JObject.Parse(Encoding.UTF8.GetString(body));
                    lock (NextErrors)
                        if (NextErrors.TryGetValue(path, out var err))
                        {
                            NextErrors.Remove(path);
                            (code, message, ctx.Response.StatusCode) = err;
                            if (code == -1)
                            {
                                // Promises a body and breaks off after two bytes of it.
                                ctx.Response.ContentLength64 = 100;
                                ctx.Response.OutputStream.Write(new byte[] { 0x7B, 0x22 }, 0, 2);
                                throw new IOException("dropped");
                            }
                        }
                    break;
                default:
                    ctx.Response.StatusCode = 404;
                    return;
            }
            var result = new JObject { ["ErrorCode"] = code, ["ErrorMessage"] = message };
            // A transaction's answer names the register first, as the real one does.
            var answer = path == "Transaction" ? new JObject { ["kktNumber"] = "0000000000" + Port, [name] = result } : new JObject { [name] = result };
            byte[] text = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(text, 0, text.Length);
        }

        // The first file of a multipart/form-data body: its name and bytes.
        private static (string, byte[]) FilePart(string contentType, byte[] body)
        {
            int b = contentType?.IndexOf("boundary=") ?? -1;
            if (b < 0) return (null, null);
            byte[] boundary = Encoding.ASCII.GetBytes("\r\n--" + contentType.Substring(b + 9).Trim('"'));
            int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), 0);
            if (headEnd < 0) return (null, null);
            string head = Encoding.UTF8.GetString(body, 0, headEnd);
            int start = headEnd + 4;
            int end = IndexOf(body, boundary, start);
            if (end < 0) return (null, null);
            int f = head.IndexOf("filename=\"");
            string file = f < 0 ? "" : head.Substring(f + 10, head.IndexOf('"', f + 10) - f - 10);
            return (file, body.Skip(start).Take(end - start).ToArray());
        }

        private static int IndexOf(byte[] data, byte[] what, int from)
        {
            for (int i = from; i <= data.Length - what.Length; i++)
            {
                int j = 0;
                while (j < what.Length && data[i + j] == what[j]) j++;
                if (j == what.Length) return i;
            }
            return -1;
        }

        public void Dispose()
        {
            try { Listener.Stop(); Listener.Close(); } catch { }
        }
    }
}
