/*
 * Raises or clears a watched boolean when the entity's horizontal speed crosses a small threshold,
 * so clients learn only the moving/still transitions.
 */
using System;
using Vintagestory.API.Common.Entities;

namespace Footprints.src.behaviors.server
{
    /// <summary>
    /// Server side: tells the clients whether the entity is moving, through a watched attribute.
    /// </summary>
    public class EntityFootprintsBehaviorSync : EntityBehavior
    {
        public const string Code = "footprintssync";
        public const string WA_isMoving = "footprints:isMoving";
        private const double MinSpeed = 0.001;

        public EntityFootprintsBehaviorSync(Entity entity) : base(entity)
        {
        }

        public override string PropertyName() => Code;

        public override void OnGameTick(float deltaTime)
        {
            var motion = entity.Pos.Motion;
            // Only X and Z count, so falling or jumping in place does not count as moving.
            bool moving = Math.Sqrt(motion.X * motion.X + motion.Z * motion.Z) >= MinSpeed;
            // Writing and marking dirty only on a change keeps the attribute from being resent
            // every tick.
            if (moving == entity.WatchedAttributes.GetBool(WA_isMoving)) return;
            entity.WatchedAttributes.SetBool(WA_isMoving, moving);
            entity.WatchedAttributes.MarkPathDirty(WA_isMoving);
        }
    }
}
