// Stand-in for a serial cable with a device on its far end: socat makes a pty pair, the plug-in
// opens deviceport in place of a COM name, and the stand-in serves the other end like tcppeer.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace cynovia
{
    public class serialpair : IDisposable
    {
        private readonly Process m_socat;
        private readonly SerialPort m_port;
        private volatile bool m_exit = false;
        public readonly string deviceport;
        public readonly List<byte> received = new List<byte>();
        public Func<byte[], byte[]> reply;

        public serialpair(Func<byte[], byte[]> reply = null)
        {
            this.reply = reply;
            string folder = Path.Combine(Path.GetTempPath(), "serialpair" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            deviceport = Path.Combine(folder, "device");
            string peerport = Path.Combine(folder, "peer");
            m_socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + deviceport + " pty,raw,echo=0,link=" + peerport) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            for (int i = 0; i < 100 && !(File.Exists(deviceport) && File.Exists(peerport)); i++) Thread.Sleep(20);
            // On a pty the baud rate set here does not pace the bytes, unlike a real serial line.
            m_port = new SerialPort(peerport, 9600);
            m_port.Open();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public byte[] receivedbytes() { lock (received) return received.ToArray(); }

        /// <summary>
        /// 从设备端对面发送
        /// </summary>
        public void send(byte[] data) { m_port.Write(data, 0, data.Length); }

        private void serve()
        {
            byte[] buffer = new byte[4096];
            while (!m_exit)
            {
                try
                {
                    if (m_port.BytesToRead == 0) { Thread.Sleep(5); continue; }
                    int length = m_port.Read(buffer, 0, buffer.Length);
                    byte[] data = new byte[length];
                    Array.Copy(buffer, data, length);
                    lock (received) received.AddRange(data);
                    byte[] answer = reply == null ? null : reply(data);
                    if (answer != null && answer.Length > 0) send(answer);
                }
                catch (Exception) { if (!m_exit) Thread.Sleep(5); }
            }
        }

        public void Dispose()
        {
            m_exit = true;
            m_port.Close();
            try { m_socat.Kill(); } catch (InvalidOperationException) { }
        }
    }
}
