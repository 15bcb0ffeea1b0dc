/*
 * Gives and describes item rewards for finished achievements. Grant runs on the server for player
 * entities only. It looks up the reward stored under "modid:achievementid" in a static table, or
 * uses a fixed default, and rolls one option and a quantity. It then resolves that option's code
 * patterns to registered items and blocks, picks one at random, and gives it to the player or
 * drops it. LocalizeRewardLine reads the same table to add or rewrite a coloured reward line in an
 * achievement's detail text. Pattern strings in the table are split and normalized once, while the
 * static fields are being initialized.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Achievements
{
    /// <summary>
    /// Holds no instance state; all behaviour is driven by the static Rewards table, DefaultReward
    /// and the world passed in by the caller.
    /// </summary>
    internal static class AchievementRewards
    {
        /// <summary>
        /// Only runs on the server and only for player entities; on the client, or for any other
        /// entity, nothing is rolled or given.
        /// </summary>
        public static void Grant(Achievement achievement, Entity entity)
        {
            if (entity.World.Side != EnumAppSide.Server || entity is not EntityPlayer entityPlayer)
            {
                return;
            }

            // Uses the entity's attached player when present and otherwise looks the player up by
            // UID. If both yield null, no reward is given.
            IPlayer? player = entityPlayer.Player ?? entity.World.PlayerByUid(entityPlayer.PlayerUID);
            if (player == null)
            {
                return;
            }

            string rewardKey = BuildRewardKey(achievement.GetModID(), achievement.GetAchievementID());
            // Achievements without an entry in Rewards still pay out, using DefaultReward (2 of
            // "gear-rusty").
            Reward reward = Rewards.TryGetValue(rewardKey, out var configuredReward) ? configuredReward : DefaultReward;
            // Entries configured as 0 to 1 can roll 0. In that case the method returns below
            // without giving anything or logging.
            GrantedReward grantedReward = reward.Roll(entity.World.Rand);
            if (grantedReward.Quantity <= 0)
            {
                return;
            }

            // Returns null when no registered item or block matches any of the rolled patterns.
            // That case is logged with the patterns that were tried.
            ItemStack? rewardStack = ResolveRewardStack(entity.World, grantedReward);
            if (rewardStack == null)
            {
                string codePatterns = grantedReward.CodePatterns.Length > 0
                    ? string.Join(", ", grantedReward.CodePatterns)
                    : "<none>";
                AchievementsModSystem.logger?.Warning("[achievements] Could not resolve reward '{0}' for achievement '{1}'.", codePatterns, achievement.GetAchievementID());
                return;
            }

            // When the give call reports failure, whatever StackSize is left is spawned as a
            // dropped item half a block above the entity's position. A stack reduced to zero
            // spawns nothing.
            if (!player.InventoryManager.TryGiveItemstack(rewardStack, true))
            {
                if (rewardStack.StackSize <= 0)
                {
                    return;
                }

                entity.World.SpawnItemEntity(rewardStack, new Vec3d(entity.Pos.X, entity.Pos.Y + 0.5, entity.Pos.Z));
            }
        }

        /// <summary>
        /// Leaves detailText unchanged when it is blank, when the achievement has no explicit entry
        /// in Rewards (DefaultReward is never shown), or when no reward text can be built.
        /// </summary>
        internal static string LocalizeRewardLine(Achievement achievement, IWorldAccessor world, string detailText)
        {
            if (string.IsNullOrWhiteSpace(detailText))
            {
                return detailText;
            }

            string rewardKey = BuildRewardKey(achievement.GetModID(), achievement.GetAchievementID());
            if (!Rewards.TryGetValue(rewardKey, out Reward? reward))
            {
                return detailText;
            }

            // A non-empty translation under "<modid>:achievement-<id>-reward" takes priority over
            // text generated from the matched collectibles.
            string rewardText = GetLocalizedRewardText(achievement) ?? BuildReadableRewardText(world, reward);
            if (rewardText.Length == 0)
            {
                return detailText;
            }

            // RewardLineRegex only matches a reward-coloured line at the very end of the text. Its
            // captured label is kept, so a translated label survives while the reward text after
            // it is replaced.
            Match existingRewardMatch = RewardLineRegex.Match(detailText);
            if (existingRewardMatch.Success)
            {
                string rewardLabel = existingRewardMatch.Groups[1].Value.Trim();
                string replacement = "<br><font color=\"#d8c28a\">" + rewardLabel + ": " + rewardText + ".</font>";
                // Replaces at most one match, which keeps repeated calls from adding a second
                // reward line.
                return RewardLineRegex.Replace(detailText, replacement, 1);
            }

            // Used only when the text has no reward line yet. Locales starting with "cs" get a
            // Czech label; every other locale gets "Reward".
            string fallbackLabel = Lang.CurrentLocale.StartsWith("cs", System.StringComparison.OrdinalIgnoreCase) ? "Odměna" : "Reward";
            return detailText + "<br><font color=\"#d8c28a\">" + fallbackLabel + ": " + rewardText + ".</font>";
        }

        /// <summary>
        /// Returns null rather than an empty string so that the caller's ?? falls through to
        /// generated text when the translation is missing or blank.
        /// </summary>
        private static string? GetLocalizedRewardText(Achievement achievement)
        {
            string key = achievement.GetModID() + ":achievement-" + achievement.GetAchievementID() + "-reward";
            if (!Lang.HasTranslation(key, true, true))
            {
                return null;
            }

            string translated = Lang.Get(key).Trim();
            return translated.Length > 0 ? translated : null;
        }

        /// <summary>
        /// Builds one part per option with a positive maximum, joined by " | ". For example, an
        /// option of 2 to 8 obsidian becomes "2-8x &lt;name&gt;", and an option of exactly 1
        /// becomes "1x &lt;name&gt;". Options whose patterns produce no text are left out.
        /// </summary>
        private static string BuildReadableRewardText(IWorldAccessor world, Reward reward)
        {
            List<string> parts = [];
            foreach (RewardOption option in reward.Options)
            {
                if (option.MaxQuantity <= 0)
                {
                    continue;
                }

                string rewardNames = BuildReadablePatternText(world, option.CodePatterns);
                if (rewardNames.Length == 0)
                {
                    continue;
                }

                string quantityText = option.MinQuantity == option.MaxQuantity
                    ? option.MinQuantity.ToString() + "x"
                    : option.MinQuantity.ToString() + "-" + option.MaxQuantity.ToString() + "x";
                parts.Add(quantityText + " " + rewardNames);
            }

            return parts.Count > 0 ? string.Join(" | ", parts) : string.Empty;
        }

        /// <summary>
        /// Describes each pattern separately and joins the distinct descriptions with " / ",
        /// ignoring case when checking for duplicates.
        /// </summary>
        private static string BuildReadablePatternText(IWorldAccessor world, string[] codePatterns)
        {
            if (codePatterns.Length == 0)
            {
                return string.Empty;
            }

            List<string> names = [];
            HashSet<string> seenNames = new(StringComparer.OrdinalIgnoreCase);

            foreach (string codePattern in codePatterns)
            {
                string patternName = DescribeCodePattern(world, codePattern);
                if (patternName.Length > 0 && seenNames.Add(patternName))
                {
                    names.Add(patternName);
                }
            }

            return names.Count > 0 ? string.Join(" / ", names) : string.Empty;
        }

        /// <summary>
        /// Uses its own seenCodes, so candidates are collected for this one pattern only. Item
        /// names come before block names, and names that differ only in case are kept once.
        /// </summary>
        private static string DescribeCodePattern(IWorldAccessor world, string codePattern)
        {
            List<Item> itemCandidates = [];
            List<Block> blockCandidates = [];
            HashSet<string> seenCodes = new(StringComparer.OrdinalIgnoreCase);
            AddCandidatesForPattern(world, codePattern, seenCodes, itemCandidates, blockCandidates);

            List<string> names = [];
            HashSet<string> seenNames = new(StringComparer.OrdinalIgnoreCase);

            foreach (Item item in itemCandidates)
            {
                string itemName = GetCollectibleDisplayName(item);
                if (itemName.Length > 0 && seenNames.Add(itemName))
                {
                    names.Add(itemName);
                }
            }

            foreach (Block block in blockCandidates)
            {
                string blockName = GetCollectibleDisplayName(block);
                if (blockName.Length > 0 && seenNames.Add(blockName))
                {
                    names.Add(blockName);
                }
            }

            // Falls back to the pattern text without its domain when nothing in the world matches.
            // This way the line still shows something, for example "candle" for "game:candle".
            if (names.Count == 0)
            {
                return SimplifyCodePattern(codePattern);
            }

            // Four names or fewer are listed in full. Longer lists show three names plus a count,
            // for example six names become "A / B / C +3".
            if (names.Count <= 4)
            {
                return string.Join(" / ", names);
            }

            return names[0] + " / " + names[1] + " / " + names[2] + " +" + (names.Count - 3);
        }

        /// <summary>
        /// Asks the collectible for the display name of a one-item stack. Any exception from that
        /// call is swallowed, and a blank name also falls back to the asset code's short form.
        /// </summary>
        private static string GetCollectibleDisplayName(CollectibleObject collectible)
        {
            try
            {
                string? heldName = collectible.GetHeldItemName(new ItemStack(collectible));
                if (!string.IsNullOrWhiteSpace(heldName))
                {
                    return heldName.Trim();
                }
            }
            catch
            {
            }

            return collectible.Code?.ToShortString() ?? collectible.Code?.Path ?? string.Empty;
        }

        /// <summary>
        /// Strips everything up to the first colon. A pattern whose only colon is its last
        /// character, such as "game:", is returned whole so the result is never empty.
        /// </summary>
        private static string SimplifyCodePattern(string codePattern)
        {
            if (string.IsNullOrWhiteSpace(codePattern))
            {
                return string.Empty;
            }

            int separatorIndex = codePattern.IndexOf(':');
            if (separatorIndex >= 0 && separatorIndex < codePattern.Length - 1)
            {
                return codePattern[(separatorIndex + 1)..];
            }

            return codePattern;
        }

        /// <summary>
        /// Collects distinct candidates from every pattern into one pool and picks uniformly across
        /// items and blocks together. For example, with 2 items and 3 blocks, Next(5) returning 3
        /// selects block index 1.
        /// </summary>
        private static ItemStack? ResolveRewardStack(IWorldAccessor world, GrantedReward reward)
        {
            if (reward.Quantity <= 0 || reward.CodePatterns.Length == 0)
            {
                return null;
            }

            List<Item> itemCandidates = [];
            List<Block> blockCandidates = [];
            // Shared across all patterns, so a collectible matched by overlapping patterns (for
            // example "clayplanter-*" and "clayplanter-*-fired") is counted once and gets no extra
            // weight.
            HashSet<string> seenCodes = new(StringComparer.OrdinalIgnoreCase);

            foreach (string codePattern in reward.CodePatterns)
            {
                AddCandidatesForPattern(world, codePattern, seenCodes, itemCandidates, blockCandidates);
            }

            int totalCandidates = itemCandidates.Count + blockCandidates.Count;

            if (totalCandidates == 0)
            {
                return null;
            }

            int selectedIndex = world.Rand.Next(totalCandidates);
            if (selectedIndex < itemCandidates.Count)
            {
                return new ItemStack(itemCandidates[selectedIndex], reward.Quantity);
            }

            return new ItemStack(blockCandidates[selectedIndex - itemCandidates.Count], reward.Quantity);
        }

        /// <summary>
        /// Adds the matches for one pattern to the shared lists. A pattern without a domain is
        /// assumed to be in "game".
        /// </summary>
        private static void AddCandidatesForPattern(
            IWorldAccessor world,
            string codePattern,
            HashSet<string> seenCodes,
            List<Item> itemCandidates,
            List<Block> blockCandidates)
        {
            if (string.IsNullOrWhiteSpace(codePattern))
            {
                return;
            }

            AssetLocation assetLocation = codePattern.Contains(":")
                ? new AssetLocation(codePattern)
                : new AssetLocation("game", codePattern);

            // A wildcard in the path searches both items and blocks and adds every match.
            if (assetLocation.Path.Contains('*'))
            {
                foreach (Item item in world.SearchItems(assetLocation))
                {
                    AddItemCandidate(item, seenCodes, itemCandidates);
                }

                foreach (Block block in world.SearchBlocks(assetLocation))
                {
                    AddBlockCandidate(block, seenCodes, blockCandidates);
                }

                return;
            }

            // For exact codes an item wins over a block with the same code, and only the first hit
            // is added.
            Item? directItem = world.GetItem(assetLocation);
            if (directItem != null)
            {
                AddItemCandidate(directItem, seenCodes, itemCandidates);
                return;
            }

            Block? directBlock = world.GetBlock(assetLocation);
            if (directBlock != null)
            {
                AddBlockCandidate(directBlock, seenCodes, blockCandidates);
                return;
            }

            // An exact code that names no item or block is still passed to the search calls, so it
            // can match through the search's own rules.
            if (directItem == null && directBlock == null)
            {
                foreach (Item item in world.SearchItems(assetLocation))
                {
                    AddItemCandidate(item, seenCodes, itemCandidates);
                }

                foreach (Block block in world.SearchBlocks(assetLocation))
                {
                    AddBlockCandidate(block, seenCodes, blockCandidates);
                }
            }
        }

        /// <summary>
        /// The "item:" prefix keeps an item and a block with the same code apart in seenCodes.
        /// </summary>
        private static void AddItemCandidate(Item item, HashSet<string> seenCodes, List<Item> itemCandidates)
        {
            string candidateKey = "item:" + item.Code.ToShortString();
            if (seenCodes.Add(candidateKey))
            {
                itemCandidates.Add(item);
            }
        }

        private static void AddBlockCandidate(Block block, HashSet<string> seenCodes, List<Block> blockCandidates)
        {
            string candidateKey = "block:" + block.Code.ToShortString();
            if (seenCodes.Add(candidateKey))
            {
                blockCandidates.Add(block);
            }
        }

        /// <summary>
        /// Builds the "modid:achievementid" key format used by the Rewards table and by both
        /// lookups. The table's comparer makes this key case-insensitive.
        /// </summary>
        private static string BuildRewardKey(string modId, string achievementId)
        {
            return modId + ":" + achievementId;
        }

        /// <summary>
        /// Splits pattern lists on " a " or " and " surrounded by whitespace, on "|", and on ",".
        /// This field must stay declared above DefaultReward and Rewards, because static
        /// initializers run in textual order and those fields call ParseCodePatterns while being
        /// built.
        /// </summary>
        private static readonly Regex CodePatternSplitRegex = new(
            @"\s+(?:a|and)\s+|\s*\|\s*|\s*,\s*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Captures the label (no colon or angle brackets) and the reward text of a trailing
        /// coloured line. Singleline lets the lazy text group span line breaks.
        /// </summary>
        private static readonly Regex RewardLineRegex = new(
            @"<br><font color=""#d8c28a"">([^:<>]+):\s*(.*?)</font>\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Turns a list string into distinct normalized patterns, in order, ignoring case. For
        /// example, "a:x | A:X, b:y" yields ["a:x", "b:y"]. Blank input gives an empty array.
        /// </summary>
        private static string[] ParseCodePatterns(string codePatternList)
        {
            if (string.IsNullOrWhiteSpace(codePatternList))
            {
                return [];
            }

            string[] rawPatterns = CodePatternSplitRegex.Split(codePatternList.Trim());
            List<string> normalizedPatterns = [];
            HashSet<string> seenPatterns = new(StringComparer.OrdinalIgnoreCase);

            foreach (string rawPattern in rawPatterns)
            {
                string normalizedPattern = NormalizeCodePattern(rawPattern);
                if (normalizedPattern.Length > 0 && seenPatterns.Add(normalizedPattern))
                {
                    normalizedPatterns.Add(normalizedPattern);
                }
            }

            return normalizedPatterns.ToArray();
        }

        private static string NormalizeCodePattern(string codePattern)
        {
            string normalizedPattern = codePattern?.Trim() ?? string.Empty;
            if (normalizedPattern.Length == 0)
            {
                return string.Empty;
            }

            // Collapses a doubled domain prefix, so "game:game-rope" becomes "game:rope".
            if (normalizedPattern.StartsWith("game:game-", StringComparison.OrdinalIgnoreCase))
            {
                normalizedPattern = "game:" + normalizedPattern["game:game-".Length..];
            }

            // Rewrites these two substrings anywhere in the pattern, so table entries written with
            // them resolve to "metalbit" and "arcticfisher" codes.
            normalizedPattern = normalizedPattern.Replace("metallbit", "metalbit", StringComparison.OrdinalIgnoreCase);
            normalizedPattern = normalizedPattern.Replace("articfisher", "arcticfisher", StringComparison.OrdinalIgnoreCase);

            return normalizedPattern;
        }

        /// <summary>
        /// One possible reward: a set of code patterns and an inclusive quantity range, where one
        /// matching collectible is chosen at grant time.
        /// </summary>
        private sealed class RewardOption
        {
            public readonly string[] CodePatterns;
            public readonly int MinQuantity;
            public readonly int MaxQuantity;

            public RewardOption(string codePattern, int quantity)
                : this(codePattern, quantity, quantity)
            {
            }

            public RewardOption(string codePattern, int minQuantity, int maxQuantity)
                : this(ParseCodePatterns(codePattern), minQuantity, maxQuantity)
            {
            }

            /// <summary>
            /// Clamps negative bounds to zero and swaps reversed bounds. For example, (5, 2)
            /// becomes 2 to 5, and (-3, 4) becomes 0 to 4.
            /// </summary>
            public RewardOption(string[] codePatterns, int minQuantity, int maxQuantity)
            {
                CodePatterns = codePatterns ?? [];
                MinQuantity = System.Math.Max(0, minQuantity);
                MaxQuantity = System.Math.Max(0, maxQuantity);
                if (MaxQuantity < MinQuantity)
                {
                    (MinQuantity, MaxQuantity) = (MaxQuantity, MinQuantity);
                }
            }

            /// <summary>
            /// The upper bound of Random.Next is exclusive, so MaxQuantity + 1 makes MaxQuantity
            /// itself reachable. Equal bounds skip the random call.
            /// </summary>
            public int NextQuantity(System.Random random)
            {
                return MinQuantity >= MaxQuantity
                    ? MinQuantity
                    : random.Next(MinQuantity, MaxQuantity + 1);
            }
        }

        /// <summary>
        /// The outcome of one roll: the chosen option's patterns and the rolled quantity, which
        /// ResolveRewardStack turns into an actual stack.
        /// </summary>
        private readonly struct GrantedReward(string[] codePatterns, int quantity)
        {
            public string[] CodePatterns { get; } = codePatterns;
            public int Quantity { get; } = quantity;
        }

        /// <summary>
        /// A list of alternative options, from which exactly one is chosen per grant.
        /// </summary>
        private sealed class Reward
        {
            public readonly RewardOption[] Options;

            public Reward(string codePattern, int quantity)
                : this(new RewardOption(codePattern, quantity))
            {
            }

            public Reward(params RewardOption[] options)
            {
                Options = options;
            }

            /// <summary>
            /// Picks an option uniformly and then rolls its quantity. With no options it returns
            /// quantity 0, which makes Grant stop without giving anything.
            /// </summary>
            public GrantedReward Roll(System.Random random)
            {
                if (Options.Length == 0)
                {
                    return new GrantedReward([], 0);
                }

                RewardOption selectedOption = Options[random.Next(Options.Length)];
                return new GrantedReward(selectedOption.CodePatterns, selectedOption.NextQuantity(random));
            }
        }

        /// <summary>
        /// "gear-rusty" has no domain, so AddCandidatesForPattern resolves it in "game".
        /// </summary>
        private static readonly Reward DefaultReward = new("gear-rusty", 2);

        /// <summary>
        /// Keys are "modid:achievementid" compared without regard to case. Each value holds pattern
        /// strings that are parsed when this table is built, so "|" and " a " separators and
        /// wildcards take effect here.
        /// </summary>
        private static readonly Dictionary<string, Reward> Rewards = new(StringComparer.OrdinalIgnoreCase)
        {
            [BuildRewardKey("achievements", "firstflint")] = new(new RewardOption("game:stone-obsidian", 2, 8)),
            [BuildRewardKey("achievements", "firstclay")] = new(new RewardOption("game:oillamp-*-up", 1, 1)),
            [BuildRewardKey("achievements", "firstcopper")] = new(new RewardOption("game:metalbit-copper", 5, 40)),
            [BuildRewardKey("achievements", "firstbronze")] = new(new RewardOption("game:prospectingpick-*bronze", 1, 1)),
            [BuildRewardKey("achievements", "anvilplaced")] = new(new RewardOption("game:nugget-sphalerite", 2, 20)),
            [BuildRewardKey("achievements", "firstiron")] = new(new RewardOption("game:meteorite-iron", 1, 3)),
            [BuildRewardKey("achievements", "firststeel")] = new(new RewardOption("game:arrow-steel", 2, 16)),
            [BuildRewardKey("achievements", "firstlantern")] = new(new RewardOption("game:candle", 1, 3)),
            [BuildRewardKey("achievements", "makebread")] = new(new RewardOption("game:bread-cassava-perfect", 2, 16)),
            [BuildRewardKey("achievements", "chickenkeeper")] = new(new RewardOption("game:creature-chicken-baby", 1, 5)),
            [BuildRewardKey("achievements", "packleader")] = new(new RewardOption("game:clothes-nadiya-neck-necklace-teeth", 0, 1)),
            [BuildRewardKey("achievements", "goliath")] = new(new RewardOption("game:armor-legs-hide-bear-*", 1, 1)),
            [BuildRewardKey("achievements", "repairtranslocator")] = new(new RewardOption("game:gear-temporal", 1, 2)),
            [BuildRewardKey("achievements", "flowercollector")] = new(new RewardOption("game:clayplanter-* a game:clayplanter-*-fired", 1, 1)),
            [BuildRewardKey("achievements", "mushroompicker")] = new(new RewardOption("game:basket-normal-papyrus", 1, 1)),
            [BuildRewardKey("achievements", "mushroomparadise")] = new(new RewardOption("game:clothes-neck-*", 1, 1)),
            [BuildRewardKey("achievements", "firstfishcaught")] = new(new RewardOption("game:fishingbait-fishmeat", 1, 16)),
            [BuildRewardKey("achievements", "fishcollector")] = new(new RewardOption("game:gear-rusty", 5, 20)),
            [BuildRewardKey("achievements", "extremefishcollector")] = new(new RewardOption("game:clothes-*-articfisher*", 1, 1)),
            [BuildRewardKey("achievements", "squeezehoneycomb")] = new(new RewardOption("game:honeycomb", 1, 5)),
            [BuildRewardKey("achievements", "waxhoarder")] = new(new RewardOption("game:storagevessel-honeydew", 0, 1)),
            [BuildRewardKey("achievements", "graincollector")] = new(new RewardOption("game:flour-rye", 64, 64)),
            [BuildRewardKey("achievements", "vegetablegardener")] = new(new RewardOption("game:pickledvegetable-cabbage", 8, 64)),
            [BuildRewardKey("achievements", "fruitgrower")] = new(new RewardOption("game:fruitpress-ns", 0, 1)),
            [BuildRewardKey("achievements", "berrycollector")] = new(new RewardOption("game:fruitingbush-wild-strawberry-free", 1, 3)),
            [BuildRewardKey("achievements", "completefarmer")] = new(new RewardOption("game:gear-rusty", 5, 30)),
            [BuildRewardKey("achievements", "woodcutter")] = new(new RewardOption("game:axe-*bronze", 1, 1)),
            [BuildRewardKey("achievements", "forester")] = new(new RewardOption("game:wildbeehive-inlog-*", 1, 1)),
            [BuildRewardKey("achievements", "eatcheese")] = new(new RewardOption("game:cheese-blue-4slice", 1, 2)),
            [BuildRewardKey("achievements", "killtwoheadeddrifter")] = new(new RewardOption("game:jonas*-*", 1, 3)),
            [BuildRewardKey("achievements", "getleather")] = new(new RewardOption("game:salted-hide-*", 1, 3)),
            [BuildRewardKey("achievements", "seashellcollector")] = new(new RewardOption("game:gear-rusty", 10, 50)),
            [BuildRewardKey("achievements", "anteater")] = new(new RewardOption("game:termitemound-*-large", 1, 3)),
            [BuildRewardKey("achievements", "longfall")] = new(new RewardOption("game:feather", 8, 64)),
            [BuildRewardKey("achievements", "tailwind")] = new(new RewardOption("game:painting-butterfly-north", 0, 1)),
            [BuildRewardKey("achievements", "southerndirection")] = new(new RewardOption("game:aquatic-lilyflower-giant-*", 2, 8)),
            [BuildRewardKey("achievements", "tourist")] = new(new RewardOption("game:leather", 2, 8)),
            [BuildRewardKey("achievements", "completionist")] = new(new RewardOption(
                new[]
                {
                    "game:storagevessel-caveaurora",
                    "game:storagevessel-collonade",
                    "game:storagevessel-rattlesnake",
                    "game:storagevessel-void",
                    "game:storagevessel-waves",
                    "game:storagevessel-wintersea"
                },
                1,
                1)),
            [BuildRewardKey("lore", "findingguidance")] = new(
                new RewardOption("game:gem-emerald-rough", 1),
                new RewardOption("game:gem-diamond-rough", 1),
                new RewardOption("game:gem-olivine_peridot-rough", 1)),
            [BuildRewardKey("lore", "onemanstrash")] = new(new RewardOption("game:gear-temporal", 1)),
            [BuildRewardKey("lore", "manmadehorrors")] = new(new RewardOption("game:jonasparts-*", 1)),
            [BuildRewardKey("lore", "whispersofinsanity")] = new(new RewardOption("game:poultice-*", 1, 8)),
            [BuildRewardKey("lore", "seekingtheclues")] = new(new RewardOption("game:redmeat-vintage", 4, 16)),
            [BuildRewardKey("lore", "hoperemains")] = new(new RewardOption("game:clothes-nadiya-foot-*", 1)),
            [BuildRewardKey("lore", "thesepeoplelikeme")] = new(new RewardOption("game:tuningcylinder-*", 1)),
            [BuildRewardKey("lore", "bringitdown")] = new(new RewardOption("game:clothes-*-forlorn* | game:armor-*-*forlorn* | game:blade-forlorn-* | game:clothes-*-blackguard* | game:armor-*-*blackguard* | game:blade-blackguard-* | game:shield-blackguard", 1)),
            [BuildRewardKey("lore", "peekintoanotherworld")] = new(new RewardOption("game:riftward", 1)),
            [BuildRewardKey("lore", "howitbegan")] = new(new RewardOption("game:largegear-temporal", 1)),
            [BuildRewardKey("hydrateordiedrate", "hoddrinkwater")] = new(new RewardOption("game:fishraw-freshwater-trout-rainbow-adult", 1, 3)),
            [BuildRewardKey("hydrateordiedrate", "hoddrinkboiledwater")] = new(new RewardOption("game:gear-rusty", 1, 5)),
            [BuildRewardKey("hydrateordiedrate", "hoddrinkdistilledwater")] = new(new RewardOption("game:charcoal", 1, 5)),
            [BuildRewardKey("hydrateordiedrate", "hoddrinkrainwater")] = new(new RewardOption("game:gear-rusty", 1, 3)),
            [BuildRewardKey("hydrateordiedrate", "hoddrinkboiledrainwater")] = new(new RewardOption("game:bandage-clean", 2, 8)),
            [BuildRewardKey("hydrateordiedrate", "hoddrinkfreshwellwater")] = new(new RewardOption("game:fruit-saguaro", 2, 16)),
            [BuildRewardKey("hydrateordiedrate", "hoddrinktaintedwellwater")] = new(new RewardOption("game:storagevessel-rain", 0, 1)),
            [BuildRewardKey("hydrateordiedrate", "hodplacewellwinch")] = new(new RewardOption("game:game-rope", 1, 10)),
            [BuildRewardKey("hydrateordiedrate", "hodplacekeg")] = new(new RewardOption("game:fruit-raspberry", 8, 64)),
            [BuildRewardKey("hydrateordiedrate", "hodplacetun")] = new(new RewardOption("game:flour-spelt", 16, 64)),
            [BuildRewardKey("primitivesurvival", "psthegreathunter")] = new(new RewardOption("primitivesurvival:fishinglure-copper", 1, 3)),
            [BuildRewardKey("primitivesurvival", "pswhatajerk")] = new(new RewardOption("primitivesurvival:jerky-bushmeat-cooked", 2, 8)),
            [BuildRewardKey("primitivesurvival", "psitsatrap")] = new(new RewardOption("primitivesurvival:fishbasket-north", 1, 1)),
            [BuildRewardKey("primitivesurvival", "psdontpokethebear")] = new(new RewardOption("primitivesurvival:stake-empty", 4, 16)),
            [BuildRewardKey("primitivesurvival", "pshoarderdisorder")] = new(new RewardOption("primitivesurvival:woodlantern-*", 1, 1)),
            [BuildRewardKey("primitivesurvival", "psupinsmoke")] = new(new RewardOption("primitivesurvival:curedsmokedmeat-redmeat-raw", 2, 8)),
            [BuildRewardKey("primitivesurvival", "psmyspiritanimal")] = new(new RewardOption("primitivesurvival:cordage", 2, 16)),
            [BuildRewardKey("primitivesurvival", "pstheresasnakeinmyboot")] = new(new RewardOption("primitivesurvival:snakemeat-cooked", 2, 6)),
            [BuildRewardKey("primitivesurvival", "pscrabbypatty")] = new(new RewardOption("primitivesurvival:crabmeat-cooked", 2, 6)),
            [BuildRewardKey("primitivesurvival", "pssuperpooper")] = new(new RewardOption("primitivesurvival:earthwormcastings", 2, 16)),
            [BuildRewardKey("primitivesurvival", "psdistinguishedseraph")] = new(new RewardOption("game:gear-rusty", 2, 4)),
            [BuildRewardKey("primitivesurvival", "pspyrotechnician")] = new(new RewardOption("primitivesurvival:fuse-blackmatch", 2, 8)),
            [BuildRewardKey("primitivesurvival", "psbugcatcher")] = new(new RewardOption("game:bugnet-copper", 1, 1)),
            [BuildRewardKey("primitivesurvival", "psreanimator")] = new(new RewardOption("game:clothes-face-*", 1, 1)),
            [BuildRewardKey("allclasses", "acfieldmedic")] = new(new RewardOption("game:bandage-alcoholed", 1, 5)),
            [BuildRewardKey("allclasses", "aclvbackpack")] = new(new RewardOption("game:clothes-nadiya-neck-*", 1, 1)),
            [BuildRewardKey("allclasses", "aclocusttamer")] = new(new RewardOption("game:clutter-amber-insect", 1, 3)),
            [BuildRewardKey("allclasses", "acdeeplight")] = new(new RewardOption("game:torchholder-brass-empty-north", 1, 3)),
            [BuildRewardKey("allclasses", "acprosifter")] = new(new RewardOption("game:powder-sylvite", 2, 16)),
            [BuildRewardKey("allclasses", "acfertilitymaster")] = new(new RewardOption("game:compost", 8, 64)),
            [BuildRewardKey("allclasses", "acrepairmaster")] = new(new RewardOption("game:clothes-waist-*", 1, 1)),
            [BuildRewardKey("allclasses", "acmasterchef")] = new(new RewardOption("game:gear-rusty", 2, 20))
        };
    }
}
