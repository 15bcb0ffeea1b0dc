using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RoomTools.Helpers;

/// <summary>
/// Color and block-classification helpers for room visualisation.
/// </summary>
internal static class RoomColorHelper
{
    // Cellar colors
    internal static readonly int CellarBlue   = ColorUtil.ColorFromRgba(  0, 180, 255, 120);
    /// <summary>
    /// All overlay colours share alpha 120 except the exit colour, which uses 180 so exits stand
    /// out.
    /// </summary>
    internal static readonly int RoomYellow   = ColorUtil.ColorFromRgba(255, 200,   0, 120);
    internal static readonly int GreenhouseGreen = ColorUtil.ColorFromRgba( 50, 255, 100, 120);
    internal static readonly int GlassOrange  = ColorUtil.ColorFromRgba(255, 180,   0, 120);
    internal static readonly int ExitMagenta  = ColorUtil.ColorFromRgba(255,  50, 220, 180);

    /// <summary>Bright magenta for exit anchor crystals — contrasts against both warm and cool dots.</summary>
    internal static int ExitColor() => ExitMagenta;

    /// <summary>
    /// Classification color for a room block.
    /// <list type="bullet">
    ///   <item>Greenhouse → vivid green</item>
    ///   <item>Small enclosed room → blue (cellar-like)</item>
    ///   <item>Otherwise → yellow (standard room)</item>
    /// </list>
    /// </summary>
    internal static int EnclosedColor(bool isGreenhouse, bool isSmallRoom)
        => isGreenhouse ? GreenhouseGreen : isSmallRoom ? CellarBlue : RoomYellow;

    /// <summary>
    /// Returns true for blocks that transmit sunlight — glass, trapdoors.
    /// </summary>
    internal static bool IsSkylightLeaker(Block? block)
    {
        if (block is null) return false;
        // Blocks without a code fall back to an empty path and match no keyword.
        string name = block.Code?.Path ?? "";
        // Substring matching, so any path containing these words counts, such as glass panes of
        // any variant.
        if (name.Contains("glass")) return true;
        if (name.Contains("trapdoor")) return true;
        return false;
    }

    /// <summary>
    /// Returns true when a block is likely a real room seal:
    /// non-air, not liquid, and either a known thin/transparent block
    /// or a block with at least one solid side.
    /// <para>
    /// Glass panes, doors, trapdoors, bars, grates, chiseled blocks and microblocks count
    /// as seals even when their sideSolid flags are not set.
    /// </para>
    /// </summary>
    internal static bool IsLikelyRoomSeal(Block? block)
    {
        if (block is null) return false;
        // Air and liquids are never seals, checked before name matching so a liquid cannot pass on
        // its name.
        if (block.BlockMaterial == EnumBlockMaterial.Air) return false;
        if (block.IsLiquid()) return false;

        string name = block.Code?.Path ?? "";
        if (name.Contains("glass"))                      return true;
        // "door" is also a substring of "trapdoor", so the trapdoor check below is never the
        // deciding one.
        if (name.Contains("door"))                       return true;
        if (name.Contains("trapdoor"))                   return true;
        if (name.Contains("bars"))                       return true;
        if (name.Contains("grate"))                      return true;
        // Prefix match: only paths beginning with these words count, unlike the substring checks
        // above.
        if (name.StartsWith("chiseledblock"))             return true;
        if (name.StartsWith("microblock"))                return true;

        // Check if some side is solid
        return block.Replaceable < 6000 && (block.SideSolid[0] || block.SideSolid[1] || block.SideSolid[2] ||
                        block.SideSolid[3] || block.SideSolid[4] || block.SideSolid[5]);
    }
}
