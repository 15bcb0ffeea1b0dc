/*
 * Adds a Sort button to generic container dialogs on the client and sorts the container on the
 * server when the button is pressed. The constructor patch stores the dialog's block position in a
 * thread-static field, the Compose patch reads and clears it to add the button, and the
 * constructor postfix clears it again, so only a Compose run inside that constructor gets a
 * button. Pressing the button sends the position in a packet. The server checks distance,
 * container type and open state, then merges and reorders the stacks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace SortingContainersButton;

/// <summary>
/// Both sides register this type on the channel, and the ProtoMember numbers fix its wire layout.
/// </summary>
[ProtoContract]
public class SortRequestPacket
{
    [ProtoMember(1)] public int X { get; set; }
    [ProtoMember(2)] public int Y { get; set; }
    [ProtoMember(3)] public int Z { get; set; }
}

public class SortingContainersButtonMod : ModSystem
{
    public static SortingContainersButtonMod Instance { get; private set; }

    private const string Channel = "sortingcontainersbutton";
    private const string HarmonyId = "sortingcontainersbutton";
    private const double MaxSortDistance = 6.0;

    /// <summary>
    /// Set in the GuiDialogBlockEntityInventory constructor prefix each time a container dialog is being built.
    /// Captures the block position so the GuiComposer.Compose prefix can add the Sort button.
    /// </summary>
    [ThreadStatic] public static BlockPos ActiveContainerPos;

    public const string SortButtonKey = "sortingcontainersbutton-sortbtn";

    private ICoreClientAPI capi;
    private ICoreServerAPI sapi;
    private Harmony harmony;

    /// <summary>
    /// The server needs the packet handler and the client needs the patches, so the mod loads on
    /// both sides.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide forSide) => true;

    public override void StartPre(ICoreAPI api) { Instance = this; }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        api.Network.RegisterChannel(Channel)
            .RegisterMessageType<SortRequestPacket>()
            .SetMessageHandler<SortRequestPacket>(OnSortRequest);
    }

    private void OnSortRequest(IServerPlayer fromPlayer, SortRequestPacket packet)
    {
        BlockPos pos = new BlockPos(packet.X, packet.Y, packet.Z);

        EntityPos playerPos = fromPlayer.Entity?.Pos;
        if (playerPos == null) return;
        // Distance is measured to the block centre and compared squared, e.g. a player at (10.5,
        // 65, 20.5) and a block at (10, 64, 25) give 0 + 0.25 + 25 = 25.25, under 36, so the sort
        // goes ahead.
        double dx = playerPos.X - (pos.X + 0.5);
        double dy = playerPos.Y - (pos.Y + 0.5);
        double dz = playerPos.Z - (pos.Z + 0.5);
        if (dx * dx + dy * dy + dz * dz > MaxSortDistance * MaxSortDistance) return;

        var be = sapi.World.BlockAccessor.GetBlockEntity(pos);
        if (!IsStorageContainer(be)) return;

        if (be is not IBlockEntityContainer container) return;
        // Only a container the player has open is sorted; the game opens none in land the player
        // may not use.
        if (!container.Inventory.HasOpened(fromPlayer)) return;
        SortInventory(container.Inventory, sapi.World);
    }

    public static bool IsStorageContainer(BlockEntity be)
        => be is BlockEntityGenericContainer
           || be is BlockEntityGenericTypedContainer;

    /// <summary>
    /// Works on cloned stacks in dummy slots, so live slots are not touched until the final
    /// write-back.
    /// </summary>
    private static void SortInventory(IInventory inv, IWorldAccessor world)
    {
        List<ItemSlot> items = new();
        foreach (ItemSlot slot in inv)
        {
            if (!slot.Empty) items.Add(new DummySlot(slot.Itemstack.Clone()));
        }

        List<ItemSlot> stacks = new();
        foreach (ItemSlot from in items)
        {
            // Each item is merged into the stacks kept so far, and any remainder becomes a new
            // stack, e.g. with a cap of 64, two stacks of 40 become 64 and 16.
            foreach (ItemSlot to in stacks)
            {
                // Stops once the source is used up by earlier merges.
                if (from.Itemstack == null) break;
                if (from.Itemstack.StackSize == 0) break;
                int maxmove = to.Itemstack.Collectible.GetMergableQuantity(to.Itemstack, from.Itemstack, EnumMergePriority.AutoMerge);
                if (maxmove > 0)
                {
                    var mergeOperation = new ItemStackMergeOperation(world, EnumMouseButton.Left, 0, EnumMergePriority.AutoMerge, Math.Min(maxmove, from.Itemstack.StackSize));
                    mergeOperation.SourceSlot = from;
                    mergeOperation.SinkSlot = to;
                    to.Itemstack.Collectible.TryMergeStacks(mergeOperation);
                }
            }

            if (from.Itemstack != null && from.Itemstack.StackSize > 0)
                stacks.Add(from);
        }

        // Orders by item class first and then by display name, both ignoring case.
        stacks.Sort((a, b) =>
        {
            int classOrder = string.Compare(a.Itemstack.Class.ToString(), b.Itemstack.Class.ToString(), StringComparison.OrdinalIgnoreCase);
            if (classOrder != 0) return classOrder;
            return string.Compare(a.Itemstack.GetName(), b.Itemstack.GetName(), StringComparison.OrdinalIgnoreCase);
        });

        int index = 0;
        // Merging never adds stacks, so the list fits in the slots; trailing slots are emptied,
        // and MarkDirty flags every slot as changed.
        foreach (ItemSlot slot in inv)
        {
            slot.Itemstack = index < stacks.Count ? stacks[index++].Itemstack : null;
            slot.MarkDirty();
        }
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        // The client only sends on this channel, so it registers no handler.
        api.Network.RegisterChannel(Channel)
            .RegisterMessageType<SortRequestPacket>();

        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.PatchAll();
        }
        catch (Exception e)
        {
            // A patch failure is logged, and the mod still loads without the button.
            api.Logger.Error("[sortbtn] Harmony PatchAll failed: {0}", e);
        }
    }

    public override void Dispose()
    {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
        if (Instance == this) Instance = null;
    }

    public ICoreClientAPI Capi => capi;

    public void SendSortRequest(BlockPos pos)
    {
        if (capi == null) return;
        // Does nothing on the server side, where capi stays null.
        capi.Network.GetChannel(Channel).SendPacket(new SortRequestPacket { X = pos.X, Y = pos.Y, Z = pos.Z });
    }
}

[HarmonyPatch(typeof(GuiDialogBlockEntityInventory))]
[HarmonyPatch(MethodType.Constructor)]
[HarmonyPatch(new Type[] { typeof(string), typeof(InventoryBase), typeof(BlockPos), typeof(int), typeof(int), typeof(ICoreClientAPI) })]
public static class Patch_ChestDialog_Ctor
{
    public static void Prefix(BlockPos blockEntityPos)
    {
        SortingContainersButtonMod.ActiveContainerPos = blockEntityPos;
    }

    public static void Postfix()
    {
        SortingContainersButtonMod.ActiveContainerPos = null;
    }
}

[HarmonyPatch(typeof(GuiComposer))]
[HarmonyPatch(nameof(GuiComposer.Compose))]
public static class Patch_GuiComposer_Compose
{
    public static void Prefix(GuiComposer __instance)
    {
        BlockPos pos = SortingContainersButtonMod.ActiveContainerPos;
        if (pos == null) return;

        // Cleared before the checks, so one captured position adds at most one button.
        SortingContainersButtonMod.ActiveContainerPos = null;

        var mod = SortingContainersButtonMod.Instance;
        if (mod?.Capi == null) return;

        var be = mod.Capi.World.BlockAccessor.GetBlockEntity(pos);
        if (!SortingContainersButtonMod.IsStorageContainer(be)) return;

        var bounds = ElementBounds.Fixed(EnumDialogArea.RightTop, -64, 4, 50, 22);
        __instance.AddSmallButton(
            Lang.Get("Sort"),
            () => { mod.SendSortRequest(pos); return true; },
            bounds,
            EnumButtonStyle.Small,
            SortingContainersButtonMod.SortButtonKey
        );
    }
}
