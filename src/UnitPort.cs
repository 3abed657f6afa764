using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Net.Sockets;

namespace NordeTo
{
    /// <summary>
    /// A driver that talks to its device over TCP or a serial (COM) port.
    /// </summary>
    public class UnitPort : Unit
    {
        public class SetPorts
        {
            public enum enTypeConnect { Com, IP }
            public enTypeConnect TypeConnect = enTypeConnect.IP;
            public string IP = "";
            public string Port = "";
            // The serial port's name, e.g. /dev/ttyUSB0 or COM3.
            public string ComId = "";
        }

        // The exchange log: what was sent and what was received.
        public static class PortLogs
        {
            public static void Write(string Text) { Trace.WriteLine("> " + Text); }
            public static void Read(string Text) { Trace.WriteLine("< " + Text); }
        }

        public SetPorts SetPort = new SetPorts();
        public string AccessPassword = "";
        public string OperatorPasswor = "30";

        private TcpClient Tcp;
        private SerialPort Com;

        public UnitPort(SettDevice SettDr, int NumUnit) : base(SettDr, NumUnit)
        {
        }

        public bool IsPortOpen
        {
            get { return (Tcp != null && Tcp.Connected) || (Com != null && Com.IsOpen); }
        }

        /// <summary>
        /// Opens the port. Returns true only when this call opened it (false when it was open
        /// already, or when it could not be opened: then Error says why).
        /// </summary>
        public bool PortOpen()
        {
            if (IsPortOpen) return false;
            PortClose();
            try
            {
                if (SetPort.TypeConnect == SetPorts.enTypeConnect.IP)
                {
                    Tcp = new TcpClient();
                    if (!Tcp.ConnectAsync(SetPort.IP, int.Parse(SetPort.Port)).Wait(3000))
                        throw new TimeoutException("нет ответа от " + SetPort.IP + ":" + SetPort.Port);
                    Tcp.NoDelay = true;
                }
                else
                {
                    Com = new SerialPort(SetPort.ComId, 115200, Parity.None, 8, StopBits.One);
                    Com.Open();
                }
            }
            catch (Exception ex)
            {
                PortClose();
                Error = "Не удалось открыть порт: " + Global.GetInnerErrorMessage(ex);
                return false;
            }
            return true;
        }

        public void PortClose()
        {
            try { Tcp?.Close(); } catch { }
            try { Com?.Close(); } catch { }
            Tcp = null;
            Com = null;
        }

        // Drops whatever the device sent that nobody read.
        public void PortClearInput()
        {
            if (Com != null) { Com.DiscardInBuffer(); return; }
            if (Tcp == null) return;
            var Buf = new byte[256];
            while (Tcp.Available > 0)
                Tcp.Client.Receive(Buf, Math.Min(Buf.Length, Tcp.Available), SocketFlags.None);
        }

        public void PortWrite(byte[] Data)
        {
            if (Com != null)
                Com.Write(Data, 0, Data.Length);
            else if (Tcp != null)
                Tcp.Client.Send(Data);
            else
                throw new InvalidOperationException("Порт не открыт");
        }

        /// <summary>
        /// The next byte from the device, or -1 when none came within TimeOut milliseconds
        /// (or the device closed the connection).
        /// </summary>
        public int PortReadByte(int TimeOut)
        {
            if (Com != null)
            {
                Com.ReadTimeout = Math.Max(1, TimeOut);
                try { return Com.ReadByte(); }
                catch (TimeoutException) { return -1; }
            }
            if (Tcp == null) return -1;
            if (!Tcp.Client.Poll(Math.Max(1, TimeOut) * 1000, SelectMode.SelectRead)) return -1;
            var Buf = new byte[1];
            if (Tcp.Client.Receive(Buf) == 0)
            {
                PortClose();
                return -1;
            }
            return Buf[0];
        }
    }
}
