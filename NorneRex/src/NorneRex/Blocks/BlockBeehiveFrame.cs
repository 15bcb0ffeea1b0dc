/*
 * Adds a feed-remaining percentage to the tooltip of a held feed-filled beehive frame. The value
 * is read from the stack's "feedRemaining" attribute, clamped to 0..1, where 1 means full, and
 * inserted into a translated line through a local placeholder replacer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace NorneRex.Blocks;

public class BlockBeehiveFrame : Block
{
    private const string feed_remaining_attribute = "feedRemaining";
    private const double feed_full_amount = 1.0;

    public override void GetHeldItemInfo(
        ItemSlot inSlot,
        StringBuilder dsc,
        IWorldAccessor world,
        bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);

        ItemStack? stack = inSlot.Itemstack;
        // Only the feed-filled frame gets the line, and a full frame shows none. For example,
        // 0.456 left is shown as 46.
        if (stack?.Block?.Code?.Path != "beehiveframe-filled-feed")
            return;

        double ratio = Math.Clamp(GetFeedRemaining(stack) * 100d, 0, 100d);
        if (ratio >= 100.0)
            return;

        dsc.AppendLine(
            FormatLang(
                "nornerex:beehiveframe-feed-percent",
                new Dictionary<string, string>
                {
                    ["percent"] = $"{ratio:F0}"
                }));
    }

    private static double GetFeedRemaining(ItemStack stack)
    {
        // A stack with no attributes or no feed value counts as full, so a fresh frame shows no
        // percentage.
        if (stack.Attributes == null)
            return feed_full_amount;

        if (!stack.Attributes.HasAttribute(feed_remaining_attribute))
            return feed_full_amount;

        return Math.Clamp(stack.Attributes.GetDouble(feed_remaining_attribute, 0d), 0d, feed_full_amount);
    }

    private static string FormatLang(string langKey, Dictionary<string, string> values)
    {
        // Placeholders in the translated text are written as >>>name<<< and each is replaced by
        // its value; names absent from the text are ignored.
        string text = Lang.Get(langKey);
        foreach (KeyValuePair<string, string> item in values)
            text = text.Replace(">>>" + item.Key + "<<<", item.Value);
        return text;
    }
}
