/*
 * Runs the streamer as a console loop. It reads settings from config.ini with defaults, sets up
 * logging, binds and starts the InSim connection, and loads the two layout files. Each frame, the
 * loop services pings and connection state, and once InSim reports it is initialized, streams
 * objects around all current cars. Exit only sets a code and a flag, so the process ends once the
 * loop sees the flag after the current frame.
 */
using IniFile;
using System;
using System.Threading;

namespace LFS_Layout_Streamer
{
    class Program
    {
        public static string Name = "LFS Layout Streamer";
        public static string Version = "v0.2";
        public static bool keepAlive = false;

        public static IniFile.IniFile config = new IniFile.IniFile("config.ini", ";");

        /// <summary>
        /// Target frame length in milliseconds, from the period setting in the Program section with
        /// a default of 1000. quit and errCode are changed only through Exit.
        /// </summary>
        static int framePeriod = 0;
        static bool quit = false;
        static int errCode = 0;

        public static LYTStreamer streamer;

        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

            string currentTime = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

            string logDir = config.GetValue("Program", "logDir", "logs");
            // The bounds cover the whole int range, so any integer log level or period is accepted
            // as given.
            int logLevel = config.GetInteger("Program", "logLevel", 3, Int32.MinValue, Int32.MaxValue);
            framePeriod = config.GetInteger("Program", "period", 1000, Int32.MinValue, Int32.MaxValue);
            string layoutStatic = config.GetValue("Layout", "static", "static.lyt");
            string layoutDynamic = config.GetValue("Layout", "dynamic", "dynamic.lyt");

            Logger.Initialize(logDir, (Logger.LogLevel)logLevel);
            Logger.AddLogFile(logDir + "/" + Name + "_" + currentTime + ".log");
            Logger.LogInfo("------------ Starting " + Name + " " + Version + " ------------");

            // Bound first, so the host's first answer (its version) finds its handler.
            Insim.DoBinds();

            Insim.Initialize();

            streamer = new LYTStreamer(layoutStatic, layoutDynamic);

            while (!quit)
            {
                // An exception thrown during a frame is logged as a warning, and the loop
                // continues with the next frame.
                try
                {
                    Mainloop();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex.Message);
                }
            }

            Logger.LogInfo($"Exiting with errcode: {errCode}...");
            Environment.Exit(errCode);
        }

        static void Mainloop()
        {
            DateTime mainLoopStart = DateTime.Now;

            Insim.HandlePing();
            Insim.HandleState();

            if (Insim.IsInitialized())
            {
                streamer.Stream(Driver.GetAllCars());
            }

            // Sleeps for the rest of the frame: with a 1000 ms period and 120 ms of work it sleeps
            // 880 ms, and work longer than the period sleeps 0.
            int mainLoopTimeElapsed = (int)(DateTime.Now - mainLoopStart).TotalMilliseconds;
            Thread.Sleep(mainLoopTimeElapsed > framePeriod ? 0 : framePeriod - mainLoopTimeElapsed);
        }

        /// <summary>
        /// Logs the exception message as fatal and records -1 as the exit code through Exit.
        /// </summary>
        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)(e.ExceptionObject);
            Logger.LogFatal("Unhandled exception occurred: " + ex.Message);
            Exit(-1);
        }

        public static void Exit(int code)
        {
            errCode = code;
            quit = true;
        }
    }
}
