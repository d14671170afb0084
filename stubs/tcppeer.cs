// Stand-in for a device on the far end of a TCP link (echo server, sensor that pushes frames,
// motor that acknowledges steps, Modbus slave): listens on a free loopback port, records what
// each client sends, answers through reply and pushes push every pushinterval ms.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace cynovia
{
    public class tcppeer : IDisposable
    {
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Socket> m_clients = new List<Socket>();
        private volatile bool m_exit = false;
        /// <summary>
        /// 收到的字节，按到达顺序
        /// </summary>
        public readonly List<byte> received = new List<byte>();
        /// <summary>
        /// 对每次收到的数据的回复，null为不回复
        /// </summary>
        public Func<byte[], byte[]> reply;
        public volatile byte[] push;
        /// <summary>
        /// 已断开的客户端数
        /// </summary>
        public volatile int disconnects = 0;
        public int pushinterval = 50;
        public int port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

        public tcppeer(Func<byte[], byte[]> reply = null, byte[] push = null)
        {
            this.reply = reply;
            this.push = push;
            m_listener.Start();
            new Thread(accept) { IsBackground = true }.Start();
            new Thread(pushing) { IsBackground = true }.Start();
        }

        public static tcppeer echo() { return new tcppeer(data => data); }

        public byte[] receivedbytes() { lock (received) return received.ToArray(); }

        public void clear() { lock (received) received.Clear(); }

        private void accept()
        {
            try
            {
                while (!m_exit)
                {
                    Socket client = m_listener.AcceptSocket();
                    lock (m_clients) m_clients.Add(client);
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
        }

        private void serve(Socket client)
        {
            byte[] buffer = new byte[65536];
            try
            {
                int length;
                while (!m_exit && (length = client.Receive(buffer)) > 0)
                {
                    byte[] data = new byte[length];
                    Array.Copy(buffer, data, length);
                    lock (received) received.AddRange(data);
                    byte[] answer = reply == null ? null : reply(data);
                    if (answer != null && answer.Length > 0) client.Send(answer);
                }
                if (!m_exit) disconnects++;
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void pushing()
        {
            while (!m_exit)
            {
                byte[] data = push;
                if (data != null)
                {
                    lock (m_clients)
                        foreach (Socket client in m_clients)
                            try { client.Send(data); } catch (SocketException) { } catch (ObjectDisposedException) { }
                }
                Thread.Sleep(pushinterval);
            }
        }

        public void Dispose()
        {
            m_exit = true;
            m_listener.Stop();
            lock (m_clients) foreach (Socket client in m_clients) client.Close();
        }
    }
}
