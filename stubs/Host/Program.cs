// Stand-in for the racing game's host, not a rebuild of it: it listens on 127.0.0.1, takes one
// InSim connection, prints every packet it receives, answers the requests that the program relies
// on as a host does, and plays a script of the packets that a host reports.
// Usage: Host PORT SCRIPT (port 0 takes a free one; the first line printed names the port).
// Script lines: "wait MS", or a packet name and Field=value pairs (Info.X=... for a field of a
// part; "quoted text" for spaces); fields left out are zero, blank lines and # comments skipped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using InSimDotNet.Packets;

namespace InSimHost
{
    internal static class Program
    {
        private static readonly object sync = new object();
        private static NetworkStream stream;
        private static InSimFlags flags;
        private static int layoutObjects;

        // What the host holds, from its script: connections (itself as UCID 0), players, cars, race.
        private static readonly SortedDictionary<byte, IS_NCN> connections = new SortedDictionary<byte, IS_NCN>
        {
            [0] = new IS_NCN { UCID = 0, UName = "host", PName = "host" }
        };
        private static readonly SortedDictionary<byte, IS_NPL> players = new SortedDictionary<byte, IS_NPL>();
        private static readonly SortedDictionary<byte, CompCar> cars = new SortedDictionary<byte, CompCar>();
        private static IS_RST race = new IS_RST { Track = "BL1" };

        private static void Main(string[] args)
        {
            string[] script = File.ReadAllLines(args[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
            stream = listener.AcceptTcpClient().GetStream();
            Console.WriteLine("connected");
            try
            {
                byte[] data;
                while ((data = Packet.Receive(stream)) != null)
                {
                    Packet packet = Packet.Parse(data);
                    lock (sync)
                    {
                        Console.WriteLine("< " + (packet == null ? $"packet of type {data[1]}" : Describe(packet)));
                        Answer(packet, script);
                    }
                }
            }
            catch (IOException) { }
            Console.WriteLine("disconnected");
        }

        private static void Answer(Packet packet, string[] script)
        {
            switch (packet)
            {
                case IS_ISI isi:
                    // Of these flags only ISF_AXM_EDIT is used here: scripted packets go out
                    // whatever the flags, and no MCI is sent every Interval, as the game's host
                    // does when ISF_MCI is set.
                    flags = isi.Flags;
                    // The version and InSim version are fixed here, whereas the game's host
                    // reports its own.
                    if (isi.ReqI != 0) Send(new IS_VER { ReqI = isi.ReqI, Version = "0.7F", InSimVer = 10 });
                    new Thread(() => Play(script)) { IsBackground = true }.Start();
                    break;
                case IS_TINY tiny:
                    // Other requests, such as for versions, results or connection info, get no
                    // reply here, whereas the game's host answers them.
                    IEnumerable<Packet> replies = tiny.SubT switch
                    {
                        TinyType.Ping => new[] { new IS_TINY { SubT = TinyType.TINY_REPLY } },
                        TinyType.Ncn => connections.Values,
                        TinyType.Npl => players.Values,
                        TinyType.Mci when cars.Count > 0 => new[] { new IS_MCI { Info = cars.Values.Take(16).ToList() } },
                        TinyType.Rst => new[] { race },
                        _ => Array.Empty<Packet>(),
                    };
                    foreach (Packet reply in replies)
                    {
                        reply.ReqI = tiny.ReqI;
                        Send(reply);
                    }
                    break;
                case IS_AXM axm:
                    // Only the count of objects is kept, not the objects; the game's host places
                    // them on the track.
                    if (axm.PMOAction == ActionFlags.PMO_CLEAR_ALL) layoutObjects = 0;
                    if (axm.PMOAction == ActionFlags.PMO_ADD_OBJECTS) layoutObjects += axm.NumO;
                    if (axm.PMOAction == ActionFlags.PMO_DEL_OBJECTS) layoutObjects -= axm.NumO;
                    Console.WriteLine($"layout holds {layoutObjects} objects");
                    // Layout edits are reported back.
                    if ((flags & InSimFlags.ISF_AXM_EDIT) != 0) Send(axm);
                    // Packets of other types, such as messages, commands or JRR resets, are only
                    // printed, where the game's host acts on them.
                    break;
            }
        }

        private static void Play(string[] script)
        {
            foreach (string scriptLine in script)
            {
                string line = scriptLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("wait "))
                {
                    Thread.Sleep(int.Parse(line.Substring(5)));
                    continue;
                }
                Packet packet = Parse(line);
                lock (sync)
                {
                    Hold(packet);
                    Send(packet);
                }
            }
            Console.WriteLine("script done");
        }

        /// <summary>
        /// Keeps what the host answers requests with.
        /// </summary>
        private static void Hold(Packet packet)
        {
            switch (packet)
            {
                case IS_NCN ncn: connections[ncn.UCID] = ncn; break;
                case IS_CNL cnl: connections.Remove(cnl.UCID); break;
                case IS_NPL npl when npl.NumP > 0: players[npl.PLID] = npl; break;
                case IS_PLL pll: players.Remove(pll.PLID); cars.Remove(pll.PLID); break;
                case IS_MCI mci: foreach (CompCar car in mci.Info) cars[car.PLID] = car; break;
                case IS_RST rst: race = rst; break;
            }
        }

        private static Packet Parse(string line)
        {
            string name = line.Split(' ')[0];
            Type type = typeof(Packet).Assembly.GetType("InSimDotNet.Packets.IS_" + name.ToUpperInvariant())
                ?? throw new FormatException("Unknown packet: " + name);
            object packet = Activator.CreateInstance(type);
            foreach (Match field in Regex.Matches(line.Substring(name.Length), "([\\w.]+)=(\"[^\"]*\"|\\S*)"))
            {
                Set(packet, field.Groups[1].Value.Split('.'), field.Groups[2].Value.Trim('"'));
            }
            return (Packet)packet;
        }

        /// <summary>
        /// Sets the field that path names; a list gets its first element made and set.
        /// </summary>
        private static void Set(object target, string[] path, string value)
        {
            FieldInfo field = target.GetType().GetField(path[0])
                ?? throw new FormatException($"No field {path[0]} in {target.GetType().Name}");
            object part = field.GetValue(target);
            if (path.Length == 1)
            {
                Type fieldType = field.FieldType;
                field.SetValue(target, fieldType.IsEnum ? Enum.Parse(fieldType, value) : Convert.ChangeType(value, fieldType, CultureInfo.InvariantCulture));
                return;
            }
            if (part is IList list)
            {
                if (list.Count == 0) list.Add(Activator.CreateInstance(field.FieldType.GetGenericArguments()[0]));
                part = list[0];
            }
            else if (part == null)
            {
                field.SetValue(target, part = Activator.CreateInstance(field.FieldType));
            }
            Set(part, path[1..], value);
        }

        private static void Send(Packet packet)
        {
            Console.WriteLine("> " + Describe(packet));
            byte[] buffer = packet.GetBuffer();
            stream.Write(buffer, 0, buffer.Length);
        }

        private static string Describe(object value)
        {
            if (value is IList list) return "[" + string.Join(", ", list.Cast<object>().Select(Describe)) + "]";
            if (value is string text) return "\"" + text + "\"";
            if (!(value is IMapped)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            string fields = string.Join(" ", value.GetType().GetFields().Select(f => f.Name + "=" + Describe(f.GetValue(value))));
            return value is Packet ? value.GetType().Name.Substring(3) + " " + fields : "{" + fields + "}";
        }
    }
}
