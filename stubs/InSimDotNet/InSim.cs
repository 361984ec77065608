// Replacement for the InSimDotNet library, which no registry serves: one TCP link to the host's
// InSim port that sends packets and calls the handlers bound to each packet type it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using InSimDotNet.Packets;

namespace InSimDotNet
{
    public class InSimSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Admin { get; set; }
        public string IName { get; set; }
        public int Interval { get; set; }
        public char Prefix { get; set; }
        public InSimFlags Flags { get; set; }
    }

    public class InSim
    {
        private NetworkStream stream;
        private readonly object sendLock = new object();
        private readonly Dictionary<Type, List<Action<InSim, Packet>>> handlers = new Dictionary<Type, List<Action<InSim, Packet>>>();

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Connects to Host:Port, sends the ISI (InSim version 10, with a ReqI so the host answers
        /// with its version) and starts reading packets on a background thread.
        /// </summary>
        public void Initialize(InSimSettings settings)
        {
            TcpClient client = new TcpClient();
            client.Connect(settings.Host, settings.Port);
            stream = client.GetStream();
            IsConnected = true;
            Send(new IS_ISI
            {
                ReqI = 1,
                InSimVer = 10,
                Flags = settings.Flags,
                Prefix = (byte)settings.Prefix,
                Interval = (ushort)settings.Interval,
                Admin = settings.Admin,
                IName = settings.IName,
            });
            new Thread(Receive) { IsBackground = true }.Start();
        }

        public void Bind<T>(Action<InSim, T> handler) where T : Packet
        {
            if (!handlers.TryGetValue(typeof(T), out List<Action<InSim, Packet>> list))
            {
                handlers[typeof(T)] = list = new List<Action<InSim, Packet>>();
            }
            list.Add((insim, packet) => handler(insim, (T)packet));
        }

        /// <summary>
        /// The main loop and the handlers both send, so each packet is written whole under a lock.
        /// </summary>
        public void Send(ISendable packet)
        {
            byte[] buffer = packet.GetBuffer();
            lock (sendLock)
            {
                stream.Write(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// A message or "/command" to the host: MST while it fits its 63 characters, else MSX.
        /// </summary>
        public void Send(string message)
        {
            if (Encoding.Latin1.GetByteCount(message) < 64) Send(new IS_MST { Msg = message });
            else Send(new IS_MSX { Msg = message });
        }

        /// <summary>
        /// A message to one connection.
        /// </summary>
        public void Send(byte ucid, string message)
        {
            Send(new IS_MTC { UCID = ucid, Text = message });
        }

        private void Receive()
        {
            try
            {
                byte[] data;
                while ((data = Packet.Receive(stream)) != null)
                {
                    Packet packet = Packet.Parse(data);
                    // The host's keep-alive wants the same answer.
                    if (packet is IS_TINY tiny && tiny.SubT == TinyType.TINY_NONE)
                    {
                        Send(new IS_TINY { SubT = TinyType.TINY_NONE });
                    }
                    if (packet != null && handlers.TryGetValue(packet.GetType(), out List<Action<InSim, Packet>> list))
                    {
                        foreach (Action<InSim, Packet> handler in list) handler(this, packet);
                    }
                }
            }
            catch (IOException) { }
            IsConnected = false;
        }
    }
}

namespace InSimDotNet.Helpers
{
    public static class MathHelper
    {
        /// <summary>
        /// 65536 length units are one metre.
        /// </summary>
        public static double LengthToMeters(double length)
        {
            return length / 65536.0;
        }

        public static double Distance(int x1, int y1, int z1, int x2, int y2, int z2)
        {
            double dx = (double)x1 - x2, dy = (double)y1 - y2, dz = (double)z1 - z2;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static double DegreesToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }
}
