/*
 * Streams layout objects to a Live for Speed host over InSim, based on where the cars are. The
 * constructor reads two LYT files. Objects from the first form a fixed set that SpawnStaticLayout
 * sends once. Objects from the second form the streamed set, minus any that share X, Y and Zbyte
 * with a fixed object. Each Stream call finds every streamed object's distance to its nearest car,
 * picks objects to add and delete within a shared radius, and tunes that radius so the count of
 * placed objects stays within a cap. RefreshBlocks sends the chosen objects in AXM packets and
 * keeps each object's spawned flag and the running count in step.
 */
using InSimDotNet;
using InSimDotNet.Packets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LFS_Layout_Streamer
{
    /// <summary>
    /// spawnDistance, objectsSpawned, lastReduction and each object's spawned flag carry over
    /// between Stream calls, so each result depends on earlier calls.
    /// </summary>
    internal class LYTStreamer
    {
        // static layout from file
        private List<LFSObject> staticObjects = new List<LFSObject>();
        // dynamic layout objects that are not part of the static layout
        private List<LFSObject> objects = new List<LFSObject>();

        /// <summary>
        /// Only RefreshBlocks sets spawned, to match the action it sends; CalculateStream reads it
        /// to decide whether an object is a candidate to add or to delete.
        /// </summary>
        public class LFSObject
        {
            public bool spawned = false;
            public ObjectInfo obInfo;
        }

        public struct Car
        {
            private ushort X;
            private ushort Y;
            private byte Z;
        }

        private LYT layout;
        private string file;

        /// <summary>
        /// The radius is compared with distances in object units after the car coordinates are
        /// divided down. It starts at the maximum and moves in steps of 100 between 250 and 10000.
        /// </summary>
        private const int spawnDistanceMax = 10000;
        private const int spawnDistanceMin = 250;
        private const int spawnDistanceStep = 100;
        private int spawnDistance = spawnDistanceMax;

        private int objectsSpawned = 0;
        /// <summary>
        /// Static objects sent by SpawnStaticLayout also count against this cap, because
        /// RefreshBlocks adds them to objectsSpawned.
        /// </summary>
        private int objectsLimit = 3000;

        /// <summary>
        /// Stream waits more than five seconds after this time before it tries to grow the radius
        /// again.
        /// </summary>
        private DateTime lastReduction = DateTime.Now;

        public LYTStreamer(string layoutStatic, string layoutDynamic)
        {
            Load(layoutStatic, layoutDynamic);
        }

        /// <summary>
        /// Each file must start with the six bytes LFSLYT, then a version byte that must be 0 and a
        /// revision byte no greater than 252, then four skipped bytes. After that, 8-byte object
        /// records are read until the stream ends.
        /// </summary>
        private bool Load(string layoutStatic, string layoutDynamic)
        {
            staticObjects?.Clear();
            objects?.Clear();

            var reader = new BinaryReader(File.OpenRead(layoutStatic));
            var signatureCheck = Encoding.ASCII.GetBytes("LFSLYT");
            byte[] signature = reader.ReadBytes(6);
            if (!signatureCheck.SequenceEqual(signature))
            {
                Logger.LogError(layoutStatic + " not LYT file");
                reader.Close();
                return false;
            }
            // A failed check closes the file and returns false with the lists part filled; the
            // constructor ignores the result.
            if (reader.ReadByte() > 0) { reader.Close(); return false; } // version
            if (reader.ReadByte() > 252) { reader.Close(); return false; } // revision
            reader.ReadUInt16();
            reader.ReadBytes(2);
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                LFSObject obj = new LFSObject();
                obj.obInfo = new ObjectInfo()
                {
                    X = reader.ReadInt16(),
                    Y = reader.ReadInt16(),
                    Zbyte = reader.ReadByte(),
                    Flags = reader.ReadByte(),
                    Index = reader.ReadByte(),
                    Heading = reader.ReadByte()
                };
                staticObjects.Add(obj);
            }
            reader.Close();

            reader = new BinaryReader(File.OpenRead(layoutDynamic));
            signature = reader.ReadBytes(6);
            if (!signatureCheck.SequenceEqual(signature))
            {
                Logger.LogError(layoutDynamic + " not LYT file");
                reader.Close();
                return false;
            }
            if (reader.ReadByte() > 0) { reader.Close(); return false; } // version
            if (reader.ReadByte() > 252) { reader.Close(); return false; } // revision
            reader.ReadUInt16();
            reader.ReadBytes(2);
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                LFSObject obj = new LFSObject();
                obj.obInfo = new ObjectInfo()
                {
                    X = reader.ReadInt16(),
                    Y = reader.ReadInt16(),
                    Zbyte = reader.ReadByte(),
                    Flags = reader.ReadByte(),
                    Index = reader.ReadByte(),
                    Heading = reader.ReadByte()
                };
                // Only position is compared, so a dynamic object at the same X, Y and Zbyte as a
                // static one is dropped even if its Index or Heading differ. Duplicates within the
                // dynamic file itself are all kept.
                LFSObject staticObj = staticObjects.Find(stob => 
                    (obj.obInfo.X == stob.obInfo.X) && 
                    (obj.obInfo.Y == stob.obInfo.Y) && 
                    (obj.obInfo.Zbyte == stob.obInfo.Zbyte));
                if (staticObj == null)
                {
                    objects.Add(obj);
                }
            }
            reader.Close();
            return true;
        }

        /// <summary>
        /// Shrinks the radius by one step, stopping at 250, and stamps lastReduction so that Stream
        /// delays its next attempt to grow.
        /// </summary>
        private void DecreaseSpawnDistance()
        {
            spawnDistance -= spawnDistanceStep;
            if (spawnDistance < spawnDistanceMin)
            {
                spawnDistance = spawnDistanceMin;
            }
            lastReduction = DateTime.Now;
            Logger.LogDebug($"Spawn distance reduced to {spawnDistance}");
        }
        /// <summary>
        /// Grows the radius by one step, capped at 10000; it leaves lastReduction unchanged.
        /// </summary>
        private void IncreaseSpawnDistance()
        {
            spawnDistance += spawnDistanceStep;
            if (spawnDistance > spawnDistanceMax)
            {
                spawnDistance = spawnDistanceMax;
            }
            Logger.LogDebug($"Spawn distance increased to {spawnDistance}");
        }

        /// <summary>
        /// Fills toDelete and toSpawn for the current radius without sending anything. It returns
        /// whether applying them would keep the count within the limit. For example, 2950 placed,
        /// 40 to delete and 100 to add gives 3010, which is over 3000, so it returns false.
        /// </summary>
        private bool CalculateStream(List<LFSObject> objects, List<CompCar> cars, List<LFSObject> toDelete, List<LFSObject> toSpawn)
        {
            toDelete.Clear();
            toSpawn.Clear();

            // With no cars or no objects, both lists stay empty and the call reports success, so
            // nothing is removed in that case.
            if (cars.Count == 0 || objects.Count == 0) return true;

            Dictionary<LFSObject, double> distances = new Dictionary<LFSObject, double>();

            foreach (LFSObject obj in objects)
            {
                double mindist = double.MaxValue;
                foreach (CompCar car in cars)
                {
                    // If every car entry is null, mindist stays at double.MaxValue, and every
                    // spawned object goes into toDelete.
                    if (car == null) continue;
                    // Car coordinates are divided before being compared with object coordinates;
                    // for example, a car X of 819200 becomes 200.
                    int carX = car.X / 4096;
                    int carY = car.Y / 4096;
                    int carZ = car.Z / 65536;
                    double dist = Math.Sqrt(Math.Pow(obj.obInfo.X - carX, 2) + Math.Pow(obj.obInfo.Y - carY, 2) + Math.Pow((obj.obInfo.Zbyte - carZ), 2));
                    if (dist < mindist)
                    {
                        mindist = dist;
                    }
                }
                distances.Add(obj, mindist);
            }

            // Sorting by distance makes both lists run nearest first, so RefreshBlocks sends the
            // nearest objects in its first batches.
            foreach (KeyValuePair<LFSObject, double> entry in distances.OrderBy(kv => kv.Value))
            {
                LFSObject obj = entry.Key;
                bool shouldspawn = entry.Value <= spawnDistance;
                if (shouldspawn && !obj.spawned)
                {
                    toSpawn.Add(obj);
                }
                else if (!shouldspawn && obj.spawned)
                {
                    toDelete.Add(obj);
                }
            }

            return (objectsSpawned - toDelete.Count + toSpawn.Count) <= objectsLimit;
        }

        /// <summary>
        /// Called once per main-loop frame with the current cars. It settles the radius first, then
        /// sends deletes before adds, so objectsSpawned drops before new objects are counted.
        /// </summary>
        public void Stream(List<CompCar> cars)
        {
            List<LFSObject> toDelete = new List<LFSObject>();
            List<LFSObject> toSpawn = new List<LFSObject>();

            // Growth is tried only when the radius is below the maximum and more than five seconds
            // have passed since the last shrink, so a radius that just shrank is not grown
            // straight back.
            if (spawnDistance < spawnDistanceMax && (DateTime.Now - lastReduction).TotalSeconds > 5)
            {
                while (CalculateStream(objects, cars, toDelete, toSpawn))
                {
                    IncreaseSpawnDistance();
                    // The loop stops once the maximum is reached, even though the limit still
                    // holds.
                    if (spawnDistance == spawnDistanceMax) break;
                }
            }
            // Runs after any growth so a radius grown one step too far is shrunk back; it stops at
            // the minimum, with the lists for the minimum, even if the limit is still exceeded.
            while (!CalculateStream(objects, cars, toDelete, toSpawn))
            {
                if (spawnDistance == spawnDistanceMin) break;
                DecreaseSpawnDistance();
            }

            // Both lists come from the final CalculateStream call in the shrink loop, so they
            // match the radius that Stream ends with.
            RefreshBlocks(toDelete, false);
            RefreshBlocks(toSpawn, true);
        }

        /// <summary>
        /// Sends the list in consecutive batches of at most 60; for example, 130 objects go out as
        /// 60, 60 and 10, taken with GetRange from offsets 0, 60 and 120. Each batch's spawned
        /// flags and objectsSpawned are updated just before that batch is sent.
        /// </summary>
        public void RefreshBlocks(List<LFSObject> list, bool spawn)
        {
            if (list.Count == 0) return;
            int remaining = list.Count();
            int j = 0;
            while (remaining > 0)
            {
                int count = remaining > 60 ? 60 : remaining;
                List<LFSObject> blocklist = list.GetRange(j * 60, count);
                List<ObjectInfo> objinfos = new List<ObjectInfo>();

                foreach (var block in blocklist)
                {
                    objinfos.Add(block.obInfo);
                    block.spawned = spawn;
                }

                IS_AXM packet = new IS_AXM(objinfos)
                {
                    PMOAction = spawn ? ActionFlags.PMO_ADD_OBJECTS : ActionFlags.PMO_DEL_OBJECTS,
                    PMOFlags = 0
                };

                if (spawn) objectsSpawned += count;
                else objectsSpawned -= count;

                Insim.Send(packet);
                remaining -= count;
                j += 1;
            }
        }

        /// <summary>
        /// Sends every static object as adds. They are marked spawned and counted in
        /// objectsSpawned, but they are not in the streamed list, so Stream never deletes them.
        /// </summary>
        public void SpawnStaticLayout()
        {
            RefreshBlocks(staticObjects, true);
        }
    }
}
