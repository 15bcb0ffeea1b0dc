/*
 * Implements a pickaxe-like held item with two tool modes: mode 0 turns a broken rock block into
 * several stone brick items, and mode 1 drops the rock or cracked rock block itself. The chosen
 * mode is kept per item stack in its "toolMode" attribute, so each stack remembers its own mode.
 * OnLoaded must run before the mode menu is asked for, because GetToolModes hands back the array
 * it fills. The brick count comes from the static config that the mod system loads at startup.
 * Blocks that match no branch are broken the normal way by the base class.
 */
using System;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace galsator.src.item
{
    internal class chiselpick : Item

    {
        bool isRock;
        bool isCracked;
        string RockType;
        Block transformIntoBlock;
        bool withDrops;
        bool stoneDrop = false;
        bool rockDrop = false;
        public int AshlarDrop;
        SkillItem[] modes;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);

            ICoreClientAPI capi = api as ICoreClientAPI;

            // The array index is the tool mode number, so slot 0 is the ashlar mode and slot 1 is
            // the rock mode that OnBlockBrokenWith checks for.
            modes = new SkillItem[2];

            modes[0] = new SkillItem { Code = new AssetLocation("ashlar chisel"), Name = Lang.Get("Ashlar Chisel") };
            modes[1] = new SkillItem { Code = new AssetLocation("rock chisel"), Name = Lang.Get("Rock Chisel") };
            // Icons need the client GUI, so a server keeps the modes without icons.
            if (capi != null)
            {
                // The SVG is drawn into a 48 by 48 texture with 5 pixels of padding and tinted
                // white.
                modes[0].WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("galsator:textures/icons/stone-tablet.svg"), 48, 48, 5, ColorUtil.WhiteArgb));
                modes[0].TexturePremultipliedAlpha = false;
                modes[1].WithIcon(capi, capi.Gui.LoadSvgWithPadding(new AssetLocation("galsator:textures/icons/stone-block.svg"), 48, 48, 5, ColorUtil.WhiteArgb));
                modes[1].TexturePremultipliedAlpha = false;
            }
        }

        /// <summary>
        /// Shows the hint that the tool-mode hotkey can switch between the two modes while the item
        /// is held.
        /// </summary>
        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            return new WorldInteraction[]
            {
            new WorldInteraction
            {
                ActionLangCode = "Change tool mode",
                HotKeyCodes = new string[] { "toolmodeselect" },
                MouseButton = EnumMouseButton.None
            }
            };
        }


        public override SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel)
        {
            return modes;
        }

        public override int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
        {
            // A stack that has never had a mode set reads as 0, the ashlar mode; a stored value
            // above the last index is capped, so a stored 5 reads as 1.
            return Math.Min(modes.Length - 1, slot.Itemstack.Attributes.GetInt("toolMode"));
        }

        public override void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel, int toolMode)
        {
            slot.Itemstack.Attributes.SetInt("toolMode", toolMode);
        }

        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref float dropChanceMultiplier, ref EnumHandling handling)
        {
            handling = EnumHandling.PassThrough;

            if (isRock)
            {
                int dropAmount = galsatorModSystem.Config.AshlarDropAmount;
                new ItemStack(world.GetItem(new AssetLocation("game:stonebrick-" + RockType)), dropAmount);
                new ItemStack(world.GetBlock(new AssetLocation("game:rock-" + RockType)), 1);
                new ItemStack(world.GetBlock(new AssetLocation("game:crackedrock-" + RockType)), 1);
            }
            else if (!isRock)
            {
                return null;
            }

            return null;
        }

        public override float OnBlockBreaking(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            Block block = player.Entity.World.BlockAccessor.GetBlock(blockSel.Position);
            // The block is sorted by the first part of its code, and the rock type is its last
            // part, so "rock-granite" gives isRock true and RockType "granite". These fields are
            // read only by GetDrops.
            if (GetToolMode(itemslot, player, blockSel) == 0 || GetToolMode(itemslot, player, blockSel) == 1)
            {
                if (block.FirstCodePart(0) == "rock")
                {
                    isRock = true;
                    RockType = block.LastCodePart(0);
                }
                else if (GetToolMode(itemslot, player, blockSel) == 0 || GetToolMode(itemslot, player, blockSel) == 1)
                {
                    if (block.FirstCodePart(0) == "crackedrock")
                    {
                        isRock = false;
                        isCracked = true;
                        RockType = block.LastCodePart(0);
                    }
                    else
                    {
                        isRock = false;
                        isCracked = false;
                    }
                }
            }
            else
            {
                isRock = false;
                isCracked = false;
            }

            // Breaking speed is left to the base class; the classification has no effect on it.
            return base.OnBlockBreaking(player, blockSel, itemslot, remainingResistance, dt, counter);
        }


        public override bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            IPlayer player = world.PlayerByUid((byEntity as EntityPlayer)?.PlayerUID);
            int toolMode = GetToolMode(itemslot, player, blockSel);

            // The block is classified here again, as in OnBlockBreaking: the fields are shared by
            // every player holding the tool.
            Block block = world.BlockAccessor.GetBlock(blockSel.Position);
            // Both flags come from the first code part, so "crackedrock-granite" sets isCracked
            // and leaves isRock false, and RockType is "granite".
            bool isRock = block.FirstCodePart(0) == "rock";
            bool isCracked = block.FirstCodePart(0) == "crackedrock";
            string RockType = block.LastCodePart(0);
            // Cracked rock in mode 0, and any block that is neither rock nor cracked rock, falls
            // through to the base breaking at the end.
            if (isRock && toolMode == 0)
            {
                // Special case: skip ashlar drops for marble rocks
                if (RockType == "greenmarble" ||
    RockType == "redmarble" ||
    RockType == "whitemarble")
                {
                    // Marble rocks get their normal drops instead of bricks.
                    return base.OnBlockBrokenWith(world, byEntity, itemslot, blockSel, dropQuantityMultiplier);
                }

                // Attempt to resolve the ashlar item
                Item ashlarItem = world.GetItem(new AssetLocation("game:stonebrick-" + RockType));
                // A rock type with no matching stonebrick item is logged and broken normally, so
                // the fallback does not create a stack from a null item.
                if (ashlarItem == null)
                {
                    world.Logger.Warning("GalsaTor: Missing item 'game:stonebrick-{0}', falling back to default block breaking.", RockType);
                    return base.OnBlockBrokenWith(world, byEntity, itemslot, blockSel, dropQuantityMultiplier);
                }

                int dropAmount = galsatorModSystem.Config.AshlarDropAmount;
                // One stack holding a single brick is cloned for each drop, so the config default
                // of 9 spawns nine separate entities of one brick each.
                ItemStack content = new ItemStack(ashlarItem, 1);

                // Drops appear at the centre of the block; a block at (10, 64, -3) drops at (10.5,
                // 64.5, -2.5).
                Vec3d dropPos = new Vec3d(blockSel.Position.X + 0.5, blockSel.Position.Y + 0.5, blockSel.Position.Z + 0.5);
                for (int i = 0; i < dropAmount; i++)
                {
                    world.SpawnItemEntity(content.Clone(), dropPos);
                }

                // Particles are visual only, so they are spawned just on the client.
                if (api is ICoreClientAPI) // Client side
                {
                    world.SpawnCubeParticles(blockSel.Position, dropPos, 1, 32, 1);
                }

                // Each block broken this way costs the tool one point of durability.
                itemslot.Itemstack.Collectible.DamageItem(world, byEntity, itemslot, 1, withDurabilityChangePacket: true);
                // Setting block id 0 clears the spot by hand, and returning true without calling
                // the base keeps the rock's own drops from being spawned as well.
                world.BlockAccessor.SetBlock(0, blockSel.Position);

                return true;
            }
            else if (isRock && toolMode == 1)
            {
                // Drop standard rock block
                ItemStack dropStack = new ItemStack(world.GetBlock(new AssetLocation("game:rock-" + RockType)), 1);
                Vec3d dropPos = new Vec3d(blockSel.Position.X + 0.5, blockSel.Position.Y + 0.5, blockSel.Position.Z + 0.5);
                world.SpawnItemEntity(dropStack.Clone(), dropPos);

                if (api is ICoreClientAPI) // Client side
                {
                    world.SpawnCubeParticles(blockSel.Position, dropPos, 1, 32, 1);
                }

                itemslot.Itemstack.Collectible.DamageItem(world, byEntity, itemslot, 1, withDurabilityChangePacket: true);
                world.BlockAccessor.SetBlock(0, blockSel.Position);

                return true;
            }
            else if (isCracked && toolMode == 1)
            {
                // Cracked rock keeps its cracked form in rock mode, so it drops a cracked rock
                // block of the same rock type.
                ItemStack dropStack = new ItemStack(world.GetBlock(new AssetLocation("game:crackedrock-" + RockType)), 1);
                Vec3d dropPos = new Vec3d(blockSel.Position.X + 0.5, blockSel.Position.Y + 0.5, blockSel.Position.Z + 0.5);
                world.SpawnItemEntity(dropStack.Clone(), dropPos);

                if (api is ICoreClientAPI) // Client side
                {
                    world.SpawnCubeParticles(blockSel.Position, dropPos, 1, 32, 1);
                }

                itemslot.Itemstack.Collectible.DamageItem(world, byEntity, itemslot, 1, withDurabilityChangePacket: true);
                world.BlockAccessor.SetBlock(0, blockSel.Position);

                return true;
            }

            return base.OnBlockBrokenWith(world, byEntity, itemslot, blockSel, dropQuantityMultiplier);
        }

    }
}
