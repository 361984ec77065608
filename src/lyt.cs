/*
 * Reads a binary .lyt layout into a list of objects and places that list in the game at a chosen
 * offset and turn. Load fills the untouched originals. Spawn copies them, rotates the copy about
 * the origin, shifts it, sends it as add packets and keeps it as the spawned set. Despawn sends
 * delete packets for that set and empties it. Rotate and Move change objects in place, which is
 * why Spawn and Despawn work on copies.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using InSimDotNet.Helpers;
using InSimDotNet.Packets;

namespace LFS_Layout_Streamer
{
    /// <summary>
    /// Provides methods to read .lyt layout files.
    /// </summary>
    public class LYT
    {
        /// <summary>
        /// Objects as read from the file, relative to the composition's own origin; Spawn never
        /// changes them.
        /// </summary>
        private List<ObjectInfo> objectsOriginal = new List<ObjectInfo>();

        /// <summary>
        /// What the last Spawn sent, kept so that Despawn deletes the same objects.
        /// </summary>
        private List<ObjectInfo> objectsSpawned = new List<ObjectInfo>();

        /// <summary>
        /// Reads the file.
        /// </summary>
        /// <param name="fileName">File stored on server.</param>
        /// <returns>Everything read correctly.</returns>
        public bool Load(string fileName)
        {
            // Both lists are emptied first, so a failed load leaves nothing to spawn.
            objectsOriginal.Clear();
            objectsSpawned.Clear();

            using (BinaryReader lytReader = new BinaryReader(File.OpenRead(fileName)))
            {
                var lytHeader = Encoding.ASCII.GetBytes("LFSLYT");
                // BinaryReader reads little-endian, and a file shorter than the fields read below
                // throws instead of returning false.
                var lytHeaderRead = lytReader.ReadBytes(6);

                if (!lytHeader.SequenceEqual(lytHeaderRead))
                {
                    Logger.LogError(fileName + " not LYT file");
                    return false;
                }

                // The next byte must be 0 and the one after it at most 252; otherwise the load
                // returns false without logging.
                if (lytReader.ReadByte() > 0)
                {
                    return false;
                }

                if (lytReader.ReadByte() > 252)
                {
                    return false;
                }

                ushort objectCount = lytReader.ReadUInt16();

                // Two bytes after the count are skipped. Each object then takes 8 bytes, so 3
                // objects take 24.
                lytReader.ReadBytes(2);

                for (ushort i = 0; i < objectCount; i++)
                {
                    ObjectInfo obj = new ObjectInfo
                    {
                        X = lytReader.ReadInt16(),
                        Y = lytReader.ReadInt16(),
                        Zbyte = lytReader.ReadByte(),
                        Flags = lytReader.ReadByte(),
                        Index = lytReader.ReadByte(),
                        Heading = lytReader.ReadByte(),
                    };

                    objectsOriginal.Add(obj);
                }
            }

            return true;
        }


        public static void Rotate(List<ObjectInfo> objList, byte angle)
        {
            // For example, angle 192 gives 90 degrees, turning (10, 0) into (0, 10); angle 128
            // gives 0 and leaves positions unchanged.
            double headingDegrees = 360 * angle / 256.0 - 180.0;
            double headingAngle = MathHelper.DegreesToRadians(headingDegrees);

            Logger.LogDebug($"Rotating composition by {headingDegrees:F2} °");

            // Rotate
            foreach (var obj in objList)
            {
                Int16 x = obj.X;
                Int16 y = obj.Y;
                // Rotation about the origin, rounded back to Int16; x and y are held first so Y is
                // computed from the unrotated X.
                obj.X = (Int16)Math.Round(x * Math.Cos(headingAngle) - y * Math.Sin(headingAngle));
                obj.Y = (Int16)Math.Round(x * Math.Sin(headingAngle) + y * Math.Cos(headingAngle));
                // Subtracting 128 turns the object headings by the same turn applied to positions.
                obj.Heading += (byte)(angle - 128);
                Logger.LogDebug($"[{x:F2}, {y:F2}] => [{obj.X:F2}, {obj.Y:F2}]");
            }
        }

        public static void Move(List<ObjectInfo> objList, Int16 x, Int16 y, byte z)
        {
            foreach (var obj in objList)
            {
                // Offsets are added with wrapping casts rather than the clamping used by
                // Position.CoordToShort.
                obj.X = (Int16)(obj.X + x);
                obj.Y = (Int16)(obj.Y + y);
                obj.Zbyte = (byte)(obj.Zbyte + z);
            }
        }

        private static List<ObjectInfo> Copy(List<ObjectInfo> objList)
        {
            List<ObjectInfo> copied = new List<ObjectInfo>();
            foreach (var obj in objList)
            {
                // Builds new objects field by field so Rotate and Move on the copy leave the
                // source list untouched.
                ObjectInfo newObj = new ObjectInfo();
                newObj.X = obj.X;
                newObj.Y = obj.Y;
                newObj.Zbyte = obj.Zbyte;
                newObj.Index = obj.Index;
                newObj.Flags = obj.Flags;
                newObj.Heading = obj.Heading;
                copied.Add(newObj);
            }

            return copied;
        }

        public void Despawn()
        {
            List<ObjectInfo> objects = Copy(objectsSpawned);

            int count = objects.Count();
            // Deletes go out 30 objects per packet and Spawn's adds 10 per packet; for example, 25
            // objects make one delete packet, but three add packets of 10, 10 and 5.
            int max = 30;
            int offset = 0;

            while (count > 0)
            {
                int batchSize;
                if (count > max)
                {
                    batchSize = max;
                }
                else
                {
                    batchSize = count;
                }
                // offset * max is the start of each batch: 0, 30, 60 and so on.
                Insim.Send(new IS_AXM(objects.GetRange(offset * max, batchSize))
                {
                    PMOAction = ActionFlags.PMO_DEL_OBJECTS,
                    PMOFlags = 0,
                });

                count -= batchSize;
                offset += 1;
            }

            objectsSpawned.Clear();
        }

        public void Spawn(Int16 offset_x, Int16 offset_y, byte offset_z, byte angle)
        {
            List<ObjectInfo> objects = Copy(objectsOriginal);

            // Rotation runs before the move so the composition turns about its own origin and then
            // lands at the offset.
            Rotate(objects, angle);
            Move(objects, offset_x, offset_y, offset_z);

            int count = objects.Count();
            int max = 10;
            int offset = 0;
            
            while (count > 0)
            {
                int batchSize;
                if (count > max)
                {
                    batchSize = max;
                }
                else
                {
                    batchSize = count;
                }
                Insim.Send(new IS_AXM(objects.GetRange(offset*max, batchSize)) {
                    PMOAction = ActionFlags.PMO_ADD_OBJECTS,
                    PMOFlags = 0,
                });

                count -= batchSize;
                offset += 1;
            }

            // The rotated and moved copy becomes the spawned set, so Despawn deletes these exact
            // positions.
            objectsSpawned = objects;
        }
    }
}
