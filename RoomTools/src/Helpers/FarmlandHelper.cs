/*
 * Reads the private roomness integer of a farmland block entity through a reflection handle cached
 * once, giving 0 when the field or entity is missing.
 */
using System.Reflection;
using Vintagestory.GameContent;

namespace RoomTools.Helpers;

public static class FarmlandHelper
{
    /// <summary>
    /// Null when the farmland type has no private instance field by that name, which makes
    /// GetRoomness always return 0.
    /// </summary>
    private static readonly FieldInfo? s_roomnessField =
        typeof(BlockEntityFarmland).GetField("roomness",
            BindingFlags.Instance | BindingFlags.NonPublic);

    public static int GetRoomness(this BlockEntityFarmland be)
    {
        if (s_roomnessField == null || be == null) return 0;

        return (int)s_roomnessField.GetValue(be)!;
    }
}
