// Stand-in for the host game's API, written from the parts' calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    /// <summary>The player's hunger; its saturation falls each tick by the blended "hungerrate".</summary>
    public class EntityBehaviorHunger : EntityBehavior
    {
        public float Saturation = 1500f;

        public EntityBehaviorHunger(Entity entity) : base(entity) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnGameTick(float deltaTime)
        {
            Saturation = Math.Max(0, Saturation - deltaTime * entity.Stats.GetBlended("hungerrate"));
        }
    }
}
