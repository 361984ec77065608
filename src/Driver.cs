/*
 * Tracks drivers in the race in a shared static list, each joining a connection UCID with a player
 * PLID, setup values and the latest CompCar position record. X, Y, Z and Speed fall back to 0
 * until SetCarStatus supplies a record. The spatial queries GetDistance, GetNearestDrivers and
 * GetNearestDriver read those values after a Get lookup by PLID. Name lookups bridge from PLID to
 * UCID and then into Connection.connections. MoveToStart takes a start slot from LFSLayout.current
 * and hands its coordinates to Insim.Teleport.
 */
using InSimDotNet.Helpers;
using InSimDotNet.Packets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LFS_Layout_Streamer
{
    public class Driver
    {
        /// <summary>
        /// Null until SetCarStatus is called; GetCarStatus reports that case by returning false.
        /// </summary>
        private CompCar carStatus;
        public byte UCID;
        public byte PLID;
        public Tyres Tyres;
        public byte Fuel;
        public byte IntakeRes;
        public byte AddedMass;
        public string Plate;
        public string CName;
        public string PName;
        public bool inPits = true;

        DateTime timeLastProximityProtectionPit = new DateTime();

        public static List<Driver> drivers = new List<Driver>();

        /// <summary>
        /// A driver without a status record reads as 0 on every axis, so distance code places it at
        /// the origin instead of skipping it.
        /// </summary>
        public int X { get { return (carStatus == null)?0:carStatus.X; } }
        public int Y { get { return (carStatus == null) ? 0 : carStatus.Y; } }
        public int Z { get { return (carStatus == null) ? 0 : carStatus.Z; } }
        public int Speed { get { return (carStatus == null) ? 0 : carStatus.Speed; } }

        public Driver(byte ucid, byte plid, Tyres tyres, byte fuel, byte intakeRes, byte addedMass, string plate, string cName, string pName, bool inPits)
        {
            UCID = ucid;
            PLID = plid;
            Tyres = tyres;
            Fuel = fuel;
            IntakeRes = intakeRes;
            AddedMass = addedMass;
            Plate = plate;
            CName = cName;
            PName = pName;
            this.inPits = inPits;
        }

        /// <summary>
        /// Adds one entry per driver in list order, including null for drivers whose status has not
        /// been set, so callers have to check each element.
        /// </summary>
        public static List<CompCar> GetAllCars()
        {
            List<CompCar> carStats = new List<CompCar>();
            foreach (Driver driver in drivers)
            {
                carStats.Add(driver.carStatus);
            }
            return carStats;
        }
        public void SetCarStatus(CompCar status)
        {
            carStatus = status;
        }
        public bool GetCarStatus(out CompCar status)
        {
            status = carStatus;
            return (carStatus != null);
        }
        /// <summary>
        /// Copies the private fields too, so an instance already in drivers can be refreshed in
        /// place without replacing the list entry.
        /// </summary>
        public void CopyFrom(Driver other)
        {
            carStatus = other.carStatus;
            UCID = other.UCID;
            PLID = other.PLID;
            Tyres = other.Tyres;
            Fuel = other.Fuel;
            IntakeRes = other.IntakeRes;
            AddedMass = other.AddedMass;
            Plate = other.Plate;
            CName = other.CName;
            PName = other.PName;
            inPits = other.inPits;
            timeLastProximityProtectionPit = other.timeLastProximityProtectionPit;
        }
        /// <summary>
        /// One wheel with a compound ordered below TYRE_ROAD_SUPER is enough for true; the test
        /// depends on the numeric order of the TyreCompound values.
        /// </summary>
        public bool HasSlicks()
        {
            if (Tyres.FrontLeft < TyreCompound.TYRE_ROAD_SUPER) return true;
            if (Tyres.FrontRight < TyreCompound.TYRE_ROAD_SUPER) return true;
            if (Tyres.RearLeft < TyreCompound.TYRE_ROAD_SUPER) return true;
            if (Tyres.RearRight < TyreCompound.TYRE_ROAD_SUPER) return true;
            return false;
        }
        public static double GetDistance(Driver a, Driver b)
        {
            // Comparing a driver with itself gives positive infinity, which sorts it last in any
            // nearest-first ordering.
            if (a == b) return double.PositiveInfinity;
            return MathHelper.LengthToMeters(MathHelper.Distance(a.X, a.Y, a.Z, b.X, b.Y, b.Z));
        }
        public static bool GetNearestDrivers(byte PLID, int n, out List<Driver> drivers)
        {
            drivers = null;

            Driver foundDriver = null;
            if (Get(PLID, out foundDriver))
            {
                // Works on a copy, so removing the source driver leaves Driver.drivers untouched.
                // Drivers without a status count as standing at 0,0,0. OrderBy keeps list order on
                // ties, and Take(n) returns fewer than n when the list is short and none when n is
                // 0 or less.
                List<Driver> driversInRace = Driver.drivers.ToList();
                driversInRace.Remove(foundDriver);
                drivers = driversInRace.OrderBy(nd => GetDistance(foundDriver, nd)).Take(n).ToList();
                return true;
            }
            return false;
        }
        public static bool GetNearestDriver(byte PLID, double maxDistance, out Driver driver)
        {
            double shortestDistance = 0;
            Driver closestDriver = null;
            bool foundDriver = false;

            Driver fromDriver = null;
            // Returns false both when the PLID is unknown and when that car has no status record
            // yet.
            if (Get(PLID, out fromDriver) && fromDriver.carStatus != null)
            {

                Logger.LogDebug("Looking for nearest driver from " + fromDriver.PName);
                foreach (Driver otherDriver in drivers)
                {
                    // Unlike GetNearestDrivers, this skips any driver without a status record
                    // instead of treating it as standing at the origin.
                    if (otherDriver.PLID == PLID || otherDriver.carStatus == null) continue;
                    double distance = MathHelper.LengthToMeters(MathHelper.Distance(fromDriver.X, fromDriver.Y, fromDriver.Z, otherDriver.X, otherDriver.Y, otherDriver.Z));
                    // The bound is strict, so a driver exactly maxDistance away is excluded.
                    if (distance < maxDistance)
                    {
                        Logger.LogDebug(string.Format("{0} is {1} m away", otherDriver.PName, distance));
                        // Only a strictly shorter distance replaces the current pick: with
                        // distances 30, 12 and 12 and a maxDistance of 20, the first 12 m driver
                        // in list order wins.
                        if (!foundDriver || distance < shortestDistance)
                        {
                            foundDriver = true;
                            shortestDistance = distance;
                            closestDriver = otherDriver;
                        }
                    }
                }
                if (foundDriver)
                {
                    driver = closestDriver;
                    return true;
                }
            }
            driver = null;
            return false;
        }
        /// <summary>
        /// Returns 0 when no driver has the PLID, the same value as a real UCID of 0.
        /// </summary>
        public static byte GetUCID(byte PLID)
        {
            foreach (Driver driver in drivers)
            {
                if (driver.PLID == PLID) return driver.UCID;
            }
            return 0;
        }
        public static byte GetPLID(byte UCID)
        {
            foreach (Driver driver in drivers)
            {
                if (driver.UCID == UCID) return driver.PLID;
            }
            return 0;
        }
        /// <summary>
        /// Returns the connection's Name, not the driver's PName, and the text (Not Found) when
        /// either lookup fails.
        /// </summary>
        public static string GetName(byte PLID)
        {
            Driver driver = drivers.Find(d => d.PLID == PLID);
            if(driver != null)
            {
                Connection c = Connection.connections.Find(conn => conn.UCID == driver.UCID);
                if (c != null)
                {
                    return c.Name;
                }
            }
            return "(Not Found)";
        }
        /// <summary>
        /// For an unknown PLID, GetUCID gives 0, so this returns the name of whichever connection
        /// has UCID 0, or an empty string if there is none.
        /// </summary>
        public static string GetUName(byte PLID)
        {
            byte ucid = GetUCID(PLID);
            return Connection.GetUName(ucid);
        }

        public static void Add(Driver driver)
        {
            drivers.Add(driver);
        }
        public void Remove()
        {
            Logger.LogDebug("Removing driver: " + PName);
            drivers.Remove(this);
        }

        public static bool Get(byte PLID, out Driver driver)
        {
            driver = drivers.Find(d => d.PLID == PLID);
            return (driver != null);
        }

        public void CheckBattleProtection()
        {
            if (Insim.ProximityProtection)
            {
            }
        }

        public static void HandleAll()
        {
            foreach (Driver driver in drivers)
            {
            }
        }
        public void MoveToStart(int position, bool pitlane = false)
        {
            // position is zero-based: with two start positions, position 1 passes, while position
            // 2 is rejected because 3 > 2.
            if ((position + 1) > LFSLayout.current.startPositions.Count())
            {
                Insim.Send("Layout has not enough starting positions. Load correct layout with at least 2 start positions!");
                return;
            }
            Position start = LFSLayout.current.startPositions[position];
            Logger.LogDebug(string.Format("Moving {0}^8 to position pos:{1} - [{2}, {3}, {4}].", PName, (position + 1), start.x, start.y, start.z));
            // pitlane is passed as Teleport's repair argument, so true selects JRR_RESET; autoZ is
            // false, so start.z is used as given.
            Insim.Teleport(UCID, start.x, start.y, start.z, start.heading, pitlane, false);
        }
    }
}
