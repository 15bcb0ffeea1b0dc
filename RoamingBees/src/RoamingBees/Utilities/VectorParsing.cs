/*
 * Turns JsonObject number arrays into System.Numerics vectors, returning null when data is absent
 * or too short.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Vintagestory.API.Datastructures;

namespace RoamingBees.Utilities;

internal static class VectorParsing
{
    /// <summary>
    /// Reads the first three numbers of the array, so [1, 2, 3, 4] yields (1, 2, 3) and [1, 2]
    /// yields null.
    /// </summary>
    public static Vector3? TryParseVector3(JsonObject? obj)
    {
        if (obj?.Token == null) return null;
        var arr = obj.AsObject(Array.Empty<float>());
        if (arr.Length < 3) return null;
        return new Vector3(arr[0], arr[1], arr[2]);
    }

    /// <summary>
    /// Keys match case-insensitively, and entries with null or short arrays are dropped, giving
    /// null if none remain. For example, {"Top":[0,1,0],"x":[1]} gives one entry that "top" finds.
    /// </summary>
    public static Dictionary<string, Vector3>? ParseVector3Map(this JsonObject? obj)
    {
        if (obj?.Token == null) return null;
        var map = obj.AsObject(new Dictionary<string, float[]>());
        if (map.Count == 0) return null;
        var coordMap = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in map)
        {
            if (kvp.Value != null && kvp.Value.Length >= 3)
                coordMap[kvp.Key] = new Vector3(kvp.Value[0], kvp.Value[1], kvp.Value[2]);
        }
        return coordMap.Count > 0 ? coordMap : null;
    }
}
