/*
 * Represents one achievement: an id scoped to a mod, an item or block code used as its icon, and a
 * sort order. Unlocking is passed to the entity's achievements behavior, while the got/not-got
 * state is stored as booleans in an "achievements" tree inside the entity's watched attributes.
 * Display text comes from language keys built as modID:achievement-id plus a suffix, and the icon
 * is resolved on the client into a dummy slot. WithSortOrder and WithGraphicAttribute change this
 * instance and return it, so they can be chained after construction.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.API.Client;


namespace Achievements;

public class Achievement {
    /// <summary>
    /// String attributes written onto the icon stack every time GetDummySlot builds it. Setting a
    /// key again overwrites the earlier value.
    /// </summary>
    private readonly Dictionary<string, string> graphicAttributes = new Dictionary<string, string>();

    private readonly string achievementID;
    private readonly string graphicItemCode;
    private readonly string modID;
    /// <summary>
    /// Not readonly because WithSortOrder can change it after construction. The default is 1000.
    /// </summary>
    private int order;
    public Achievement(string modID, string achievementID, string graphicItemCode, int order = 1000) {
        this.modID = modID;
        this.achievementID = achievementID;
        this.graphicItemCode = graphicItemCode;
        this.order = order;
    }

    /// <summary>
    /// Nothing happens if the entity is null or has no achievements behavior.
    /// </summary>
    public void UnlockAchievement(Entity? e) {
        if (e != null) {
            EntityBehaviorAchievements? b = e.GetBehavior<EntityBehaviorAchievements>();
            b?.UnlockAchievement(this);
        }
    }

    internal void SetAchievementGot(Entity entity, bool got) {
        // Reads the existing tree so flags for other achievements are kept. A new empty tree is
        // used if the tree is absent or is not a TreeAttribute.
        TreeAttribute achievements = entity.WatchedAttributes.GetTreeAttribute("achievements") as TreeAttribute ?? new TreeAttribute();
        achievements.SetBool(achievementID, got);
        entity.WatchedAttributes.SetAttribute("achievements", achievements);
        // Marks the path dirty so the changed tree is flagged for syncing.
        entity.WatchedAttributes.MarkPathDirty("achievements");
    }

    public Boolean IsAchievementGot(Entity entity) {
        TreeAttribute? achievements = entity.WatchedAttributes.GetTreeAttribute("achievements") as TreeAttribute;
        // A missing tree and a missing key both count as not got.
        return achievements?.GetBool(this.achievementID, false) ?? false;
    }

    public string GetAchievementID() {
        return achievementID;
    }

    internal DummySlot GetDummySlot(ICoreClientAPI capi) {
        DummySlot dummySlot = new DummySlot();

        // The icon is looked up in this order: exact item code, then the first item found by
        // search, then the first block found by search. If nothing matches, the slot stays empty.
        AssetLocation graphicItemLocation = new AssetLocation(GetItemGraphicCode());
        Item? graphicItem = capi.World.GetItem(graphicItemLocation);
        if (graphicItem != null) {
            return new DummySlot(ApplyGraphicAttributes(new ItemStack(graphicItem, 1)));
        }

        Item[] matchingItems = capi.World.SearchItems(graphicItemLocation);
        if (matchingItems.Length > 0) {
            dummySlot = new DummySlot(ApplyGraphicAttributes(new ItemStack(matchingItems[0], 1)));
        } else {
            Block[] matchingBlocks = capi.World.SearchBlocks(graphicItemLocation);
            if (matchingBlocks.Length > 0) {
                dummySlot = new DummySlot(ApplyGraphicAttributes(new ItemStack(matchingBlocks[0], 1)));
            }
        }

        return dummySlot;
    }

    private ItemStack ApplyGraphicAttributes(ItemStack stack) {
        foreach (KeyValuePair<string, string> kv in graphicAttributes) {
            stack.Attributes.SetString(kv.Key, kv.Value);
        }

        return stack;
    }

    private string GetItemGraphicCode() {
        return graphicItemCode;
    }

    public string GetReadableName() {
        return Lang.Get(modID + ":achievement-" + achievementID);
    }

    public string GetDescription(Boolean discovered) {
        // Undiscovered text is used only when a "-desc-undiscovered" key exists; otherwise both
        // states show "-desc". For example, modID "m" and id "x" when undiscovered checks
        // "m:achievement-x-desc-undiscovered" first.
        if (!discovered && Lang.HasTranslation(modID + ":achievement-" + achievementID + "-desc-undiscovered")) {
            return Lang.Get(modID + ":achievement-" + achievementID + "-desc-undiscovered");
        }

        return Lang.Get(modID + ":achievement-" + achievementID + "-desc");
    }

    /// <summary>
    /// Detailed hover text (multi-line). Falls back to the short description if no <c>-detail</c> / <c>-detail-undiscovered</c> translation exists.
    /// </summary>
    /// <param name="discovered">True if the player has this achievement; selects <c>-detail</c> vs <c>-detail-undiscovered</c>, with the same fallback as <see cref="GetDescription"/>.</param>
    /// <param name="world">
    /// When set, reward parts of the text are localized.
    /// </param>
    public string GetDetailedDescription(Boolean discovered, IWorldAccessor? world = null) {
        if (!discovered && Lang.HasTranslation(modID + ":achievement-" + achievementID + "-detail-undiscovered")) {
            return Lang.Get(modID + ":achievement-" + achievementID + "-detail-undiscovered");
        }

        string detailKey = modID + ":achievement-" + achievementID + "-detail";
        // The fallback, GetDescription, makes its own undiscovered check.
        string raw = Lang.HasTranslation(detailKey) ? Lang.Get(detailKey) : GetDescription(discovered);
        // Reward localization is applied only on this path. It does not touch the
        // "-detail-undiscovered" text returned earlier.
        if (world != null) {
            raw = AchievementRewards.LocalizeRewardLine(this, world, raw);
        }

        return raw;
    }

    public string GetModID() {
        return modID;
    }

    public int GetSortOrder() {
        return order;
    }

    public Achievement WithSortOrder(int order) {
        this.order = order;
        return this;
    }

    public Achievement WithGraphicAttribute(string key, string value) {
        // Attributes added after an icon slot is built only affect slots built later.
        graphicAttributes[key] = value;
        return this;
    }
}
