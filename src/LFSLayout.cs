/*
 * Holds the layout being edited in static state shared across the program. That state is a current
 * LFSLayout with a name, start positions and hazard positions, plus a list of layout objects and
 * the last object acted on. Position packs a coordinate and a byte heading, and converts degrees
 * and doubles into those fields. Each edit of the last object sends a delete packet for it, then
 * an add packet for its changed copy. Objects with certain indexes become hazard positions, which
 * SpawnHazards later fills with random compositions loaded from .lyt files.
 */
using InSimDotNet.Helpers;
using InSimDotNet.Packets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LFS_Layout_Streamer
{
    /// <summary>
    /// Fields are in packet units: x and y as Int16, z and heading as single bytes.
    /// </summary>
    public struct Position
    {
        public Int16 x;
        public Int16 y;
        public byte z;
        public byte heading;

        /// <summary>
        /// Takes the remainder mod 360 and shifts it once by 360 when it is below -180 or at least
        /// 178.6; for example, 270 becomes -90 and -200 becomes 160.
        /// </summary>
        public static double NormalizeAngle(double angleDegrees)
        {
            angleDegrees %= 360;

            if (angleDegrees < -180)
            {
                angleDegrees += 360;
            }
            else if (angleDegrees >= 178.6)
            {
                angleDegrees -= 360;
            }

            return angleDegrees;
        }

        private static double MapToByteRange(double angleDegrees)
        {
            double originalMin = -180;
            double originalMax = 180;
            double targetRange = 256;

            // Linear map from [-180, 180] onto [0, 256]: -180 gives 0, 0 gives 128 and 90 gives
            // 192.
            return ((angleDegrees - originalMin) / (originalMax - originalMin)) * targetRange;
        }

        /// <summary>
        /// Normalizes, then rounds into a byte. For example, 0 degrees gives heading 128, and 270
        /// becomes -90 and then 64.
        /// </summary>
        public static byte HeadingToByte(double heading)
        {
            heading = NormalizeAngle(heading);
            return (byte)Math.Round(MapToByteRange(heading));
        }

        public static Int16 CoordToShort(double value)
        {
            // Rounds, then clamps into Int16 instead of wrapping. For example, 40000 returns
            // 32767, and -2.5 rounds to even, giving -2.
            double rounded = Math.Round(value);

            if (rounded > Int16.MaxValue)
            {
                return Int16.MaxValue;
            }

            if (rounded < Int16.MinValue)
            {
                return Int16.MinValue;
            }

            return (Int16)rounded;
        }

        public static double ToDegrees(double radians)
        {
            return radians * (180.0 / Math.PI);
        }

        public static double ToRadians(double degrees)
        {
            return degrees * (Math.PI / 180.0);
        }

        public Position(Int16 x, Int16 y, byte z, byte heading = 0)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.heading = heading;
        }
    }

    public class LFSLayout
    {
        public int id = 1;
        public string name = "";
        public enum LayoutType
        {
            UNKNOWN = 0,
            CIRCUIT,
            TRACK,
        }
        public LayoutType type;
        /// <summary>
        /// Keyed by slot index. SetStartPosition uses Dictionary.Add, so a second entry for the
        /// same index throws.
        /// </summary>
        public Dictionary<int, Position> startPositions = new Dictionary<int, Position>();
        public List<Position> hazardPositions = new List<Position>();

        public static UInt32 C_CHECKPOINTS_DISTANCE = 50;
        /// <summary>
        /// The shared layout that all the static methods read and write.
        /// </summary>
        public static LFSLayout current = new LFSLayout { 
            id = 0,
            name = "",
            type = LayoutType.UNKNOWN
        };

        public static bool initLayoutNeeded = true;
        /// <summary>
        /// The object list and the last edited object are static, so every editing command works on
        /// the same ones.
        /// </summary>
        private static List<ObjectInfo> objects = new List<ObjectInfo>();
        private static ObjectInfo lastObj = new ObjectInfo();


        public void SpawnHazards()
        {
            string[] HAZARDS = {
                "Composition/LA1X_Hazard_Animal01.lyt",
                "Composition/LA1X_Hazard_Bales01.lyt",
                "Composition/LA1X_Hazard_Bales02.lyt",
                "Composition/LA1X_Hazard_Corpse01.lyt",
                "Composition/LA1X_Hazard_Corpse02.lyt",
                "Composition/LA1X_Hazard_Rock01.lyt",
                "Composition/LA1X_Hazard_RockFormation01.lyt"
            };

            Random rand = new Random();
            foreach (Position pos in hazardPositions)
            {
                // spawns only 30% hazards
                if (rand.Next(1, 100) <= 30)
                {
                    LYT hazard = new LYT();
                    // Each spawn picks one of the seven files and a random heading from 0 to 254.
                    hazard.Load(HAZARDS[rand.Next(0, HAZARDS.Count())]);
                    hazard.Spawn(pos.x, pos.y, pos.z, (byte)rand.Next(0, 255));
                }
            }
        }

        public void AddHazardPosition(ObjectInfo pole)
        {
            // The hazard sits 8 Zbyte steps below the marker, floored at 0; for example, Zbyte 20
            // gives 12 and Zbyte 5 gives 0.
            Position pos = new Position
            {
                x = pole.X,
                y = pole.Y,
                z = (byte)Math.Max(pole.Zbyte - 8, 0),
                heading = pole.Heading
            };
            hazardPositions.Add(pos);
            
            // Once the spot is recorded, the marker object itself is deleted from the track.
            IS_AXM packet = new IS_AXM(new List<ObjectInfo>() { pole });
            packet.PMOAction = ActionFlags.PMO_DEL_OBJECTS;
            Insim.Send(packet);
        }


        // starting positions

        public static void SetStartPosition(int index, Position position)
        {
            current.startPositions.Add(index, position);
        }

        public static void ClearAllSavedPositions()
        {
            // Empties both the start and hazard positions of the current layout but leaves the
            // object list alone.
            current.startPositions.Clear();
            current.hazardPositions.Clear();
        }


        // objects

        public static void SetName(string name)
        {
            current.name = name;
        }

        public static void Clear()
        {
            objects.Clear();
        }

        public static void SetLastObject(ObjectInfo obj)
        {
            lastObj = obj;
        }

        public static void ChangeToBlock(byte blockIndex)
        {
            // Swaps the block by deleting the last object and re-adding it with the new index; the
            // delete carries PMO_MOVE_MODIFY.
            IS_AXM packet = new IS_AXM(new List<ObjectInfo>() { lastObj });
            packet.PMOAction = ActionFlags.PMO_DEL_OBJECTS;
            packet.PMOFlags = PMOFlags.PMO_MOVE_MODIFY;
            Insim.Send(packet);

            packet.PMOAction = ActionFlags.PMO_ADD_OBJECTS;
            packet.Info[0].Index = blockIndex;
            Insim.Send(packet);
        }

        public static void MoveAlongAxis(double angle)
        {
            const double MULTIPLIER = 1.0;
            IS_AXM packet = new IS_AXM(new List<ObjectInfo>() { lastObj });
            packet.PMOAction = ActionFlags.PMO_DEL_OBJECTS;
            packet.PMOFlags = PMOFlags.PMO_MOVE_MODIFY;
            Insim.Send(packet);

            // Turns the byte heading back into degrees with 360*h/256 - 180, the inverse of
            // HeadingToByte; for example, heading 128 is 0 degrees.
            double heading = 360 * packet.Info[0].Heading / 256.0 - 180.0;
            Logger.LogDebug($"Moving object along axis: {heading:F2} + {angle} °");
            double heading_angle = MathHelper.DegreesToRadians(heading + angle);

            packet.PMOAction = ActionFlags.PMO_ADD_OBJECTS;
            // Steps the object one coordinate unit along heading plus angle; at 0 degrees, X grows
            // by 1 and Y stays the same.
            packet.Info[0].X = (Int16)Math.Round(packet.Info[0].X + (MULTIPLIER) * Math.Cos(heading_angle));
            packet.Info[0].Y = (Int16)Math.Round(packet.Info[0].Y + (MULTIPLIER) * Math.Sin(heading_angle));
            Insim.Send(packet);
        }

        public static void Rotate90()
        {
            IS_AXM packet = new IS_AXM(new List<ObjectInfo>() { lastObj });
            packet.PMOAction = ActionFlags.PMO_DEL_OBJECTS;
            packet.PMOFlags = 0;
            Insim.Send(packet);

            packet.PMOAction = ActionFlags.PMO_ADD_OBJECTS;
            // 128 >> 1 is 64, a quarter of the 256 heading steps, which is 90 degrees. Byte
            // addition wraps, so 200 becomes 8.
            packet.Info[0].Heading += 128 >> 1;
            Insim.Send(packet);
        }

        public static void Rotate180()
        {
            IS_AXM packet = new IS_AXM(new List<ObjectInfo>() { lastObj });
            packet.PMOAction = ActionFlags.PMO_DEL_OBJECTS;
            packet.PMOFlags = 0;
            Insim.Send(packet);

            packet.PMOAction = ActionFlags.PMO_ADD_OBJECTS;
            // Half of 256 turns the heading by 180 degrees; for example, 200 wraps to 72.
            packet.Info[0].Heading += 128;
            Insim.Send(packet);
        }

        public static void AddObject(ObjectInfo obj)
        {
            // Objects with index 136 to 138 also become hazard positions, which sends a delete for
            // them, yet they are still kept in the object list below.
            if (obj.Index >= 136 && obj.Index <= 138)
            {
                current.AddHazardPosition(obj);
            }

            objects.Add(obj);
        }

        public static void DeleteObject(ObjectInfo obj)
        {
            objects.Remove(obj);
        }

        public static int GetObjectsCount()
        {
            return objects.Count();
        }

        public static List<ObjectInfo> GetObjects()
        {
            // Returns a new list, so callers can change it without touching the stored list,
            // though the objects inside are shared.
            return objects.ToList();
        }

        public static void Move(Int16 x, Int16 y, byte z, byte heading = 128)
        {
            // Rotates about the origin first and then offsets, in place on the stored objects; the
            // default heading 128 means no turn.
            LYT.Rotate(objects, heading);
            LYT.Move(objects, x, y, z);
        }

    }
}
