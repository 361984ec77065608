/*
 * Runs the built program in a temporary folder with a written config.ini against a scripted host
 * process. Tests get the host's printed lines, the program's log files and the layout edits the
 * host received. Start writes both layout files and the script, launches the host and waits until
 * it prints its port. Only then does it write the config with that port and launch the program.
 * Both processes' output is collected on other threads under a lock, and Dispose kills both and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The built program run in a folder of its own with its config.ini, as the README runs it,
    /// against the stand-in host playing a script.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        public const string LogDir = "streamer-logs";
        /// <summary>
        /// Each session gets a fresh folder, and both processes run in it, so config.ini, the
        /// layouts and the log folder resolve there.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("streamer-").FullName;
        public Process Program;
        private Process host;
        private readonly List<string> hostLines = new List<string>();

        public static Session Start(string script, int logLevel = 3, (short X, short Y)[] staticLayout = null, (short X, short Y)[] dynamicLayout = null, string logDir = LogDir)
        {
            Session session = new Session();
            // Without a given layout, static.lyt holds one object at (0, 160) and dynamic.lyt one
            // at (320, 0).
            session.WriteLayout("static.lyt", staticLayout ?? new (short, short)[] { (0, 160) });
            session.WriteLayout("dynamic.lyt", dynamicLayout ?? new (short, short)[] { (320, 0) });
            File.WriteAllText(Path.Combine(session.Dir, "host.script"), script);
            session.host = session.Launch("Host.dll", session.hostLines, "0", "host.script");
            session.WaitFor(() => session.HostLines.Any(line => line.StartsWith("listening on")));
            // The port is the text after the first colon of the first host line, so that line must
            // be the listening line.
            session.StartProgram(int.Parse(session.HostLines[0].Split(':')[1]), logLevel, logDir);
            return session;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; it is released before returning, so nothing
            // listens there afterwards.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void StartProgram(int port, int logLevel, string logDir = LogDir)
        {
            File.WriteAllText(Path.Combine(Dir, "config.ini"),
                $"[Program]\nlogDir={logDir} ; not the default\nlogLevel={logLevel}\nperiod=100\n[Insim]\nport={port}\npass=secret\n");
            // The program's output goes to a list nothing reads; tests look at its log files
            // instead.
            Program = Launch("LFS_Layout_Streamer.dll", new List<string>());
        }

        public List<string> HostLines
        {
            // Returns a copy taken under the same lock the output handler uses, so tests can
            // enumerate it while lines keep arriving.
            get { lock (hostLines) return hostLines.ToList(); }
        }

        /// <summary>
        /// Shared for reading and writing, so the program's appends never fail while a test reads.
        /// </summary>
        public string Log
        {
            get
            {
                // This is always the default folder, even when the program was started with
                // another logDir, in which case an empty string comes back.
                string dir = Path.Combine(Dir, LogDir);
                if (!Directory.Exists(dir)) return "";
                // The files in the folder are joined in the order GetFiles returns them.
                return string.Concat(Directory.GetFiles(dir).Select(file =>
                {
                    using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                        return reader.ReadToEnd();
                }));
            }
        }

        /// <summary>
        /// The objects of each layout edit that the host received: the action and X, Y of each.
        /// </summary>
        public List<(string Action, HashSet<(int, int)> Objects)> Edits()
        {
            // An edit without coordinates, such as PMO_CLEAR_ALL, yields an empty set, and
            // repeated positions collapse into one entry.
            return HostLines.Where(line => line.StartsWith("< AXM")).Select(line => (
                Regex.Match(line, "PMOAction=(\\w+)").Groups[1].Value,
                Regex.Matches(line, "X=(-?\\d+) Y=(-?\\d+)")
                    .Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))).ToHashSet()
            )).ToList();
        }

        public void WaitFor(Func<bool> done, int seconds = 40)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                // The condition is checked before the clock; on timeout the assertion fails with
                // everything the host printed and the log so far.
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out; host printed:\n" + string.Join("\n", HostLines) + "\nlog:\n" + Log);
                Thread.Sleep(100);
            }
        }

        private Process Launch(string dll, List<string> lines, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            Process process = Process.Start(start);
            // Lines arrive on another thread, and the null that ends the stream is skipped.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        private void WriteLayout(string name, (short X, short Y)[] objects)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(Dir, name))))
            {
                // The header is the six characters, two fixed bytes, the object count as a ushort
                // and two zero bytes. Each object then takes eight bytes: X and Y as shorts
                // followed by four fixed bytes.
                writer.Write("LFSLYT".ToCharArray());
                writer.Write(new byte[] { 0, 252 });
                writer.Write((ushort)objects.Length);
                writer.Write(new byte[] { 0, 0 });
                foreach ((short x, short y) in objects)
                {
                    writer.Write(x);
                    writer.Write(y);
                    writer.Write(new byte[] { 8, 0, 20, 128 });
                }
            }
        }

        public void Dispose()
        {
            // Program stays null when StartProgram was never called, and host stays null when
            // Start was not used, hence the null checks. Kill(true) ends the whole process tree
            // before the folder is deleted.
            foreach (Process process in new[] { Program, host })
            {
                if (process != null && !process.HasExited) process.Kill(true);
                process?.WaitForExit();
            }
            Directory.Delete(Dir, true);
        }
    }
}
