/*
 * Keeps a server-side registry of temporal receiver blocks, keyed by their coordinates, and
 * mirrors it into the world's save data as UTF-8 text with one comma-separated line per receiver.
 * Server start calls LoadWorld, which binds the server API and rebuilds the dictionary from that
 * data. Register, Update and RefreshFromWorld all funnel into Upsert. Upsert and Unregister
 * rewrite the whole saved blob whenever something changes. Until LoadWorld has run, Register and
 * Update do nothing and Persist writes nothing.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Server;

namespace TemporalVesselsCodex;

internal static class TemporalReceiverRegistry
{
    /// <summary>
    /// Immutable snapshot of one receiver; changes replace the whole entry instead of mutating it.
    /// </summary>
    private sealed class ReceiverEntry
    {
        public ReceiverEntry(int x, int y, int z, bool hasGear, string? ownerUid, string? ownerName)
        {
            X = x;
            Y = y;
            Z = z;
            HasGear = hasGear;
            OwnerUid = ownerUid;
            OwnerName = ownerName;
        }

        public int X { get; private set; }
        public int Y { get; private set; }
        public int Z { get; private set; }
        public bool HasGear { get; private set; }
        public string? OwnerUid { get; private set; }
        public string? OwnerName { get; private set; }
    }

    private const string SaveDataKey = "temporalvessels:receiver-registry";
    /// <summary>
    /// Keyed by GetKey, so the block at (10, 64, -3) is stored under "10:64:-3".
    /// </summary>
    private static readonly Dictionary<string, ReceiverEntry> Receivers = new();
    /// <summary>
    /// Null means no world is bound, which makes Register, Update and Persist return early.
    /// </summary>
    private static ICoreServerAPI? serverApi;

    internal static void LoadWorld(ICoreServerAPI api)
    {
        serverApi = api;
        // The dictionary is static, so entries from a previously loaded world must be dropped
        // before reading this one.
        Receivers.Clear();

        var data = api.WorldManager.SaveGame.GetData(SaveDataKey);
        if (data is null || data.Length == 0)
        {
            return;
        }

        string raw = Encoding.UTF8.GetString(data);
        // Splitting on both CR and LF with empty entries removed accepts either line ending and
        // ignores a trailing newline.
        string[] lines = raw.Split(['\r', '\n'], System.StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            string[] parts = line.Split(',');
            // Support the previous format (x,y,z,hasGear) and the new format (x,y,z,hasGear,ownerUid,ownerName).
            if (parts.Length != 4 && parts.Length != 6)
            {
                // A malformed line is skipped without aborting the load of the remaining lines.
                continue;
            }
            if (!int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int y) || !int.TryParse(parts[2], out int z))
            {
                continue;
            }
            // Any value other than "1", including "0", is read as no gear.
            bool hasGear = parts[3] == "1";
            string? ownerUid = null;
            string? ownerName = null;
            if (parts.Length == 6)
            {
                ownerUid = DecodeOptional(parts[4]);
                ownerName = DecodeOptional(parts[5]);
            }
            // If the same coordinates appear twice, the later line wins.
            Receivers[GetKey(x, y, z)] = new ReceiverEntry(x, y, z, hasGear, ownerUid, ownerName);
        }
    }

    internal static void Register(BlockEntityTemporalReceiver receiver)
    {
        // Only the server-side instance of a receiver is recorded; client-side block entities are
        // ignored.
        if (serverApi is null || receiver.Api is not ICoreServerAPI)
        {
            return;
        }

        Upsert(receiver.Pos, receiver.HasGear, receiver.OwnerUid, receiver.OwnerName);
    }

    internal static void Update(BlockPos pos, bool hasGear, string? ownerUid, string? ownerName)
    {
        if (serverApi is null)
        {
            return;
        }

        Upsert(pos, hasGear, ownerUid, ownerName);
    }

    internal static void Unregister(BlockPos pos)
    {
        if (Receivers.Remove(GetKey(pos)))
        {
            Persist();
        }
    }

    /// <summary>
    /// Only receivers with a gear are considered. Ones owned by the given player come first, then
    /// unowned ones; receivers owned by someone else are left out. Each group is sorted nearest
    /// first, so from (0,0,0) an owned receiver at (10,0,0) still precedes an unowned one at
    /// (1,0,0).
    /// </summary>
    internal static List<BlockPos> GetReceiversForPlayerByPriority(BlockPos fromPos, string? playerUid)
    {
        var owned = new List<BlockPos>();
        var unowned = new List<BlockPos>();

        foreach (var receiver in Receivers.Values)
        {
            if (!receiver.HasGear)
            {
                continue;
            }
            var pos = new BlockPos(receiver.X, receiver.Y, receiver.Z);
            // A null or empty player uid never counts as an owner, so such a caller only gets
            // unowned receivers.
            if (!string.IsNullOrEmpty(playerUid) && receiver.OwnerUid == playerUid)
            {
                owned.Add(pos);
            }
            else if (string.IsNullOrEmpty(receiver.OwnerUid))
            {
                unowned.Add(pos);
            }
        }

        owned.Sort((left, right) => DistanceSquared(left, fromPos).CompareTo(DistanceSquared(right, fromPos)));
        unowned.Sort((left, right) => DistanceSquared(left, fromPos).CompareTo(DistanceSquared(right, fromPos)));
        owned.AddRange(unowned);
        return owned;
    }

    /// <summary>
    /// Without a block entity, gear state comes from the block code and the owner comes from the
    /// existing entry. A loaded block entity overrides all three values.
    /// </summary>
    internal static void RefreshFromWorld(IWorldAccessor world, BlockPos pos)
    {
        var block = world.BlockAccessor.GetBlock(pos);
        if (!TemporalVesselsUtil.IsReceiverBlock(block))
        {
            Unregister(pos);
            return;
        }

        var hasGear = TemporalVesselsUtil.HasCodePrefix(block, TemporalVesselsUtil.ActiveReceiverCodePath);
        var ownerUid = TryGetOwnerUid(pos);
        var ownerName = TryGetOwnerName(pos);

        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityTemporalReceiver receiver)
        {
            hasGear = receiver.HasGear;
            ownerUid = receiver.OwnerUid;
            ownerName = receiver.OwnerName;
        }

        Update(pos, hasGear, ownerUid, ownerName);
    }

    /// <summary>
    /// Positions missing from the registry are allowed, whether or not they hold a gear. An owned
    /// receiver is refused when playerUid is null.
    /// </summary>
    internal static bool IsAllowedForPlayer(BlockPos pos, string? playerUid)
    {
        if (!Receivers.TryGetValue(GetKey(pos), out var receiver))
        {
            return true;
        }

        return string.IsNullOrEmpty(receiver.OwnerUid) || receiver.OwnerUid == playerUid;
    }

    private static void Upsert(BlockPos pos, bool hasGear, string? ownerUid, string? ownerName)
    {
        var key = GetKey(pos);
        // Skipping unchanged entries avoids rewriting the save data on repeated identical updates.
        if (Receivers.TryGetValue(key, out var existing) && existing.HasGear == hasGear && existing.OwnerUid == ownerUid && existing.OwnerName == ownerName)
        {
            return;
        }

        Receivers[key] = new ReceiverEntry(pos.X, pos.Y, pos.Z, hasGear, ownerUid, ownerName);
        Persist();
    }

    private static void Persist()
    {
        if (serverApi?.WorldManager?.SaveGame is null)
        {
            return;
        }

        var builder = new StringBuilder();
        foreach (var entry in Receivers.Values)
        {
            // Writes x,y,z,hasGear,ownerUid,ownerName; LoadWorld also accepts the older four-field
            // form.
            builder.Append(entry.X).Append(',').Append(entry.Y).Append(',').Append(entry.Z).Append(',').Append(entry.HasGear ? '1' : '0');
            // The owner fields are Base64-encoded because the Base64 alphabet contains neither
            // commas nor newlines, so names cannot break the line format. Null or empty values
            // become an empty field that decodes back to null.
            builder.Append(',').Append(EncodeOptional(entry.OwnerUid)).Append(',').Append(EncodeOptional(entry.OwnerName));
            builder.Append('\n');
        }

        serverApi.WorldManager.SaveGame.StoreData(SaveDataKey, Encoding.UTF8.GetBytes(builder.ToString()));
    }

    private static string GetKey(BlockPos pos)
    {
        return GetKey(pos.X, pos.Y, pos.Z);
    }

    private static string GetKey(int x, int y, int z)
    {
        return x + ":" + y + ":" + z;
    }

    /// <summary>
    /// Squared distance is enough for ordering, so no square root is taken.
    /// </summary>
    private static double DistanceSquared(BlockPos left, BlockPos right)
    {
        double dx = left.X - right.X;
        double dy = left.Y - right.Y;
        double dz = left.Z - right.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// Used by RefreshFromWorld to keep the known owner when no block entity is loaded.
    /// </summary>
    private static string? TryGetOwnerUid(BlockPos pos)
    {
        return Receivers.TryGetValue(GetKey(pos), out var entry) ? entry.OwnerUid : null;
    }

    private static string? TryGetOwnerName(BlockPos pos)
    {
        return Receivers.TryGetValue(GetKey(pos), out var entry) ? entry.OwnerName : null;
    }

    private static string EncodeOptional(string? value)
    {
        return string.IsNullOrEmpty(value) ? string.Empty : System.Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// Invalid Base64 yields a null owner instead of failing the whole load.
    /// </summary>
    private static string? DecodeOptional(string encoded)
    {
        if (string.IsNullOrEmpty(encoded))
        {
            return null;
        }

        try
        {
            return Encoding.UTF8.GetString(System.Convert.FromBase64String(encoded));
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Registers the receiver and vessel block classes and their block entity classes on both sides.
/// Only the server loads the receiver registry.
/// </summary>
public sealed class TemporalVesselsModSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        api.RegisterBlockClass("BlockTemporalVessel", typeof(BlockTemporalVessel));
        api.RegisterBlockEntityClass("BlockEntityTemporalVessel", typeof(BlockEntityTemporalVessel));
        api.RegisterBlockClass("BlockTemporalReceiver", typeof(BlockTemporalReceiver));
        api.RegisterBlockEntityClass("BlockEntityTemporalReceiver", typeof(BlockEntityTemporalReceiver));
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        TemporalReceiverRegistry.LoadWorld(api);
    }
}
