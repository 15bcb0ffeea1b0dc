/*
 * Tests the RestfulSit part: its JSON config in ModConfig, and the stat entries it puts on a
 * player's hunger and thirst rates while they sit on the floor or ride a mount whose entity code
 * matches the configured patterns. Config is a static on RestfulSitModSystem, so tests that change
 * it put the old object or flag back in finally. Rates are read after Advance has run at least one
 * tick.
 */
using Newtonsoft.Json.Linq;
using RestfulSit;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Xunit;

namespace Parts.Tests
{
    public class RestfulSitTests
    {
        /// <summary>
        /// Smallest possible mount seat: it only carries the mounted entity, whose code is matched
        /// against RestfulMountCodes.
        /// </summary>
        private class Seat : IMountableSeat
        {
            public Entity Entity { get; init; }
        }

        private static string ConfigFile => Path.Combine(Program.DataPath, "ModConfig", "RestfulSitConfig.json");

        [Fact]
        public void ConfigIsCreatedWithDefaultsAndAnEditedFileIsReadBack()
        {
            var host = Program.Host;
            // The file written at boot holds the defaults checked below.
            var written = JObject.Parse(File.ReadAllText(ConfigFile));
            Assert.Equal(-0.25f, (float)written["HungerRateModifier"]);
            Assert.False((bool)written["OneTimeGenerateDefaultMountCodes"]);
            Assert.Equal(new[] { "boat-sailed-*" }, written["RestfulMountCodes"].ToObject<string[]>());

            // Start replaces the static Config object, so the original reference is kept to
            // restore it afterwards.
            var saved = RestfulSitModSystem.Config;
            try
            {
                written["HungerRateModifier"] = -0.5f;
                written["RestfulMountCodes"] = new JArray("raft-*");
                File.WriteAllText(ConfigFile, written.ToString());
                // Running Start again on the server rereads the edited file.
                host.Server.ModLoader.GetModSystem<RestfulSitModSystem>().Start(host.Server);
                Assert.Equal(-0.5f, RestfulSitModSystem.Config.HungerRateModifier);
                Assert.Equal(new[] { "raft-*" }, RestfulSitModSystem.Config.RestfulMountCodes);
            }
            finally
            {
                RestfulSitModSystem.Config = saved;
            }
        }

        [Fact]
        public void SittingOnTheFloorLowersHungerAndThirstRatesUntilThePlayerStandsUp()
        {
            var host = Program.Host;
            var player = host.Player.Entity;
            // The multiplier is off by default; turning it on adds a second entry under the
            // "restfulsit-multiplier" key.
            RestfulSitModSystem.Config.EnableMultiplier = true;
            try
            {
                player.Controls.FloorSitting = true;
                host.Advance(1);
                // The flat reduction sits under the "restfulsit" key.
                Assert.Equal(-0.25f, player.Stats.Get("hungerrate", "restfulsit"));
                // The multiplier scales the rate left after the flat reduction: 0.75 * 0.75 remains.
                Assert.Equal(0.5625f, player.Stats.GetBlended("hungerrate"), 4);
                // Thirst is reduced through the HoD:ThirstRateMul stat, with the same flat value
                // and its own multiplier entry.
                Assert.Equal(-0.25f, player.Stats.Get("HoD:ThirstRateMul", "restfulsit"));
                Assert.NotNull(player.Stats.Get("HoD:ThirstRateMul", "restfulsit-multiplier"));

                player.Controls.FloorSitting = false;
                host.Advance(1);
                // One tick after standing up every entry is gone and the blended hunger rate is
                // back to 1.
                Assert.Null(player.Stats.Get("hungerrate", "restfulsit"));
                Assert.Null(player.Stats.Get("hungerrate", "restfulsit-multiplier"));
                Assert.Null(player.Stats.Get("HoD:ThirstRateMul", "restfulsit"));
                Assert.Equal(1f, player.Stats.GetBlended("hungerrate"));
            }
            finally
            {
                RestfulSitModSystem.Config.EnableMultiplier = false;
            }
        }

        [Fact]
        public void OnlyMatchingMountsCountAndOtherEntitiesAreLeftAlone()
        {
            var host = Program.Host;
            var player = host.Player.Entity;
            try
            {
                // A boat whose code matches boat-sailed-* gets the flat reduction but, with
                // EnableMultiplier off, no multiplier entry.
                player.MountedOn = new Seat { Entity = new Entity { Code = new AssetLocation("boat-sailed-oak") } };
                host.Advance(1);
                Assert.Equal(-0.25f, player.Stats.Get("hungerrate", "restfulsit"));
                Assert.Null(player.Stats.Get("hungerrate", "restfulsit-multiplier"));

                // raft-oak matches nothing in the restored default list, so the next tick removes
                // the entry.
                player.MountedOn = new Seat { Entity = new Entity { Code = new AssetLocation("raft-oak") } };
                host.Advance(1);
                Assert.Null(player.Stats.Get("hungerrate", "restfulsit"));
            }
            finally
            {
                player.MountedOn = null;
            }

            // A floor-sitting wolf with a hunger behaviour, ticked once, gets no restfulsit entry.
            var wolf = new EntityAgent { Api = host.Server, Code = new AssetLocation("wolf-male") };
            wolf.Controls.FloorSitting = true;
            wolf.AddBehavior(new EntityBehaviorHunger(wolf));
            wolf.OnGameTick(1);
            Assert.Null(wolf.Stats.Get("hungerrate", "restfulsit"));
        }
    }
}
