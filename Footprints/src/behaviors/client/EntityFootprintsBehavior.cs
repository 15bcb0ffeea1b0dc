/*
 * Emits footprints for non-player creatures on the client. Initialize reads a per-entity step
 * distance and texture from the behavior attributes and, on the client only, listens for a
 * server-synced moving flag. OnAnimationChange then adds the behavior to FootprintTickManager or
 * removes it. While registered, GlobalStepTick compares horizontal speed and the distance covered
 * since the last print against a randomized interval, and SpawnFootprint places prints on
 * alternating sides. Despawn and death both unregister the behavior.
 */
using System;
using System.Linq;
using static Core;
using Footprints.src.behaviors.server;
using Footprints.src.managers;
using Footprints.src.managers.rendering;
using Footprints.src.utils;
using components.Footprints;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
namespace Footprints.src.behaviors.client
{
public class EntityFootprintsBehavior : EntityBehavior, IDisposable
{
    // Tag set of rust creatures, excluded from footprinting unless toggled.
    private static TagSetFast rustCreatureTag;
    /// <summary>
    /// Shared by all instances, so the tag set is built once, by whichever entity initializes
    /// first.
    /// </summary>
    private static bool isTagCached = false;

    // static random used by globalticker
    private static readonly Random Ran = new Random();

    // How far (meters) we offset each foot to left/right
    const float StepOffset = 0.15f;

    /// <summary>
    /// Base spacing between prints in meters; Initialize overwrites it from attributes, defaulting
    /// to 1.5 there.
    /// </summary>
    private float stepDistance = 1f;

    /// <summary>
    /// Position of the last print that was actually placed; the distance from it decides when the
    /// next print is due.
    /// </summary>
    private Vec3d lastStepPos = new();
    private Vec3d lastTickPos = new();
    /// <summary>
    /// Side for the next print, flipped only after the renderer accepts a print, so a rejected
    /// print retries the same foot.
    /// </summary>
    private bool leftNext;
    /// <summary>
    /// Horizontal speed band: below MinSpeed no print is made, and speeds map linearly onto 0..1
    /// across the band, clamped at MaxSpeed.
    /// </summary>
    const float MinSpeed = 0.001f;
    const float MaxSpeed = 0.015f;

    EPrintTexture texture;
    public EntityFootprintsBehavior(Entity entity) : base(entity)
    {
    }
    public override string PropertyName()
    {
        return "footprints";
    }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);

        if (!isTagCached)
        {
            // Populate rustCreatureTag from string tag "rust-creature"
            this.entity.Api.EntityTagRegistry.TryCreateTagSetAndLogIssues(
                out rustCreatureTag, 
                ["rust-creature"
                ]);
            isTagCached = true;
        }

        stepDistance = attributes["attributes"]["stepDistance"].AsFloat(1.5f);

        // Parsing ignores case; a name that matches no member selects EPrintTexture.fallback.
        if (!Enum.TryParse(attributes["attributes"]["texture"].AsString("").ToLower(), true, out texture))
            texture = EPrintTexture.fallback;

        if (this.entity.Api is ICoreClientAPI)
        {
            this.entity.WatchedAttributes.RegisterModifiedListener(
                EntityFootprintsBehaviorSync.WA_isMoving,
                OnAnimationChange);
        }
    }

    /// <summary>
    /// Runs whenever the moving flag changes: starting to move registers this behavior for ticking,
    /// and stopping unregisters it.
    /// </summary>
    private void OnAnimationChange()
    {
        if (!ConfigClient.FootprintEffect)
            return;

        // A positive generation counts as domesticated here.
        if (entity.WatchedAttributes.GetInt("generation", 0) > 0 && !ConfigClient.ToggleDomesticated)
            return; // domesticated animals don't gen footprints

        // Check if we should register this animal based on movement state
        bool isCurrentlyMoving = entity.WatchedAttributes.GetBool(EntityFootprintsBehaviorSync.WA_isMoving, false);
        if (isCurrentlyMoving)
        {
            if (ConfigClient.ToggleAnimalsWhitelist)
            {
                bool isAnimal = false;
                // Prefix match against the full entity code: the first whitelist entry the code
                // starts with admits it, and no match leaves it unregistered.
                foreach (var animalName in ConfigClient.AnimalsWhitelist.ToList())
                {
                    isAnimal = entity.Code.ToString().StartsWithFast(animalName);
                    if (isAnimal)
                        break;
                }
                if (!isAnimal)
                    return;
            }
            FootprintTickManager.Register(this);
        }
        else
        {
            FootprintTickManager.Unregister(this);
        }
    }

    /// <summary>
    /// Returns whether the renderer accepted the print, judged by a non-null result. Speed is
    /// normalized as in GlobalStepTick, e.g. 0.008 gives (0.008 - 0.001) / 0.014 = 0.5.
    /// </summary>
    private bool SpawnFootprint(float speed)
    {
        // Normalize speed within your MinSpeed -> MaxSpeed range
        float normalizedSpeed = GameMath.Clamp((speed - MinSpeed) / (MaxSpeed - MinSpeed), 0f, 1f);

        Vec3d basePos = entity.Pos.XYZ.Clone();
        float yaw = entity.Pos.Yaw;
        // Grounding takes yaw in radians, while the renderer receives it in degrees.
        float yawDeg = yaw * GameMath.RAD2DEG;

        int initTextureIndex = UVCoordStorage.GetInitTextureIndex(texture, ConfigClient.LowResolution);

        Vec3f grounded = Footprint.GetGroundedPos(basePos, yaw, StepOffset, leftNext, texture, initTextureIndex);

        bool added = null != renderer.AddFootprint(entity, grounded, yawDeg, false, leftNext, normalizedSpeed, texture, initTextureIndex);
        if (added) leftNext = !leftNext;

        return added;
    }

    public void GlobalStepTick(float dt)
    {
        if (!ConfigClient.FootprintEffect || !ConfigClient.ToggleAnimals || entity is null || !entity.Alive)
            return;

        // If rust creature, skip, unless toggled
        if (!ConfigClient.ToggleLoreMonster && rustCreatureTag.IsFullyContainedIn(ref entity.Tags))
        {
            return;
        }

        var newPos = entity.Pos.XYZ;

        lastTickPos.Set(newPos);

        var motion = entity.Pos.Motion;
        // Only horizontal motion counts, so vertical movement alone never produces prints.
        float speed = (float)Math.Sqrt(motion.X * motion.X + motion.Z * motion.Z);
        if (speed < MinSpeed)
            return;

        // Interval = MinimalStepDistance + stepDistance × random 0.3..1.8 × a speed factor of
        // 0.6..2. Example: stepDistance 1.5, a random factor of 1.0 and a normalized speed of 0.5
        // give 1.5 × 1.0 × 1.3 = 1.95 m on top of the minimum.
        float distanceRand = GameMath.Lerp(0.3f, 1.8f, (float)Ran.NextDouble());
        float interval = ConfigClient.MinimalStepDistance + (this.stepDistance * distanceRand) * GameMath.Lerp(
            0.6f,
            2f,
            GameMath.Clamp((speed - MinSpeed) / (MaxSpeed - MinSpeed), 0f, 1f)
        );
        var currentDistance = newPos.DistanceTo(lastStepPos);

        // lastStepPos advances only when a print was placed, so a rejected print is tried again on
        // later ticks.
        if (currentDistance >= interval && SpawnFootprint(speed))
        {
            lastStepPos.Set(newPos);
        }
    }


    /// <summary>
    /// Despawn and death both unregister, so the manager stops ticking an entity that is gone.
    /// </summary>
    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        base.OnEntityDespawn(despawn);
        Dispose();
    }
    public override void OnEntityDeath(DamageSource damageSourceForDeath)
    {
        base.OnEntityDeath(damageSourceForDeath);
        Dispose(); // unregister
    }

    public void Dispose()
    {
        FootprintTickManager.Unregister(this);
    }
}


}
