/*
 * Defines a placeable beehive block that opens and closes like a door and, when open, holds up to
 * eight frames in a row of slots whose contents live in a BlockEntityReusableBeehive. All geometry
 * is laid out once for the unrotated (south) orientation, and GetRotationY turns the block's
 * "side" variant into a Y angle that is applied to meshes, selection boxes and slot hit tests.
 * OnBlockInteractStart dispatches clicks by modifier keys and by the slot found through
 * GetClickedSlot, and GetPlacedBlockInteractionHelp mirrors those branches as hints. OnBlockBroken
 * packs the hive's state into a "beehiveData" tree on the dropped stack, and OnBlockPlaced unpacks
 * it, so bees, honey, swarm timing and frames survive being moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NorneRex.BlockEntities;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.API.Config;

namespace NorneRex.Blocks
{
    /// <summary>
    /// The block entity at each position holds all changing state; this class reads and writes it
    /// and keeps only geometry and meshes shared by every placed hive.
    /// </summary>
    public class BlockReusableBeehive : Block
    {
        /// <summary>
        /// Client-only meshes, tesselated once in OnLoaded and already turned to the block's
        /// facing; they stay null on the server, and OnJsonTesselation clones them instead of
        /// changing them.
        /// </summary>
        private MeshData? closedMesh;
        private MeshData? openMesh;

        /// <summary>
        /// One shared hint instance, shown whenever the cursor is outside the frame slots, on both
        /// open and closed hives.
        /// </summary>
        private readonly WorldInteraction openCloseInteraction = new()
        {
            ActionLangCode = "blockhelp-door-openclose",
            MouseButton = EnumMouseButton.Right
        };

        /// <summary>
        /// Full codes of the three frame kinds; the hints build stacks from them and
        /// IsEmptyFrameSlot compares against the empty one exactly, while the filled checks compare
        /// the path only.
        /// </summary>
        private readonly AssetLocation beehiveFrameEmptyAsset = new("nornerex:beehiveframe-empty");
        private readonly AssetLocation beehiveFrameFilledAsset = new("nornerex:beehiveframe-filled");
        private readonly AssetLocation beehiveFrameFilledFeedAsset = new("nornerex:beehiveframe-filled-feed");

        /// <summary>
        /// These boxes are in block-local units for the unrotated layout; RotateBox turns copies of
        /// them per call, and they are never stored rotated.
        /// </summary>
        private readonly Cuboidf[] slotBoxes = new Cuboidf[8];
        private readonly Cuboidf[] closedSelectionBoxes = [];
        private readonly Cuboidf[] openSelectionBoxes = [];

        /// <summary>
        /// Each slot is 1.5/16 wide and placed side by side from x = 2/16, so slot 0 spans 2/16 to
        /// 3.5/16 and slot 7 spans 12.5/16 to 14/16, exactly filling the gap between the side
        /// walls. They run 6/16 to 14/16 in height and 2/16 to 14/16 in depth, the same cavity the
        /// wall boxes enclose.
        /// </summary>
        public BlockReusableBeehive()
        {
            for (var i = 0; i < 8; i++)
            {
                var x1 = (2f + i * 1.5f) / 16f;
                var x2 = x1 + 1.5f / 16f;
                slotBoxes[i] = new Cuboidf(x1, 6f / 16f, 2f / 16f, x2, 14f / 16f, 14f / 16f);
            }

            // Closed outline: floor, roof, back wall, two side walls and a front panel at z 0 to
            // 2/16 that seals the cavity, six boxes in all.
            closedSelectionBoxes =
            [
                new Cuboidf(0f, 0f, 0f, 1f, 6f / 16f, 1f),
                new Cuboidf(0f, 14f / 16f, 0f, 1f, 1f, 1f),
                new Cuboidf(0f, 6f / 16f, 14f / 16f, 1f, 14f / 16f, 1f),
                new Cuboidf(0f, 6f / 16f, 0f, 2f / 16f, 14f / 16f, 14f / 16f),
                new Cuboidf(14f / 16f, 6f / 16f, 0f, 1f, 14f / 16f, 14f / 16f),
                new Cuboidf(2f / 16f, 6f / 16f, 0f, 14f / 16f, 14f / 16f, 2f / 16f)
            ];

            // The open outline is the closed one without the front panel, so the cavity is exposed
            // and the slot boxes appended by GetSelectionBoxes can be hit.
            openSelectionBoxes =
            [
                new Cuboidf(0f, 0f, 0f, 1f, 6f / 16f, 1f),
                new Cuboidf(0f, 14f / 16f, 0f, 1f, 1f, 1f),
                new Cuboidf(0f, 6f / 16f, 14f / 16f, 1f, 14f / 16f, 1f),
                new Cuboidf(0f, 6f / 16f, 0f, 2f / 16f, 14f / 16f, 14f / 16f),
                new Cuboidf(14f / 16f, 6f / 16f, 0f, 1f, 14f / 16f, 14f / 16f)
            ];
        }

        /// <summary>
        /// Volume is picked in three bands by population. Example with an empty threshold of 1000
        /// and a configured volume of 0.8: 50 bees give 0, 500 bees give 0.16 and 2000 bees give
        /// 0.8. If the threshold is 100 or less, the middle band is never reached. Both non-zero
        /// results are clamped to 0..1.
        /// </summary>
        public override float GetAmbientSoundStrength(IWorldAccessor world, BlockPos pos)
        {
            var be = GetBlockEntity<BlockEntityReusableBeehive>(pos);
            if (be is null) return 0f;

            // Completely silent below 100 bees
            if (be.BeePopulation < 100)
                return 0f;

            // Quiet (20% volume) below the "considered empty" threshold
            if (be.BeePopulation < Config.Instance.BeehiveConsideredEmptyBelowPopulation)
                return Math.Clamp(Config.Instance.BeehiveAmbientVolume * 0.2f, 0f, 1f);

            return Math.Clamp(Config.Instance.BeehiveAmbientVolume, 0f, 1f);
        }

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);

            // The face opposite the variant's side is the opening, so a "north" hive opens to the
            // south; it is marked non-solid on both sides, before the client-only mesh work below.
            var front = GetFrontFacing();
            if (front is not null)
            {
                SideSolid[front.Index] = false;
            }

            // Mesh preparation needs the client tesselator; on the server the cached meshes stay
            // null.
            if (api.Side != EnumAppSide.Client)
            {
                return;
            }

            var capi = (ICoreClientAPI)api;
            var closedShape = api.Assets.Get(new AssetLocation("nornerex:shapes/block/beehive-closed.json")).ToObject<Shape>();
            var openShape = api.Assets.Get(new AssetLocation("nornerex:shapes/block/beehive-open.json")).ToObject<Shape>();

            capi.Tesselator.TesselateShape(this, closedShape, out closedMesh);
            capi.Tesselator.TesselateShape(this, openShape, out openMesh);

            // The meshes are rotated once here around the block centre, so each later tesselation
            // only needs a clone.
            var rotY = -GetRotationY();
            closedMesh?.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0, rotY, 0);
            openMesh?.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0, rotY, 0);
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            // Without a beehive entity the block breaks like any other.
            var be = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityReusableBeehive;
            if (be is null)
            {
                base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
                return;
            }

            bool hasContents = be.BeePopulation > 0 || be.HoneyProgress > 0;
            bool hasFrames = be.Inventory.Any(slot => !slot.Empty);

            // A hive with no bees, no honey and no frames also breaks the normal way, giving a
            // plain stack that GetMergableQuantity still lets stack with others.
            if (!hasContents && !hasFrames)
            {
                base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
                return;
            }

            // Build the drop item first so we can add its stats before removing the BE
            var dropItem = new ItemStack(this, 1);

            // The five hive values go under "beehiveData"; OnBlockPlaced reads back the same keys,
            // and GetHeldItemInfo shows population and honey from them.
            var stats = new TreeAttribute();
            stats.SetDouble("beePopulation", be.BeePopulation);
            stats.SetDouble("honeyProgress", be.HoneyProgress);
            stats.SetDouble("nextSwarmAllowedTotalDays", be.NextSwarmAllowedTotalDays);
            stats.SetDouble("preSwarmProgress", be.PreSwarmProgress);
            stats.SetBool("swarmsDisabled", be.SwarmsDisabled);
            dropItem.Attributes["beehiveData"] = stats;

            // Serialize frames directly from live inventory (consistent regardless of BE removal timing)
            var invTree = new TreeAttribute();
            be.Inventory.ToTreeAttributes(invTree);
            // OnBlockPlaced and GetHeldItemInfo look for the frames under this "inventory" key
            // inside the beehiveData tree.
            stats["inventory"] = invTree;

            // Remove BE (cleans up registration) when no player broke the block, then spawn the drop
            if (byPlayer == null)
                be.OnBlockRemoved();

            // The stack is spawned at the block centre and the position is set to block id 0
            // directly, so the base break logic does not run and the frames travel inside this one
            // stack.
            world.SpawnItemEntity(dropItem, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            world.BlockAccessor.SetBlock(0, pos);
        }

        public override void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack? byItemStack = null)
        {
            base.OnBlockPlaced(world, blockPos, byItemStack);

            // A stack without hive data makes a fresh hive whose only change is the swarm flag
            // from config. Example: SwarmSettingAfterPlacing true gives SwarmsDisabled false, so
            // the new hive may swarm.
            if (byItemStack?.Attributes?.HasAttribute("beehiveData") != true)
            {
                var existingBe = world.BlockAccessor.GetBlockEntity(blockPos) as BlockEntityReusableBeehive;
                if (existingBe != null)
                {
                    existingBe.SwarmsDisabled = !Config.Instance.SwarmSettingAfterPlacing;
                    existingBe.MarkDirty(true);
                }
                return;
            }

            // From here the stack carries data from OnBlockBroken; its values overwrite the
            // entity's fields, with 0 or false for any missing key, and the config swarm default
            // is not applied.
            var be = world.BlockAccessor.GetBlockEntity(blockPos) as BlockEntityReusableBeehive;
            if (be is null) return;

            var beeData = byItemStack.Attributes["beehiveData"] as ITreeAttribute;
            if (beeData is null) return;

            be.BeePopulation = beeData.GetDouble("beePopulation", 0.0);
            be.HoneyProgress = beeData.GetDouble("honeyProgress", 0.0);
            be.NextSwarmAllowedTotalDays = beeData.GetDouble("nextSwarmAllowedTotalDays", 0.0);
            be.PreSwarmProgress = beeData.GetDouble("preSwarmProgress", 0.0);
            be.SwarmsDisabled = beeData.GetBool("swarmsDisabled", false);

            // Frames are loaded only when the tree holds an inventory; otherwise the entity keeps
            // its starting inventory.
            if (beeData["inventory"] is ITreeAttribute invTree)
            {
                be.Inventory.FromTreeAttributes(invTree);
            }

            // Marks the entity dirty with a client redraw so the restored frames and population
            // show.
            be.MarkDirty(true);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);

            if (inSlot.Itemstack?.Attributes?.HasAttribute("beehiveData") != true) return;

            if (inSlot.Itemstack.Attributes["beehiveData"] is not ITreeAttribute tree) return;
            double population = tree.GetDouble("beePopulation", 0);
            double honey = tree.GetDouble("honeyProgress", 0);
            // Nothing extra is shown when both values are zero or missing, and in that case frames
            // are not listed either.
            if (population <= 0 && honey <= 0) return;

            dsc.AppendLine();
            dsc.AppendLine("Contains:");
            // F0 rounds the stored double, so 1234.6 bees print as 1235.
            if (population > 0) dsc.AppendLine($"  Bee Population: {population:F0}");
            // Honey progress is stored as a fraction; 0.35 prints as 35.0%.
            if (honey > 0) dsc.AppendLine($"  Honey Progress: {honey * 100:F1}%");

            // The tree is the one Inventory.ToTreeAttributes wrote in OnBlockBroken: a "slots" tree of stacks.
            if (tree["inventory"] is not ITreeAttribute invTree || invTree["slots"] is not ITreeAttribute slots) return;
            // Slot keys "0" to "7" are read, and a stack whose block or item cannot be resolved in
            // this world is skipped. The "filled" substring counts both filled and filled-feed
            // frames, so three frames of which one is filled and one filled-feed read "Frames: 3
            // (2 filled)".
            int frames = 0, filled = 0;
            for (int i = 0; i < 8; i++)
            {
                ItemStack frame = slots.GetItemstack(i.ToString());
                if (frame == null || !frame.ResolveBlockOrItem(world)) continue;
                frames++;
                if (frame.Collectible.Code.Path.Contains("filled")) filled++;
            }
            if (frames > 0) dsc.AppendLine($"  Frames: {frames} ({filled} filled)");
        }

        /// <summary>
        /// Returning 0 when either side carries hive data keeps each packed hive as its own stack,
        /// so two hives' bees, honey and frames are never combined into one stack; plain hives
        /// merge through the base rule.
        /// </summary>
        public override int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack, EnumMergePriority priority)
        {
            if (sinkStack?.Attributes?.HasAttribute("beehiveData") == true ||
                sourceStack?.Attributes?.HasAttribute("beehiveData") == true)
            {
                return 0;
            }
            return base.GetMergableQuantity(sinkStack, sourceStack, priority);
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            var be = world.BlockAccessor.GetBlockEntity(selection.Position) as BlockEntityReusableBeehive;
            if (be is null)
            {
                return base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
            }

            // -1 means the hive is closed or the cursor is not on a slot; both cases get the
            // outside-slot hints.
            var clickedSlot = GetClickedSlot(selection.HitPosition, be);
            if (clickedSlot == -1)
            {
                var openInteractions = new List<WorldInteraction>
                {
                    openCloseInteraction
                };

                // The skep hint appears only under the same population threshold that
                // OnBlockInteractStart requires before accepting a populated skep.
                if (be.BeePopulation < Config.Instance.BeehiveConsideredEmptyBelowPopulation)
                {
                    var populatedSkepCodes = new[]
                    {
                        "game:skep-reed-populated-east",
                        "game:skep-papyrus-populated-east"
                    };

                    // Skeps not present in the loaded world are left out, and the hint is dropped
                    // entirely when none resolve.
                    var skepStacks = new List<ItemStack>();
                    foreach (var skepCode in populatedSkepCodes)
                    {
                        var skepBlock = world.GetBlock(new AssetLocation(skepCode));
                        if (skepBlock is not null)
                        {
                            skepStacks.Add(new ItemStack(skepBlock, 1));
                        }
                    }

                    if (skepStacks.Count > 0)
                    {
                        openInteractions.Add(new WorldInteraction
                        {
                            ActionLangCode = "blockhelp-groundstorage-add",
                            MouseButton = EnumMouseButton.Right,
                            HotKeyCode = "ctrl",
                            Itemstacks = skepStacks.ToArray()
                        });
                    }
                }

                if (Config.Instance.EnableSwarms)
                {
                    // The wording follows the current flag, and the listed items are every wrench
                    // found by GetWrenchStacks.
                    openInteractions.Add(new WorldInteraction
                    {
                        ActionLangCode = be.SwarmsDisabled
                            ? "nornerex:blockhelp-beehive-enable-swarm"
                            : "nornerex:blockhelp-beehive-disable-swarm",
                        MouseButton = EnumMouseButton.Right,
                        Itemstacks = GetWrenchStacks(world)
                    });
                }

                // include base class interactions for tools/items
                openInteractions.AddRange(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
                return [.. openInteractions];
            }

            var emptyFrame = new ItemStack(world.GetBlock(beehiveFrameEmptyAsset), 1);
            var filledFrame = new ItemStack(world.GetBlock(beehiveFrameFilledAsset), 1);
            var filledFeedFrame = new ItemStack(world.GetBlock(beehiveFrameFilledFeedAsset), 1);
            // Filled counts both filled kinds by path; empty needs the exact empty-frame code.
            // Either count above zero shows the bulk-remove hint below.
            var filledFrameCount = be.Inventory.Count(x => IsFilledFrame(x.Itemstack));
            var emptyFrameCount = be.Inventory.Count(IsEmptyFrameSlot);

            var interactions = new List<WorldInteraction>();

            var clickedItem = be.Inventory[clickedSlot]?.Itemstack?.Block?.Code;
            // An empty slot offers all three frame kinds; an occupied slot offers taking only when
            // it holds one of those kinds, so other contents get no take hint.
            if (be.Inventory[clickedSlot].Empty)
            {
                interactions.Add(new WorldInteraction
                {
                    ActionLangCode = "blockhelp-groundstorage-add",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = [emptyFrame, filledFrame, filledFeedFrame]
                });
            }
            else if (clickedItem == beehiveFrameEmptyAsset || IsFilledFrame(clickedItem))
            {
                interactions.Add(new WorldInteraction
                {
                    ActionLangCode = "blockhelp-toolrack-take",
                    MouseButton = EnumMouseButton.Right
                });
            }

            if (filledFrameCount > 0 || emptyFrameCount > 0)
            {
                interactions.Add(new WorldInteraction
                {
                    ActionLangCode = "blockhelp-groundstorage-removebulk",
                    HotKeyCode = "ctrl",
                    MouseButton = EnumMouseButton.Right
                });
            }

            // The Ctrl+Shift fill hint is shown on every slot, matching PutInAllSlots, which works
            // on every empty slot at once.
            interactions.Add(new WorldInteraction
            {
                ActionLangCode = "heldhelp-fill",
                MouseButton = EnumMouseButton.Right,
                HotKeyCodes = ["ctrl", "shift"]
            });

            interactions.AddRange(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
            return [.. interactions];
        }

        public override void OnJsonTesselation(ref MeshData sourceMesh, ref int[] lightRgbsByCorner, BlockPos pos, Block[] chunkExtBlocks, int extIndex3d)
        {
            // Before the meshes are cached, or without a block entity, the json mesh is kept
            // unchanged.
            if (api?.World is null || closedMesh is null || openMesh is null)
            {
                return;
            }

            var be = api.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityReusableBeehive;
            if (be is null)
            {
                return;
            }

            // A clone is taken because frame meshes are appended to sourceMesh below; appending to
            // the cached mesh itself would keep frames from earlier redraws.
            sourceMesh = be.IsOpen ? openMesh.Clone() : closedMesh.Clone();

            // A closed hive shows no frames.
            if (!be.IsOpen)
            {
                return;
            }

            var rotY = GetRotationY();

            for (var i = 0; i < 8; i++)
            {
                // Only slots holding a block stack are drawn, each from the frame block's own
                // tesselated mesh.
                if (!be.Inventory[i].Empty && be.Inventory[i].Itemstack?.Block is Block frameBlock)
                {
                    ((api as ICoreClientAPI)!).Tesselator.TesselateBlock(frameBlock, out var frameMesh);

                    var midX = (2f + i * 1.5f + 0.75f) / 16f;  // world X of slot center
                    // The frame is stood on edge by a quarter turn about Z around the block
                    // centre, then moved over its slot: x by midX - 1 + 1/32 and y by 2/16. For
                    // slot 0, midX is 2.75/16 = 0.171875 and the x shift is -0.796875; each next
                    // slot shifts a further 1.5/16.
                    frameMesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0, 0, 1.5707964f);
                    frameMesh.Translate(midX - 1f + 0.03125f, 0.125f, 0f);

                    // Last, the frame is turned with the block's facing around the centre; south
                    // needs no turn.
                    if (rotY != 0)
                    {
                        frameMesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0, rotY, 0);
                    }

                    sourceMesh.AddMeshData(frameMesh);
                }
            }
        }

        /// <summary>
        /// An open hive returns the five wall boxes followed by the eight slot boxes, 13 in all; a
        /// closed hive, or one without an entity, returns the six closed boxes. Each call builds
        /// rotated copies, leaving the stored boxes in the unrotated layout.
        /// </summary>
        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            var rotY = GetRotationY();
            var be = blockAccessor.GetBlockEntity(pos) as BlockEntityReusableBeehive;

            if (be is not null && be.IsOpen)
            {
                var result = new Cuboidf[openSelectionBoxes.Length + slotBoxes.Length];
                for (var i = 0; i < openSelectionBoxes.Length; i++)
                {
                    result[i] = RotateBox(openSelectionBoxes[i], rotY);
                }

                for (var i = 0; i < slotBoxes.Length; i++)
                {
                    result[openSelectionBoxes.Length + i] = RotateBox(slotBoxes[i], rotY);
                }

                return result;
            }

            var closedResult = new Cuboidf[closedSelectionBoxes.Length];
            for (var i = 0; i < closedSelectionBoxes.Length; i++)
            {
                closedResult[i] = RotateBox(closedSelectionBoxes[i], rotY);
            }

            return closedResult;
        }

        private float GetRotationY()
        {
            // The variant's "side" picks the angle; a block without that variant is treated as
            // north.
            return GetRotationY(Variant?["side"] ?? "north");
        }

        private BlockFacing? GetFrontFacing()
        {
            // Maps the side to the face that stays open, always the opposite one: north gives
            // south, east gives west. An unknown side gives null, and OnLoaded then leaves every
            // face as it was.
            var side = Variant?["side"] ?? "north";
            return side switch
            {
                "north" => BlockFacing.SOUTH,
                "east" => BlockFacing.WEST,
                "south" => BlockFacing.NORTH,
                "west" => BlockFacing.EAST,
                _ => null
            };
        }

        private static float GetRotationY(string facing)
        {
            // Quarter-turn angles in radians: south 0, west π/2, north π, east 3π/2; an unknown
            // value falls back to 0.
            return facing switch
            {
                "north" => 3.1415927f,
                "east" => 4.712389f,
                "south" => 0f,
                "west" => 1.5707964f,
                _ => 0f
            };
        }

        /// <summary>
        /// Rotates the box's two X/Z corners about the block centre (0.5, 0.5) with the usual 2D
        /// rotation, then rebuilds the box from the min and max of the turned corners so X1 ≤ X2
        /// and Z1 ≤ Z2 still hold; Y is untouched. Example at π: slot 0 at x 2/16..3.5/16 turns to
        /// about 12.5/16..14/16, and z 2/16..14/16 stays 2/16..14/16.
        /// </summary>
        private static Cuboidf RotateBox(Cuboidf box, float rotateY)
        {
            // A zero angle still returns a copy, so every caller gets a box of its own.
            if (rotateY == 0) return box.Clone();

            var cx = 0.5f;
            var cz = 0.5f;

            var relX1 = box.X1 - cx;
            var relZ1 = box.Z1 - cz;
            var relX2 = box.X2 - cx;
            var relZ2 = box.Z2 - cz;

            var cosY = GameMath.Cos(rotateY);
            var sinY = GameMath.Sin(rotateY);

            var rx1 = relX1 * cosY - relZ1 * sinY + cx;
            var rz1 = relX1 * sinY + relZ1 * cosY + cz;
            var rx2 = relX2 * cosY - relZ2 * sinY + cx;
            var rz2 = relX2 * sinY + relZ2 * cosY + cz;

            return new Cuboidf(Math.Min(rx1, rx2), box.Y1, Math.Min(rz1, rz2), Math.Max(rx1, rx2), box.Y2, Math.Max(rz1, rz2));
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityReusableBeehive;
            if (be is null)
            {
                return base.OnBlockInteractStart(world, byPlayer, blockSel);
            }

            var shiftKey = byPlayer.Entity.Controls.ShiftKey;
            var ctrlKey = byPlayer.Entity.Controls.CtrlKey;
            var activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            var clickedSlot = GetClickedSlot(blockSel.HitPosition, be);

            // Ctrl with a populated skep on a hive below the empty threshold adds
            // InitialBeePopulation and uses up one skep. A closed hive always reports slot -1, so
            // this works open or closed. Any other case falls through, so Ctrl with a skep on a
            // well-populated open hive reaches the take-all branch below.
            if (clickedSlot == -1 && ctrlKey && !activeSlot.Empty)
            {
                if (activeSlot.Itemstack?.Block?.Code?.Path?.Contains("skep") == true)
                {
                    if (activeSlot.Itemstack?.Block?.Code?.Path?.Contains("populated") == true &&
                        be.BeePopulation < Config.Instance.BeehiveConsideredEmptyBelowPopulation)
                    {
                        be.BeePopulation += Config.Instance.InitialBeePopulation;
                        be.MarkDirty(true);
                        activeSlot.TakeOut(1);
                        activeSlot.MarkDirty();
                        return true;
                    }
                }
            }

            // Right-click outside the frame slots with a wrench and no modifier keys: toggle swarms
            if (clickedSlot == -1 && !ctrlKey && !shiftKey && Config.Instance.EnableSwarms &&
                activeSlot.Itemstack?.Item?.Code?.Path?.StartsWith("wrench") == true)
            {
                // Only the server flips the flag, but both sides return true so the click does not
                // go on to open or close the hive.
                if (world.Side == EnumAppSide.Server)
                {
                    be.SwarmsDisabled = !be.SwarmsDisabled;
                    be.MarkDirty(true);
                }
                return true;
            }

            // The first remaining click on a closed hive only opens it, whatever keys are held,
            // and marks the block dirty so the open mesh and slot boxes take over.
            if (!be.IsOpen)
            {
                be.IsOpen = true;
                be.MarkDirty(true);
                world.BlockAccessor.MarkBlockDirty(blockSel.Position);
                world.PlaySoundAt(new AssetLocation("game:sounds/block/door"), blockSel.Position.X, blockSel.Position.Y, blockSel.Position.Z, byPlayer, true, 32, 1f);
                return true;
            }

            // Once open, Ctrl+Shift fills and Ctrl alone empties, wherever the cursor is, before
            // any slot check.
            if (ctrlKey && shiftKey)
            {
                return PutInAllSlots(world, byPlayer, be);
            }

            if (ctrlKey)
            {
                return TakeOutAllSlots(world, byPlayer, be);
            }

            // Shift on a slot only inserts; it never takes out.
            if (shiftKey && clickedSlot >= 0)
            {
                return PutInSlot(world, byPlayer, be, clickedSlot);
            }

            // A plain click inserts a held frame only into an empty slot and otherwise takes out
            // whatever the slot holds; an empty slot with no frame in hand falls to the base
            // handler.
            if (clickedSlot >= 0)
            {
                if (be.Inventory[clickedSlot].Empty && !activeSlot.Empty && activeSlot.Itemstack is not null && IsFrame(activeSlot.Itemstack))
                {
                    return PutInSlot(world, byPlayer, be, clickedSlot);
                }

                if (!be.Inventory[clickedSlot].Empty)
                {
                    return TakeOutSlot(world, byPlayer, be, clickedSlot);
                }
            }
            else
            {
                // A plain or Shift click outside the slots closes the hive, with the same sound as
                // opening.
                be.IsOpen = false;
                be.MarkDirty(true);
                world.BlockAccessor.MarkBlockDirty(blockSel.Position);
                world.PlaySoundAt(new AssetLocation("game:sounds/block/door"), blockSel.Position.X, blockSel.Position.Y, blockSel.Position.Z, byPlayer, true, 32, 1f);
                return true;
            }

            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        /// <summary>
        /// Checks slots 0 to 7 in order and returns the first whose rotated box contains the hit,
        /// or -1 when the hive is closed or no box contains it. Interaction, hints and selection
        /// colour all rely on it.
        /// </summary>
        private int GetClickedSlot(Vec3d hitPosition, BlockEntityReusableBeehive be)
        {
            if (!be.IsOpen)
            {
                return -1;
            }

            var rotY = GetRotationY();

            for (var i = 0; i < 8; i++)
            {
                // The hit position is block-local. Each slot box is rotated by rotY, as for the
                // selection boxes, before testing containment.
                if (RotateBox(slotBoxes[i], rotY).Contains(hitPosition.X, hitPosition.Y, hitPosition.Z))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Turns on partial selection, so the boxes from GetSelectionBoxes are picked one by one
        /// instead of as a single outline.
        /// </summary>
        public override bool DoParticalSelection(IWorldAccessor world, BlockPos pos) => true;

        public override Vec4f GetSelectionColor(ICoreClientAPI capi, BlockPos pos)
        {
            // The outline is tinted only when the player's current selection is this block, the
            // hive is open and the aimed slot holds a filled or filled-feed frame; every other
            // case keeps the base colour. The alpha always comes from the base colour.
            var baseColor = base.GetSelectionColor(capi, pos);

            var selection = capi.World.Player.CurrentBlockSelection;
            if (selection is null || !selection.Position.Equals(pos))
            {
                return baseColor;
            }

            if (capi.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityReusableBeehive be || !be.IsOpen)
            {
                return baseColor;
            }

            var slotIndex = GetClickedSlot(selection.HitPosition, be);
            if (slotIndex < 0 || slotIndex >= 8 || be.Inventory[slotIndex].Empty || !IsFilledFrame(be.Inventory[slotIndex].Itemstack))
            {
                return baseColor;
            }

            // Filled-feed frame: darker red; standard filled frame: darker orange
            if (IsFilledFeedFrame(be.Inventory[slotIndex].Itemstack))
                return new Vec4f(0.26666668f, 0.06666667f, 0f, baseColor.A);

            return new Vec4f(0.2f, 0.1f, 0f, baseColor.A);
        }

        private static bool IsFrame(ItemStack? stack)
        {
            // Substring test, so every block path containing "beehiveframe" counts, empty and
            // filled alike, in any domain.
            return stack?.Block?.Code?.Path?.Contains("beehiveframe") == true;
        }

        private static ItemStack[] GetWrenchStacks(IWorldAccessor world)
        {
            // Collects one stack of every loaded item matching game:wrench-* for the swarm hint;
            // the click itself accepts any item whose path starts with "wrench".
            var wrenchWildcard = new AssetLocation("game:wrench-*");
            return world.Items
                .Where(item => item?.Code is not null && WildcardUtil.Match(wrenchWildcard, item.Code))
                .Select(item => new ItemStack(item, 1))
                .ToArray();
        }

        private static bool IsFilledFrame(ItemStack? stack)
        {
            // Exact path match for the two filled kinds, ignoring the domain; empty frames and
            // other blocks give false.
            var path = stack?.Block?.Code?.Path;
            return path == "beehiveframe-filled" || path == "beehiveframe-filled-feed";
        }

        private static bool IsFilledFeedFrame(ItemStack? stack) =>
            stack?.Block?.Code?.Path == "beehiveframe-filled-feed";

        private static bool IsFilledFrame(AssetLocation? code)
        {
            // Same test as the stack overload, for callers that hold only the block code.
            var path = code?.Path;
            return path == "beehiveframe-filled" || path == "beehiveframe-filled-feed";
        }

        private static bool PutInSlot(IWorldAccessor world, IPlayer byPlayer, BlockEntityReusableBeehive be, int slot)
        {
            // Moves one frame from the active hotbar slot into an empty hive slot. It returns
            // false, with no sound or dirty mark, when the hand holds no frame, the slot is taken
            // or nothing moved.
            var activeSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (activeSlot.Empty || !IsFrame(activeSlot.Itemstack))
            {
                return false;
            }

            if (!be.Inventory[slot].Empty)
            {
                return false;
            }

            var moved = activeSlot.TryPutInto(world, be.Inventory[slot], 1);
            if (moved <= 0)
            {
                return false;
            }

            be.MarkDirty(true);
            world.PlaySoundAt(new AssetLocation("game:sounds/player/build"), be.Pos.X, be.Pos.Y, be.Pos.Z, byPlayer, true, 32, 1f);
            return true;
        }

        private static bool TakeOutSlot(IWorldAccessor world, IPlayer byPlayer, BlockEntityReusableBeehive be, int slot)
        {
            if (be.Inventory[slot].Empty)
            {
                return false;
            }

            // Moves one item from the hive slot into the active hotbar slot; when that slot cannot
            // take it, nothing moves and false is returned.
            var moved = be.Inventory[slot].TryPutInto(world, byPlayer.InventoryManager.ActiveHotbarSlot, 1);
            if (moved <= 0)
            {
                return false;
            }

            be.MarkDirty(true);
            world.PlaySoundAt(new AssetLocation("game:sounds/player/build"), be.Pos.X, be.Pos.Y, be.Pos.Z, byPlayer, true, 32, 1f);
            return true;
        }

        private static bool PutInAllSlots(IWorldAccessor world, IPlayer byPlayer, BlockEntityReusableBeehive be)
        {
            // For each empty hive slot, searches the player's opened inventories, flattened in
            // order, for the first slot holding a frame whose path contains "empty", and moves one
            // frame from it. The search repeats per slot, so a stack of five empty frames fills
            // five slots. Only empty frames go in this way, and the sound plays once for the
            // batch.
            bool anyChanges = false;
            for (int i = 0; i < 8; i++)
            {
                if (be.Inventory[i].Empty)
                {
                    var inv = byPlayer.InventoryManager.OpenedInventories
                        .SelectMany(inventory => inventory)
                        .Where(x => x is not null && !x.Empty && IsFrame(x.Itemstack) && x.Itemstack?.Block?.Code?.Path?.Contains("empty") == true)
                        .FirstOrDefault();

                    if (inv is not null)
                    {
                        // move one empty frame into the hive
                        inv.TryPutInto(world, be.Inventory[i], 1);
                        anyChanges = true;
                    }
                }
            }
            if (anyChanges)
            {
                be.MarkDirty(true);
                world.PlaySoundAt(new AssetLocation("game:sounds/player/build"), be.Pos.X, be.Pos.Y, be.Pos.Z, byPlayer, true, 32, 1f);
            }
            return anyChanges;
        }

        private static bool TakeOutAllSlots(IWorldAccessor world, IPlayer byPlayer, BlockEntityReusableBeehive be)
        {
            // Takes whole stacks, giving each to the player or dropping it at the block centre
            // when it does not fit, then clears the slot.
            bool anyTaken = false;

            // If the beehive has any filled frames, only those are taken out; otherwise any filled feed frames
            bool hasFilledFrames = false;
            bool hasFilledFeedFrames = false;
            // The scan stops at the first plain filled frame; a feed frame seen earlier still sets
            // its flag, but the second skip rule below ignores it once filled frames are known.
            for (int j = 0; j < 8; j++)
            {
                var itemInSlot = be.Inventory[j];
                if ( itemInSlot != null && !itemInSlot.Empty && itemInSlot.Itemstack != null && itemInSlot.Itemstack.Block?.Code?.Path == "beehiveframe-filled")
                {
                    hasFilledFrames = true;
                    break;
                }
                else if ( itemInSlot != null && !itemInSlot.Empty && itemInSlot.Itemstack != null &&itemInSlot.Itemstack.Block?.Code?.Path == "beehiveframe-filled-feed")
                {
                    hasFilledFeedFrames = true;
                }
            }

            // Trace: filled, feed and empty frames give only the filled one; feed and empty give
            // only the feed one; only empty frames give all of them.
            for (int k = 0; k < 8; k++)
            {
                var itemInSlot = be.Inventory[k];
                if ( itemInSlot != null && !itemInSlot.Empty)
                {
                    bool isFilledFrame = itemInSlot.Itemstack?.Block?.Code?.Path == "beehiveframe-filled";
                    bool isFilledFeedFrame = IsFilledFeedFrame(be.Inventory[k].Itemstack);
                    if (hasFilledFrames && !isFilledFrame) continue;
                    if (hasFilledFeedFrames && !hasFilledFrames && !isFilledFeedFrame) continue;

                    if (!byPlayer.InventoryManager.TryGiveItemstack(itemInSlot.Itemstack, false))
                    {
                        world.SpawnItemEntity(be.Inventory[k].Itemstack, be.Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    }
                    be.Inventory[k].Itemstack = null;
                    anyTaken = true;
                }
            }

            if (anyTaken)
            {
                be.MarkDirty(true);
                world.PlaySoundAt(new AssetLocation("game:sounds/player/build"), be.Pos.X, be.Pos.Y, be.Pos.Z, byPlayer, true, 32, 1f);
            }

            return anyTaken;
        }

        /// <summary>
        /// An instance member because it compares against the full empty-frame code, domain
        /// included; a null slot or stack gives false.
        /// </summary>
        bool IsEmptyFrameSlot(ItemSlot x) => x?.Itemstack?.Block?.Code.Equals(beehiveFrameEmptyAsset) == true;
    }
}
