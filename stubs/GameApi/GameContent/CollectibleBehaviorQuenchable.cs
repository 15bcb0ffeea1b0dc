// Stand-in for the host game's API, written from the parts' calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>A metal item that gains power and duration when quenched or tempered, kept in its attributes.</summary>
    public class CollectibleBehaviorQuenchable : CollectibleBehavior
    {
        public CollectibleBehaviorQuenchable(CollectibleObject collObj) : base(collObj) { }

        public float GetPowerValue(IWorldAccessor world, ItemStack itemstack) => itemstack.Attributes.GetFloat("quenchPower");
        public void SetPowerValue(IWorldAccessor world, ItemStack itemstack, float value) => itemstack.Attributes.SetFloat("quenchPower", value);
        public float GetDurationBonus(IWorldAccessor world, ItemStack itemstack) => itemstack.Attributes.GetFloat("quenchDuration");
        public void SetDurationBonus(IWorldAccessor world, ItemStack itemstack, float value) => itemstack.Attributes.SetFloat("quenchDuration", value);

        /// <summary>Called each tick while a hot item in a slot is cooled by water.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IsGettingCooled(IWorldAccessor world, ItemSlot slot, Vec3d pos, float dt, float temperature)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void applyQuenchedStats(IWorldAccessor world, ItemStack itemstack)
        {
            SetPowerValue(world, itemstack, GetPowerValue(world, itemstack) + 0.1f);
            SetDurationBonus(world, itemstack, GetDurationBonus(world, itemstack) + 0.1f);
            itemstack.Attributes.SetInt("quenchIteration", itemstack.Attributes.GetInt("quenchIteration") + 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void applyTemperedStats(IWorldAccessor world, ItemStack itemstack)
        {
            SetDurationBonus(world, itemstack, GetDurationBonus(world, itemstack) + 0.1f);
            itemstack.Attributes.SetInt("temperIteration", itemstack.Attributes.GetInt("temperIteration") + 1);
        }
    }
}
