/*
 * Keeps the item stacks that a grave holds, spills them into the world, and saves them with the
 * block across chunk unloads. When the grave is opened or broken, DropAllItems spawns every stack
 * as an item entity and then empties the list. ToTreeAttributes writes the stacks into an "items"
 * subtree with one key per list index. FromTreeAttributes rebuilds the list from that subtree and
 * keeps only stacks that resolve against the world.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace quatebex.BlockEntities;

public class graveBE : BlockEntity
{
    /// <summary>
    /// The mod system fills this when a player dies. It may hold null entries, which both dropping
    /// and saving skip.
    /// </summary>
    public List<ItemStack> Items { get; set; } = new();

    public void DropAllItems()
    {
        foreach (var stack in Items)
        {
            if (stack == null) continue;

            // Each stack spawns at the block's centre, offset 0.5 on every axis, with a small
            // upward push of 0.1.
            Api.World.SpawnItemEntity(
                stack,
                Pos.ToVec3d().Add(0.5, 0.5, 0.5),
                new Vec3d(0, 0.1, 0)
            );
        }

        // The list is cleared after spawning, so a second call drops nothing.
        Items.Clear();
    }

    // Save items on chunk save
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);

        var itemsTree = new TreeAttribute();
        // A new subtree is written on every save, so stacks already removed from the list don't
        // survive from an earlier save.
        tree["items"] = itemsTree;

        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i] == null) continue;
            // Keys carry the list index, so a null at index 1 leaves a gap: IS_0, IS_2.
            itemsTree.SetItemstack($"IS_{i}", Items[i]);
        }
    }

    // Restore items on chunk load
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);

        // The list is cleared first, so a reload replaces its contents rather than appending to
        // them.
        Items.Clear();

        var itemsTree = tree.GetTreeAttribute("items");
        if (itemsTree == null) return;

        foreach (var k in itemsTree)
        {
            var stack = itemsTree.GetItemstack(k.Key, null);
            // A stack whose item or block can't be resolved in this world is left out of the list
            // instead of being stored unresolved.
            if (stack != null && stack.ResolveBlockOrItem(worldForResolving)) Items.Add(stack);
        }
    }
}
