/*
 * Implements a two-mode tool item whose mode is encoded in its item code suffix, "-axe" or
 * "-pick". Switching modes replaces the stack in the slot with the item carrying the other suffix.
 * GetToolMode reads that suffix, and each mode-dependent override branches on it. In axe mode,
 * breaking a tree block is slowed in proportion to the tree's size. Once the block breaks,
 * FindTree collects wood and then leaf positions by breadth-first search over tree-felling block
 * attributes, and OnBlockBrokenWith breaks them in reverse order with shrinking drop multipliers.
 * Pick mode defers to the base item behaviour.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Dolabra
{
    public class ItemDolabra : Item
    {
        /// <summary>
        /// Mode list shared by every stack of this item; MODE_AXE and MODE_PICK index it, and the
        /// same values are the toolMode numbers passed to SetToolMode.
        /// </summary>
        SkillItem[] toolModes;
        const int MODE_AXE = 0;
        const int MODE_PICK = 1;
        /// <summary>
        /// Number of leaf group digits counted in FindTree; sizes adjacentLeaves and bounds the
        /// digit clamp in OnTreeBlock.
        /// </summary>
        const int LeafGroups = 7;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);

            ICoreClientAPI capi = api as ICoreClientAPI;

            // Both modes are created on client and server, so GetToolModes returns the same list
            // on either side; only the icons are client-only.
            toolModes = new SkillItem[]
            {
                new SkillItem()
                {
                    Code = new AssetLocation("dolabra-axe"),
                    Name = Lang.Get("Axe Mode")
                },
                new SkillItem()
                {
                    Code = new AssetLocation("dolabra-pick"),
                    Name = Lang.Get("Pickaxe Mode")
                }
            };

            if (capi != null)
            {
                // A failed icon load is only logged as a warning; the modes stay usable without
                // icons.
                try
                {
                    toolModes[MODE_AXE].WithIcon(capi, capi.Gui.LoadSvgWithPadding(
                        new AssetLocation("dolabra:textures/icons/axe.svg"), 48, 48, 5, -1));
                    
                    toolModes[MODE_PICK].WithIcon(capi, capi.Gui.LoadSvgWithPadding(
                        new AssetLocation("dolabra:textures/icons/pick.svg"), 48, 48, 5, -1));

                    toolModes[MODE_AXE].TexturePremultipliedAlpha = false;
                    toolModes[MODE_PICK].TexturePremultipliedAlpha = false;
                }
                catch (Exception e)
                {
                    api.World.Logger.Warning("Could not load dolabra tool mode icons: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Replaces rather than extends the base hints with a single entry pointing at the tool
        /// mode hotkey.
        /// </summary>
        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            return new WorldInteraction[]
                {
                    new WorldInteraction()
                    {
                        ActionLangCode = "Change tool mode",
                        HotKeyCodes = new string[] {"toolmodeselect"},
                        MouseButton = EnumMouseButton.None
                    }
                };
        }

        public override SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel)
        {
            return toolModes;
        }

        /// <summary>
        /// Switches mode by swapping the slot's stack for the item whose code differs only in its
        /// suffix. For a code ending in "-axe" and toolMode 1, the last 4 characters are cut and
        /// "-pick" is appended; any toolMode other than MODE_AXE maps to "pick". Exceptions are
        /// logged and swallowed.
        /// </summary>
        public override void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode)
        {
            try
            {
                string currentCode = slot.Itemstack.Collectible.Code.ToString();
                
                string newCode = "";
                string suffix = toolMode == MODE_AXE ? "axe" : "pick";
                
                if (currentCode.EndsWith("-axe"))
                {
                    string baseName = currentCode.Substring(0, currentCode.Length - 4);
                    newCode = baseName + "-" + suffix;
                }
                else if (currentCode.EndsWith("-pick"))
                {
                    string baseName = currentCode.Substring(0, currentCode.Length - 5);
                    newCode = baseName + "-" + suffix;
                }

                // newCode stays empty when the current code has neither suffix, and equals
                // currentCode when the requested mode is already active; both cases fall to the
                // else branch, which only records the attribute.
                if (!string.IsNullOrEmpty(newCode) && currentCode != newCode)
                {
                    // Lookup tries the code as built, then the same string prefixed with
                    // "dolabra:", then with "game:"; the first non-null result wins.
                    CollectibleObject newItem = api.World.GetItem(new AssetLocation(newCode));
                    
                    if (newItem == null)
                        newItem = api.World.GetItem(new AssetLocation("dolabra:" + newCode));
                    
                    if (newItem == null)
                        newItem = api.World.GetItem(new AssetLocation("game:" + newCode));
                    
                    // When no item matches, the error log lists every loaded item whose code
                    // contains "dolabra", and the slot is left untouched.
                    if (newItem == null)
                    {
                        api.World.Logger.Error($"ItemDolabra: Could not find item '{newCode}' when switching tool mode!");
                        api.World.Logger.Error($"Current item code: {currentCode}");
                        api.World.Logger.Error($"Available items with 'dolabra' in name:");
                        
                        var allItems = api.World.Items;
                        foreach (var item in allItems)
                        {
                            string itemCode = item.Code.ToString();
                            if (itemCode.Contains("dolabra"))
                            {
                                api.World.Logger.Error($"  - {itemCode}");
                            }
                        }
                        return;
                    }

                    // The replacement keeps the old stack size and a copy of its attributes, so
                    // only the item identity changes.
                    ItemStack newStack = new ItemStack(newItem, 1);
                    newStack.StackSize = slot.Itemstack.StackSize;
                    
                    if (slot.Itemstack.Attributes != null)
                    {
                        newStack.Attributes = slot.Itemstack.Attributes.Clone();
                    }
                    
                    if (newStack.Attributes == null)
                    {
                        newStack.Attributes = new TreeAttribute();
                    }
                    
                    // The "toolMode" attribute is written on both branches, but GetToolMode reads
                    // the code suffix, not this value.
                    newStack.Attributes.SetInt("toolMode", toolMode);
                    
                    slot.Itemstack = newStack;
                    slot.MarkDirty();
                    
                    if (byPlayer?.Entity != null)
                    {
                        api.World.PlaySoundAt(new AssetLocation("sounds/player/build"), byPlayer.Entity, byPlayer, true, 16, 1);
                    }
                    
                    api.World.Logger.Event($"ItemDolabra: Switched from {currentCode} to {newItem.Code}");
                }
                else
                {
                    if (slot.Itemstack.Attributes == null)
                    {
                        slot.Itemstack.Attributes = new TreeAttribute();
                    }
                    slot.Itemstack.Attributes.SetInt("toolMode", toolMode);
                }
            }
            catch (Exception e)
            {
                api.World.Logger.Error($"ItemDolabra.SetToolMode error: {e}");
            }
        }

        /// <summary>
        /// Derives the mode purely from the item code suffix; a code with neither suffix counts as
        /// axe mode.
        /// </summary>
        public override int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection)
        {
            string code = slot.Itemstack.Collectible.Code.ToString();
            
            if (code.EndsWith("-axe"))
            {
                return MODE_AXE;
            }
            else if (code.EndsWith("-pick"))
            {
                return MODE_PICK;
            }
            
            return MODE_AXE;
        }

        /// <summary>
        /// When the player is aiming at an entity, the plain hit animations are used; otherwise, if
        /// the mod with id "immersivemining" is enabled, its alternative animation codes are
        /// returned.
        /// </summary>
        public override string GetHeldTpHitAnimation(ItemSlot slot, Entity byEntity)
        {
            int mode = GetToolMode(slot, (byEntity as EntityPlayer)?.Player, null);
            bool immersiveMiningEnabled = api.ModLoader.IsModEnabled("immersivemining");

            if ((byEntity as EntityPlayer)?.EntitySelection != null)
            {
                return mode == MODE_AXE ? "axehit" : "pickaxe";
            }

            if (immersiveMiningEnabled)
            {
                return mode == MODE_AXE ? "axechopnew" : "pickaxenew";
            }

            return mode == MODE_AXE ? "axehit" : "pickaxe";
        }

        /// <summary>
        /// In axe mode, divides the tick's dt by a factor that grows with the tree being cut, so
        /// larger trees take longer; pick mode passes dt through unchanged.
        /// </summary>
        public override float OnBlockBreaking(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            int mode = GetToolMode(itemslot, player, blockSel);
            if (mode == MODE_AXE)
            {
                // TempAttributes keeps the last targeted position and the cached resistance
                // between ticks, so FindTree runs only when the target changes or on every 30th
                // counter value.
                ITreeAttribute tfTree = itemslot.Itemstack.TempAttributes;
                int lastx = tfTree.GetInt("lastposX", -1);
                int lasty = tfTree.GetInt("lastposY", -1);
                int lastz = tfTree.GetInt("lastposZ", -1);

                float resistance;

                BlockPos pos = blockSel.Position;

                if (pos.X != lastx || pos.Y != lasty || pos.Z != lastz || counter % 30 == 0)
                {
                    FindTree(player.Entity.World, pos, out int treeSize, out int woodTier);
                    // When the tool tier is more than 3 below the start block's spread index,
                    // remainingResistance is returned unchanged, so no progress is made; the
                    // position is not cached on this path, so the tree is searched again on the
                    // next tick.
                    if (ToolTier < woodTier - 3) return remainingResistance;
                    // treeSize is the sum of (spread index + 1) over the found blocks. For
                    // example, 145 gives sqrt(100) = 10, so each tick advances a tenth as much;
                    // sizes under 1.45, including an empty search, floor at 1.
                    resistance = (float)Math.Max(1, Math.Sqrt(treeSize / 1.45));
                    tfTree.SetFloat("treeResistance", resistance);
                }
                else
                {
                    resistance = tfTree.GetFloat("treeResistance", 1);
                }

                tfTree.SetInt("lastposX", pos.X);
                tfTree.SetInt("lastposY", pos.Y);
                tfTree.SetInt("lastposZ", pos.Z);

                return base.OnBlockBreaking(player, blockSel, itemslot, remainingResistance, dt / resistance, counter);
            }
            else
            {
                return base.OnBlockBreaking(player, blockSel, itemslot, remainingResistance, dt, counter);
            }
        }

        /// <summary>
        /// In axe mode, fells the whole tree found from the broken block; if FindTree returns
        /// nothing, the base single-block behaviour applies.
        /// </summary>
        public override bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            int mode = GetToolMode(itemslot, (byEntity as EntityPlayer)?.Player, blockSel);
            if (mode == MODE_AXE)
            {
                IPlayer byPlayer = null;
                // The resolved player is passed to BreakBlock and the sound call; it stays null
                // for non-player entities.
                if (byEntity is EntityPlayer) byPlayer = byEntity.World.PlayerByUid(((EntityPlayer)byEntity).PlayerUID);
                
                Stack<BlockPos> todo = FindTree(world, blockSel.Position, out _, out int treeTier);
                if (todo.Count == 0)
                {
                    return base.OnBlockBrokenWith(world, byEntity, itemslot, blockSel, dropQuantityMultiplier);
                }

                // Durability is charged per wood block only when the item lists BlockBreaking
                // among its damage sources.
                bool wearsOnBreaking = DamagedBy != null && DamagedBy.Contains(EnumItemDamageSource.BlockBreaking);

                var leafScaleBase = 1.0f;
                var branchyScaleBase = 0.8f;

                int totalBroken = 0;
                bool notBroken = true;
                while (todo.Count > 0)
                {
                    var pos = todo.Pop();
                    var block = world.BlockAccessor.GetBlock(pos);

                    var isWood = block.BlockMaterial == EnumBlockMaterial.Wood;

                    // Once the tool has broken, the remaining wood blocks are skipped, but other
                    // blocks are still broken.
                    if (isWood && !notBroken) continue;
                    totalBroken++;

                    var branchy = block.Code.Path.Contains("branchy");
                    var isLeaves = block.BlockMaterial == EnumBlockMaterial.Leaves;

                    // The third argument is the drop multiplier; leaf material takes precedence
                    // over "branchy" when both apply.
                    world.BlockAccessor.BreakBlock(pos, byPlayer, isLeaves ? leafScaleBase : (branchy ? branchyScaleBase: 1));

                    // A null itemstack after DamageItem means the tool broke, and notBroken then
                    // blocks further wood breaking and the felling sound.
                    if (wearsOnBreaking & isWood)
                    {
                        DamageItem(world, byEntity, itemslot, 1, true);
                        if (itemslot.Itemstack == null)
                            notBroken = false;
                    }

                    // Leaves start at 1.0 and shrink by 0.85 per leaf block until the value
                    // reaches 0.03, so the third leaf drops at 1.0 × 0.85 × 0.85 ≈ 0.72; branchy
                    // blocks start at 0.8 and shrink by 0.7 until 0.015.
                    if (isLeaves && leafScaleBase > 0.03f)
                        leafScaleBase *= 0.85f;
                    if (branchy && branchyScaleBase > 0.015f)
                        branchyScaleBase *= 0.7f;
                    
                }

                // The sound plays only for over 35 broken blocks with the tool intact; the last
                // argument is totalBroken/100 clamped to 0.25..1, so 50 blocks give 0.5.
                if (totalBroken > 35 & notBroken) 
                {
                    // Timber~
                    api.World.PlaySoundAt(new AssetLocation("sounds/effect/treefell"), blockSel.Position, -0.25, byPlayer, false, 32, GameMath.Clamp(totalBroken / 100f, 0.25f, 1f));
                }

                return true;
            }
            else
            {
                return base.OnBlockBrokenWith(world, byEntity, itemslot, blockSel, dropQuantityMultiplier);
            }
        }

        /// <summary>
        /// Breadth-first search from startPos over blocks sharing the start block's
        /// treeFellingGroupCode, followed by a pass over the attached leaves; wood is pushed before
        /// leaves. resistance sums (spread index + 1) over the pushed blocks, and woodTier is the
        /// start block's spread index. The stack is empty and both outs are 0 when the start block
        /// has no code, cannot be chopped, has a spread index under 2, or has no group code.
        /// </summary>
        public Stack<BlockPos> FindTree(IWorldAccessor world, BlockPos startPos, out int resistance, out int woodTier)
        {
                resistance = 0;
                woodTier = 0;

                Queue<Vec4i> queue = new Queue<Vec4i>();
                Queue<Vec4i> leafqueue = new Queue<Vec4i>();
                HashSet<BlockPos> checkedPositions = new HashSet<BlockPos>();
                Stack<BlockPos> todo = new Stack<BlockPos>();

                Block centerblock = world.BlockAccessor.GetBlock(startPos);
                if (centerblock.Code == null) return todo;

                string treeFellingGroupCode = centerblock.Attributes?["treeFellingGroupCode"].AsString();
                int baseTreeFellingGroupSpreadIndex = centerblock.Attributes?["treeFellingGroupSpreadIndex"].AsInt(0) ?? 0;
                bool canChop = centerblock.Attributes?["treeFellingCanChop"].AsBool(true) ?? true;

                if (canChop == false) return todo;

                if (baseTreeFellingGroupSpreadIndex < 2) return todo;

                if (treeFellingGroupCode == null) return todo;

                // Vec4i carries the position in X, Y, Z and the block's spread index in W, which
                // limits where the search may spread next.
                queue.Enqueue(new Vec4i(startPos, baseTreeFellingGroupSpreadIndex));
                checkedPositions.Add(startPos);

                // Counts leaf neighbours during the wood pass, one counter per leading digit 1..7
                // of their group code.
                int[] adjacentLeaves = new int[LeafGroups];

                while (queue.Count > 0)
                {
                    Vec4i pos = queue.Dequeue();
                    todo.Push(new BlockPos(pos.X, pos.Y, pos.Z));
                    resistance += pos.W + 1;
                    if (woodTier == 0) woodTier = pos.W;

                    if (todo.Count > 2500) // Should cover even the most tricky of trees
                    {
                        break;
                    }

                    OnTreeBlock(pos, world.BlockAccessor, checkedPositions, startPos, false, treeFellingGroupCode, queue, leafqueue, adjacentLeaves);
                }

                int greatestAdjacentLeaves = 0;
                int lastGreatestAdjacentLeaves = -1;

                // Picks the digit with the most adjacent leaf blocks, and the strict > keeps the
                // lowest digit on ties. For example, counts {0, 4, 9, 0, …} choose index 2, so the
                // leaf code becomes "3" + the wood group code.
                for (int i = 0; i < adjacentLeaves.Length; i++)
                {
                    if (adjacentLeaves[i] > greatestAdjacentLeaves)
                    {
                        greatestAdjacentLeaves = adjacentLeaves[i];
                        lastGreatestAdjacentLeaves = i;
                    }
                }

                // With no leaves counted, the code stays unchanged and leafqueue is empty.
                if (lastGreatestAdjacentLeaves >= 0) treeFellingGroupCode = lastGreatestAdjacentLeaves + 1 + treeFellingGroupCode;

                // In the leaf pass, leafqueue acts as the main queue and no leaf queue is passed,
                // so spreading continues only into blocks whose group code equals the chosen leaf
                // code. Leaves already queued under other digits are still pushed.
                // checkedPositions is shared, so no wood position is revisited.
                while (leafqueue.Count > 0)
                {
                    Vec4i pos = leafqueue.Dequeue();
                    todo.Push(new BlockPos(pos.X, pos.Y, pos.Z));
                    resistance += pos.W + 1;

                    if (todo.Count > 2500) // Should cover even the most tricky of trees
                    {
                        break;
                    }

                    OnTreeBlock(pos, world.BlockAccessor, checkedPositions, startPos, false, treeFellingGroupCode, leafqueue, null, null);
                }
                return todo;
            }

            /// <summary>
            /// Enqueues the unvisited neighbours of pos, diagonals included, that belong to the
            /// tree, routing wood to queue and leaves to leafqueue.
            /// </summary>
            private void OnTreeBlock(Vec4i pos, IBlockAccessor blockAccessor, HashSet<BlockPos> checkedPositions, BlockPos startPos, bool chopSpreadVertical, string treeFellingGroupCode, Queue<Vec4i> queue, Queue<Vec4i> leafqueue, int[] adjacentLeaves)
            {
                for (int i = 0; i < Vec3i.DirectAndIndirectNeighbours.Length; i++)
                {
                    Vec3i faceVec = Vec3i.DirectAndIndirectNeighbours[i];
                    BlockPos neighPos = new BlockPos(pos.X + faceVec.X, pos.Y + faceVec.Y, pos.Z + faceVec.Z);


                    // Cone filter around the start column: a neighbour is kept only when its
                    // horizontal distance is below 1 + maxDist × its height above startPos. With
                    // maxDist 2, one block up allows distances under 3, the start's own level
                    // allows only the start column, and nothing below the start passes.
                    float dist = GameMath.Sqrt(neighPos.HorDistanceSqTo(startPos.X, startPos.Z));
                    float vertDist = neighPos.Y - startPos.Y;

                    float maxDist = chopSpreadVertical ? 0.5f : 2f;

                    if (dist - 1 >= maxDist * vertDist) continue;

                    if (checkedPositions.Contains(neighPos)) continue;

                    // Only the solid layer is read; air (id 0) and code-less blocks are skipped.
                    Block block = blockAccessor.GetBlock(neighPos, BlockLayersAccess.Solid);
                    
                    if (block.Code == null || block.Id == 0) continue;

                    Queue<Vec4i> targetQueue;

                    string neighGroupCode = block.Attributes?["treeFellingGroupCode"].AsString();

                    // A differing group code is accepted only as leaves: leaf material, exactly
                    // one character longer, ending with the current code. Its first character
                    // minus '0' selects the adjacentLeaves counter, clamped to 1..7, so '3' maps
                    // to index 2 and characters above '7' count as 7.
                    if (neighGroupCode != treeFellingGroupCode)
                    {
                        // leafqueue and adjacentLeaves are passed null together, so this check
                        // also guards the counter increment below.
                        if (neighGroupCode == null || leafqueue == null) continue;

                        // Oh look, leaves~
                        if (block.BlockMaterial == EnumBlockMaterial.Leaves && neighGroupCode.Length == treeFellingGroupCode.Length + 1 && neighGroupCode.EndsWithOrdinal(treeFellingGroupCode))
                        {
                            targetQueue = leafqueue;
                            int index = GameMath.Clamp(neighGroupCode[0] - '0', 1, LeafGroups);
                            adjacentLeaves[index - 1]++;
                        }
                        else continue;
                    }
                    else
                    {
                        targetQueue = queue;
                    }

                    int neighBaseTreeFellingGroupSpreadIndex = block.Attributes?["treeFellingGroupSpreadIndex"].AsInt(0) ?? 0;

                    // Spreads only to neighbours whose spread index is not above the current
                    // block's W. A rejected position is not marked checked, so a higher-index
                    // block may still reach it later.
                    if (pos.W < neighBaseTreeFellingGroupSpreadIndex) continue;

                    checkedPositions.Add(neighPos);

                    if (chopSpreadVertical && !faceVec.Equals(0, 1, 0) && neighBaseTreeFellingGroupSpreadIndex > 0) continue;

                    targetQueue.Enqueue(new Vec4i(neighPos, neighBaseTreeFellingGroupSpreadIndex));
                }
            }

            /// <summary>
            /// Disposes each non-null mode entry created in OnLoaded.
            /// </summary>
            public override void OnUnloaded(ICoreAPI api)
            {
                base.OnUnloaded(api);

                if (toolModes != null)
                {
                    foreach (var skillItem in toolModes)
                    {
                        if (skillItem == null)
                        {
                            continue;
                        }
                        skillItem.Dispose();
                    }
                }
            }
        }
}
