/*
 * A client dialog lists the registered achievements, with a column of tabs: one per mod category,
 * after an "all" tab. ComposeDialog throws away and rebuilds the whole composer, both when the
 * dialog opens and on each tab click. currentTabIndex is static, so the chosen tab survives
 * closing and reopening, and is clamped if there are fewer categories. Scrolling moves only
 * topChild, the parent of every row's bounds, by changing its fixedY away from standardFixedY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
namespace Achievements
{
    internal class AchievementsJournal : GuiDialogGeneric
    {
        const double DialogWidth = 850;
        const double DialogHeight = 600;
        const double TitleBarHeight = 36;
        const double FooterHeight = 28;
        const double TabGap = 12;
        const double IconSize = 52;
        const double RowHeight = 68;
        const double RowSpacing = 6;
        const double TabHeight = 25;
        const double TabSpacing = 5;

        /// <summary>
        /// Parent of the first row's bounds, and through BelowCopy of every later row. Shifting it
        /// scrolls the whole list.
        /// </summary>
        ElementBounds topChild;

        /// <summary>
        /// Resting vertical offset of topChild. Each composition resets it to 0.
        /// </summary>
        float standardFixedY;

        /// <summary>
        /// Static, so it is shared by every journal instance and kept across openings.
        /// </summary>
        static int currentTabIndex = 0;

        public AchievementsJournal(ICoreClientAPI capi) : base(Lang.Get("achievements:ach-journal"), capi)
        {
        }

        EntityPlayer PlayerEntity
        {
            get { return capi.World.Player.Entity; }
        }
        void ComposeDialog()
        {
            double framePadding = GuiStyle.ElementToDialogPadding;
            double contentTop = 48;
            // Clearing first stops old composers, with their stale tabs and rows, from remaining
            // next to the new ones.
            ClearComposers();
            ElementBounds bounds = ElementBounds.Fixed(EnumDialogArea.CenterMiddle, 0, 0, DialogWidth, DialogHeight);
            bounds = bounds.ForkBoundingParent(framePadding, framePadding, framePadding, framePadding);

            List<Achievement> allAchievements = Achievements.GetAllAchievements();
            // Counts unlocked achievements across all mods, so the title total does not depend on
            // the selected tab.
            int unlockedAchievementCount = allAchievements.Count((Achievement achievement) => achievement.IsAchievementGot(PlayerEntity));
            List<string> orderedModCategories = new List<string>(Achievements.GetModCategories());
            // "achievements" ranks first, "lore" second, and everything else follows in
            // case-insensitive alphabetical order. For example, ["zeta", "achievements", "Beta",
            // "lore"] becomes achievements, lore, Beta, zeta, and "all" is then put in front.
            orderedModCategories = orderedModCategories
                .OrderBy(GetCategorySortRank)
                .ThenBy(category => category, StringComparer.OrdinalIgnoreCase)
                .ToList();
            orderedModCategories.Insert(0, "all");
            // Count is at least 1 because "all" was inserted, so the upper bound is never below 0.
            // A saved index beyond a shrunken list falls back to the last tab.
            int currentCategoryIndex = Math.Clamp(currentTabIndex, 0, orderedModCategories.Count - 1);
            currentTabIndex = currentCategoryIndex;
            GuiTab[] tabs = new GuiTab[orderedModCategories.Count];
            double widestTab = 0;
            double tabPadding = GuiElement.scaled(6);
            for (int i = 0; i < orderedModCategories.Count; i++)
            {
                string category = orderedModCategories[i];
                // Always true on this freshly created array.
                if (tabs[i] == null)
                {
                    tabs[i] = new GuiTab()
                    {
                        DataInt = i,
                        Active = i == currentTabIndex,
                        Name = GetTabName(category)
                    };
                    // Tab width is the text extent at font size 18, plus 18, plus padding on both
                    // sides. The largest across all tabs is kept.
                    widestTab = Math.Max(CairoFont.WhiteDetailText().WithFontSize(18).GetTextExtents(tabs[i].Name).Width + 18 + (tabPadding * 2), widestTab);
                }
            }

            // Limits tabs to 120 to 220 units, whatever the length of the names.
            double tabWidth = Math.Clamp(widestTab, 120, 220);
            double tabColumnWidth = tabWidth + 16;
            double scrollbarWidth = 20;
            double contentLeft = framePadding + tabColumnWidth + TabGap;
            // With the constants, 600 - 48 - 28 - 12 = 512 units for tabs and list.
            double tabAreaHeight = DialogHeight - contentTop - FooterHeight - TabGap;

            ElementBounds achievementsBounds = ElementBounds.Fixed(EnumDialogArea.None, contentLeft, contentTop, DialogWidth - contentLeft - framePadding - 14, tabAreaHeight)
                .WithParent(bounds);

            // Places the clipped row area 8 units inside the list inset. It is 32 units narrower
            // and 16 units shorter.
            ElementBounds insetBounds = ElementBounds.Fixed(EnumDialogArea.None, achievementsBounds.fixedX + 8, achievementsBounds.fixedY + 8, achievementsBounds.fixedWidth - 32, achievementsBounds.fixedHeight - 16)
                .WithParent(bounds);

            ElementBounds scrollbarBounds = ElementBounds.Fixed(EnumDialogArea.None, achievementsBounds.fixedX + achievementsBounds.fixedWidth + 7, achievementsBounds.fixedY, scrollbarWidth, achievementsBounds.fixedHeight)
                .WithParent(bounds);

            ElementBounds footerBounds = ElementBounds.Fixed(EnumDialogArea.None, achievementsBounds.fixedX, achievementsBounds.fixedY + achievementsBounds.fixedHeight + 6, achievementsBounds.fixedWidth, scrollbarWidth)
                .WithParent(bounds);

            // Height of the tab stack. For three tabs, 3 × (25 + 5) - 5 = 85, with no spacing
            // after the last tab.
            double totalTabs = (tabs.Length * (TabHeight + TabSpacing)) - TabSpacing;
            double tabTop = achievementsBounds.fixedY;
            // Centres the tab column in the space left of the list, and never lets it go below 0.
            double tabLeft = Math.Max(0, (achievementsBounds.fixedX - tabWidth) / 2);
            ElementBounds tabAreaBounds = ElementBounds
                .Fixed(EnumDialogArea.None, tabLeft, tabTop, tabWidth, totalTabs)
                .WithParent(bounds);

            topChild = ElementBounds.Fixed(EnumDialogArea.None, 0, 0, insetBounds.fixedWidth, RowHeight).WithParent(insetBounds);
            standardFixedY = 0;
            GuiComposer composer = capi.Gui
                .CreateCompo("achList", bounds)
                .AddShadedDialogBG(ElementBounds.Fill.WithParent(bounds), true, 5, 0.75f);

            for (int i = 0; i < tabs.Length; i++)
            {
                ElementBounds tabBounds = ElementBounds.Fixed(EnumDialogArea.None, tabAreaBounds.fixedX, tabAreaBounds.fixedY + (i * (TabHeight + TabSpacing)), tabAreaBounds.fixedWidth, TabHeight).WithParent(bounds);
                // Each tab is built with its index and OnTabClicked as callback. Only the tab at
                // currentTabIndex is marked active.
                composer.AddInteractiveElement(new GuiElementJournalTab(capi, tabBounds, tabs[i].Name, tabs[i].Active, tabs[i].DataInt, new Action<int>(OnTabClicked)));
            }

            composer = composer.AddInset(achievementsBounds, 3, 0.75f);
            composer.AddDialogTitleBar(Lang.Get("achievements:achievementsjournal", unlockedAchievementCount, allAchievements.Count), new Action(CloseIconPressed));
            Composers["achList"] = composer;
            // Rows drawn outside insetBounds are clipped, which is what makes scrolling hide rows
            // beyond the visible area.
            composer.BeginClip(insetBounds);
            // The first row is parented to topChild. BelowCopy keeps the later rows in the same
            // chain, so moving topChild moves them all.
            ElementBounds row = ElementBounds.Fixed(0, 0, insetBounds.fixedWidth, RowHeight).WithParent(topChild);
            int currentIndex = 0;
            string selectedCategory = orderedModCategories[currentCategoryIndex];

            foreach (Achievement achievement in allAchievements)
            {
                // The "all" tab shows every achievement. Any other tab shows only achievements
                // whose mod id matches the category exactly.
                if (selectedCategory != "all" && selectedCategory != achievement.GetModID())
                {
                    continue;
                }
                // Counts only the rows shown, which sets the scrollable content height.
                currentIndex++;
                bool isUnlocked = achievement.IsAchievementGot(PlayerEntity);
                double textLeft = 70;
                // Text never gets narrower than 140 units, even if the list area is very narrow.
                double textWidth = Math.Max(140, achievementsBounds.fixedWidth - textLeft - 16);
                ElementBounds iconBounds = row.FlatCopy().WithFixedOffset(6, 8).WithFixedSize(IconSize, IconSize);
                ElementBounds titleBounds = row.FlatCopy().WithFixedOffset(textLeft, 8).WithFixedSize(textWidth, 24);
                ElementBounds descBounds = row.FlatCopy().WithFixedOffset(textLeft, 34).WithFixedSize(textWidth, 26);
                composer.AddInteractiveElement(
                            new GuiElementDynamicInset(
                                composer.Api,
                                row.FlatCopy(),
                                4,
                                isUnlocked ? 0.75f : 0.5f
                            )
                        );
                // Locked achievements get an empty slot, so their item icon stays hidden until
                // unlocked.
                DummySlot icon = isUnlocked ? achievement.GetDummySlot(capi) : new DummySlot();
                composer.AddInteractiveElement(new GuiElementAchievementIcon(
                    capi,
                    iconBounds,
                    icon,
                    GetIconTextureOverride(achievement, isUnlocked),
                    GetIconScaleOverride(achievement)
                ));

                composer.AddDynamicText(achievement.GetReadableName(),
                    font: CairoFont.WhiteSmallishText(),
                    bounds: titleBounds);
                composer.AddDynamicText(achievement.GetDescription(isUnlocked), CairoFont.WhiteSmallText(), descBounds);

                // The hover tooltip repeats the name in bold above the detailed description, which
                // also changes with the unlock state.
                string hoverText = $"<strong>{achievement.GetReadableName()}</strong><br>{achievement.GetDetailedDescription(isUnlocked, capi.World)}";

                composer.AddInteractiveElement(new GuiElementHoverText(capi, hoverText, CairoFont.WhiteSmallText(), 480, row.FlatCopy()));

                // Each row sits 68 + 6 = 74 units below the previous one.
                row = row.BelowCopy(0, RowSpacing);
            }
            composer.EndClip();
            composer.AddVerticalScrollbar(OnNewScrollbarvalue, scrollbarBounds, "scrollbar");
            // Visible height against total content height. For example, 10 shown rows give 740
            // units of content.
            composer.GetScrollbar("scrollbar").SetHeights((float) insetBounds.fixedHeight, (float)((RowHeight + RowSpacing) * currentIndex));
            // A rebuild, such as after a tab click, always starts at the top, matching topChild's
            // reset offset of 0.
            composer.GetScrollbar("scrollbar").SetScrollbarPosition(0);
            composer.AddRichtext(Lang.Get("achievements:donateat"), CairoFont.WhiteSmallText(), footerBounds);


            Composers["achList"].Compose(true);
            // Repeats the heights call after Compose, with the same visible and total values.
            composer.GetScrollbar("scrollbar").SetHeights((float) insetBounds.fixedHeight, (float)((RowHeight + RowSpacing) * currentIndex));


        }

        /// <summary>
        /// Name lookup falls through three steps. "all" uses the journal's own key. Otherwise the
        /// mod's "&lt;modId&gt;:achtabname" translation is used if it exists. Failing that, the id
        /// is split on '-' and '_' and each part capitalised, so "primitive_survival-extra" becomes
        /// "Primitive Survival Extra". An id made only of separators, such as "--", comes back
        /// unchanged.
        /// </summary>
        static string GetTabName(string modId)
        {
            if (modId == "all")
            {
                return Lang.Get("achievements:achtabname-all");
            }

            string langKey = $"{modId}:achtabname";
            if (Lang.HasTranslation(langKey, true, true))
            {
                return Lang.Get(langKey);
            }

            string[] parts = modId.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? modId : string.Join(" ", parts.Select(FormatTabPart));
        }

        static int GetCategorySortRank(string category)
        {
            return category switch
            {
                "achievements" => 0,
                "lore" => 1,
                _ => 10
            };
        }

        /// <summary>
        /// Only unlocked achievements can get a texture override, and only one specific mod and id
        /// pair has one. Null means the slot's own item is drawn.
        /// </summary>
        static AssetLocation? GetIconTextureOverride(Achievement achievement, bool unlocked)
        {
            if (!unlocked)
            {
                return null;
            }

            if (achievement.GetModID() == "primitivesurvival" && achievement.GetAchievementID() == "psdistinguishedseraph")
            {
                return new AssetLocation("primitivesurvival", "textures/item/fishing/caviar-cured.png");
            }

            return null;
        }

        /// <summary>
        /// Scale 1 draws icons at normal size. The single listed achievement is shrunk to 0.38.
        /// </summary>
        static float GetIconScaleOverride(Achievement achievement)
        {
            if (achievement.GetModID() == "allclasses" && achievement.GetAchievementID() == "aclocusttamer")
            {
                return 0.38f;
            }

            return 1f;
        }

        /// <summary>
        /// Upper-cases only the first character. A single-character part such as "a" becomes "A",
        /// because value[1..] is empty.
        /// </summary>
        static string FormatTabPart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return char.ToUpperInvariant(value[0]) + value[1..];
        }

        /// <summary>
        /// A tab click rebuilds the whole dialog for the new category, which also resets the scroll
        /// position.
        /// </summary>
        void OnTabClicked(int index)
        {
            currentTabIndex = index;
            ComposeDialog();
        }

        /// <summary>
        /// A player entity without the achievements behaviour closes the dialog immediately,
        /// without composing anything.
        /// </summary>
        public override void OnGuiOpened()
        {
            if (PlayerEntity.HasBehavior<EntityBehaviorAchievements>())
            {
                ComposeDialog();
            }
            else
            {
                TryClose();
            }
        }

        /// <summary>
        /// Before the first composition there is no topChild to move, so the scroll event is
        /// ignored.
        /// </summary>
        private void OnNewScrollbarvalue(float value)
        {
            if (topChild == null)
            {
                return;
            }
            // The offset is the resting value minus the scroll value. With standardFixedY at 0,
            // scrolling 148 moves the rows up by two rows' height (2 × 74).
            topChild.fixedY = standardFixedY - value;
            topChild.CalcWorldBounds();
        }


        private void CloseIconPressed()
        {
            TryClose();
        }
    }
}
