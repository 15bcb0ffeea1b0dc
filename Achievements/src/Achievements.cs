/*
 * Keeps one static registry of achievements: a list of every registered achievement, the
 * JSON-defined achievements grouped by criteria type, and the mod ids in the order they were first
 * seen. SetupAchievements empties all three collections and then registers the built-in set.
 * Because of that reset, it has to run before SetupLoadedJsonAchievements, or the JSON entries
 * would be wiped. The JSON loader skips disabled entries, validates and de-duplicates the rest,
 * registers them through RegisterAchievement, and re-sorts once at the end. Lookups by id scan the
 * sorted list and return the first match.
 */
using achievements.Achievements.JsonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Achievements
{
    public static class Achievements
    {
        /// <summary>
        /// Built-in achievements. They stay null until SetupAchievements assigns them, and it
        /// reassigns them each time it runs.
        /// </summary>
        internal static Achievement firstFlint = null;
        internal static Achievement firstClay = null;
        internal static Achievement firstCopper = null;
        internal static Achievement firstBronze = null;
        internal static Achievement firstIron = null;
        internal static Achievement firstSteel = null;
        internal static Achievement firstLantern = null;
        internal static Achievement makeBread = null;
        internal static Achievement chickenKeeper = null;
        internal static Achievement packLeader = null;
        internal static Achievement killBearWithStone = null;
        internal static Achievement repairTranslocator = null;
        internal static Achievement flowerCollector = null;
        internal static Achievement mushroomPicker = null;
        internal static Achievement mushroomParadise = null;
        internal static Achievement firstFishCaught = null;
        internal static Achievement fishCollector = null;
        internal static Achievement extremeFishCollector = null;
        internal static Achievement squeezeHoneycomb = null;
        internal static Achievement waxHoarder = null;
        internal static Achievement woodcutter = null;
        internal static Achievement completionist = null;

        /// <summary>
        /// SortAchievementList replaces this list with a new one instead of reordering it. A
        /// reference taken earlier from GetAllAchievements therefore misses later registrations and
        /// re-sorts.
        /// </summary>
        private static List<Achievement> allAchievements = new List<Achievement>();
        /// <summary>
        /// Keyed by criteria type. Each list holds the enabled, validated and non-duplicate JSON
        /// entries in load order.
        /// </summary>
        private static Dictionary<AchievementJsonCriteria, List<AchievementJson>> jsonAchievements = new Dictionary<AchievementJsonCriteria, List<AchievementJson>>();
        /// <summary>
        /// Distinct mod ids in first-registration order. GetModCategories hands this list out
        /// directly.
        /// </summary>
        private static List<string> modCategories = new List<string>();

        /// <summary>
        /// Rejects null or blank ids. Duplicates are detected by achievementId alone, whatever the
        /// modId. If "a:x" is registered and then "b:x", the second call returns a's achievement
        /// and does not add "b" as a category. New entries are appended, so the list stays unsorted
        /// until SortAchievementList runs.
        /// </summary>
        public static Achievement RegisterAchievement(string modId, string achievementId, string achievementGraphicItemCode)
        {
            if (string.IsNullOrWhiteSpace(modId))
            {
                throw new ArgumentException("Achievement mod id cannot be empty.", nameof(modId));
            }
            if (string.IsNullOrWhiteSpace(achievementId))
            {
                throw new ArgumentException("Achievement id cannot be empty.", nameof(achievementId));
            }

            // The match uses ordinal, case-sensitive string equality, so "FirstFlint" and
            // "firstflint" count as different ids here.
            Achievement existing = GetAchievementFromID(achievementId);
            if (existing != null)
            {
                AchievementsModSystem.logger?.Warning("[achievements] Duplicate achievement id '{0}' detected while registering '{1}:{0}'. Keeping the first registration.", achievementId, modId);
                return existing;
            }

            Achievement achievement = new Achievement(modId, achievementId, achievementGraphicItemCode, 1000);
            allAchievements.Add(achievement);
            // Adds each mod id once, in the order of the first achievement registered for that
            // mod.
            if (!modCategories.Contains(modId))
            {
                modCategories.Add(modId);
            }
            return achievement;
        }

        /// <summary>
        /// Returns the live list, not a copy. The journal copies it before reordering.
        /// </summary>
        internal static List<string> GetModCategories()
        {
            return modCategories;
        }

        internal static void SetupLoadedJsonAchievements(ICoreAPI api, IEnumerable<AchievementJson> achIn)
        {
            HashSet<string> registeredKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AchievementJson item in achIn)
            {
                // Disabled entries are dropped before validation.
                if (!item.enabled)
                {
                    continue;
                }

                // ValidateAchievement can clear enabled, so the flag is checked a second time. A
                // failed entry is logged and skipped.
                item.ValidateAchievement();
                if (!item.enabled)
                {
                    api.Logger.Error("Error! Achievement with ID " + item.id + " in mod " + item.GetModDomain() + " failed validation. Have you got the correct number of criteria?");
                    continue;
                }

                // Keys compare without regard to case, so "Mod:Id" and "mod:id" count as the same
                // entry and only the first is kept; an id already registered, by any mod, is
                // skipped too.
                string key = item.GetModDomain() + ":" + item.id;
                if (!registeredKeys.Add(key) || GetAchievementFromID(item.id) != null)
                {
                    continue;
                }

                // A criteria bucket is created the first time an entry of that criteria type
                // arrives.
                if (!jsonAchievements.ContainsKey(item.criteriaType))
                {
                    jsonAchievements[item.criteriaType] = new List<AchievementJson>();
                }
                // The entry is added to its criteria bucket before registration. The duplicate
                // check just above guarantees RegisterAchievement creates a new achievement for
                // it, rather than returning an existing one.
                jsonAchievements[item.criteriaType].Add(item);
                RegisterAchievement(item.GetModDomain(), item.id, GetGraphicCodeForAchievement(item)).WithSortOrder(item.orderInList);
            }
            // One sort for the whole batch, so JSON achievements take their mod-id and sort-order
            // place among the built-in ones.
            SortAchievementList();
        }

        /// <summary>
        /// For the "primitivesurvival" domain, two ids get hard-coded graphic codes. For example,
        /// id "pscrabbypatty" yields "primitivesurvival:crab-landcrab". Every other entry uses its
        /// JSON graphicCode.
        /// </summary>
        private static string GetGraphicCodeForAchievement(AchievementJson item)
        {
            if (item.GetModDomain() == "primitivesurvival")
            {
                return item.id switch
                {
                    "pscrabbypatty" => "primitivesurvival:crab-landcrab",
                    "psdistinguishedseraph" => "primitivesurvival:caviar-cured",
                    _ => item.graphicCode
                };
            }
            return item.graphicCode;
        }

        /// <summary>
        /// A criteria type with no entries gets a new empty list each call. Adding to that list
        /// stores nothing. An existing bucket is returned live.
        /// </summary>
        internal static List<AchievementJson> GetCriteriaList(AchievementJsonCriteria criteria)
        {
            if (jsonAchievements.ContainsKey(criteria))
            {
                return jsonAchievements[criteria];
            }
            return new List<AchievementJson>();
        }

        /// <summary>
        /// Replacing all three collections discards anything registered before this call, JSON
        /// achievements included.
        /// </summary>
        internal static void SetupAchievements()
        {
            allAchievements = new List<Achievement>();
            jsonAchievements = new Dictionary<AchievementJsonCriteria, List<AchievementJson>>();
            modCategories = new List<string>();

            // Sort orders only rank achievements within the same mod. Gaps such as 4 and 21 to 25
            // are simply unused.
            firstFlint = RegisterAchievement("achievements", "firstflint", "flint").WithSortOrder(0);
            firstClay = RegisterAchievement("achievements", "firstclay", "clay-fire").WithSortOrder(1);
            firstCopper = RegisterAchievement("achievements", "firstcopper", "ingot-copper").WithSortOrder(2);
            firstBronze = RegisterAchievement("achievements", "firstbronze", "ingot-tinbronze").WithSortOrder(3);
            firstIron = RegisterAchievement("achievements", "firstiron", "anvil-meteoriciron").WithSortOrder(5);
            firstSteel = RegisterAchievement("achievements", "firststeel", "ingot-steel").WithSortOrder(6);
            // The attributes pick which variant of the lantern item the icon shows.
            firstLantern = RegisterAchievement("achievements", "firstlantern", "lantern-small-up")
                .WithGraphicAttribute("material", "gold")
                .WithGraphicAttribute("lining", "plain")
                .WithGraphicAttribute("glass", "quartz")
                .WithSortOrder(7);
            makeBread = RegisterAchievement("achievements", "makebread", "bread-cassava-perfect").WithSortOrder(8);
            chickenKeeper = RegisterAchievement("achievements", "chickenkeeper", "creature-chicken-hen").WithSortOrder(9);
            packLeader = RegisterAchievement("achievements", "packleader", "creature-wolf-eurasian-adult-male").WithSortOrder(10);
            killBearWithStone = RegisterAchievement("achievements", "goliath", "sling").WithSortOrder(11);
            repairTranslocator = RegisterAchievement("achievements", "repairtranslocator", "gear-temporal").WithSortOrder(12);
            flowerCollector = RegisterAchievement("achievements", "flowercollector", "flower-lupine-red-free").WithSortOrder(13);
            mushroomPicker = RegisterAchievement("achievements", "mushroompicker", "mushroom-kingbolete-normal").WithSortOrder(14);
            mushroomParadise = RegisterAchievement("achievements", "mushroomparadise", "mushroom-flyagaric-normal").WithSortOrder(15);
            firstFishCaught = RegisterAchievement("achievements", "firstfishcaught", "fishingpole-simple-wood").WithSortOrder(16);
            fishCollector = RegisterAchievement("achievements", "fishcollector", "fishraw-freshwater-trout-rainbow-adult").WithSortOrder(17);
            extremeFishCollector = RegisterAchievement("achievements", "extremefishcollector", "fishraw-saltwater-coelacanth-common-adult").WithSortOrder(18);
            squeezeHoneycomb = RegisterAchievement("achievements", "squeezehoneycomb", "honeycomb").WithSortOrder(19);
            waxHoarder = RegisterAchievement("achievements", "waxhoarder", "beeswax").WithSortOrder(20);
            woodcutter = RegisterAchievement("achievements", "woodcutter", "axe-felling-copper").WithSortOrder(26);
            // int.MaxValue places completionist last among the "achievements" mod's entries.
            completionist = RegisterAchievement("achievements", "completionist", "painting-seraph-north").WithSortOrder(int.MaxValue);
            SortAchievementList();
        }

        /// <summary>
        /// Ordering is by mod id first, then sort order. LINQ OrderBy is stable, so equal keys keep
        /// registration order. For example, ("achievements", 26) comes before ("lore", 0), because
        /// the mod id decides first.
        /// </summary>
        internal static void SortAchievementList()
        {
            allAchievements = allAchievements
                .OrderBy(achievement => achievement.GetModID())
                .ThenBy(achievement => achievement.GetSortOrder())
                .ToList();
        }

        internal static List<Achievement> GetAllAchievements()
        {
            return allAchievements;
        }

        /// <summary>
        /// A linear scan returning the first match, or null. Because RegisterAchievement calls it,
        /// registering n achievements does on the order of n² comparisons.
        /// </summary>
        public static Achievement GetAchievementFromID(string id)
        {
            foreach (Achievement achievement in GetAllAchievements())
            {
                if (achievement.GetAchievementID() == id)
                {
                    return achievement;
                }
            }
            return null;
        }
    }
}
