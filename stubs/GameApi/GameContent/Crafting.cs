// Stand-in for the host game's API, written from the parts' calls: the crafting, cooking, fishing and lore classes
// that parts patch. Each does what its name says only as far as a patch's result depends on it.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>Flint knapped on the ground: once no voxel is left to remove, the work is done and the surface goes.</summary>
    public class BlockEntityKnappingSurface : BlockEntity
    {
        private int selectedRecipeId;
        public int VoxelsLeft;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckIfFinished(IPlayer byPlayer)
        {
            if (VoxelsLeft > 0) return;
            selectedRecipeId = -1;
            Api.World.BlockAccessor.SetBlock(0, Pos);
        }
    }

    /// <summary>Clay formed layer by layer: once no voxel is left to add, the work is done.</summary>
    public class BlockEntityClayForm : BlockEntity
    {
        private int selectedRecipeId;
        public int VoxelsLeft;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckIfFinished(IPlayer byPlayer, int layer)
        {
            if (VoxelsLeft > 0) return;
            selectedRecipeId = -1;
            Api.World.BlockAccessor.SetBlock(0, Pos);
        }
    }

    public class SmithingRecipe
    {
        public JsonItemStack Output;
    }

    /// <summary>A work item on the anvil: once no voxel is left to hammer, the recipe is done and cleared.</summary>
    public class BlockEntityAnvil : BlockEntity
    {
        public SmithingRecipe SelectedRecipe;
        public int SelectedRecipeId = -1;
        public int VoxelsLeft;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckIfFinished(IPlayer byPlayer)
        {
            if (SelectedRecipe == null || VoxelsLeft > 0) return;
            byPlayer.InventoryManager.TryGiveItemstack(SelectedRecipe.Output.ResolvedItemStack.Clone(), true);
            SelectedRecipe = null;
            SelectedRecipeId = -1;
        }
    }

    public class BlockAnvilPart : Block
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
    }

    /// <summary>One or two ingot molds: taking gives the player the hardened ingot on the side hit.</summary>
    public class BlockEntityIngotMold : BlockEntity
    {
        public ItemStack ContentsLeft, ContentsRight;
        public int QuantityMolds = 1;
        /// <summary>Whether each half's metal has set; liquid metal is not taken.</summary>
        public bool IsHardenedLeft = true, IsHardenedRight = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryTakeIngot(IPlayer byPlayer, Vec3d hitPosition)
        {
            bool left = ContentsLeft != null && (hitPosition.X < 0.5 || QuantityMolds == 1);
            ItemStack stack = left ? ContentsLeft : ContentsRight;
            if (stack == null || !(left ? IsHardenedLeft : IsHardenedRight) || !byPlayer.InventoryManager.TryGiveItemstack(stack, true)) return false;
            if (left) ContentsLeft = null; else ContentsRight = null;
            return true;
        }
    }

    /// <summary>A tool mold: once full and hardened, taking gives the player its contents.</summary>
    public class BlockEntityToolMold : BlockEntity
    {
        private int requiredUnits = 100;
        public ItemStack MetalContent;
        public int FillLevel;
        public bool IsHardened;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryTakeContents(IPlayer byPlayer)
        {
            if (MetalContent == null || FillLevel < requiredUnits || !IsHardened) return false;
            byPlayer.InventoryManager.TryGiveItemstack(MetalContent, true);
            MetalContent = null;
            FillLevel = 0;
            return true;
        }
    }

    public class InventoryOven : InventoryGeneric
    {
        public InventoryOven(int quantitySlots) : base(quantitySlots, "oven", null) { }
    }

    /// <summary>A clay oven: its bakeable slots, then the fuel slot; taking gives the player the top baked stack.</summary>
    public class BlockEntityOven : BlockEntity
    {
        public int bakeableCapacity = 4;
        private InventoryOven ovenInv = new(5);
        public ItemSlot FuelSlot => ovenInv[bakeableCapacity];
        public ItemSlot this[int slot] => ovenInv[slot];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryTake(IPlayer byPlayer)
        {
            for (int i = bakeableCapacity; i >= 0; i--)
            {
                if (i == bakeableCapacity && FuelSlot.Itemstack?.Collectible.Attributes?.IsTrue("isClayOvenFuel") == true) continue;
                if (ovenInv[i].Empty) continue;
                byPlayer.InventoryManager.TryGiveItemstack(ovenInv[i].TakeOutWhole(), true);
                return true;
            }
            return false;
        }
    }

    /// <summary>A broken translocator: repairing it once makes it whole.</summary>
    public class BlockEntityStaticTranslocator : BlockEntity
    {
        public bool FullyRepaired;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DoRepair(IPlayer byPlayer)
        {
            if (FullyRepaired) return false;
            FullyRepaired = true;
            return true;
        }
    }

    public class ItemAxe : Item
    {
        /// <summary>The logs standing on and above pos, found upward.</summary>
        public Stack<BlockPos> FindTree(IWorldAccessor world, BlockPos startPos, out int resistance, out int woodTier)
        {
            resistance = woodTier = 0;
            var logs = new Stack<BlockPos>();
            for (BlockPos pos = startPos.Copy(); world.BlockAccessor.GetBlock(pos).Code?.Path.StartsWith("log") == true; pos = pos.UpCopy()) logs.Push(pos);
            return logs;
        }

        /// <summary>The block breaks, and with it the tree above it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            foreach (BlockPos pos in FindTree(world, blockSel.Position, out _, out _)) world.BlockAccessor.BreakBlock(pos, (byEntity as EntityPlayer)?.Player);
            return base.OnBlockBrokenWith(world, byEntity, itemslot, blockSel, dropQuantityMultiplier);
        }
    }

    public enum EnumBobberState { Idle, WaitForFish, WaitForFishCaught }

    public class EntityFish : EntityAgent { }

    /// <summary>A fishing bobber: a fish on the hook is caught by the catcher's pull.</summary>
    public class EntityBobber : Entity
    {
        private EntityFish caughtFish;
        private EnumBobberState bobberState;

        public void Hook(EntityFish fish)
        {
            caughtFish = fish;
            bobberState = EnumBobberState.WaitForFishCaught;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryCatchFish(EntityAgent entityCatcher)
        {
            if (bobberState != EnumBobberState.WaitForFishCaught || caughtFish == null) return false;
            caughtFish.Die(EnumDespawnReason.PickedUp);
            caughtFish = null;
            bobberState = EnumBobberState.Idle;
            return true;
        }
    }

    public class EntityThrownStone : Entity, IProjectile
    {
        public ItemStack ProjectileStack { get; set; }
        public ItemStack WeaponStack { get; set; }
        public Entity FiredBy { get; set; }
    }

    /// <summary>An item squeezed by holding use: one is used up.</summary>
    public class CollectibleBehaviorSqueezable : CollectibleBehavior
    {
        public CollectibleBehaviorSqueezable(CollectibleObject collObj) : base(collObj) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
            if (secondsUsed < 1 || slot.Empty) return;
            slot.TakeOut(1);
            slot.MarkDirty();
        }
    }

    /// <summary>A bucket, bowl or pot: its contents are a stack kept in its own stack's attributes.</summary>
    public class BlockLiquidContainerBase : Block
    {
        /// <summary>The contents, resolved in this block's world.</summary>
        public ItemStack GetContent(ItemStack containerStack)
        {
            ItemStack content = containerStack?.Attributes.GetItemstack("contents");
            content?.ResolveBlockOrItem(api.World);
            return content;
        }
    }

    /// <summary>A talk with a trader or a lore character; actions it triggers go through Trigger.</summary>
    public class DialogueController
    {
        public EntityPlayer PlayerEntity;

        public DialogueController(EntityPlayer playerEntity) { PlayerEntity = playerEntity; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Trigger(Entity triggeringEntity, string value, JsonObject data) => 0;
    }

    /// <summary>One step of a dialogue; setVars sets the variables it names.</summary>
    public class DialogueComponent
    {
        private DialogueController controller;
        public Dictionary<string, string> SetVariables;
        public Dictionary<string, string> Variables { get; } = new();

        public DialogueComponent(DialogueController controller) { this.controller = controller; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setVars()
        {
            foreach (var (key, value) in SetVariables ?? new()) Variables[key] = value;
        }
    }
}
