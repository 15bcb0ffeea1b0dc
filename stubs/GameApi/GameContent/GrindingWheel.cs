// Stand-in for the host game's API, written from the parts' calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    /// <summary>A buff on a stack: a stat raised by Value for a number of uses.</summary>
    public class AppliedCollectibleBuff
    {
        public string Code;
        public string StatCode { get; set; }
        public float Value;
        public int RemainingUses;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString() => $"{Code}: {StatCode} +{Value:0.###} ({RemainingUses} uses)";
    }

    public class CollectibleBehaviorSharpenable : CollectibleBehavior
    {
        public CollectibleBehaviorSharpenable(CollectibleObject collObj) : base(collObj) { }
    }

    /// <summary>Keeps a stack's buffs in its attributes, one sub-tree each under "buffs".</summary>
    public class CollectibleBehaviorBuffable : CollectibleBehavior
    {
        public CollectibleBehaviorBuffable(CollectibleObject collObj) : base(collObj) { }

        /// <summary>Adds the buff, replacing one of the same code.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddBuff(ItemStack stack, AppliedCollectibleBuff buff)
        {
            var tree = stack.Attributes.GetOrAddTreeAttribute("buffs").GetOrAddTreeAttribute(buff.Code);
            tree.SetString("stat", buff.StatCode);
            tree.SetFloat("value", buff.Value);
            tree.SetInt("uses", buff.RemainingUses);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<AppliedCollectibleBuff> GetItemBuffs(ItemStack stack)
        {
            var list = new List<AppliedCollectibleBuff>();
            var buffs = stack.Attributes.GetTreeAttribute("buffs");
            foreach (string code in buffs?.Keys ?? Enumerable.Empty<string>())
            {
                var tree = buffs.GetTreeAttribute(code);
                list.Add(new AppliedCollectibleBuff { Code = code, StatCode = tree.GetString("stat"), Value = tree.GetFloat("value"), RemainingUses = tree.GetInt("uses") });
            }
            return list;
        }
    }

    public class BlockGrindingWheel : Block
    {
        /// <summary>Grinding starts from a crouched right-click; standing, the wheel only takes the click.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (!byPlayer.Entity.Controls.Sneak) return true;
            return GetBlockEntity<BlockEntityGrindingWheel>(blockSel)?.OnInteractStart(byPlayer, blockSel) ?? false;
        }

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
            GetBlockEntity<BlockEntityGrindingWheel>(blockSel)?.OnInteractStep(secondsUsed, byPlayer) ?? false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason) => true;
    }

    /// <summary>The wheel: while a player grinds, each step wears the held tool and raises its sharpness up to a cap.</summary>
    public class BlockEntityGrindingWheel : BlockEntity
    {
        public IPlayer GrindingPlayer;

        public bool OnInteractStart(IPlayer byPlayer, BlockSelection blockSel)
        {
            if (!canBuff(byPlayer.InventoryManager.ActiveHotbarSlot)) return false;
            GrindingPlayer = byPlayer;
            return true;
        }

        public bool OnInteractStep(float secondsUsed, IPlayer byPlayer) => GrindingPlayer == byPlayer && checkIsGrinding(byPlayer);

        public void OnInteractStop(float secondsUsed, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (GrindingPlayer == byPlayer) GrindingPlayer = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool canBuff(ItemSlot slot) => slot.Itemstack?.Collectible.HasBehavior<CollectibleBehaviorSharpenable>() == true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool checkIsGrinding(IPlayer byPlayer)
        {
            ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            ItemStack stack = slot.Itemstack;
            if (stack == null || !stack.Collectible.HasBehavior<CollectibleBehaviorSharpenable>(false)) return false;
            stack.Collectible.DamageItem(Api.World, byPlayer.Entity, slot, 1, true);
            double multiplier = Math.Min(1.099, stack.Attributes.GetDouble("sharpenedMultiplier", 1) + 0.01);
            stack.Attributes.SetDouble("sharpenedMultiplier", multiplier);
            if (multiplier >= 1.099)
            {
                CollectibleBehaviorBuffable.AddBuff(stack, new AppliedCollectibleBuff { Code = "sharpened", Value = (float)(multiplier - 1) });
            }
            return true;
        }
    }
}
