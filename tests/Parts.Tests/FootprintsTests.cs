/*
 * Checks the client-side footprint renderer and the trackers that feed it. Prints are stored by id
 * in the renderer and are also indexed in a static map keyed by block. Player steps and landings
 * add prints, while sneaking, standing off the ground, stepping too close to the last print or
 * reaching the configured cap add none. Animals leave prints as the config toggles allow. Frames
 * draw and fade the prints and remove expired ones from both stores, a player entity that comes
 * back into range is tracked again, and shader reloads and disposal on each side clean up. Tests
 * share one renderer and config, so each change is reset afterwards.
 */
using Footprints;
using Footprints.src.behaviors.server;
using GameApi.Host;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Xunit;

namespace Parts.Tests
{
    public class FootprintsTests
    {
        /// <summary>
        /// The renderer is held statically by Core, so both the tests and the client mod system see
        /// the same instance.
        /// </summary>
        private static FootprintRenderer Renderer => Core.renderer;
        private static EntityPlayer Player => Program.Host.Player.Entity;

        /// <summary>A rock floor at y 10 around (x, z); the tracker has attached to the player.</summary>
        private static void Ground(int x, int z, int size = 3)
        {
            // Program.Host is read only for its side effect, before any block is placed.
            _ = Program.Host;
            // The floor covers (2 * size + 1) squared blocks; the default size of 3 gives a 7 by 7
            // patch.
            for (int dx = -size; dx <= size; dx++)
                for (int dz = -size; dz <= size; dz++)
                    Program.Place("rock-granite", new BlockPos(x + dx, 10, z + dz));
            Program.Host.Advance(3);
        }

        private static int Prints => Renderer.footprints.Count;

        [Fact]
        public void OnTheClientTheRendererAndTrackerStartWithTheConfig()
        {
            var host = Program.Host;
            Assert.Contains(host.Client.Event.Renderers, r => r.Renderer == Renderer && r.Stage == EnumRenderStage.AfterOIT);
            Assert.Contains("\"MaxFootprints\": 2000", File.ReadAllText(Path.Combine(Program.DataPath, "ModConfig", Core.ConfigFileName)));
            Assert.True(((ShaderProgram)host.Client.Shader.Programs["footprintshader"]).Compiled);
        }

        [Fact]
        public void EachStepLeavesAPrintBesideTheNextFootAndLandingsLeaveOneOrTwo()
        {
            Ground(900, 900, 6);
            // The player stands at y 11, right on top of the y 10 floor.
            Player.Pos.SetPos(900.5, 11, 900.5);
            Player.Pos.Yaw = 0;
            int before = Prints;
            Player.FootStep();
            Player.Pos.SetPos(900.5, 11, 901.5);
            Player.FootStep();
            // Takes the two newest prints by id, put back into creation order.
            var two = Renderer.footprints.Values.OrderByDescending(f => f.Id).Take(2).OrderBy(f => f.Id).ToArray();
            Assert.Equal(before + 2, Prints);
            // The two steps use alternate feet, set 0.3 apart on x while facing yaw 0, and sit at
            // y 11.01, just above the floor.
            Assert.NotEqual(two[0].LeftFoot, two[1].LeftFoot);
            Assert.Equal(0.3f, Math.Abs(two[0].Position.X - two[1].Position.X), 3);
            Assert.Equal(11.01f, two[1].Position.Y, 3);

            Player.Controls.Sneak = true;
            Player.Pos.SetPos(902.5, 11, 902.5);
            try { Player.FootStep(); }
            finally { Player.Controls.Sneak = false; }
            // A sneaking step leaves no print.
            Assert.Equal(before + 2, Prints);

            Player.Pos.SetPos(903.5, 11, 903.5);
            // A landing at -0.2 adds two prints; a landing at -0.12 while barely moving adds one;
            // an impact of +0.5 adds none, for +5 in all.
            Player.Impact(-0.2);
            Assert.Equal(before + 4, Prints);
            Player.Pos.SetPos(905.5, 11, 903.5);
            Player.Pos.Motion = new Vec3d(0.01, 0, 0.01);
            Player.Impact(-0.12);
            Player.Pos.Motion = new Vec3d();
            Player.Impact(0.5);
            Assert.Equal(before + 5, Prints);
        }

        [Fact]
        public void PrintsAreRefusedOverTheCapOffTheGroundOrTooCloseAndIndexedByBlock()
        {
            Ground(920, 920);
            Player.Pos.Yaw = 0;
            Player.Pos.SetPos(920.5, 11, 920.5);
            int before = Prints;
            Player.FootStep();
            Player.FootStep();
            Player.FootStep();
            // Three steps in the same spot add only two prints, because the third lands too close
            // to the last one.
            Assert.Equal(before + 2, Prints);
            // Both prints also appear in the by-block index, within blocks x 920 to 921 at z 920.
            Assert.Equal(2, FootprintRenderer.footprintsByBlock.Where(e => e.Key.X >= 920 && e.Key.X <= 921 && e.Key.Z == 920).Sum(e => e.Value.Count));

            // At y 30 there is no ground under the player, so no print is made.
            Player.Pos.SetPos(920.5, 30, 925.5);
            Player.FootStep();
            Assert.Equal(before + 2, Prints);

            int cap = Core.ConfigClient.MaxFootprints;
            // Setting the cap to the current count refuses every further print.
            Core.ConfigClient.MaxFootprints = Prints;
            try
            {
                Player.Pos.SetPos(922.5, 11, 922.5);
                Player.FootStep();
                Assert.Equal(before + 2, Prints);
            }
            finally { Core.ConfigClient.MaxFootprints = cap; }
        }

        [Fact]
        public void MovingAnimalsLeavePrintsAsTheirConfigTogglesAllow()
        {
            var host = Program.Host;
            Ground(940, 940, 12);
            // Spawns a creature on the floor, gives it a small motion, and moves it one block east
            // per frame for 20 frames, from x 930.5 to 950.5, inside the 928 to 952 floor.
            Entity Walk(string type, double z, Action<Entity> prepare = null)
            {
                var animal = host.TrySpawnCreature(type, new Vec3d(930.5, 11, z), "test");
                prepare?.Invoke(animal);
                animal.Pos.Motion = new Vec3d(0.01, 0, 0);
                for (int i = 0; i < 20; i++)
                {
                    animal.Pos.X += 1;
                    host.Advance(1);
                }
                return animal;
            }

            int before = Prints;
            var wolf = Walk("wolf-male", 935.5);
            // The server-side behaviour marks the moving wolf through a watched attribute that the
            // client reads.
            Assert.True(wolf.WatchedAttributes.GetBool(EntityFootprintsBehaviorSync.WA_isMoving));
            // Counts only wolf prints within half a block of the wolf's own z line.
            int wolfPrints = Renderer.footprints.Values.Count(f => f.Texture == Footprints.src.utils.EPrintTexture.wolf && Math.Abs(f.Position.Z - 935.5) < 0.5);
            Assert.InRange(wolfPrints, 4, 20);

            before = Prints;
            // With the default toggles, a wolf of generation 1 and a drifter both leave no prints.
            Walk("wolf-male", 938.5, w => { w.WatchedAttributes.SetInt("generation", 1); });
            Walk("drifter-normal", 941.5);
            Assert.Equal(before, Prints);

            // Turning on the lore-monster toggle lets the drifter leave prints.
            Core.ConfigClient.ToggleLoreMonster = true;
            try { Walk("drifter-normal", 944.5); }
            finally { Core.ConfigClient.ToggleLoreMonster = false; }
            Assert.True(Prints > before);
            // The drifter's prints find their texture and its coordinates when drawn.
            Assert.Contains(Renderer.footprints.Values, f => f.Texture == Footprints.src.utils.EPrintTexture.drifter && f.TextureCoords != null);
            Assert.DoesNotContain(Logger.Entries, e => e.Contains("Texture for [drifter] not found"));

            before = Prints;
            // With the whitelist on and holding only the fox, the wolf leaves no prints.
            Core.ConfigClient.ToggleAnimalsWhitelist = true;
            Core.ConfigClient.AnimalsWhitelist = new List<string> { "game:fox" };
            try { Walk("wolf-male", 947.5); }
            finally { Core.ConfigClient.ToggleAnimalsWhitelist = false; }
            Assert.Equal(before, Prints);
        }

        [Fact]
        public void FramesDrawVisiblePrintsFadeThemAndDropExpiredOnes()
        {
            var host = Program.Host;
            Ground(960, 960);
            Player.Pos.SetPos(960.5, 11, 960.5);
            Player.FootStep();
            var print = Renderer.footprints.Values.OrderByDescending(f => f.Id).First();
            host.Advance(1);
            Assert.Contains(host.Client.Render.RenderedMeshes, m => m.TextureId > 0);
            var shader = (ShaderProgram)host.Client.Shader.Programs["footprintshader"];
            Assert.True((float)shader.Uniforms["alphaMul"] > 0);

            // A print whose texture has no atlas is skipped, and logged once per 600 s.
            Renderer.AddFootprint(Player, new Vec3f(961.5f, 11, 961.5f), 0, false, false, 1, Footprints.src.utils.EPrintTexture.fox, 0);
            host.Advance(1);
            host.Advance(1);
            Assert.Single(Logger.Entries, e => e.Contains("[FootprintRenderer] Texture for [fox] not found"));

            // With sneaking required and the player not sneaking, a frame draws no further meshes.
            Core.ConfigClient.RequireSneaking = true;
            try
            {
                int drawn = host.Client.Render.RenderedMeshes.Count;
                host.Advance(1);
                Assert.Equal(drawn, host.Client.Render.RenderedMeshes.Count);
            }
            finally { Core.ConfigClient.RequireSneaking = false; }

            // After 125 more frames the print has expired and is gone from both the renderer and
            // the by-block index.
            for (int i = 0; i < 125; i++) host.Advance(1);
            Assert.DoesNotContain(print.Id, Renderer.footprints.Keys);
            Assert.DoesNotContain(FootprintRenderer.footprintsByBlock.Values, list => list.Contains(print));
        }

        [Fact]
        public void APlayerBackInRangeAsANewEntityLeavesPrintsAgain()
        {
            var host = Program.Host;
            Ground(960, 960);
            // After an out-of-range despawn, a new entity for the same player is tracked: its step
            // adds a print, while the old entity's step adds none.
            host.Client.Event.FireEntityDespawn(Player, new EntityDespawnData { Reason = EnumDespawnReason.OutOfRange });
            var returned = new EntityPlayer { Api = host.Client, World = host.Client.World, EntityId = 1, Code = Player.Code, Properties = Player.Properties, Player = host.Player };
            returned.Pos.SetPos(960.5, 11, 960.5);
            host.Client.Event.FireEntitySpawn(returned);
            int before = Prints;
            returned.FootStep();
            Assert.Equal(before + 1, Prints);
            before = Prints;
            Player.Pos.SetPos(961.5, 11, 961.5);
            Player.FootStep();
            Assert.Equal(before, Prints);
            // Spawning the original entity again restores tracking for later tests.
            host.Client.Event.FireEntitySpawn(Player);
        }

        [Fact]
        public void ShadersAndTexturesReloadAndDisposeCleansUp()
        {
            var host = Program.Host;
            var renderer = Renderer;
            var first = host.Client.Shader.Programs["footprintshader"];
            // Reloading shaders builds a new program and disposes the old one.
            host.Client.Event.FireReloadShaders();
            Assert.NotSame(first, host.Client.Shader.Programs["footprintshader"]);
            Assert.True(((ShaderProgram)first).Disposed);
            host.Client.Event.FireReloadTextures();

            // The server side is disposed first: the client's renderer stays until its own side goes.
            Ground(980, 980);
            Player.Pos.SetPos(980.5, 11, 980.5);
            Player.FootStep();
            Assert.NotEmpty(FootprintRenderer.footprintsByBlock);
            // Disposing the server side leaves the client's renderer in place; disposing the
            // client side and running one frame unregisters it and empties both stores, and later
            // steps add nothing.
            host.Server.ModLoader.GetModSystem<Core>().Dispose();
            Assert.Same(renderer, Renderer);
            var core = host.Client.ModLoader.GetModSystem<Core>();
            core.Dispose();
            host.Advance(1);
            Assert.DoesNotContain(host.Client.Event.Renderers, r => r.Renderer == renderer);
            Assert.Empty(renderer.footprints);
            Assert.Empty(FootprintRenderer.footprintsByBlock);
            Player.Pos.SetPos(980.5, 11, 980.5);
            Player.FootStep();
            Assert.Empty(renderer.footprints);
            // Starting the client side again brings the renderer back for later tests.
            core.StartClientSide(host.Client);
        }
    }
}
