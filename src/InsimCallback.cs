/*
 * Static handlers for incoming InSim packets. Connection and player packets keep the shared
 * Connection and Driver registries in step: connections are added or refreshed by UCID, and
 * players are added, refreshed, renamed, handed over or removed by PLID. Each car update is passed
 * to the matching driver. Layout packets end the initial layout load on a clear-all, and turn a
 * single-object position packet into a teleport for a connection that has a car. Apart from a ping
 * refresh on a tiny reply, the rest only log, converting packet units for display.
 */
using System;
using InSimDotNet;
using InSimDotNet.Packets;
using InSimDotNet.Helpers;
using static LFS_Layout_Streamer.LFSLayout;

namespace LFS_Layout_Streamer
{
    internal class InsimCallback
    {
        public static void InsimVersion(InSim insim, IS_VER ver)
        {
            Logger.LogInfo($"LFS Version: {ver.Version}");
            Logger.LogInfo($"Insim Version: {ver.InSimVer}");
        }

        public static void HostJoined(InSim insim, IS_ISM ism)
        {
            // Only HostType.Host is labelled "Host"; any other value logs as "Guest".
            string hostType = ism.Host == HostType.Host ? "Host" : "Guest";
            Logger.LogDebug($"{hostType} ({ism.HName}) has joined.");
        }

        public static void NewConnection(InSim insim, IS_NCN ncn)
        {
            // The record is built first so it can either refresh an existing entry or be added as
            // a new one.
            Connection new_connection = new Connection()
            {
                UCID = ncn.UCID,
                UName = ncn.UName,
                Name = ncn.PName,
                IsRemote = ncn.Remote,
                IsAdmin = ncn.Admin,
            };

            // A UCID that is already known is refreshed in place and gets no welcome message; only
            // a UCID seen for the first time is added and sent the MOTD.
            if (Connection.Get(ncn.UCID, out Connection client))
            {
                Logger.LogDebug($"Client before update: {client}");
                client.UpdateFrom(new_connection);
                Logger.LogDebug($"Client after update: {client}");
            }
            else
            {
                Logger.LogDebug($"Client connected: {new_connection}");
                Connection.Add(new_connection);
                Insim.SendMOTD(ncn.UCID);
            }
        }

        public static void ConnectionLeaves(InSim insim, IS_CNL cnl)
        {
            // A leave for a UCID that was never recorded is ignored.
            if (Connection.Get(cnl.UCID, out Connection client))
            {
                Logger.LogDebug($"Client cisconnected: {client}");
                client.Remove();
            }
        }

        public static void TakeOver(InSim insim, IS_TOC toc)
        {
            Logger.LogInfo($"{toc.NewUCID} is taking over {toc.OldUCID} (player: {toc.PLID} {Driver.GetUName(toc.PLID)}");

            // The car passes to the new connection; both connections keep their own UCID, and the
            // driver keeps its PLID, so lookups by PLID still find it after the swap.
            if (Driver.Get(toc.PLID, out Driver driver))
            {
                driver.UCID = toc.NewUCID;
            }
        }

        public static void PlayerEntered(InSim insim, IS_NPL npl)
        {
            // A player count of zero marks a join request rather than a car on track, so nothing
            // is stored for it.
            if (npl.NumP == 0)
            {
                Logger.LogDebug("Join request from " + Driver.GetName(npl.PLID));
                return;
            }

            Driver new_driver = new Driver(npl.UCID, npl.PLID, npl.Tyres, npl.Fuel, npl.H_TRes, npl.H_Mass, npl.Plate, npl.CName, npl.PName, false);

            // A driver is only recorded when its connection is already known. A known PLID is
            // refreshed with CopyFrom, and the connection's name is only synced when the driver is
            // new.
            if (Connection.Get(npl.UCID, out Connection client))
            {
                if (Driver.Get(npl.PLID, out Driver driver))
                {
                    driver.CopyFrom(new_driver);
                }
                else
                {
                    Driver.Add(new_driver);

                    if (client.Name != npl.PName)
                    {
                        client.Name = npl.PName;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by the pit and leave handlers so that both remove the driver the same way.
        /// </summary>
        public static void PlayerLeaves(Driver driver)
        {
            driver.Remove();
        }

        public static void PlayerPits(InSim insim, IS_PLP plp)
        {
            Logger.LogInfo("Player " + Driver.GetName(plp.PLID) + "^8 entered pits.");

            // Setting inPits before removal is the only difference from leaving the race.
            if (Driver.Get(plp.PLID, out Driver driver))
            {
                driver.inPits = true;
                PlayerLeaves(driver);
            }
        }

        public static void PlayerLeavesRace(InSim insim, IS_PLL pll)
        {
            Logger.LogInfo(Driver.GetName(pll.PLID) + "^8 leaves race...");

            if (Driver.Get(pll.PLID, out Driver driver))
            {
                PlayerLeaves(driver);
            }
        }

        public static void PlayerRenamed(InSim insim, IS_CPR cpr)
        {
            // Looks the connection up directly by UCID; a rename for an unknown UCID leaves the
            // connections unchanged.
            Connection client = Connection.connections.Find(c => c.UCID == cpr.UCID);

            if (client != null)
            {
                client.Name = cpr.PName;
            }

            // Check if there's a matching driver
            Driver driver = Driver.drivers.Find(d => d.UCID == cpr.UCID);
            // List.Find returns only the first driver with this UCID, so only that driver gets the
            // new plate and name.
            if (driver != null)
            {
                driver.Plate = cpr.Plate;
                driver.PName = cpr.PName;
            }
        }

        public static void TinyPacket(InSim insim, IS_TINY tiny)
        {
            Logger.LogTrace($"Received IS_TINY: subT={tiny.SubT} reqI={tiny.ReqI}");
            // Only TINY_REPLY counts as a ping answer; every other subtype is just traced.
            if (tiny.SubT == TinyType.TINY_REPLY)
            {
                Insim.RefreshPing();
            }
        }

        public static void MultiCarInfo(InSim insim, IS_MCI mci)
        {
            foreach (CompCar car in mci.Info)
            {
                // Cars whose PLID has no driver are skipped. For a known driver, the status from
                // this packet is stored before the battle protection check runs.
                if (Driver.Get(car.PLID, out Driver driver))
                {
                    driver.SetCarStatus(car);
                    driver.CheckBattleProtection();
                }
            }
        }

        public static void AutoXLayout(InSim insim, IS_AXM axm)
        {
            Logger.LogDebug($"Received AXM packet {axm.PMOAction} - f: {axm.PMOFlags} o: {axm.NumO}");
            // A clear-all action is what triggers FinishInit.
            if (axm.PMOAction == ActionFlags.PMO_CLEAR_ALL)
            {
                Insim.FinishInit();
            }

            if (axm.PMOAction == ActionFlags.PMO_POSITION)
            {
                ObjectInfo obj = axm.Info[0];
                Position pos = new Position(obj.X, obj.Y, obj.Zbyte, obj.Heading);

                // The teleport needs a known sending connection and exactly one object in the
                // packet.
                if (Connection.Get(axm.UCID, out Connection client) && axm.NumO == 1)
                {
                    // Coordinates are logged as X/16, Y/16 and Zbyte/4; for example, X 1600 shows
                    // as 100.
                    Logger.LogDebug($"TP to position [{obj.X / 16.0}, {obj.Y / 16.0}, {obj.Zbyte / 4.0}]");
                    // The teleport is skipped when GetPLID gives 0 for this connection.
                    if (Driver.GetPLID(axm.UCID) != 0)
                    {
                        Insim.Teleport(axm.UCID, obj.X, obj.Y, obj.Zbyte, obj.Heading);
                    }
                }
            }
        }

        public static void AutoXInfo(InSim insim, IS_AXI axi)
        {
             Logger.LogDebug($"Received AXI packet \"{axi.LName}\" - cp: {axi.NumCP} o: {axi.NumO} sp: {axi.AXStart}");
        }
        

        public static void ButtonClicked(InSim insim, IS_BTC btc)
        {
            Logger.LogDebug($"Clicked on BTN {btc.ClickID}");
        }

        public static void ButtonInput(InSim insim, IS_BTT btt)
        {
            Logger.LogDebug($"Text received on BTT {btt.ClickID}: \"{btt.Text}\"");
        }

        public static void ButtonFnc(InSim insim, IS_BFN bfn)
        {
            if (bfn.SubT == ButtonFunction.BFN_REQUEST)
            {
                Logger.LogDebug($"User UCID {bfn.UCID} sends button request");
            }
        }

        public static void RaceStarted(InSim insim, IS_RST rst)
        {
            Logger.LogDebug("IS_RST received - start race");
            Logger.LogDebug("Track name: " + rst.Track);
        }

        public static void InsimCheckpoint(InSim insim, IS_UCO uco)
        {
            Logger.LogTrace($"{Driver.GetName(uco.PLID)} {uco.UCOAction} {uco.Time} id={uco.Info.Index} [{uco.C.X / 16.0}, {uco.C.Y / 16.0}, {uco.C.Zbyte / 4.0}]");
        }

        public static void CarContact(InSim insim, IS_CON con)
        {
            // SpClose is divided by 10 for the m/s figure shown; for example, 55 logs as 5.5.
            Logger.LogDebug($"Car contact: {con.SpClose / 10.0} m/s {Driver.GetName(con.A.PLID)} / {Driver.GetName(con.B.PLID)}");
        }

        public static void ObjectHit(InSim insim, IS_OBH obh)
        {
            // Only the low 12 bits of SpClose are kept and scaled by 0.36, and car speed is scaled
            // by 3.6. For example, a masked value of 100 logs as 36 km/h.
            Logger.LogDebug($"{Driver.GetName(obh.PLID)} Object hit: {obh.Index} impact: {(obh.SpClose & 0b00001111_11111111)*0.36} km/h carspeed: {obh.C.Speed*3.6} km/h");
        }

        public static void ProcessMessage(InSim insim, IS_MSO mso)
        {
            Logger.LogDebug("Received message from " + Driver.GetName(mso.PLID) + ": " + mso.Msg);
        }
    }
}
