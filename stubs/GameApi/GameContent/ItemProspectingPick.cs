// Stand-in for the host game's API, written from the parts' calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.GameContent
{
    /// <summary>The prospecting pick: breaking a rock with it reports the ore blocks around it to the player.</summary>
    public class ItemProspectingPick : Item
    {
        private SkillItem[] toolModes;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            toolModes = new[]
            {
                new SkillItem { Code = new AssetLocation("density"), Name = Lang.Get("Density Search Mode (Long range, chance based search)") },
                new SkillItem { Code = new AssetLocation("node"), Name = Lang.Get("Node Search Mode (Short range, exact search)") }
            };
        }

        public override SkillItem[] GetToolModes(ItemSlot slot, Vintagestory.API.Client.IClientPlayer forPlayer, BlockSelection blockSel) => toolModes;
        public override int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel) => Math.Min(toolModes.Length - 1, slot.Itemstack.Attributes.GetInt("toolMode"));
        public override void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel, int toolMode) => slot.Itemstack.Attributes.SetInt("toolMode", toolMode);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            int mode = GetToolMode(itemslot, (byEntity as EntityPlayer)?.Player, blockSel);
            if (toolModes[mode].Code.Path == "node") ProbeBlockNodeMode(world, byEntity, itemslot, blockSel, StringUtil.ToInt(api.World.Config.GetString("propickNodeSearchRadius"), 6));
            else ProbeBlockDensityMode(world, byEntity, itemslot, blockSel);
            if (DamagedBy != null && DamagedBy.Contains(EnumItemDamageSource.BlockBreaking)) DamageItem(world, byEntity, itemslot);
            return true;
        }

        private int CountOre(IWorldAccessor world, BlockSelection blockSel, int radius)
        {
            int found = 0;
            for (int dx = -radius; dx <= radius; dx++)
                for (int dy = -radius; dy <= radius; dy++)
                    for (int dz = -radius; dz <= radius; dz++)
                        if (world.BlockAccessor.GetBlock(blockSel.Position.AddCopy(dx, dy, dz)).Code.Path.StartsWith("ore-")) found++;
            return found;
        }

        private void ProbeBlockNodeMode(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, int radius) =>
            ((byEntity as EntityPlayer)?.Player as IServerPlayer)?.SendMessage(0, $"Node search: {CountOre(world, blockSel, radius)} ore blocks within {radius} blocks", EnumChatType.Notification);

        /// <summary>
        /// Counts every "ore-" block in a fixed cube of radius 8, 17 blocks a side, and reports the
        /// exact total. The game's density mode, as its mode name says, instead gives chance-based
        /// readings of the ore around, not a block count.
        /// </summary>
        private void ProbeBlockDensityMode(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel) =>
            ((byEntity as EntityPlayer)?.Player as IServerPlayer)?.SendMessage(0, $"Density search: {CountOre(world, blockSel, 8)} ore blocks nearby", EnumChatType.Notification);
    }
}
