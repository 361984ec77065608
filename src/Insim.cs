/*
 * Wraps one static InSim client that connects to the game host, registers packet handlers from
 * InsimCallback and sends messages, commands and teleports. Initialize reads the address, port,
 * admin password and ping period from Program.config before connecting, and DoBinds attaches the
 * handlers. Each HandleState call advances a startup sequence by at most one step per 250 ms. The
 * sequence requests connections, players, cars, car info, results and track, clears the layout,
 * then waits for FinishInit or SetInitializationComplete. HandlePing separately sends periodic
 * pings and exits the program after more than three periods without RefreshPing.
 */
using InSimDotNet;
using InSimDotNet.Packets;
using System;

namespace LFS_Layout_Streamer
{
    internal class Insim
    {

        static public bool IsConnected {  get { return insim.IsConnected; } }
        static public void Send(ISendable packet)
        {
            insim.Send(packet);
        }
        static public void Send(string msg)
        {
            insim.Send(msg);
        }
        static public void SendTo(byte UCID, string msg)
        {
            insim.Send(UCID, msg);
        }

        static private InSim insim = new InSim();

        /// <summary>
        /// Order matters: HandleState casts the value to an index into its handler array, so each
        /// member up to SPAWN_STATIC_LAYOUT lines up with the handler at that position, and most
        /// steps move on with state++.
        /// </summary>
        public enum State
        {
            GET_CONNECTIONS,
            GET_PLAYERS,
            GET_CARS,
            GET_CAR_INFO,
            GET_RESULTS,
            GET_TRACK,
            CLEAR_LAYOUT,
            WAIT_FOR_RESPONSE,
            SPAWN_STATIC_LAYOUT,
            INITIALIZED
        }
        static private State state = State.GET_CONNECTIONS;

        /// <summary>
        /// Starts at DateTime's minimum value, so the first enabled HandlePing call sends a ping at
        /// once.
        /// </summary>
        static private DateTime timeLastPing = new DateTime();
        static private int pingPeriod;

        static private int INSIM_INIT_STEP_DELAY_MS = 250;
        /// <summary>
        /// Tick 0 lets the first HandleState call run a step immediately.
        /// </summary>
        static private DateTime LastStateHandled = new DateTime(0);

        /// <summary>
        /// Counts pings sent since the last RefreshPing and doubles as the ReqI of each ping
        /// packet.
        /// </summary>
        static private int noPingCounter = 0;

        /// <summary>
        /// Host, Port and Admin are replaced from config in Initialize. The flags enable the
        /// contact, multi-car info, layout edit and load, object hit and coloured message packets
        /// that DoBinds handles.
        /// </summary>
        static private InSimSettings settings = new InSimSettings()
        {
            IName = Program.Name,
            Admin = "",
            Host = "127.0.0.1",
            Port = 29999,
            Interval = 1000,
            Prefix = '!',
            Flags =
                InSimFlags.ISF_CON |
                InSimFlags.ISF_MCI |
                InSimFlags.ISF_AXM_EDIT |
                InSimFlags.ISF_AXM_LOAD |
                InSimFlags.ISF_OBH |
                InSimFlags.ISF_MSO_COLS
        };

        public static bool ProximityProtection = true;

        static public void Initialize()
        {
            // The bounds passed for port and ping span the whole int range.
            settings.Host = Program.config.GetValue("Insim", "addr", "127.0.0.1");
            settings.Port = Program.config.GetInteger("Insim", "port", 29999, int.MinValue, int.MaxValue);
            settings.Admin = Program.config.GetValue("Insim", "pass", "");
            pingPeriod = Program.config.GetInteger("Insim", "ping", 10, int.MinValue, int.MaxValue);


            Logger.LogInfo("Connecting to insim...");
            insim.Initialize(settings);
            // Reached only after insim.Initialize returns without throwing.
            Logger.LogInfo("Connected...");
        }

        static public void DoBinds()
        {
            // Each Bind routes one packet type to a static InsimCallback method; an unbound packet
            // type reaches no handler here.
            insim.Bind<IS_VER>(InsimCallback.InsimVersion);
            insim.Bind<IS_ISM>(InsimCallback.HostJoined);
            insim.Bind<IS_CNL>(InsimCallback.ConnectionLeaves);
            insim.Bind<IS_NCN>(InsimCallback.NewConnection);
            insim.Bind<IS_TOC>(InsimCallback.TakeOver);
            insim.Bind<IS_NPL>(InsimCallback.PlayerEntered);
            insim.Bind<IS_PLP>(InsimCallback.PlayerPits);
            insim.Bind<IS_PLL>(InsimCallback.PlayerLeavesRace);
            insim.Bind<IS_CPR>(InsimCallback.PlayerRenamed);
            insim.Bind<IS_MCI>(InsimCallback.MultiCarInfo);
            insim.Bind<IS_AXI>(InsimCallback.AutoXInfo);
            insim.Bind<IS_AXM>(InsimCallback.AutoXLayout);
            insim.Bind<IS_TINY>(InsimCallback.TinyPacket);
            insim.Bind<IS_BTC>(InsimCallback.ButtonClicked);
            insim.Bind<IS_BTT>(InsimCallback.ButtonInput);
            insim.Bind<IS_BFN>(InsimCallback.ButtonFnc);
            insim.Bind<IS_RST>(InsimCallback.RaceStarted);
            insim.Bind<IS_MSO>(InsimCallback.ProcessMessage);
            insim.Bind<IS_UCO>(InsimCallback.InsimCheckpoint);
            insim.Bind<IS_CON>(InsimCallback.CarContact);
            insim.Bind<IS_OBH>(InsimCallback.ObjectHit);
        }
        static public void HandlePing()
        {
            // With keepAlive off, neither pings nor the exit check run.
            if(!Program.keepAlive)
            {
                return;
            }

            DateTime now = DateTime.Now;
            if ((now - timeLastPing).TotalSeconds >= pingPeriod)
            {
                // With a ping period of 10, pings go out with counters 1, 2 and 3. If RefreshPing
                // has not reset the counter by the fourth elapsed period, it reaches 4 and
                // Program.Exit(-1) is called.
                if ((++noPingCounter) > 3)
                {
                    Logger.LogError(string.Format("No PING received for {0} seconds...", 3 * (pingPeriod - 1)));                    
                    Program.Exit(-1);
                }
                insim.Send(new IS_TINY { ReqI = (byte)noPingCounter, SubT = TinyType.Ping }); // Check if connection is alive
                timeLastPing = now;

                // The first ping after a reset is not logged; only the second and later ones are.
                if(noPingCounter > 1)
                {
                    Logger.LogTrace(string.Format("PING packet ({0}) sent...", noPingCounter));                    
                }
            }
        }

        static public void SendMOTD(byte UCID)
        {
            // Name is empty when the UCID is not in Connection.connections.
            string Name = Connection.GetName(UCID);

            insim.Send(UCID, "------------------------------");
            insim.Send(UCID, "^7Welcome " + Name + "^7!");
        }

        static private void GetConnections()
        {
            Logger.LogDebug("Packet sent: Get all connections");
            // Each request step sends one TINY with ReqI 255 and advances state without waiting
            // for a reply. Replies arrive through the bound callbacks while later steps proceed.
            insim.Send(new IS_TINY { ReqI = 255, SubT = TinyType.Ncn }); // All connections
            state++;
        }
        static private void GetPlayers()
        {
            Logger.LogDebug("Packet sent: Get all players");
            insim.Send(new IS_TINY { ReqI = 255, SubT = TinyType.Npl });
            state++;
        }
        static private void GetCars()
        {
            Logger.LogDebug("Packet sent: Get all cars");
            insim.Send(new IS_TINY { ReqI = 255, SubT = TinyType.Slc });
            state++;
        }
        static private void GetCarInfo()
        {
            Logger.LogDebug("Packet sent: Get all car info");
            insim.Send(new IS_TINY { ReqI = 255, SubT = TinyType.Mci });
            state++;
        }
        static private void GetResults()
        {
            Logger.LogDebug("Packet sent: Get all results");
            insim.Send(new IS_TINY { ReqI = 255, SubT = TinyType.Res });
            state++;
        }
        static private void GetTrack()
        {
            Logger.LogDebug("Packet sent: Get track info");
            insim.Send(new IS_TINY { ReqI = 255, SubT = TinyType.Rst });
            state++;
        }
        static private void ClearLayout()
        {
            // Waits before sending, so a fast answer from the host finds WAIT_FOR_RESPONSE.
            state++;
            // With state already advanced, HandleState runs the empty WaitForResponse from now on.
            // Only FinishInit or SetInitializationComplete moves it further.
            Send(new IS_AXM { PMOAction = ActionFlags.PMO_CLEAR_ALL, PMOFlags = 0 });
        }
        /// <summary>
        /// Runs once, after the host has confirmed the clear, and ends initialization.
        /// </summary>
        static private void SpawnStaticLayout()
        {
            // Spawning is left to Program.streamer. The following state++ reaches INITIALIZED,
            // after which HandleState stops calling handlers.
            Program.streamer.SpawnStaticLayout();
            state++;
        }
        /// <summary>
        /// Empty handler that fills the WAIT_FOR_RESPONSE slot and keeps the array index aligned
        /// with the enum.
        /// </summary>
        static private void WaitForResponse() { }
        static public void SetInitializationComplete()
        {
            // Jumps from WAIT_FOR_RESPONSE straight to INITIALIZED, so SpawnStaticLayout is
            // skipped on this path; in any other state the call does nothing.
            if(state == State.WAIT_FOR_RESPONSE)
            {
                Logger.LogInfo("AHPP Insim initialization complete");
                state = State.INITIALIZED;
            }
        }
        static public void RefreshPing()
        {
            if(noPingCounter > 1)
            {
                Logger.LogDebug("Received ping reply after previous break...");
            }
            // Resetting to 0 restarts the allowance of three unanswered pings in HandlePing.
            noPingCounter = 0;
        }
        static public void Teleport(byte ucid, short x, short y, byte z, byte heading, bool repair = true, bool autoZ = false)
        {
            if (autoZ)
            {
                // autoZ replaces the given z with 240.
                z = 240;
            }

            insim.Send(new IS_JRR()
            {
                ReqI = 0,
                JRRAction = repair ? JrrAction.JRR_RESET : JrrAction.JRR_RESET_NO_REPAIR,
                PLID = Driver.GetPLID(ucid),
                UCID = ucid,
                StartPos = { X = x, Y = y, Zbyte = z, Heading = heading, Flags = 0x80, Index = 0 }
            });
        }

        static public void HostMessage(string message)
        {
            insim.Send(new IS_MSX
            {
                Msg = message,
            });
            Logger.LogDebug(message);
        }      
        
        static private void HostCommand(string command)
        {
            // The leading slash makes the text a host command, and the same slashed text is
            // logged.
            insim.Send(new IS_MST
            {
                Msg = "/" + command,
            });
            Logger.LogDebug("/" + command);
        }

        static public void HandleState()
        {
            // Nine handlers for the nine states before INITIALIZED, rebuilt on each call.
            Action[] state_handlers = new Action[] {
                GetConnections,
                GetPlayers,
                GetCars,
                GetCarInfo,
                GetResults,
                GetTrack,
                ClearLayout,
                WaitForResponse,
                SpawnStaticLayout //last
            };

            DateTime now = DateTime.Now;
            if ((now - LastStateHandled).TotalMilliseconds >= INSIM_INIT_STEP_DELAY_MS)
            {
                LastStateHandled = now;
                // LastStateHandled is updated before this check. The check keeps INITIALIZED,
                // value 9, from indexing past the nine-entry array.
                if (IsInitialized()) return;
                state_handlers[(int)state]();
            }
        }
        static public bool IsInitialized()
        {
            return state >= State.INITIALIZED;
        }

        static public void FinishInit()
        {
            // Unlike SetInitializationComplete, this moves only one step, to SPAWN_STATIC_LAYOUT.
            // The next HandleState step then spawns the static layout and ends initialization.
            if(state == State.WAIT_FOR_RESPONSE)
            {
                state++;
            }
        }
    }
}
