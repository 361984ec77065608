/*
 * Checks the program's start-up: the ISI it sends with the settings from config.ini, that a
 * failing log file does not stop it, and that it logs a fatal error and exits when no host
 * listens.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void ConnectsWithTheSettingsAndLogsTheHostVersion()
        {
            using (Session session = Session.Start(""))
            {
                // The Ncn request follows the ISI, so once it has arrived the ISI line is in the
                // printout.
                session.WaitFor(() => session.HostLines.Contains("< TINY SubT=Ncn ReqI=255"));

                string isi = session.HostLines.Single(line => line.StartsWith("< ISI"));
                Assert.Contains("Flags=ISF_MSO_COLS, ISF_MCI, ISF_CON, ISF_OBH, ISF_AXM_LOAD, ISF_AXM_EDIT InSimVer=10", isi);
                // Admin comes from pass=secret in config.ini, and the name in IName is 15
                // characters long.
                Assert.Contains("Admin=\"secret\" IName=\"LFS Layout Stre\"", isi);
                session.WaitFor(() => session.Log.Contains("LFS Version: 0.7F"));
            }
        }

        [Fact]
        public void GoesOnWhenTheLogFileCannotBeWritten()
        {
            // The log folder would stand under a file, so every write to the log file fails.
            using (Session session = Session.Start("", logDir: "config.ini/logs"))
            {
                session.WaitFor(() => session.HostLines.Contains("< TINY SubT=Rst ReqI=255"));
            }
        }

        [Fact]
        public void LogsFatalAndEndsWhenNothingListens()
        {
            using (Session session = new Session())
            {
                // No host is started, and FreePort gives a port with nothing listening, so the
                // connection must fail.
                session.StartProgram(Session.FreePort(), 3);

                Assert.True(session.Program.WaitForExit(30000));
                Assert.Contains("FATAL:   Unhandled exception occurred:", session.Log);
            }
        }
    }
}
