/*
 * Tests the RoomTools part's /rooms command (show, hide, list, info, auto, farmland) against two
 * rooms added by hand to the game's RoomRegistry instead of rooms found from built walls. The
 * rooms are made once, on the first Run, and lie in one chunk, so indexed show and list see both.
 * Each command runs with the player moved to a chosen point, then the host advances one tick so
 * the highlight the part sends is in the server world's Highlights under the player and slot
 * 50001.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Parts.Tests
{
    public class RoomToolsTests
    {
        /// <summary>
        /// Highlight slot the part draws in; Highlight below reads the player's entry for it.
        /// </summary>
        private const int Slot = 50001;
        /// <summary>
        /// Colours as RGBA with alpha: green for greenhouse cells, orange for skylight wall blocks,
        /// magenta for problem areas, as the replies describe them.
        /// </summary>
        private static readonly int Green = ColorUtil.ColorFromRgba(50, 255, 100, 120);
        private static readonly int Orange = ColorUtil.ColorFromRgba(255, 180, 0, 120);
        private static readonly int Magenta = ColorUtil.ColorFromRgba(255, 50, 220, 180);

        /// <summary>A room whose box runs from min to max, with the cells inside chosen by a test on (dx, dy, dz).</summary>
        private static Room MakeRoom(BlockPos min, BlockPos max, Func<int, int, int, bool> inside)
        {
            var room = new Room { Location = new Cuboidi(min.X, min.Y, min.Z, max.X, max.Y, max.Z) };
            int sx = max.X - min.X + 1, sy = max.Y - min.Y + 1, sz = max.Z - min.Z + 1;
            // One bit per cell, rounded up to whole bytes: the greenhouse's 5 * 4 * 5 = 100 cells
            // need 13 bytes.
            room.PosInRoom = new byte[(sx * sy * sz + 7) / 8];
            for (int dx = 0; dx < sx; dx++)
                for (int dy = 0; dy < sy; dy++)
                    for (int dz = 0; dz < sz; dz++)
                    {
                        // x runs fastest, then z, then y: in the 5x4x5 box cell (1, 1, 1) is (1 *
                        // 5 + 1) * 5 + 1 = 31, bit 7 of byte 3.
                        int i = (dy * sz + dz) * sx + dx;
                        if (inside(dx, dy, dz)) room.PosInRoom[i / 8] |= (byte)(1 << (i % 8));
                    }
            return room;
        }

        /// <summary>A 5x4x5 greenhouse with a 3x2x3 inside and a glass pane in its west wall, and beside it a 5x3x5 open room with a doorway.</summary>
        private static readonly Lazy<(Room Greenhouse, Room Open)> rooms = new(() =>
        {
            var registry = Program.Host.Server.ModLoader.GetModSystem<RoomRegistry>();
            // Inside cells are x and z 1 to 3 and y 1 to 2: 3 * 2 * 3 = 18, the green count
            // checked by show.
            var greenhouse = MakeRoom(new BlockPos(100, 1, 100), new BlockPos(104, 4, 104), (x, y, z) => x is >= 1 and <= 3 && y is 1 or 2 && z is >= 1 and <= 3);
            greenhouse.SkylightCount = 10;
            greenhouse.NonSkylightCount = 2;
            greenhouse.CoolingWallCount = 3;
            greenhouse.NonCoolingWallCount = 5;
            // One floor layer of 9 cells plus (0, 1, 2) in the west wall as the doorway: 10 cells,
            // all magenta in "show 1".
            var open = MakeRoom(new BlockPos(110, 1, 100), new BlockPos(114, 3, 104), (x, y, z) => y == 1 && (x is >= 1 and <= 3 && z is >= 1 and <= 3 || x == 0 && z == 2));
            open.ExitCount = 2;
            registry.AddRoom(greenhouse);
            registry.AddRoom(open);
            // Glass in the west wall's middle, the single orange block in the greenhouse
            // highlight.
            Program.Place("glass-plain", new BlockPos(100, 2, 102));
            return (greenhouse, open);
        });

        private static string Run(string command, double x = 102.5, double y = 2, double z = 102.5)
        {
            // Makes sure both rooms are registered before the player moves.
            _ = rooms.Value;
            Program.Host.Player.Entity.Pos.SetPos(x, y, z);
            string reply = Program.Host.RunCommand(command);
            // One tick so the highlight sent by the command reaches Highlights.
            Program.Host.Advance(1);
            return reply;
        }

        private static (List<BlockPos> Blocks, List<int> Colors) Highlight => Program.Host.Server.World.Highlights[(Program.Host.Player.PlayerUID, Slot)];

        [Fact]
        public void ShowHighlightsTheRoomAtThePlayerOrTheChunksRoomByIndex()
        {
            Assert.Equal("Enclosed greenhouse highlighted in green. Orange = skylight wall blocks. (skylight 10, non-skylight 2) (5x4x5)", Run("/rooms show"));
            Assert.Equal(18, Highlight.Colors.Count(c => c == Green));
            Assert.Equal(new BlockPos(100, 2, 102), Highlight.Blocks[Highlight.Colors.IndexOf(Orange)]);
            Assert.Contains(Logger.Entries, e => e.Contains("[RoomTools] X=100..104, Y=1..4, Z=100..104 — 1 problem block(s) in highlight."));

            // Index 1 is the open room, added second.
            Assert.StartsWith("Room is open — 2 exit(s).", Run("/rooms show 1"));
            Assert.Equal("[RoomTools] Room has exits — highlighting problem areas.", Program.Host.Player.Messages.Last());
            Assert.Equal(10, Highlight.Colors.Count);
            Assert.All(Highlight.Colors, c => Assert.Equal(Magenta, c));

            Assert.Equal("Invalid room index. Select between 0 and 1.", Run("/rooms show 5"));
            // At 2000, 2000 the player is in another chunk, which has no rooms.
            Assert.Equal("No rooms found in this chunk.", Run("/rooms show 0", 2000, 2, 2000));
            Assert.Equal("No valid room found at your current location.", Run("/rooms show", 2000, 2, 2000));
        }

        [Fact]
        public void HideClearsTheHighlight()
        {
            Run("/rooms show");
            Assert.Equal("Room overlay hidden.", Run("/rooms hide"));
            Assert.Empty(Highlight.Blocks);
        }

        [Fact]
        public void ListNamesEveryRoomInTheChunk()
        {
            Assert.Equal("Found 2 rooms in this chunk:\n[0] 5x4x5 Greenhouse, enclosed OK  (skylight 10, non-skylight 2)\n[1] 5x3x5 Room, open (2 exits) X\n", Run("/rooms list"));
        }

        [Fact]
        public void InfoGivesTheRoomsStatsAndVerdicts()
        {
            string info = Run("/rooms info");
            Assert.Contains("  Dimensions: 5x4x5\n  Exits: 0\n  IsSmallRoom (cellar): False\n  CoolingWallCount: 3\n  NonCoolingWallCount: 5\n", info);
            Assert.Contains("  Cellar cooling: insufficient (need more cooling walls)\n", info);
            Assert.Contains("  Greenhouse (skylight-dominant): True\n", info);
            Assert.Contains("Skylight counts unavailable", Run("/rooms info", 112.5, 2, 102.5));
        }

        [Fact]
        public void AutoRefreshesTheHighlightOfAPlayerStandingStillAndForgetsThemOnDisconnect()
        {
            var host = Program.Host;
            // An argument other than on or off gives the usage line.
            Assert.Equal("Usage: /rooms auto on|off", Run("/rooms auto maybe"));
            Assert.StartsWith("Room auto-refresh enabled.", Run("/rooms auto on"));
            try
            {
                Run("/rooms hide");
                // Six ticks moving one block back and forth: the player isn't standing still, so
                // nothing is drawn.
                for (int i = 0; i < 6; i++) { host.Player.Entity.Pos.SetPos(102.5 + i % 2, 2, 102.5); host.Advance(1); }
                Assert.Empty(Highlight.Blocks);
                for (int i = 0; i < 7; i++) host.Advance(1);
                // Seven still ticks redraw the room: 18 green cells plus the one orange pane make
                // 19.
                Assert.Equal(19, Highlight.Blocks.Count);

                Run("/rooms hide");
                // After leaving and joining again, eight still ticks draw nothing: auto-refresh
                // did not carry over the rejoin.
                host.DisconnectPlayer();
                host.JoinPlayer("tester");
                host.Player.Entity.Pos.SetPos(102.5, 2, 102.5);
                for (int i = 0; i < 8; i++) host.Advance(1);
                Assert.Empty(Highlight.Blocks);
            }
            finally { Run("/rooms auto off"); }
        }

        [Fact]
        public void FarmlandNearbyReportsItsGreenhouseState()
        {
            Assert.Equal("No farmland found within 5 blocks.", Run("/rooms farmland", 3000, 2, 3000));
            // One plot inside the greenhouse box and one at x 106, between the two rooms.
            Program.Place("farmland-moist", new BlockPos(102, 1, 102));
            Program.Place("farmland-moist", new BlockPos(106, 1, 102));
            for (int i = 0; i < 4; i++) Program.Host.Advance(1);
            string reply = Run("/rooms farmland");
            Assert.Contains("Farmland at (102, 1, 102): greenhouse OK (roomness=1)\n", reply);
            Assert.Contains("Farmland at (106, 1, 102): not in a valid greenhouse\n", reply);
            // No reflection failure was logged while the part read the farmland's state.
            Assert.DoesNotContain(Logger.Entries, e => e.Contains("[RoomTools] Could not reflect"));
        }
    }
}
