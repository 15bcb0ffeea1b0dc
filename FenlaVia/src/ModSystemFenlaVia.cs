/*
 * Loads the settings, applies every Harmony patch in the assembly, and on the server waits for the
 * run-game phase before changing loaded item and block properties in place. Start fills the static
 * Config that the patch classes read, so it has to run before any patched method is called.
 * ApplyTweaks then sets the perish fresh hours for four raw meats and scales burn and melting
 * durations across all items and blocks.
 */
using HarmonyLib;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.API.MathTools;
using FenlaVia.Config;

namespace FenlaVia
{
    public class ModSystemFenlaVia : ModSystem
    {
        private ICoreServerAPI sapi;
        private Harmony harmony;
        /// <summary>
        /// Static so the patch classes can read it without a mod-system instance; it is set in
        /// Start.
        /// </summary>
        public static FenlaViaConfig Config;

        public override void Start(ICoreAPI api)
        {
            
            Config = api.LoadModConfig<FenlaViaConfig>("fenlavia.json");
            // A missing file yields null, and the defaults are then saved so the file appears for
            // editing.
            if (Config == null)
            {
                Config = new FenlaViaConfig();
                api.StoreModConfig(Config, "fenlavia.json");
            }

            harmony = new Harmony(Mod.Info.ModID);
            harmony.PatchAll();
            api.Logger.Notification("[FenlaVia] Harmony patches applied.");
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            this.sapi = api;
            // Deferred to RunGame so that items and blocks are registered before their properties
            // are changed.
            api.Event.ServerRunPhase(EnumServerRunPhase.RunGame, ApplyTweaks);
        }

        private void ApplyTweaks()
        {
            ApplyFoodTweaks();
            ApplyBurnDurationTweaks();
            ApplyCookingTimeTweaks();
        }

        private void ApplyFoodTweaks()
        {
            // Handle FreshHours config for specific meats
            PatchFreshHours("redmeat-raw", Config.RedMeatFreshHours);
            PatchFreshHours("fish-raw", Config.FishFreshHours);
            PatchFreshHours("poultry-raw", Config.PoultryFreshHours);
            PatchFreshHours("bushmeat-raw", Config.BushMeatFreshHours);
        }

        private void PatchFreshHours(string itemCode, float freshHours)
        {
            Item item = sapi.World.GetItem(new AssetLocation("game", itemCode));
            // An unknown code gives a null item and is skipped.
            if (item?.TransitionableProps == null) return;
            
            foreach (var transition in item.TransitionableProps)
            {
                // Only perish transitions change, and other transitions keep their timing. Zero
                // variance means every stack gets exactly the configured value, for example 12
                // hours for raw fish by default.
                if (transition.Type == EnumTransitionType.Perish)
                    transition.FreshHours = new NatFloat(freshHours, 0, EnumDistribution.UNIFORM);
            }
        }

        private void ApplyBurnDurationTweaks()
        {
            float multiplier = Config.BurnDurationMultiplier;

            // A multiplier within 0.001 of 1 is treated as no change, so the loops over every item
            // and block are skipped.
            if (Math.Abs(multiplier - 1.0f) < 0.001f) return;
            
            // CombustibleProps.BurnDuration applied
            foreach (var item in sapi.World.Items)
            {
                if (item?.CombustibleProps != null)
                {
                    // The scaling applies to the value already loaded: a burn duration of 40 with
                    // a multiplier of 1.5 becomes 60.
                    item.CombustibleProps.BurnDuration *= multiplier;
                }
            }
            foreach (var block in sapi.World.Blocks)
            {
                if (block?.CombustibleProps != null)
                {
                    block.CombustibleProps.BurnDuration *= multiplier;
                }
            }
        }

        private void ApplyCookingTimeTweaks()
        {
            float multiplier = Config.CookingTimeMultiplier;
            if (Math.Abs(multiplier - 1.0f) < 0.001f) return;
            
            // Patch CombustibleProps.MeltingDuration for cooking time
            foreach (var item in sapi.World.Items)
            {
                // Entries with no positive melting duration are skipped. For example, 30 with a
                // multiplier of 0.5 becomes 15.
                if (item?.CombustibleProps != null && item.CombustibleProps.MeltingDuration > 0)
                {
                    item.CombustibleProps.MeltingDuration *= multiplier;
                }
            }
            foreach (var block in sapi.World.Blocks)
            {
                if (block?.CombustibleProps != null && block.CombustibleProps.MeltingDuration > 0)
                {
                    block.CombustibleProps.MeltingDuration *= multiplier;
                }
            }
            sapi.Logger.Notification($"[FenlaVia] Applied cooking time multiplier: {multiplier}x");
        }
    }
}
