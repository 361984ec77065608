/*
 * Checks how the program streams layout objects through the host: the static layout is placed
 * once, and dynamic objects are added and removed as the car moves. It also checks the cap on
 * placed objects and LYT.Rotate. Layout positions are in sixteenths of a metre, so (320, 0) lies
 * 20 m from the origin.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
    public class StreamTests
    {
        /// <summary>
        /// One connection with one car, whose MCI leaves its position at the origin.
        /// </summary>
        private const string CarAtOrigin = "NCN UCID=1 PName=One\nNPL PLID=1 UCID=1 NumP=1\nMCI Info.PLID=1\n";

        [Fact]
        public void PlacesTheStaticLayoutOnceThenFollowsTheCar()
        {
            var staticLayout = new (short, short)[] { (0, 160), (160, 0) };
            // The near objects lie 20 m from the origin, and the far ones at 1250 m and 1260 m,
            // beside the car's new spot.
            var near = new (short, short)[] { (320, 0), (0, 320) };
            var far = new (short, short)[] { (20000, 0), (20160, 0) };
            // The car is moved 1250 m away once the program has started streaming.
            string script = CarAtOrigin + "wait 6000\nMCI Info.PLID=1 Info.X=81920000\n";

            using (Session session = Session.Start(script, 3, staticLayout, near.Concat(far).ToArray()))
            {
                session.WaitFor(() => session.Edits().Count >= 5);
                // Extra time lets a sixth edit arrive, so the exact count below would catch it.
                System.Threading.Thread.Sleep(500);

                // The static layout stays when the car moves; only the near objects are deleted
                // before the far ones are added.
                var expected = new List<(string, HashSet<(int, int)>)>
                {
                    ("PMO_CLEAR_ALL", new HashSet<(int, int)>()),
                    ("PMO_ADD_OBJECTS", Set(staticLayout)),
                    ("PMO_ADD_OBJECTS", Set(near)),
                    ("PMO_DEL_OBJECTS", Set(near)),
                    ("PMO_ADD_OBJECTS", Set(far)),
                };
                var edits = session.Edits();
                Assert.Equal(expected.Count, edits.Count);
                for (int i = 0; i < expected.Count; i++)
                {
                    Assert.Equal(expected[i].Item1, edits[i].Action);
                    Assert.True(expected[i].Item2.SetEquals(edits[i].Objects), $"edit {i}");
                }
            }
        }

        [Fact]
        public void KeepsThePlacedObjectsWithinTheLimit()
        {
            // 3600 objects 6.25 m apart around the car, more than the limit of 3000.
            var grid = new List<(short, short)>();
            // Coordinates run from -2950 to 2950, about 184 m either side of the car.
            for (int x = 0; x < 60; x++)
                for (int y = 0; y < 60; y++)
                    grid.Add(((short)(x * 100 - 2950), (short)(y * 100 - 2950)));
            // Ten static objects at X 30000 lie 1875 m away, apart from the grid.
            var staticLayout = Enumerable.Range(0, 10).Select(i => ((short)(30000), (short)(i * 100))).ToArray();

            using (Session session = Session.Start(CarAtOrigin + "wait 8000\n", 3, staticLayout, grid.ToArray()))
            {
                session.WaitFor(() => session.HostLines.Contains("script done"));

                // The host prints lines of the form "layout holds N ...", so N is the third word.
                var placed = session.HostLines.Where(line => line.StartsWith("layout holds"))
                    .Select(line => int.Parse(line.Split(' ')[2])).ToList();
                // The lower bound checks that most objects still get placed, and the upper bound
                // checks the limit.
                Assert.InRange(placed.Max(), 2500, 3000);
            }
        }

        [Fact]
        public void RotatingByTheNoTurnAngleLeavesObjectsAsTheyAre()
        {
            var objects = new List<InSimDotNet.Packets.ObjectInfo> { new InSimDotNet.Packets.ObjectInfo { X = 320, Y = 160, Heading = 64 } };

            // Rotating by 128 must leave position and heading untouched.
            LFS_Layout_Streamer.LYT.Rotate(objects, 128);

            Assert.Equal((320, 160, 64), (objects[0].X, objects[0].Y, objects[0].Heading));
        }

        private static HashSet<(int, int)> Set((short X, short Y)[] objects)
        {
            // The shorts are widened to int to match the tuples that Edits parses.
            return objects.Select(o => ((int)o.X, (int)o.Y)).ToHashSet();
        }
    }
}
