/*
 * Plays scripted host packets at the program and checks how it tracks connections and drivers,
 * teleports a car to a chosen spot, and logs reported events. It checks through the program's log
 * and the lines the host printed. Each test builds a script that begins with the two connections,
 * starts a Session at a chosen log level and waits until the last packet has been handled. It then
 * asserts on the log text or on host lines starting with "<", which are the packets the program
 * sent.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class HandlerTests
    {
        /// <summary>
        /// Connection 1 is named One and connection 2 Two; the UCIDs and names in each script refer
        /// back to these.
        /// </summary>
        private const string TwoConnections = "NCN UCID=1 UName=one PName=One\nNCN UCID=2 UName=two PName=Two\n";

        [Fact]
        public void KeepsConnectionsAndDrivers()
        {
            // The second NCN for UCID 1 updates the connection without a second welcome. NPL with
            // NumP=0 is logged as a join request and adds no driver 8, so the later PLL for PLID 8
            // finds nothing. CPR renames UCID 1's driver, so PLP for PLID 7 logs the new name and
            // then removes that driver, and the final MSO for PLID 7 finds nothing either.
            string script = TwoConnections +
                "NCN UCID=1 UName=one PName=One_Again\n" +
                "NPL PLID=7 UCID=1 NumP=1 PName=One Plate=AAA\n" +
                "NPL PLID=8 UCID=2 NumP=0 PName=Two\n" +
                "CPR UCID=1 PName=Renamed Plate=BBB\n" +
                "PLP PLID=7\nPLL PLID=8\nCNL UCID=2\nMSO PLID=7 Msg=gone\n";

            using (Session session = Session.Start(script, 4))
            {
                // MSO is the last packet, so its log line marks the whole script as handled.
                session.WaitFor(() => session.Log.Contains("Received message from"));
                // What the program sent before has reached the host's printout by then.
                System.Threading.Thread.Sleep(1000);
                string log = session.Log;

                // Single rather than Contains: UCID 1 must be welcomed once despite its second
                // NCN.
                Assert.Single(session.HostLines, line => line.StartsWith("< MTC UCID=1 Text=\"^7Welcome One^7!\""));
                Assert.Single(session.HostLines, line => line.StartsWith("< MTC UCID=2 Text=\"^7Welcome Two^7!\""));
                Assert.DoesNotContain(session.HostLines, line => line.Contains("Welcome One_Again"));
                Assert.Contains("Client after update: 1 | one | One_Again^8", log);
                Assert.Contains("Join request from (Not Found)", log);
                Assert.Contains("Player Renamed^8 entered pits.", log);
                Assert.Contains("Removing driver: Renamed", log);
                Assert.Contains("(Not Found)^8 leaves race...", log);
                Assert.Contains("Removing connection: Two^8 (two^8)", log);
                Assert.Contains("Received message from (Not Found): gone", log);
            }
        }

        [Fact]
        public void TeleportsTheCarOfTheConnectionThatPicksASpot()
        {
            // TOC hands PLID 5 from UCID 1 to UCID 2. The PMO_POSITION from UCID 1, which then
            // owns no car, must bring no JRR, while the one from UCID 2 resets car 5 at its spot.
            string script = TwoConnections +
                "NPL PLID=5 UCID=1 NumP=1 PName=One\n" +
                "TOC PLID=5 OldUCID=1 NewUCID=2\n" +
                "AXM UCID=1 PMOAction=PMO_POSITION Info.X=100 Info.Y=100\n" +
                "AXM UCID=2 PMOAction=PMO_POSITION Info.X=320 Info.Y=640 Info.Zbyte=8 Info.Heading=64\n" +
                "CNL UCID=1\n";

            using (Session session = Session.Start(script, 4))
            {
                // The connection removal logs the last packet; JRR is awaited as well because it
                // may reach the host printout later.
                session.WaitFor(() => session.Log.Contains("Removing connection: One^8 (one^8)") && session.HostLines.Any(line => line.StartsWith("< JRR")));

                string jrr = session.HostLines.Single(line => line.StartsWith("< JRR"));
                // X, Y, Zbyte and Heading are carried over unchanged from UCID 2's Info.
                Assert.Equal("< JRR PLID=5 UCID=2 JRRAction=JRR_RESET StartPos={X=320 Y=640 Zbyte=8 Flags=128 Index=0 Heading=64} ReqI=0", jrr);
            }
        }

        [Fact]
        public void LogsWhatTheHostReports()
        {
            // TINY_NONE comes last, so its line in the level 5 log marks every earlier packet as
            // logged.
            string script = TwoConnections +
                "NPL PLID=1 UCID=1 NumP=1 PName=One\nNPL PLID=2 UCID=2 NumP=1 PName=Two\n" +
                "ISM Host=Host HName=Server\n" +
                "AXI AXStart=1 NumCP=4 NumO=120 LName=track_layout\n" +
                "BTC ClickID=12\nBTT ClickID=13 Text=\"typed text\"\nBFN SubT=BFN_REQUEST UCID=2\n" +
                "RST Track=AS3\nMSO PLID=1 Msg=\"One : hello\"\n" +
                "CON SpClose=55 A.PLID=1 B.PLID=2\n" +
                "OBH PLID=2 SpClose=100 C.Speed=10 Index=20\n" +
                "UCO PLID=1 UCOAction=2 Time=1000 Info.Index=253 C.X=320 C.Y=160 C.Zbyte=8\n" +
                "TINY SubT=TINY_NONE\n";

            using (Session session = Session.Start(script, 5))
            {
                session.WaitFor(() => session.Log.Contains("subT=TINY_NONE"));
                string log = session.Log;

                Assert.Contains("DEBUG:   Host (Server) has joined.", log);
                Assert.Contains("Received AXI packet \"track_layout\" - cp: 4 o: 120 sp: 1", log);
                Assert.Contains("Clicked on BTN 12", log);
                Assert.Contains("Text received on BTT 13: \"typed text\"", log);
                Assert.Contains("User UCID 2 sends button request", log);
                Assert.Contains("Track name: AS3", log);
                Assert.Contains("Received message from One: One : hello", log);
                // SpClose 55 gives 5.5 m/s, one unit being a tenth of a metre per second.
                Assert.Contains("Car contact: 5.5 m/s One / Two", log);
                // SpClose 100 is 10 m/s and C.Speed 10 is 10 m/s, so both are shown as 36 km/h.
                Assert.Contains("Two Object hit: 20 impact: 36 km/h carspeed: 36 km/h", log);
                // The bracketed position is 320/16, 160/16 and 8/4, that is C.X, C.Y and C.Zbyte
                // turned into metres.
                Assert.Contains("TRACE:   One 2 1000 id=253 [20, 10, 2]", log);
                // The keep-alive is answered in kind.
                session.WaitFor(() => session.HostLines.Contains("< TINY SubT=TINY_NONE ReqI=0"));
            }
        }
    }
}
