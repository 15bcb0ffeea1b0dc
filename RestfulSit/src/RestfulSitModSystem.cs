/*
 * Changes the hunger rate of players who sit on the floor or ride a mount whose code matches the
 * configured wildcards. When the hydrateordiedrate mod is enabled, it changes their thirst rate
 * too. Start loads the shared static Config and installs a Harmony prefix on the hunger behavior's
 * game tick. On each tick the prefix either sets this mod's stat modifiers or removes them.
 * Resting players get a flat offset, plus an optional multiplier based on the current blended
 * rate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RestfulSit.Code;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace RestfulSit
{
    public class RestfulSitModSystem : ModSystem
    {
        public static RestfulSitConfig Config;
        private Harmony harmonyInstance;
        
        const string HOD_THIRST_STAT = "HoD:ThirstRateMul";
        const string HUNGER_RATE = "hungerrate";
        /// <summary>
        /// Two separate modifier codes let the flat offset and the multiplier be set and removed
        /// independently.
        /// </summary>
        const string RESTFUL_SIT = "restfulsit";
        const string RESTFUL_SIT_MULTIPLIER = "restfulsit-multiplier";

        public override void Start(ICoreAPI api)
        {
            tryToLoadConfig(api);
            harmonyInstance = new Harmony(Mod.Info.ModID);
            // The prefix runs before every OnGameTick of every hunger behavior, including
            // non-player ones.
            harmonyInstance.Patch(typeof(EntityBehaviorHunger).GetMethod("OnGameTick"),
                                  prefix: new HarmonyMethod(typeof(RestfulSitModSystem).GetMethod("UpdateSitHungerRate")));
        }
        
        void tryToLoadConfig(ICoreAPI api)
        {
            try
            {
                // If loading yields null, a default config is used instead.
                Config = api.LoadModConfig<RestfulSitConfig>("RestfulSitConfig.json");
                if (Config == null)
                {
                    Config = new RestfulSitConfig();
                }
                Config.Initialize();
                // Writing back after Initialize creates the file on first run and saves the seeded
                // codes and the cleared flag.
                api.StoreModConfig(Config, "RestfulSitConfig.json");
            }
            catch (Exception e)
            {
                Mod.Logger.Error("Could not load RestfulSit config! Loading default settings instead.");
                Mod.Logger.Error(e);
                // Initialize is not called on this path, so the mount list stays empty and only
                // floor sitting counts.
                Config = new RestfulSitConfig();
            }
        }

        /// <summary>
        /// Harmony binds __instance and deltaTime by parameter name. A void prefix leaves the
        /// original tick to run after it.
        /// </summary>
        public static void UpdateSitHungerRate(EntityBehaviorHunger __instance, float deltaTime)
        {            
            if (__instance.entity is not EntityPlayer)
            {
                return;
            }
            if (__instance.entity is EntityAgent entityAgent)
            {
                if (entityAgent.Controls.FloorSitting || CheckForMatchingMount(entityAgent.MountedOn?.Entity))
                {
                    // With the default multiplier of 0.75 this is -0.25, so the added modifier
                    // removes a quarter of the current blended rate.
                    float Multiplier = -(1 - Config.HungerRateMultiplier);
                    __instance.entity.Stats.Set(HUNGER_RATE, RESTFUL_SIT, Config.HungerRateModifier, true);
                    if (Config.EnableMultiplier)
                    {
                        // This mod's own multiplier is removed before reading the blend, so last
                        // tick's reduction is not folded in again and does not compound.
                        __instance.entity.Stats.Remove(HUNGER_RATE, RESTFUL_SIT_MULTIPLIER);
                        float StatHungerBlended = __instance.entity.Stats.GetBlended(HUNGER_RATE);
                        __instance.entity.Stats.Set(HUNGER_RATE, RESTFUL_SIT_MULTIPLIER, Multiplier * StatHungerBlended, true);
                    }
                    if (IsHoDEnabled(__instance.entity.Api))
                    {
                        __instance.entity.Stats.Set(HOD_THIRST_STAT, RESTFUL_SIT, Config.HoDCompatThirstRateModifier, true);
                        if (Config.EnableMultiplier)
                        {
                            __instance.entity.Stats.Remove(HOD_THIRST_STAT, RESTFUL_SIT_MULTIPLIER);
                            float StatThirstBlended = __instance.entity.Stats.GetBlended(HOD_THIRST_STAT);
                            __instance.entity.Stats.Set(HOD_THIRST_STAT, RESTFUL_SIT_MULTIPLIER, Multiplier * StatThirstBlended, true);
                        }
                    }
                }
                else
                {
                    // These removals run on every tick while not resting, which restores the
                    // normal rates as soon as the player stands or dismounts.
                    __instance.entity.Stats.Remove(HUNGER_RATE, RESTFUL_SIT);
                    __instance.entity.Stats.Remove(HUNGER_RATE, RESTFUL_SIT_MULTIPLIER);
                    if (IsHoDEnabled(__instance.entity.Api))
                    {
                        __instance.entity.Stats.Remove(HOD_THIRST_STAT, RESTFUL_SIT);
                        __instance.entity.Stats.Remove(HOD_THIRST_STAT, RESTFUL_SIT_MULTIPLIER);
                    }
                }
            }
        }

        public static bool IsHoDEnabled(ICoreAPI api)
        {
            return api.ModLoader.IsModEnabled("hydrateordiedrate");
        }

        public static bool CheckForMatchingMount(Vintagestory.API.Common.Entities.Entity entity)
        {
            if (entity == null)
            {
                return false;
            }

            // The first matching wildcard returns true, and an empty list matches nothing.
            foreach (string code in Config.RestfulMountCodes)
            {
                if (entity.WildCardMatch(new AssetLocation(code)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
