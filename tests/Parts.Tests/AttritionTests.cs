/*
 * Tests the attrition part, where creature kills heat a per-chunk map and heat lowers how many
 * tracked creatures may spawn nearby. Configure swaps in a new config and applies it with a 60000
 * ms tick interval, so the service's thread stays idle and each test drives it by calling Tick.
 * Kills and spawn attempts go through the shared host, and each test works at its own far-apart
 * coordinates so heat and spawned creatures from one do not reach another. Chunk turns block
 * coordinates into 32-block chunk coordinates for reading heat.
 */
using Attrition;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Parts.Tests
{
    public class AttritionTests
    {
        /// <summary>
        /// The running service held by the mod system; Configure's applied changes reach it.
        /// </summary>
        private static HeatMapService Service => AttritionModSystem.Service;

        /// <summary>Applies config changes as the config screen's button does; the thread is slowed to its maximum so only the test ticks.</summary>
        private static void Configure(Action<ModConfig> edit)
        {
            // Reading Program.Host makes sure the host is running before the config is replaced.
            _ = Program.Host;
            ModConfig.Instance = new ModConfig { TickIntervalMs = 60000 };
            edit(ModConfig.Instance);
            ModConfig.ApplyChanges();
        }

        /// <summary>
        /// Math.Floor rounds negatives down: z -48 gives chunk -2, where an int cast of -1.5 would
        /// give -1.
        /// </summary>
        private static Vec3i Chunk(double x, double y, double z) => new((int)Math.Floor(x / 32), (int)Math.Floor(y / 32), (int)Math.Floor(z / 32));

        private static void Kill(string type, double x, double y, double z)
        {
            // When the spawn is refused, the entity is created directly so the kill still happens;
            // it dies with the player as cause.
            var creature = Program.Host.TrySpawnCreature(type, new Vec3d(x, y, z)) ?? Program.Host.Server.World.CreateEntity(type, new Vec3d(x, y, z), "entityspawner");
            Program.Host.Server.World.SpawnEntity(creature);
            creature.Die(EnumDespawnReason.Death, new DamageSource { CauseEntity = Program.Host.Player.Entity });
        }

        /// <summary>
        /// Counts how many of the given attempts are allowed at one spot; allowed creatures stay,
        /// so later attempts see them in the density.
        /// </summary>
        private static int Spawned(string type, double x, double y, double z, int attempts, string origin = "entityspawner") =>
            Enumerable.Range(0, attempts).Count(_ => Program.Host.TrySpawnCreature(type, new Vec3d(x, y, z), origin) != null);

        [Fact]
        public void ConfigIsCreatedAndConvertedToTheServiceAndFilter()
        {
            _ = Program.Host;
            var stored = JObject.Parse(File.ReadAllText(Path.Combine(Program.DataPath, "ModConfig", "attrition.json")));
            // The written file holds the defaults: 20 kills to suppress and a density cap of 8.
            Assert.Equal(20, (int)stored["KillsToSuppress"]);
            Assert.Equal(8, (int)stored["DensityCap"]);

            var service = new ModConfig().ToHeatMapConfig();
            // The default config converts to a 120-tick decay delay and a positive per-tick decay
            // rate below 1.
            Assert.Equal(120, service.DecayDelayTicks);
            Assert.InRange(service.DecayBaseRatePerTick, 1e-6f, 1f);
            Assert.False(Logger.Entries.Any(e => e.Contains("Required Entity Tags are not registered")));
        }

        [Fact]
        public void AConfigFileThatFailsToLoadGivesDefaultsAndIsLeftAsItIs()
        {
            string file = Path.Combine(Program.DataPath, "ModConfig", "attrition.json");
            _ = Program.Host;
            string saved = File.ReadAllText(file);
            try
            {
                // Truncated JSON fails to load: defaults are used and the file is not overwritten.
                File.WriteAllText(file, "{ \"KillsToSuppress\": 5,");
                ModConfig.LoadConfig(Program.Host.Server);
                Assert.Equal(20, ModConfig.Instance.KillsToSuppress);
                Assert.Equal("{ \"KillsToSuppress\": 5,", File.ReadAllText(file));
            }
            finally { File.WriteAllText(file, saved); }
        }

        [Fact]
        public void KillsHeatTheChunkAndItsRingsAndTheHeatDecaysAfterTheQuietPeriod()
        {
            Configure(c => { c.DecayDelaySeconds = 120; c.TimeToNormalSeconds = 180; });
            Kill("drifter-normal", 10016, 16, 16);
            // Two kills but the heat below is that of one kill, so the wolf's kill adds no heat.
            Kill("wolf-male", 10016, 16, 16);
            Service.Tick();
            // One kill of 20: (1/20)^3; the inner ring weighs 0.8 and the outer 0.6.
            Assert.Equal(0.000125f, Service.GetHeat(Chunk(10016, 16, 16)).Heat, 7);
            // Inner ring: (0.8/20)^3 = 0.000064; outer ring, two chunks away: (0.6/20)^3 =
            // 0.000027; three chunks away, none.
            Assert.Equal(0.000064f, Service.GetHeat(Chunk(10048, 48, 48)).Heat, 7);
            Assert.Equal(0.000027f, Service.GetHeat(Chunk(10080, 16, -48)).Heat, 7);
            Assert.Equal(0f, Service.GetHeat(Chunk(10112, 16, 16)).Heat);

            // Delay 120 s is 2 ticks of 60 s; the heat then falls and is gone within the 3 ticks 180 s give.
            Service.Tick();
            Service.Tick();
            Assert.Equal(0.000125f, Service.GetHeat(Chunk(10016, 16, 16)).Heat, 7);
            // Two quiet ticks after the kill keep the heat whole; the third lowers it, and four
            // more bring it to the empty state.
            Assert.Equal(2, Service.GetHeat(Chunk(10016, 16, 16)).QuietTicks);
            Service.Tick();
            Assert.True(Service.GetHeat(Chunk(10016, 16, 16)).Heat < 0.000125f);
            for (int i = 0; i < 4; i++) Service.Tick();
            Assert.Equal(RegionHeatState.Empty.Heat, Service.GetHeat(Chunk(10016, 16, 16)).Heat);
        }

        [Fact]
        public void TheHeatMapTicksOnItsOwnThread()
        {
            Configure(c => c.TickIntervalMs = 1000);
            Kill("drifter-normal", 20016, 16, 16);
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (Service.GetStatistics().PendingKillQueueDepth > 0 && waited.ElapsedMilliseconds < 5000) Thread.Sleep(50);
            Assert.True(Service.GetHeat(Chunk(20016, 16, 16)).Heat > 0);
        }

        [Fact]
        public void HeatLowersHowManyTrackedCreaturesMaySpawnNearbyAndUntrackedOnesAlwaysSpawn()
        {
            Configure(c => c.DensityCap = 3);
            // At cap 3, five drifters tried at one spot give three; wolves are untracked and all
            // four spawn; with origin "blockspawner" both drifters spawn despite the three already
            // there.
            Assert.Equal(3, Spawned("drifter-normal", 30016, 16, 16, 5));
            Assert.Equal(4, Spawned("wolf-male", 30016, 16, 16, 4));
            Assert.Equal(2, Spawned("drifter-normal", 30016, 16, 16, 2, "blockspawner"));

            Configure(c => { c.DensityCap = 4; c.KillsToSuppress = 4; c.BuildExponent = 2; });
            Kill("drifter-normal", 31016, 16, 16);
            Kill("drifter-normal", 31016, 16, 16);
            Service.Tick();
            // Two kills of four at exponent 2: heat 0.25 leaves a cap of 3 of 4, so a fourth is refused.
            Assert.Equal(0.25f, Service.GetHeat(Chunk(31016, 16, 16)).Heat, 4);
            Assert.Equal(3, Spawned("drifter-normal", 31016, 16, 16, 5));
            // A third kill raises the heat further, and with three drifters already standing
            // there, none more may spawn.
            Kill("drifter-normal", 31016, 16, 16);
            Service.Tick();
            Assert.Equal(0, Spawned("drifter-normal", 31016, 16, 16, 2));

            Configure(c => c.DensityCap = 0);
            // A cap of 0 lifts the limit: three more drifters spawn where three already stand.
            Assert.Equal(3, Spawned("drifter-normal", 31016, 16, 16, 3));
        }

        [Fact]
        public void StormsRiftsAndUnstablePlayersLetRefusedSpawnsThrough()
        {
            var host = Program.Host;
            var stability = host.Server.ModLoader.GetModSystem<SystemTemporalStability>();
            Configure(c => c.DensityCap = 1);
            // At cap 1 only one of two locusts spawns while no storm is active.
            Assert.Equal(1, Spawned("locust-bronze", 40016, 16, 16, 2));
            stability.StormData.nowStormActive = true;
            try { Assert.Equal(2, Spawned("locust-bronze", 40016, 16, 16, 2)); }
            finally { stability.StormData.nowStormActive = false; }

            stability.Rifts.Add(new Vec3d(40020, 16, 16));
            // A rift four blocks away lets one more through; once cleared, spawns are refused
            // again, and with AllowNearRifts off the rift no longer helps.
            try { Assert.Equal(1, Spawned("locust-bronze", 40016, 16, 16, 1)); }
            finally { stability.Rifts.Clear(); }
            Assert.Equal(0, Spawned("locust-bronze", 40016, 16, 16, 1));
            Configure(c => { c.DensityCap = 1; c.AllowNearRifts = false; });
            stability.Rifts.Add(new Vec3d(40020, 16, 16));
            try { Assert.Equal(0, Spawned("locust-bronze", 40016, 16, 16, 1)); }
            finally { stability.Rifts.Clear(); }

            // Within the creature's minimum distance of a player it may spawn closer: low stability lets it.
            host.Player.Entity.Pos.SetPos(0, 0, 0);
            Configure(c => c.DensityCap = 1);
            Assert.Equal(3, Spawned("locust-bronze", 10, 0, 10, 3));
            Assert.Equal(0, Spawned("drifter-normal", 10, 0, 10, 1));
            Configure(c => { c.DensityCap = 1; c.AllowNearUnstablePlayers = false; });
            Assert.Equal(0, Spawned("locust-bronze", 10, 0, 10, 1));
        }

        [Fact]
        public void AppliedChangesReachTheRunningServiceAndItsStatistics()
        {
            Configure(c => c.KillsToSuppress = 1);
            long before = Service.GetStatistics().TotalKillsProcessed;
            Kill("drifter-normal", 50016, 16, 16);
            // The kill waits in the queue until Tick processes it.
            Assert.Equal(1, Service.GetStatistics().PendingKillQueueDepth);
            Service.Tick();
            var stats = Service.GetStatistics();
            Assert.Equal(before + 1, stats.TotalKillsProcessed);
            // One kill of one saturates the chunk at heat 1; its neighbour gets 0.8^3 = 0.512.
            Assert.Equal(1f, Service.GetHeat(Chunk(50016, 16, 16)).Heat);
            Assert.True(stats.SaturatedCount >= 1);
            Assert.Equal(0.512f, Service.GetHeat(Chunk(50048, 16, 16)).Heat, 4);
            Assert.Equal(1f, stats.MaxHeat);
            Assert.True(stats.AvgTickMs1Min >= 0 && stats.EstimatedBytes > 0);
        }

        [Fact]
        public void EachSpawnDecisionIsLoggedWhenDebugLoggingIsOn()
        {
            Configure(c => { c.DensityCap = 1; c.DebugLogging = true; });
            Spawned("drifter-normal", 60016, 16, 16, 2);
            // The first drifter is allowed at heat 0 and density 0 under cap 1; the second is
            // refused at density 1.
            Assert.Contains(Logger.Entries, e => e.Contains("[Attrition] allowed | entity=game:drifter-normal | origin=entityspawner | group=hostile | pos=60016,16,16 | tags=rust-creature | heat=0.000 | quietTicks=0 | cap=1.00/1 | density=0"));
            Assert.Contains(Logger.Entries, e => e.Contains("[Attrition] refused | entity=game:drifter-normal") && e.Contains("| density=1"));
            // Configure builds a new config, so DebugLogging is off again and the next attempt
            // adds no log line.
            Configure(c => c.DensityCap = 1);
            int logged = Logger.Entries.Count(e => e.Contains("[Attrition]"));
            Spawned("drifter-normal", 61016, 16, 16, 1);
            Assert.Equal(logged, Logger.Entries.Count(e => e.Contains("[Attrition]")));
        }
    }
}
