/*
 * Harmony patches on game methods watch gameplay events and unlock achievements for the player
 * involved, almost all of them only on the server side. Hooks on knapping, clay forming, molds,
 * the anvil, the oven, eating, deaths, damage, axes, fishing, squeezing, dialogue, translocator
 * repair, grid crafting and inventory changes each decide whether an event qualifies. They then
 * unlock either through the player's EntityBehaviorAchievements behavior or through
 * AchievementsApi by string id. Several hooks are prefix/postfix pairs that pass a __state value,
 * so the postfix can compare what existed before the original method ran with what exists after
 * it. JSON-defined achievements are matched by wildcard asset codes taken from
 * Achievements.GetCriteriaList, and two static dictionaries carry tree-felling timestamps and
 * recent bear hits between calls.
 */
using System;
using System.Collections.Generic;
using Vintagestory.GameContent;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using System.IO;
using System.Linq;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.Client;
using Vintagestory.Server;
using achievements.Achievements.JsonLoader;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using System.Text.Json;

namespace Achievements {
    /// <summary>
    /// The category groups every patch in this class under "achievements", so Harmony can apply
    /// them together as one category; the class-level HarmonyPatch lets the method-level targets be
    /// discovered.
    /// </summary>
    [HarmonyPatchCategory("achievements")]
    [HarmonyPatch]
    internal class AchievementsPatches {
        /// <summary>
        /// One lock object is shared by both HasTranslation overload patches, so at most one thread
        /// at a time is inside either overload.
        /// </summary>
        private static readonly object TranslationLookupLock = new object();
        /// <summary>
        /// Maps a player UID, or the entity id as a string when the UID is null, to the Unix time
        /// in milliseconds when that player's last felled tree was counted. It is read and written
        /// only by TryBeginTreeFelledCount.
        /// </summary>
        private static readonly Dictionary<string, long> LastTreeFelledCountAtMs = new Dictionary<string, long>();
        /// <summary>
        /// Maps a bear's EntityId to the last thrown-stone hit a player landed on it.
        /// BeforeEntityReceiveDamage writes entries, and CheckForGoliathAch reads them when the
        /// bear dies.
        /// </summary>
        private static readonly Dictionary<long, RecentBearStoneHit> RecentBearStoneHits = new Dictionary<long, RecentBearStoneHit>();
        /// <summary>
        /// Key of the running tree count inside the player's "achievements" watched tree attribute.
        /// </summary>
        private const string TreesFelledCounterKey = "woodcutterTreesFelled";
        /// <summary>
        /// Number of counted trees at which the woodcutter achievement unlocks; the check is &gt;=,
        /// so the 100th tree triggers it.
        /// </summary>
        private const int WoodcutterTreesRequired = 100;
        /// <summary>
        /// A tree felled by the same player less than 1000 ms after the previous counted one is not
        /// counted.
        /// </summary>
        private const long TreeFelledCountCooldownMs = 1000;
        /// <summary>
        /// A stone hit on a bear still credits the thrower if the bear dies at most 10000 ms later.
        /// </summary>
        private const long RecentBearStoneHitWindowMs = 10000;
        /// <summary>
        /// Wildcard asset codes; the trailing "*" lets WildCardMatch accept any variant suffix
        /// after the dash.
        /// </summary>
        private static readonly string[] PrimitiveSurvivalSpiritAnimalPatterns = new[] {
            "primitivesurvival:raftcrab-*",
            "primitivesurvival:raftdolphin-*",
            "primitivesurvival:raftps-*",
            "primitivesurvival:raftshark-*",
            "primitivesurvival:rafttuna-*"
        };
        /// <summary>
        /// Entity codes checked on death for the snake achievement; they carry no wildcard, so only
        /// these exact codes match.
        /// </summary>
        private static readonly string[] PrimitiveSurvivalSnakePatterns = new[] {
            "primitivesurvival:blackrat",
            "primitivesurvival:coachwhip",
            "primitivesurvival:pitviper",
            "primitivesurvival:chainviper"
        };
        /// <summary>
        /// Entity codes checked on death for the crab achievement, which can also be reached
        /// through the crab meat patterns below.
        /// </summary>
        private static readonly string[] PrimitiveSurvivalCrabEntityPatterns = new[] {
            "primitivesurvival:bairdicrab",
            "primitivesurvival:landcrab"
        };
        /// <summary>
        /// Item patterns that unlock the same crab achievement when any crab meat variant reaches
        /// the player's inventory.
        /// </summary>
        private static readonly string[] PrimitiveSurvivalCrabMeatPatterns = new[] {
            "primitivesurvival:crabmeat-*"
        };
        /// <summary>
        /// Each requirement lists alternative codes whose stack sizes add together toward one
        /// quantity, and all six must be met at once. For example, 5 "game:fruit-pineapple" plus 3
        /// "game:pineapple" satisfy the 8-pineapple entry.
        /// </summary>
        private static readonly InventoryQuantityRequirement[] SouthernDirectionRequirements = new[] {
            new InventoryQuantityRequirement(new[] { "game:log-placed-purpleheart-ud" }, 16),
            new InventoryQuantityRequirement(new[] { "game:log-placed-ebony-ud" }, 16),
            new InventoryQuantityRequirement(new[] { "game:log-placed-acacia-ud" }, 16),
            new InventoryQuantityRequirement(new[] { "game:fruit-pineapple", "game:pineapple" }, 8),
            new InventoryQuantityRequirement(new[] { "game:legume-peanut", "game:peanut" }, 32),
            new InventoryQuantityRequirement(new[] { "game:legume-soybean" }, 32)
        };

        /// <summary>
        /// The prefix takes the lock before the two-argument HasTranslation runs, and the matching
        /// finalizer releases it afterwards. Because Monitor is reentrant, a nested HasTranslation
        /// call on the same thread does not block itself.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TranslationService), nameof(TranslationService.HasTranslation), new Type[] { typeof(string), typeof(bool) })]
        public static void BeforeTranslationLookupTwoArgs ()
        {
            Monitor.Enter(TranslationLookupLock);
        }

        /// <summary>
        /// A finalizer runs whether the original returns or throws, so the lock taken in the prefix
        /// is released in both cases.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TranslationService), nameof(TranslationService.HasTranslation), new Type[] { typeof(string), typeof(bool) })]
        public static void AfterTranslationLookupTwoArgs ()
        {
            Monitor.Exit(TranslationLookupLock);
        }

        /// <summary>
        /// Same locking as the two-argument overload, applied to the three-argument HasTranslation,
        /// and using the same lock object so the two overloads also exclude each other.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TranslationService), nameof(TranslationService.HasTranslation), new Type[] { typeof(string), typeof(bool), typeof(bool) })]
        public static void BeforeTranslationLookupThreeArgs ()
        {
            Monitor.Enter(TranslationLookupLock);
        }

        /// <summary>
        /// Releases the lock taken by the three-argument prefix, also when the original throws.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TranslationService), nameof(TranslationService.HasTranslation), new Type[] { typeof(string), typeof(bool), typeof(bool) })]
        public static void AfterTranslationLookupThreeArgs ()
        {
            Monitor.Exit(TranslationLookupLock);
        }

        /// <summary>
        /// The postfix runs after CheckIfFinished. ___selectedRecipeId is the surface's private
        /// field, injected by Harmony through the triple-underscore naming.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BlockEntityKnappingSurface), nameof(BlockEntityKnappingSurface.CheckIfFinished))]
        public static void CheckForKnappingFinishAchievement(BlockEntityKnappingSurface __instance, IPlayer byPlayer, int ___selectedRecipeId)
        {
            try
            {
                // Knapping counts as finished when the surface block is gone (block id 0 at its
                // position) and no recipe is selected any more (-1). Both conditions must hold,
                // and only on the server.
                if (__instance.Api.Side == EnumAppSide.Server && __instance.Api.World.BlockAccessor.GetBlockId(__instance.Pos) == 0 && ___selectedRecipeId == -1)
                {
                    QueueAchievementUnlock(__instance.Api, byPlayer, Achievements.firstFlint, "achievements:firstflint");
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Unlike knapping, clay forming is judged only by the selected recipe having become -1;
        /// the layer argument is not used.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BlockEntityClayForm), nameof(BlockEntityClayForm.CheckIfFinished))]
        public static void CheckForClayformingFinishAchievement(BlockEntityClayForm __instance, IPlayer byPlayer, int layer, int ___selectedRecipeId)
        {
            try
            {
                if (__instance.Api.Side == EnumAppSide.Server && ___selectedRecipeId == -1)
                {
                    QueueAchievementUnlock(__instance.Api, byPlayer, Achievements.firstClay, "achievements:firstclay");
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Defers the unlock to the main thread through EnqueueMainThreadTask, labelled with
        /// taskCode. It does nothing on the client or when the player has no entity, and the unlock
        /// is skipped if the entity lacks the achievements behavior.
        /// </summary>
        private static void QueueAchievementUnlock (ICoreAPI api, IPlayer byPlayer, Achievement achievement, string taskCode)
        {
            if (api.Side != EnumAppSide.Server || byPlayer?.Entity == null) {
                return;
            }
            // The lambda captures byPlayer and reads its Entity only when the queued task runs,
            // not when it is queued.
            api.Event.EnqueueMainThreadTask(() => {
                byPlayer.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(achievement);
            }, taskCode);
        }

        /// <summary>
        /// The postfix runs after a dialogue trigger fires. value is the trigger name, and
        /// data["code"] is the item code used to choose a lore achievement.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(DialogueController), nameof(DialogueController.Trigger))]
        public static void AfterDialogueTrigger(DialogueController __instance, string value, JsonObject data)
        {
            try
            {
                if (__instance == null || __instance.PlayerEntity?.World?.Side != EnumAppSide.Server || string.IsNullOrWhiteSpace(value)) {
                    return;
                }
                // When data is null the whole chain yields null and becomes "", so the blank check
                // below returns early.
                string code = data?["code"].AsString("") ?? "";
                if (string.IsNullOrWhiteSpace(code)) {
                    return;
                }
                // The trigger name is compared ignoring case, but the item codes in the switch
                // must match exactly; unknown codes unlock nothing.
                if (value.Equals("giveitemstack", StringComparison.OrdinalIgnoreCase)) {
                    switch (code) {
                        case "locatormap-treasurehunter":
                            UnlockLoreAchievement(__instance.PlayerEntity, "findingguidance");
                            break;
                        case "locatormap-resonancearchive":
                            UnlockLoreAchievement(__instance.PlayerEntity, "onemanstrash");
                            break;
                        case "letter-lazaret":
                            UnlockLoreAchievement(__instance.PlayerEntity, "seekingtheclues");
                            break;
                        case "letter-faded":
                            UnlockLoreAchievement(__instance.PlayerEntity, "hoperemains");
                            break;
                    }
                    // Returning here keeps a "giveitemstack" trigger from also reaching the
                    // "takefrominventory" check.
                    return;
                }
                if (value.Equals("takefrominventory", StringComparison.OrdinalIgnoreCase) && code == "jonaslens-north") {
                    UnlockLoreAchievement(__instance.PlayerEntity, "peekintoanotherworld");
                }
            } catch {
            }
        }

        /// <summary>
        /// The postfix runs after setVars. The private controller field is injected by Harmony to
        /// reach the player, and it may be null, which the null-conditional guards against.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(DialogueComponent), nameof(DialogueComponent.setVars))]
        public static void AfterDialogueVariablesSet(DialogueComponent __instance, DialogueController ___controller)
        {
            try
            {
                EntityPlayer player = ___controller?.PlayerEntity;
                if (player?.World?.Side != EnumAppSide.Server || __instance?.SetVariables == null) {
                    return;
                }
                // Every variable in SetVariables is visited, so one call can unlock several lore
                // achievements. Only values equal to "true", in any case, count.
                foreach (KeyValuePair<string, string> entry in __instance.SetVariables) {
                    if (!string.Equals(entry.Value, "true", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    switch (entry.Key) {
                        case "player.heardalchemistlocations":
                            UnlockLoreAchievement(player, "whispersofinsanity");
                            break;
                        case "player.hasmetsedna":
                            UnlockLoreAchievement(player, "thesepeoplelikeme");
                            break;
                        case "player.hasmettobias":
                            UnlockLoreAchievement(player, "howitbegan");
                            break;
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Returns on the client or when the player or world is null; otherwise it unlocks by
        /// string id through AchievementsApi.
        /// </summary>
        private static void UnlockLoreAchievement (EntityPlayer player, string achievementId)
        {
            if (player?.World?.Side != EnumAppSide.Server) {
                return;
            }
            AchievementsApi.UnlockAchievementForPlayer(achievementId, player);
        }

        /// <summary>
        /// This is a prefix, so the mold contents and hardened flags are read before TryTakeIngot
        /// removes anything.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BlockEntityIngotMold), nameof(BlockEntityIngotMold.TryTakeIngot))]
        public static void CheckForTakeFromIngotMold(BlockEntityIngotMold __instance, IPlayer byPlayer, Vec3d hitPosition)
        {
            try
            {
                // The left ingot is chosen when the hit is on the left half, or when there is only
                // one mold. A non-null right ingot hit at X >= 0.5 then overrides that choice. For
                // example, with two molds and X = 0.7, only the right ingot can be chosen.
                ItemStack stack = null;
                ItemStack left = __instance.ContentsLeft;
                if (left != null)
                {
                    if (hitPosition.X < 0.5 || __instance.QuantityMolds == 1)
                    {
                        stack = left;
                    }
                }
                ItemStack right = __instance.ContentsRight;
                if (right != null && hitPosition.X >= 0.5)
                {
                    stack = right;
                }
                // Only a hardened ingot can be taken.
                if (stack?.Item != null && (stack == left ? __instance.IsHardenedLeft : __instance.IsHardenedRight))
                {
                    // The reference comparison with left decides which hardened flag applies to
                    // the chosen stack.
                    ResolveItemForCopperOrBronze(stack.Item, byPlayer);
                }
            }
            catch {
            }
        }

        /// <summary>
        /// A prefix, so the metal is inspected before TryTakeContents empties the mold. The mold
        /// must be filled to its private requiredUnits and hardened.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BlockEntityToolMold), nameof(BlockEntityToolMold.TryTakeContents))]
        public static void CheckForTakeFromToolMold (BlockEntityToolMold __instance, IPlayer byPlayer, int ___requiredUnits)
        {
            try
            {
                if (__instance.MetalContent != null && __instance.MetalContent.Item != null && __instance.FillLevel >= ___requiredUnits && __instance.IsHardened)
                {
                    ResolveItemForCopperOrBronze(__instance.MetalContent.Item, byPlayer);
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Carries the recipe's output path from the anvil prefix to the postfix. The postfix
        /// treats SelectedRecipeId == -1 as finished, so the prefix records the output while the
        /// recipe is still selected.
        /// </summary>
        public struct AnvilFinishState
        {
            public string OutputPath;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BlockEntityAnvil), nameof(BlockEntityAnvil.CheckIfFinished))]
        public static void CheckAnvilFinishBefore (BlockEntityAnvil __instance, IPlayer byPlayer, ref AnvilFinishState __state)
        {
            // __state is set before the try, so the postfix receives a default with a null path
            // even if the lookup throws.
            __state = new AnvilFinishState();
            try
            {
                __state.OutputPath = __instance.SelectedRecipe?.Output?.ResolvedItemStack?.Collectible?.Code?.Path;
            }
            catch {
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BlockEntityAnvil), nameof(BlockEntityAnvil.CheckIfFinished))]
        public static void CheckAnvilFinishAfter (BlockEntityAnvil __instance, IPlayer byPlayer, ref AnvilFinishState __state)
        {
            try
            {
                if (byPlayer?.Entity == null)
                {
                    return;
                }
                // A still-selected recipe means the work is not finished. A blank path means the
                // prefix captured nothing, for example because no recipe was selected.
                if (__instance.SelectedRecipeId != -1 || string.IsNullOrWhiteSpace(__state.OutputPath))
                {
                    return;
                }
                // The output paths are compared exactly; any other finished smithing output
                // unlocks nothing.
                if (__state.OutputPath == "anvil-meteoriciron")
                {
                    byPlayer.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.firstIron);
                }
                else if (__state.OutputPath == "ingot-steel")
                {
                    byPlayer.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.firstSteel);
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Reads the item's "material" variant, and falls back to "metal" when that is missing or
        /// blank. Copper unlocks firstCopper, and the three bronze alloys unlock firstBronze. For
        /// example, an item whose metal variant is "bismuthbronze" unlocks firstBronze, while any
        /// other metal returns without effect.
        /// </summary>
        public static void ResolveItemForCopperOrBronze (Item item, IPlayer player)
        {
            string? materialType = null;
            if (item.Variant != null && item.Variant.TryGetValue("material", out var material))
            {
                materialType = material;
            }
            // The fallback runs only when "material" gave nothing usable.
            if (string.IsNullOrWhiteSpace(materialType) && item.Variant != null && item.Variant.TryGetValue("metal", out var metal))
            {
                materialType = metal;
            }
            if (string.IsNullOrWhiteSpace(materialType))
            {
                return;
            }
            switch (materialType)
            {
                case "copper":
                    player.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.firstCopper);
                    return;
                case "tinbronze":
                case "bismuthbronze":
                case "blackbronze":
                    player.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.firstBronze);
                    return;
            }
        }

        /// <summary>
        /// A prefix, so the slot TryTake is about to take still holds its stack.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BlockEntityOven), nameof(BlockEntityOven.TryTake))]
        public static void BeforeTryTakeFromOven(BlockEntityOven __instance, IPlayer byPlayer, InventoryOven ___ovenInv)
        {
            try
            {
                // Slots are scanned from the fuel slot downward, as TryTake takes them, and the
                // first non-empty slot decides the outcome. Because of the breaks, at most one
                // stack is examined, whatever it holds.
                for (int i = __instance.bakeableCapacity; i >= 0; i--)
                {
                    // When the top slot holds clay-oven fuel it is passed over, so the scan moves
                    // on to the bakeable slots below it.
                    if (i == __instance.bakeableCapacity && !__instance.FuelSlot.Empty && __instance.FuelSlot.Itemstack.Collectible.Attributes?.IsTrue("isClayOvenFuel") == true)
                    {
                        continue;
                    }

                    if (!___ovenInv[i].Empty)
                    {
                        var stack = ___ovenInv[i].Itemstack;
                        // Only bread whose "state" variant is "perfect" qualifies; any other item
                        // in the first non-empty slot stops the scan without unlocking.
                        if (stack?.Item == null || stack.Item.FirstCodePart() != "bread" || stack.Item.Variant["state"] != "perfect")
                        {
                            break;
                        }
                        EntityBehaviorAchievements? achievementHandler = byPlayer.Entity.GetBehavior<EntityBehaviorAchievements>();
                        if (achievementHandler == null)
                        {
                            break;
                        }
                        achievementHandler.UnlockAchievement(Achievements.makeBread);
                        break;
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// On the server, a use lasting at least 0.95 seconds is treated as a completed meal, and
        /// the JSON eat criteria are checked.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.tryEatStop))]
        public static void BeforeFinishEating (CollectibleObject __instance, float secondsUsed, ItemSlot slot, EntityAgent byEntity)
        {
            try
            {
                if (slot?.Itemstack == null) return;
                if (byEntity.World is IServerWorldAccessor && secondsUsed >= 0.95f)
                {
                    DoJsonEatCheck(__instance, secondsUsed, slot, byEntity);
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies the same 0.95-second server check on the held-interact stop path, sharing
        /// DoJsonEatCheck with the eating hook.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.OnHeldInteractStop))]
        public static void BeforeHeldInteractStop(CollectibleObject __instance, float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            try
            {
                if (slot?.Itemstack == null) return;
                if (byEntity.World is IServerWorldAccessor && secondsUsed >= 0.95f)
                {
                    DoJsonEatCheck(__instance, secondsUsed, slot, byEntity);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only players qualify. The candidate collectibles are the held one plus, for a liquid
        /// container, the liquid it holds. For each EatAny achievement and each criterion, the
        /// first matching candidate unlocks it, and the break leaves only the candidate loop, so
        /// later criteria can unlock the same id again.
        /// </summary>
        private static void DoJsonEatCheck(CollectibleObject __instance, float secondsUsed, ItemSlot slot, EntityAgent byEntity)
        {
            var player = byEntity as EntityPlayer;
            if (player == null) return;

            var collectibles = new List<CollectibleObject> { __instance };

            var itemstack = slot.Itemstack;
            if (__instance is BlockLiquidContainerBase liquidBlock && itemstack != null)
            {
                // For a liquid container, the contained liquid is added as a second candidate, so
                // criteria naming either the container or its contents can match.
                var content = liquidBlock.GetContent(itemstack);
                if (content?.Collectible != null)
                    collectibles.Add(content.Collectible);
            }

            foreach (AchievementJson json in Achievements.GetCriteriaList(AchievementJsonCriteria.EatAny)) {
                foreach (string criteria in json.criteriaData) {
                    foreach (var collectible in collectibles) {
                        if (collectible.WildCardMatch(new AssetLocation(criteria))) {
                            AchievementsApi.UnlockAchievementForPlayer(json.id, player);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The postfix runs after Die, on the server only. The four checks run in order inside one
        /// try, so an exception in one skips those after it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EntityAgent), nameof(EntityAgent.Die))]
        public static void OnEntityDeath(EntityAgent __instance, EnumDespawnReason reason, DamageSource damageSourceForDeath)
        {
            try
            {
                if (__instance.Api.Side != EnumAppSide.Server) return;
                CheckForLongFallAchievement(__instance, damageSourceForDeath);
                CheckForPackLeaderAch(__instance, reason, damageSourceForDeath);
                CheckForGoliathAch(__instance, reason, damageSourceForDeath);
                DoEntityKilledJSONAchievement(__instance, reason, damageSourceForDeath);
            }
            catch {
            }
        }

        /// <summary>
        /// __result is not consulted; after any interaction with an anvil part, the surrounding
        /// blocks are checked for a completed meteoric iron anvil.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BlockAnvilPart), "OnBlockInteractStart")]
        public static void AfterAnvilPartInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, bool __result)
        {
            try
            {
                if (world?.Side != EnumAppSide.Server || byPlayer?.Entity == null || blockSel?.Position == null) {
                    return;
                }
                if (DidInteractionCreateIronAnvil(world, blockSel.Position)) {
                    byPlayer.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.firstIron);
                }
            } catch {
            }
        }

        /// <summary>
        /// Checks the clicked block, the block below it and the block above it, returning true on
        /// the first that is a meteoric iron anvil.
        /// </summary>
        private static bool DidInteractionCreateIronAnvil (IWorldAccessor world, BlockPos position)
        {
            return IsIronAnvilAt(world, position) || IsIronAnvilAt(world, position.DownCopy()) || IsIronAnvilAt(world, position.UpCopy());
        }

        private static bool IsIronAnvilAt (IWorldAccessor world, BlockPos position)
        {
            return world.BlockAccessor.GetBlock(position)?.Code?.Path == "anvil-meteoriciron";
        }

        /// <summary>
        /// A prefix, so a stone hit on a bear is recorded before the damage is applied, and before
        /// any Die call that damage leads to.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Entity), nameof(Entity.ReceiveDamage))]
        public static void BeforeEntityReceiveDamage(Entity __instance, DamageSource damageSource, float damage)
        {
            try
            {
                if (__instance?.Api?.Side != EnumAppSide.Server || !(__instance is EntityAgent target) || damageSource == null) {
                    return;
                }
                RememberRecentBearStoneHit(target, damageSource);
            } catch {
            }
        }

        /// <summary>
        /// KillAnyEntity criteria unlock once per matching criterion for the responsible player.
        /// The fixed snake and crab ids are then checked against their pattern lists, and a kill
        /// with no responsible player unlocks nothing.
        /// </summary>
        private static void DoEntityKilledJSONAchievement(EntityAgent __instance, EnumDespawnReason reason, DamageSource damageSourceForDeath)
        {
            if (__instance == null || __instance.Code == null) {
                return;
            }
            EntityPlayer? player = GetResponsiblePlayer(damageSourceForDeath);
            if (player == null) {
                return;
            }
            foreach (AchievementJson json in Achievements.GetCriteriaList(AchievementJsonCriteria.KillAnyEntity)) {
                foreach (string criteria in json.criteriaData) {
                    if (__instance.WildCardMatch(new AssetLocation(criteria))) {
                        AchievementsApi.UnlockAchievementForPlayer(json.id, player);
                    }
                }
            }
            if (MatchesAnyEntityPattern(__instance, PrimitiveSurvivalSnakePatterns)) {
                AchievementsApi.UnlockAchievementForPlayer("pstheresasnakeinmyboot", player);
            }
            if (MatchesAnyEntityPattern(__instance, PrimitiveSurvivalCrabEntityPatterns)) {
                AchievementsApi.UnlockAchievementForPlayer("pscrabbypatty", player);
            }
        }

        /// <summary>
        /// A bear counts when the killing blow was a thrown stone, or otherwise when a player's
        /// stone hit was recorded within the window. For example, a stone hit at 0 s followed by a
        /// death from other damage at 6 s still unlocks, while a death at 12 s finds the entry
        /// expired.
        /// </summary>
        private static void CheckForGoliathAch(EntityAgent __instance, EnumDespawnReason reason, DamageSource damageSourceForDeath)
        {
            if (__instance == null || __instance.Code?.Path == null || __instance.FirstCodePart() != "bear") {
                return;
            }
            EntityPlayer? player = null;
            if (damageSourceForDeath != null && IsThrownStoneDamage(damageSourceForDeath)) {
                player = GetResponsiblePlayer(damageSourceForDeath);
            }
            // The recent-hit lookup is consulted only when the death itself did not name a
            // stone-throwing player.
            player ??= GetRecentBearStoneHitPlayer(__instance);
            if (player == null) {
                return;
            }
            player.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.killBearWithStone);
        }

        /// <summary>
        /// Tests in order: a projectile carrying a stone stack as projectile or weapon, an
        /// EntityThrownStone, the codes "thrownstone" or "thrownboulder", and finally the source's
        /// type name.
        /// </summary>
        private static bool IsThrownStoneDamage(DamageSource damageSource)
        {
            if (damageSource == null) {
                return false;
            }
            if (damageSource.SourceEntity is IProjectile sourceProjectile && IsStoneProjectile(sourceProjectile)) {
                return true;
            }
            if (damageSource.SourceEntity is EntityThrownStone) {
                return true;
            }
            string? sourcePath = damageSource.SourceEntity?.Code?.Path;
            if (sourcePath == "thrownstone" || sourcePath == "thrownboulder") {
                return true;
            }
            // A type name containing "ThrownStone" in any case also counts, which covers source
            // types not matched by the checks above.
            string? sourceTypeName = damageSource.SourceEntity?.GetType().Name;
            return sourceTypeName != null && sourceTypeName.IndexOf("ThrownStone", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsStoneProjectile(IProjectile projectile)
        {
            return IsStoneStack(projectile.ProjectileStack) || IsStoneStack(projectile.WeaponStack);
        }

        /// <summary>
        /// Accepts a path of exactly "stone" or one starting with "stone-", in any case, for the
        /// dash prefix.
        /// </summary>
        private static bool IsStoneStack(ItemStack? stack)
        {
            if (stack?.Collectible == null) {
                return false;
            }
            string path = stack.Collectible.Code.Path;
            return path == "stone" || path.StartsWith("stone-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks in order at the cause entity, then the direct source entity, then the player who
        /// fired a projectile source, and returns the first player found, or null.
        /// </summary>
        private static EntityPlayer? GetResponsiblePlayer(DamageSource damageSource)
        {
            if (damageSource == null) {
                return null;
            }
            if (damageSource.GetCauseEntity() is EntityPlayer causePlayer) {
                return causePlayer;
            }
            if (damageSource.SourceEntity is EntityPlayer sourcePlayer) {
                return sourcePlayer;
            }
            if (damageSource.SourceEntity is IProjectile projectile && projectile.FiredBy is EntityPlayer projectilePlayer) {
                return projectilePlayer;
            }
            return null;
        }

        /// <summary>
        /// Requires a wolf, damage with source Player, a cause entity that is a player, and both
        /// hands empty when the death is processed.
        /// </summary>
        private static void CheckForPackLeaderAch(EntityAgent __instance, EnumDespawnReason reason, DamageSource damageSourceForDeath){
            if (__instance == null || __instance.Code?.Path == null || damageSourceForDeath == null || __instance.FirstCodePart() != "wolf"){
                return;
            }
            EntityPlayer? player;
            if (damageSourceForDeath.Source == EnumDamageSource.Player) {
                player = damageSourceForDeath.GetCauseEntity() as EntityPlayer;
                if (player == null){
                    return;
                }
            }
            else {
                return;
            }
            // weapon is bare hand
            if (!IsBareHanded(player)){
                return;
            }
            player.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.packLeader);
        }

        /// <summary>
        /// A missing hand slot is treated as empty.
        /// </summary>
        private static bool IsBareHanded(EntityPlayer player){
            return (player.RightHandItemSlot?.Empty ?? true) && (player.LeftHandItemSlot?.Empty ?? true);
        }

        /// <summary>
        /// Any player death whose damage source is a fall unlocks the achievement, whatever the
        /// height.
        /// </summary>
        private static void CheckForLongFallAchievement(EntityAgent __instance, DamageSource damageSourceForDeath)
        {
            if (__instance is EntityPlayer player && damageSourceForDeath != null && damageSourceForDeath.Source == EnumDamageSource.Fall) {
                AchievementsApi.UnlockAchievementForPlayer("longfall", player);
            }
        }

        /// <summary>
        /// The prefix sets __state to true only on the server, for a non-creative player, when
        /// FindTree reports tree blocks at the struck position. It is computed before the original
        /// runs, while that block is still in place.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemAxe), nameof(ItemAxe.OnBlockBrokenWith))]
        public static void BeforeAxeBlockBroken(ItemAxe __instance, IWorldAccessor world, Entity byEntity, BlockSelection blockSel, ref bool __state){
            __state = false;
            try
            {
                if (world.Side != EnumAppSide.Server || byEntity is not EntityPlayer playerEntity || blockSel?.Position == null) {
                    return;
                }
                // If no player is found for the UID, the creative check is skipped and the tree
                // can still count.
                IPlayer player = world.PlayerByUid(playerEntity.PlayerUID);
                if (player != null && player.WorldData.CurrentGameMode == EnumGameMode.Creative) {
                    return;
                }
                // treeTop and treeBase are not used; only a non-empty result list matters.
                __state = __instance.FindTree(world, blockSel.Position, out int treeTop, out int treeBase).Count > 0;
            }
            catch { }
        }
        
        /// <summary>
        /// A tree is counted only when the prefix saw one, the original returned true, and the
        /// per-player cooldown allows it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemAxe), nameof(ItemAxe.OnBlockBrokenWith))]
        public static void AfterAxeBlockBroken(Entity byEntity, bool __state, bool __result){
            try {
                if (__state && __result && byEntity is EntityPlayer player && TryBeginTreeFelledCount(player)) {
                    IncrementTreesFelled(player);
                }
            } catch {
            }
        }

        /// <summary>
        /// Example: with the last count at 4500 ms and now at 5000 ms, the gap of 500 is below
        /// 1000, so the method returns false and leaves the stored time unchanged. At 5600 ms the
        /// gap is 1100, so the tree counts and 5600 is stored.
        /// </summary>
        private static bool TryBeginTreeFelledCount(EntityPlayer player)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The entity id is the fallback key when the player has no UID.
            string key = player.PlayerUID ?? player.EntityId.ToString();
            if (LastTreeFelledCountAtMs.TryGetValue(key, out long lastCountedAt) && now - lastCountedAt < TreeFelledCountCooldownMs) {
                return false;
            }
            LastTreeFelledCountAtMs[key] = now;
            return true;
        }

        /// <summary>
        /// Stores the incremented count in the player's "achievements" watched tree, creating it
        /// when absent, and marks the path dirty so the change is synced. From 100 on, each further
        /// counted tree asks to unlock the achievement again.
        /// </summary>
        private static void IncrementTreesFelled(EntityPlayer player)
        {
            TreeAttribute achievementData = player.WatchedAttributes.GetTreeAttribute("achievements") as TreeAttribute ?? new TreeAttribute();
            int treesFelled = achievementData.GetInt(TreesFelledCounterKey, 0) + 1;
            achievementData.SetInt(TreesFelledCounterKey, treesFelled);
            player.WatchedAttributes.SetAttribute("achievements", achievementData);
            player.WatchedAttributes.MarkPathDirty("achievements");
            if (treesFelled >= WoodcutterTreesRequired) {
                player.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.woodcutter);
            }
        }

        /// <summary>
        /// DoRepair is patched by name as a string. The unlock happens only once the translocator
        /// reports FullyRepaired after the repair step.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BlockEntityStaticTranslocator), "DoRepair")]
        public static void OnRepairTranslocator(BlockEntityStaticTranslocator __instance, IPlayer byPlayer)
        {
            try
            {
                if (__instance.FullyRepaired) {
                    byPlayer.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.repairTranslocator);
                }
            } catch {
            }
        }

        /// <summary>
        /// Every item given to a player is run through all inventory checks in this fixed order.
        /// They share one try, so an exception in one check skips the rest.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Vintagestory.Common.PlayerInventoryManager), nameof(Vintagestory.Common.PlayerInventoryManager.TryGiveItemstack))]
        public static void OnItemGivenToPlayer(Vintagestory.Common.PlayerInventoryManager __instance, ItemStack itemstack, bool slotNotifyEffect)
        {
            try
            {
                DoFlowerCheck(__instance, itemstack);
                DoMushroomCheck(__instance, itemstack);
                DoFishCollectorCheck(__instance, itemstack);
                DoBeeswaxCheck(__instance, itemstack);
                DoLanternCheck(__instance, itemstack);
                DoChickenKeeperCheck(__instance, itemstack);
                DoMetalMilestoneCheck(__instance, itemstack);
                DoPrimitiveSurvivalInventoryFallbackChecks(__instance, itemstack);
                DoSouthernDirectionCheck(__instance, itemstack);
                DoHaveAnyInInventoryJsonChecks(__instance, itemstack);
                DoHaveAllInInventoryJsonChecks(__instance, itemstack);
            }
            catch {
            }
        }

        private static void DoFlowerCheck(Vintagestory.Common.PlayerInventoryManager __instance, ItemStack target)
        {
            // client player inventory manager is always going to be called before server manager, so only do checks for server manager
            if (__instance is Vintagestory.Client.NoObf.ClientPlayerInventoryManager || target == null || target.Collectible == null || target.Collectible.Code.FirstCodePart() != "flower") return;
            // Collects distinct code paths, so several stacks of one flower count once; 10
            // different flowers unlock the achievement.
            List<string> flowerPlantCodes = new List<string>();
            // Only player inventories are scanned, and the creative inventory is excluded.
            foreach (InventoryBase? inventory in __instance.Inventories.Values)
            {
                if (inventory is InventoryBasePlayer && inventory is not Vintagestory.Common.InventoryPlayerCreative)
                {
                    foreach (var slot in inventory)
                    {
                        if (slot.Itemstack != null && slot.Itemstack.Collectible != null && slot.Itemstack.Collectible.Code.FirstCodePart() == "flower" && !flowerPlantCodes.Contains(slot.Itemstack.Collectible.Code.Path))
                        {
                            flowerPlantCodes.Add(slot.Itemstack.Collectible.Code.Path);
                        }
                    }
                }
            }
            if (flowerPlantCodes.Count >= 10)
            {
                __instance.player.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.flowerCollector);
            }
        }
        
        /// <summary>
        /// Same distinct-path scan as for flowers. Both thresholds are tested, so reaching 15 kinds
        /// also unlocks the 8-kind achievement if it is not yet held.
        /// </summary>
        private static void DoMushroomCheck(Vintagestory.Common.PlayerInventoryManager __instance, ItemStack target)
        {
            // client player inventory manager is always going to be called before server manager, so only do checks for server manager
            if (__instance is Vintagestory.Client.NoObf.ClientPlayerInventoryManager || target == null || target.Collectible == null || target.Collectible.Code.FirstCodePart() != "mushroom") return;
            List<string> mushroomCodes = new List<string>();
            foreach (InventoryBase? inventory in __instance.Inventories.Values)
            {
                if (inventory is InventoryBasePlayer && inventory is not Vintagestory.Common.InventoryPlayerCreative)
                {
                    foreach (var slot in inventory)
                    {
                        if (slot.Itemstack != null && slot.Itemstack.Collectible != null && slot.Itemstack.Collectible.Code.FirstCodePart() == "mushroom" && !mushroomCodes.Contains(slot.Itemstack.Collectible.Code.Path))
                        {
                            mushroomCodes.Add(slot.Itemstack.Collectible.Code.Path);
                        }
                    }
                }
            }
            if (mushroomCodes.Count >= 8)
            {
                __instance.player.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.mushroomPicker);
            }
            if (mushroomCodes.Count >= 15)
            {
                __instance.player.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.mushroomParadise);
            }
        }

        /// <summary>
        /// Counts distinct raw fish species across player inventories, skipping creative players.
        /// 15 species unlock one achievement and 25 unlock both.
        /// </summary>
        private static void DoFishCollectorCheck(Vintagestory.Common.PlayerInventoryManager __instance, ItemStack target)
        {
            // client player inventory manager is always going to be called before server manager, so only do checks for server manager
            if (__instance is Vintagestory.Client.NoObf.ClientPlayerInventoryManager || __instance.player.WorldData.CurrentGameMode == EnumGameMode.Creative || GetRawFishSpeciesKey(target) == null) return;

            List<string> rawFishSpecies = new List<string>();
            foreach (InventoryBase? inventory in __instance.Inventories.Values)
            {
                if (inventory is InventoryBasePlayer && inventory is not Vintagestory.Common.InventoryPlayerCreative)
                {
                    foreach (var slot in inventory)
                    {
                        string speciesKey = GetRawFishSpeciesKey(slot.Itemstack);
                        if (speciesKey != null && !rawFishSpecies.Contains(speciesKey))
                        {
                            rawFishSpecies.Add(speciesKey);
                        }
                    }
                }
            }

            if (rawFishSpecies.Count >= 15)
            {
                __instance.player.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.fishCollector);
            }
            if (rawFishSpecies.Count >= 25)
            {
                __instance.player.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.extremeFishCollector);
            }
        }

        /// <summary>
        /// Returns null for anything not starting with "fishraw-". A trailing "adult" or "juvenile"
        /// part is dropped, so both ages of a fish count as one species; for example
        /// "fishraw-a-b-adult" becomes "fishraw-a-b".
        /// </summary>
        private static string GetRawFishSpeciesKey(ItemStack stack)
        {
            if (stack == null || stack.Collectible == null) return null;

            string path = stack.Collectible.Code.Path;
            if (!path.StartsWith("fishraw-")) return null;

            string[] parts = path.Split('-');
            if (parts.Length > 1 && (parts[^1] == "adult" || parts[^1] == "juvenile"))
            {
                return string.Join("-", parts.Take(parts.Length - 1));
            }

            return path;
        }

        /// <summary>
        /// Sums the stack sizes of every beeswax stack in player inventories; 256 or more in total
        /// unlocks the achievement.
        /// </summary>
        private static void DoBeeswaxCheck(Vintagestory.Common.PlayerInventoryManager __instance, ItemStack target)
        {
            // client player inventory manager is always going to be called before server manager, so only do checks for server manager
            if (__instance is Vintagestory.Client.NoObf.ClientPlayerInventoryManager || __instance.player.WorldData.CurrentGameMode == EnumGameMode.Creative || !IsBeeswax(target)) return;

            int beeswaxCount = 0;
            foreach (InventoryBase? inventory in __instance.Inventories.Values)
            {
                if (inventory is InventoryBasePlayer && inventory is not Vintagestory.Common.InventoryPlayerCreative)
                {
                    foreach (var slot in inventory)
                    {
                        ItemStack stack = slot.Itemstack;
                        if (stack != null && IsBeeswax(stack))
                        {
                            beeswaxCount += stack.StackSize;
                        }
                    }
                }
            }

            if (beeswaxCount >= 256)
            {
                __instance.player.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.waxHoarder);
            }
        }

        private static bool IsBeeswax(ItemStack stack)
        {
            return stack != null && stack.Collectible != null && stack.Collectible.Code.Path == "beeswax";
        }

        /// <summary>
        /// A single lantern or paper lantern reaching a non-creative player is enough; no count is
        /// kept.
        /// </summary>
        private static void DoLanternCheck(Vintagestory.Common.PlayerInventoryManager __instance, ItemStack target)
        {
            // client player inventory manager is always going to be called before server manager, so only do checks for server manager
            if (__instance is Vintagestory.Client.NoObf.ClientPlayerInventoryManager || __instance.player.WorldData.CurrentGameMode == EnumGameMode.Creative || target?.Collectible == null || !IsAnyLantern(target.Collectible)) return;

            __instance.player.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.firstLantern);
        }

        /// <summary>
        /// Both prefixes are matched ignoring case.
        /// </summary>
        private static bool IsAnyLantern(CollectibleObject collectible)
        {
            string path = collectible.Code.Path;
            return path.StartsWith("lantern", StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("paperlantern", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sums the stack sizes of all stacks whose first code part is "egg"; 128 or more unlocks
        /// the achievement.
        /// </summary>
        private static void DoChickenKeeperCheck(Vintagestory.Common.PlayerInventoryManager __instance, ItemStack target)
        {
            // client player inventory manager is always going to be called before server manager, so only do checks for server manager
            if (__instance is Vintagestory.Client.NoObf.ClientPlayerInventoryManager || target == null || target.Collectible == null || target.Collectible.Code.FirstCodePart() != "egg") return;
            
            int eggCount = 0;
            foreach (InventoryBase? inventory in __instance.Inventories.Values)
            {
                if (inventory is InventoryBasePlayer && inventory is not Vintagestory.Common.InventoryPlayerCreative)
                {
                    foreach (var slot in inventory)
                    {
                        if (slot.Itemstack != null && slot.Itemstack.Collectible != null && slot.Itemstack.Collectible.Code.FirstCodePart() == "egg")
                        {
                            eggCount += slot.Itemstack.StackSize;
                        }
                    }
                }
            }
            if (eggCount >= 128)
            {
                __instance.player.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.chickenKeeper);
            }
        }

        /// <summary>
        /// Any change to a slot in a non-creative player inventory reruns the same checks on the
        /// slot's current stack, which covers items arriving without TryGiveItemstack. An emptied
        /// slot returns without checking.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.OnItemSlotModified))]
        public static void OnItemTransferedByPlayer(ItemSlot __instance, ItemStack sinkStack)
        {
            try
            {
                if (__instance.Inventory is InventoryBasePlayer inventoryBasePlayer && __instance.Inventory is not Vintagestory.Common.InventoryPlayerCreative) {
                    // Only inventory managers of the common PlayerInventoryManager type are
                    // checked; any other implementation is skipped.
                    Vintagestory.Common.PlayerInventoryManager manager = inventoryBasePlayer.Player.InventoryManager as Vintagestory.Common.PlayerInventoryManager;
                    if (manager != null) {
                        ItemStack stack = __instance.Itemstack;
                        if (stack == null) {
                            return;
                        }
                        DoFlowerCheck(manager, stack);
                        DoMushroomCheck(manager, stack);
                        DoFishCollectorCheck(manager, stack);
                        DoBeeswaxCheck(manager, stack);
                        DoLanternCheck(manager, stack);
                        DoChickenKeeperCheck(manager, stack);
                        DoMetalMilestoneCheck(manager, stack);
                        DoPrimitiveSurvivalInventoryFallbackChecks(manager, stack);
                        DoSouthernDirectionCheck(manager, stack);
                        DoHaveAnyInInventoryJsonChecks(manager, stack);
                        DoHaveAllInInventoryJsonChecks(manager, stack);
                    }
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Records whether the catcher is a player and a catch is in progress, meaning either a
        /// live caught fish or the bobber waiting for one. This is read before TryCatchFish changes
        /// that state.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(EntityBobber), nameof(EntityBobber.TryCatchFish))]
        public static void BeforeTryCatchFish(EntityBobber __instance, EntityAgent entityCatcher, EntityFish ___caughtFish, EnumBobberState ___bobberState, ref bool __state)
        {
            __state = entityCatcher is EntityPlayer && ((___caughtFish != null && ___caughtFish.Alive) || ___bobberState == EnumBobberState.WaitForFishCaught);
        }

        /// <summary>
        /// Unlocks whenever the prefix saw a player with a catch in progress; the method's own
        /// result is not examined.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EntityBobber), nameof(EntityBobber.TryCatchFish))]
        public static void AfterTryCatchFish(EntityAgent entityCatcher, bool __state)
        {
            if (__state) {
                EntityPlayer player = entityCatcher as EntityPlayer;
                if (player != null) {
                    player.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.firstFishCaught);
                }
            }
        }

        /// <summary>
        /// Passes whether the held stack was honeycomb, and its size, from the squeeze prefix to
        /// the postfix.
        /// </summary>
        public struct SqueezeHoneycombState
        {
            public bool WasHoneycomb;
            public int StackSize;
        }

        /// <summary>
        /// Records the honeycomb count on the server before the squeeze runs; for other items
        /// __state stays at its default, with WasHoneycomb false.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CollectibleBehaviorSqueezable), nameof(CollectibleBehaviorSqueezable.OnHeldInteractStop))]
        public static void BeforeSqueezeHoneycomb(ItemSlot slot, EntityAgent byEntity, ref SqueezeHoneycombState __state)
        {
            __state = new SqueezeHoneycombState();
            try
            {
                if (byEntity.World.Side != EnumAppSide.Server || !(byEntity is EntityPlayer)) {
                    return;
                }
                if (slot?.Itemstack?.Collectible == null)
                {
                    return;
                }
                if (slot.Itemstack.Collectible.Code.Path == "honeycomb")
                {
                    __state.WasHoneycomb = true;
                    __state.StackSize = slot.Itemstack.StackSize;
                }
            }
            catch {
            }
        }

        /// <summary>
        /// A squeeze counts when fewer honeycombs remain than before. If the slot is empty or holds
        /// something else, 0 is used, so squeezing the last one (1 to 0) also counts.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CollectibleBehaviorSqueezable), nameof(CollectibleBehaviorSqueezable.OnHeldInteractStop))]
        public static void AfterSqueezeHoneycomb(ItemSlot slot, EntityAgent byEntity, SqueezeHoneycombState __state)
        {
            try
            {
                if (!__state.WasHoneycomb || byEntity is not EntityPlayer player) {
                    return;
                }
                int newStackSize = slot?.Itemstack?.Collectible?.Code.Path == "honeycomb" ? slot.Itemstack.StackSize : 0;
                if (newStackSize < __state.StackSize)
                {
                    player.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.squeezeHoneycomb);
                }
            }
            catch {
            }
        }
        
        /// <summary>
        /// Each criterion of a HaveAnyInInventory achievement that the received stack matches
        /// unlocks it. The CreateAnyFromGridRecipe lists are also tested here, so obtaining such an
        /// item by any means unlocks those achievements too.
        /// </summary>
        private static void DoHaveAnyInInventoryJsonChecks(Vintagestory.Common.PlayerInventoryManager __instance, ItemStack target){
            // client player inventory manager is always going to be called before server manager, so only do checks for server manager
            if (__instance is Vintagestory.Client.NoObf.ClientPlayerInventoryManager || __instance.player.WorldData.CurrentGameMode == EnumGameMode.Creative || target == null || target.Collectible == null) return;
            foreach (AchievementJson json in Achievements.GetCriteriaList(AchievementJsonCriteria.HaveAnyInInventory)) {
                foreach (string requirement in json.criteriaData) {
                    if (target.Collectible.WildCardMatch(new AssetLocation(requirement))) {
                        AchievementsApi.UnlockAchievementForPlayer(json.id, __instance.player.Entity);
                    }
                }
            }
            // Receiving an item named by a grid-recipe achievement is treated the same as crafting
            // it.
            foreach (AchievementJson json in Achievements.GetCriteriaList(AchievementJsonCriteria.CreateAnyFromGridRecipe)) {
                foreach (string requirement in json.criteriaData) {
                    if (target.Collectible.WildCardMatch(new AssetLocation(requirement))) {
                        AchievementsApi.UnlockAchievementForPlayer(json.id, __instance.player.Entity);
                    }
                }
            }
        }
        
        /// <summary>
        /// Crab meat unlocks the same id as killing a crab, and the raft patterns unlock the spirit
        /// animal id; creative players are skipped.
        /// </summary>
        private static void DoPrimitiveSurvivalInventoryFallbackChecks(Vintagestory.Common.PlayerInventoryManager manager, ItemStack target)
        {
            // client player inventory manager is always going to be called before server manager, so only do checks for server manager
            if (manager is Vintagestory.Client.NoObf.ClientPlayerInventoryManager || manager.player.WorldData.CurrentGameMode == EnumGameMode.Creative || target?.Collectible == null) return;

            if (MatchesAnyCollectiblePattern(target.Collectible, PrimitiveSurvivalCrabMeatPatterns)) {
                AchievementsApi.UnlockAchievementForPlayer("pscrabbypatty", manager.player.Entity);
            }
            if (MatchesAnyCollectiblePattern(target.Collectible, PrimitiveSurvivalSpiritAnimalPatterns)) {
                AchievementsApi.UnlockAchievementForPlayer("psmyspiritanimal", manager.player.Entity);
            }
        }

        /// <summary>
        /// Holding a meteoric iron anvil unlocks firstIron, the same achievement as finishing one
        /// on the anvil or assembling one from parts.
        /// </summary>
        private static void DoMetalMilestoneCheck(Vintagestory.Common.PlayerInventoryManager manager, ItemStack target)
        {
            // client player inventory manager is always going to be called before server manager, so only do checks for server manager
            if (manager is Vintagestory.Client.NoObf.ClientPlayerInventoryManager || manager.player.WorldData.CurrentGameMode == EnumGameMode.Creative || target?.Collectible == null) return;

            if (target.Collectible.Code.Path == "anvil-meteoriciron")
            {
                manager.player.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.firstIron);
            }
        }

        /// <summary>
        /// Exposes the spirit animal pattern test to other code in the same assembly.
        /// </summary>
        internal static bool IsPrimitiveSurvivalSpiritAnimalCollectible(CollectibleObject collectible)
        {
            return MatchesAnyCollectiblePattern(collectible, PrimitiveSurvivalSpiritAnimalPatterns);
        }

        /// <summary>
        /// Returns false for a null collectible or an empty pattern list, and true on the first
        /// wildcard match.
        /// </summary>
        private static bool MatchesAnyCollectiblePattern(CollectibleObject collectible, IEnumerable<string> patterns)
        {
            if (collectible == null) {
                return false;
            }
            foreach (string pattern in patterns) {
                if (collectible.WildCardMatch(new AssetLocation(pattern))) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Entity counterpart of the collectible matcher; it stops at the first matching pattern.
        /// </summary>
        private static bool MatchesAnyEntityPattern(Entity entity, IEnumerable<string> patterns)
        {
            foreach (string pattern in patterns) {
                if (entity.WildCardMatch(new AssetLocation(pattern))) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records only stone hits on bears for which a responsible player is found. A newer hit
        /// overwrites the entry, so the latest thrower and time are kept.
        /// </summary>
        private static void RememberRecentBearStoneHit(EntityAgent target, DamageSource damageSource)
        {
            EntityPlayer player = GetResponsiblePlayer(damageSource);
            if (target.FirstCodePart() != "bear" || !IsThrownStoneDamage(damageSource) || player == null) {
                return;
            }
            RecentBearStoneHits[target.EntityId] = new RecentBearStoneHit {
                PlayerUid = player.PlayerUID,
                TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
        }

        /// <summary>
        /// Returns the recorded thrower while the hit is inside the window. An expired entry, or
        /// one whose player is no longer found, is removed and null is returned; a valid entry is
        /// left in place.
        /// </summary>
        private static EntityPlayer GetRecentBearStoneHitPlayer(EntityAgent bear)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!RecentBearStoneHits.TryGetValue(bear.EntityId, out RecentBearStoneHit hit)) {
                return null;
            }
            // The test is strictly greater, so a death exactly 10000 ms after the hit still
            // counts.
            if (now - hit.TimestampMs > RecentBearStoneHitWindowMs) {
                RecentBearStoneHits.Remove(bear.EntityId);
                return null;
            }
            EntityPlayer player = bear.World.PlayerByUid(hit.PlayerUid)?.Entity;
            if (player == null) {
                RecentBearStoneHits.Remove(bear.EntityId);
                return null;
            }
            return player;
        }

        /// <summary>
        /// One inventory target: alternative wildcard codes whose stacks are summed, and the total
        /// they must reach.
        /// </summary>
        private readonly struct InventoryQuantityRequirement
        {
            public readonly string[] CodePatterns;
            public readonly int Quantity;

            public InventoryQuantityRequirement(string[] codePatterns, int quantity)
            {
                CodePatterns = codePatterns;
                Quantity = quantity;
            }
        }

        /// <summary>
        /// Last recorded stone hit on a bear: the thrower's UID and the Unix time in milliseconds.
        /// </summary>
        private struct RecentBearStoneHit
        {
            public string PlayerUid;
            public long TimestampMs;
        }

        /// <summary>
        /// The full inventory tally runs only when the received stack is one of the required goods,
        /// so unrelated pickups cost no scan.
        /// </summary>
        private static void DoSouthernDirectionCheck(Vintagestory.Common.PlayerInventoryManager manager, ItemStack target)
        {
            // client player inventory manager is always going to be called before server manager, so only do checks for server manager
            if (manager is Vintagestory.Client.NoObf.ClientPlayerInventoryManager || manager.player.WorldData.CurrentGameMode == EnumGameMode.Creative || target?.Collectible == null) return;
            if (!MatchesAnyInventoryRequirement(target.Collectible, SouthernDirectionRequirements)) {
                return;
            }
            if (HasRequiredInventoryQuantities(manager, SouthernDirectionRequirements)) {
                AchievementsApi.UnlockAchievementForPlayer("southerndirection", manager.player.Entity);
            }
        }

        /// <summary>
        /// True when the collectible matches any pattern of any requirement.
        /// </summary>
        private static bool MatchesAnyInventoryRequirement(CollectibleObject collectible, IEnumerable<InventoryQuantityRequirement> requirements)
        {
            foreach (InventoryQuantityRequirement requirement in requirements) {
                if (MatchesAnyCollectiblePattern(collectible, requirement.CodePatterns)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sums stack sizes per requirement across non-creative player inventories; a stack
        /// matching two requirements adds to both. Example: with enough logs and pineapples, 32
        /// peanuts but only 31 soybeans, the soybean entry falls short and the method returns
        /// false.
        /// </summary>
        private static bool HasRequiredInventoryQuantities(Vintagestory.Common.PlayerInventoryManager manager, InventoryQuantityRequirement[] requirements)
        {
            int[] counts = new int[requirements.Length];
            foreach (InventoryBase inventory in manager.Inventories.Values) {
                if (inventory is not InventoryBasePlayer || inventory is Vintagestory.Common.InventoryPlayerCreative) {
                    continue;
                }
                foreach (var slot in inventory) {
                    ItemStack stack = slot.Itemstack;
                    if (stack?.Collectible == null) {
                        continue;
                    }
                    for (int i = 0; i < requirements.Length; i++) {
                        if (MatchesAnyCollectiblePattern(stack.Collectible, requirements[i].CodePatterns)) {
                            counts[i] += stack.StackSize;
                        }
                    }
                }
            }
            for (int i = 0; i < requirements.Length; i++) {
                if (counts[i] < requirements[i].Quantity) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// For every criterion the received stack matches, the player inventories are scanned, and
        /// each criterion found in any slot is recorded. The dictionary is keyed by criterion
        /// string, so its count equals criteriaData.Length only when every listed item is present.
        /// </summary>
        private static void DoHaveAllInInventoryJsonChecks(Vintagestory.Common.PlayerInventoryManager __instance, ItemStack target){
            // client player inventory manager is always going to be called before server manager, so only do checks for server manager
            if (__instance is Vintagestory.Client.NoObf.ClientPlayerInventoryManager || __instance.player.WorldData.CurrentGameMode == EnumGameMode.Creative || target == null || target.Collectible == null) return;

            foreach (AchievementJson json in Achievements.GetCriteriaList(AchievementJsonCriteria.HaveAllInInventory)) {
                foreach (string requirement in json.criteriaData) {
                    if (target.Collectible.WildCardMatch(new AssetLocation(requirement))) {
                        Dictionary<string, bool> hasMatchingRequirements = new Dictionary<string, bool>();
                        foreach (InventoryBase inventory in __instance.Inventories.Values) {
                            if (inventory is InventoryBasePlayer && inventory is not Vintagestory.Common.InventoryPlayerCreative) {
                                foreach (var slot in inventory) {
                                    if (slot.Itemstack != null && slot.Itemstack.Collectible != null) {
                                        foreach (string criterion in json.criteriaData) {
                                            if (slot.Itemstack.Collectible.WildCardMatch(new AssetLocation(criterion))) {
                                                hasMatchingRequirements[criterion] = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (hasMatchingRequirements.Count == json.criteriaData.Length) {
                            AchievementsApi.UnlockAchievementForPlayer(json.id, __instance.player.Entity);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs after ConsumeInput and proceeds only when inputs were consumed (__result true), the
        /// output is resolved, and a player is given.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GridRecipe), nameof(GridRecipe.ConsumeInput))]
        public static void OnGridRecipeCompleted(GridRecipe __instance, IPlayer byPlayer, bool __result)
        {
            if (__instance == null || __instance.Output == null || __instance.Output.ResolvedItemStack == null || __instance.Output.ResolvedItemStack.Collectible == null || byPlayer == null || !__result) return;
            try
            {
                DoCreateFromGridRecipeAchievementChecks(__instance, byPlayer, __result);
            }
            catch {
            }
        }

        /// <summary>
        /// A crafted glider unlocks "tailwind" directly. Each CreateAnyFromGridRecipe criterion
        /// matched by the output then unlocks its achievement for the crafting player.
        /// </summary>
        private static void DoCreateFromGridRecipeAchievementChecks(GridRecipe __instance, IPlayer byPlayer, bool __result) {
            ItemStack stack = __instance.Output?.ResolvedItemStack;
            if (stack?.Collectible == null) {
                return;
            }
            if (stack.Collectible.WildCardMatch(new AssetLocation("game:glider"))) {
                AchievementsApi.UnlockAchievementForPlayer("tailwind", byPlayer.Entity);
            }
            foreach (AchievementJson json in Achievements.GetCriteriaList(AchievementJsonCriteria.CreateAnyFromGridRecipe)) {
                foreach (string craftedItem in json.criteriaData) {
                    if (stack.Collectible.WildCardMatch(new AssetLocation(craftedItem))) {
                        AchievementsApi.UnlockAchievementForPlayer(json.id, byPlayer.Entity);
                    }
                }
            }
        }
    }
}
