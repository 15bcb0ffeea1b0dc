using System.Numerics;
using NumericsVector = System.Numerics.Vector3;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RoamingBees.Particles;

/// <summary>
/// Shared visual particle renderer for all simulated bees.
/// </summary>
/// <remarks>
/// The Vintagestory particle manager is what enforces the practical render cap.
/// This renderer keeps all shared particle property data immutable after first use.
/// </remarks>
public static class BeeVisualParticleRenderer
{
    /// <summary>
    /// Divides the simulated body size to find the vertical center of the visual body.
    /// </summary>
    public static float BodyOffsetDivider { get; set; } = 32f;

    /// <summary>
    /// Scales how far forward the head is pushed from the simulated bee position.
    /// </summary>
    public static float HeadOffsetMultiplier { get; set; } = 1f;

    /// <summary>
    /// Scales how far backward the tail is pushed from the simulated bee position.
    /// </summary>
    public static float TailOffsetMultiplier { get; set; } = 1f;

    /// <summary>
    /// Scales the vertical placement of the head relative to the body center.
    /// </summary>
    public static float HeadVerticalOffsetMultiplier { get; set; } = 0.5f;

    /// <summary>
    /// Scales the vertical placement of the tail relative to the body center.
    /// </summary>
    public static float TailVerticalOffsetMultiplier { get; set; } = 0.5f;

    /// <summary>
    /// Base particle size for wing particles.
    /// </summary>
    public static float WingSize { get; set; } = 0.28f;

    /// <summary>
    /// Scales how far each wing sits left or right of the bee body.
    /// </summary>
    public static float WingHorizontalOffsetMultiplier { get; set; } = 1f;

    /// <summary>
    /// Forward wing offset while the flap phase is active.
    /// </summary>
    public static float WingForwardOffsetMultiplierWhenFlap { get; set; } = -2f;

    /// <summary>
    /// Forward wing offset while the flap phase is resting between beats.
    /// </summary>
    public static float WingForwardOffsetMultiplierWhenRest { get; set; } = -1f;

    /// <summary>
    /// Vertical wing offset while the flap phase is active.
    /// </summary>
    public static float WingVerticalOffsetMultiplierWhenFlap { get; set; } = 0f;

    /// <summary>
    /// Vertical wing offset while the flap phase is resting between beats.
    /// </summary>
    public static float WingVerticalOffsetMultiplierWhenRest { get; set; } = 1f;

    /// <summary>
    /// Per-particle random position range used to avoid flat-looking wings.
    /// </summary>
    public static Vec3d WingPosRandomness { get; set; } = new Vec3d(1, 0, 1) * 0.005;

    /// <summary>
    /// Base particle size for both eyes.
    /// </summary>
    public static float EyeSize { get; set; } = 0.18f;

    /// <summary>
    /// Scales how far forward the eyes sit from the simulated bee position.
    /// </summary>
    public static float EyeForwardOffsetMultiplier { get; set; } = 1.7f;

    /// <summary>
    /// Scales how far each eye sits left or right of the forward line.
    /// </summary>
    public static float EyeHorizontalOffsetMultiplier { get; set; } = 0.5f;

    /// <summary>
    /// Scales the vertical placement of the eyes relative to the body center.
    /// </summary>
    public static float EyeVerticalOffsetMultiplier { get; set; } = 0.6f;

    /// <summary>
    /// Base particle size for each antenna segment.
    /// </summary>
    public static float AntennaSize { get; set; } = 0.12f;

    /// <summary>
    /// Number of particle segments used for each antenna.
    /// </summary>
    public static int AntennaSegments { get; set; } = 5;

    /// <summary>
    /// Scales how far forward the antennae start from the simulated bee position.
    /// </summary>
    public static float AntennaForwardOffsetMultiplier { get; set; } = 1.5f;

    /// <summary>
    /// Scales how far apart the left and right antenna bases are.
    /// </summary>
    public static float AntennaHorizontalOffsetMultiplier { get; set; } = 0.35f;

    /// <summary>
    /// Scales the antenna base height relative to the body center.
    /// </summary>
    public static float AntennaVerticalStartMultiplier { get; set; } = 0.9f;

    /// <summary>
    /// Scales the vertical distance between antenna particle segments.
    /// </summary>
    public static float AntennaVerticalStepMultiplier { get; set; } = 0.3f;

    /// <summary>
    /// Selects which sideways vector SpawnWing uses; the two values give mirrored perpendiculars of
    /// the look direction.
    /// </summary>
    private enum WingSide
    {
        Left,
        Right,
    }

    /// <summary>
    /// Built once on first access and never mutated afterwards; every spawn clones it so
    /// per-particle edits cannot leak into the shared template.
    /// </summary>
    private static SimpleParticleProperties? _baseProperties;

    /// <summary>
    /// LifeLength of 0.02 keeps each particle alive for roughly one frame, so the bee must be
    /// respawned every frame and the old pose disappears almost at once.
    /// </summary>
    private static SimpleParticleProperties BaseProperties => _baseProperties ??= new()
    {
        MinPos = new Vec3d(),
        MinVelocity = new Vec3f(),
        MinSize = 0.5f,
        MaxSize = 0.5f,
        LifeLength = 0.02f,
        WithTerrainCollision = false,
        ParticleModel = EnumParticleModel.Quad,
        MinQuantity = 1f,
        AddQuantity = 0f,
        Color = ColorUtil.ToRgba(255, 180, 160, 0),
        GravityEffect = 0f,
        SelfPropelled = false,
        RandomVelocityChange = false,
        WindAffected = false,
    };

    /// <summary>
    /// Spawn the body, head, tail, wings, eyes, and antennae for one bee.
    /// </summary>
    public static void Spawn(IClientWorldAccessor world, BlockPos hivePosition, InternalBeeParticle bee)
    {
        // Positions are relative to the hive; every spawn helper adds the hive block position to
        // get world coordinates.
        NumericsVector position = bee.Position;
        NumericsVector velocity = bee.Velocity;

        SimpleParticleProperties body = SpawnBody(world, hivePosition, position, velocity);
        // Only the horizontal part of acceleration is used, so climbing or diving never tilts the
        // head/tail line and the fallback look direction stays flat.
        NumericsVector flatAccel = bee.AccelerationDirection;
        flatAccel.Y = 0;

        // The fallback covers a hovering bee: with less than 0.001 of horizontal acceleration,
        // normalizing would divide by near zero, so it faces +Z instead.
        NumericsVector lookDirection = bee.LookDirection ?? (flatAccel.Length() > 0.001f ? NumericsVector.Normalize(flatAccel) : NumericsVector.UnitZ);
        // An explicit look direction wins but is flattened the same way; for example a straight-up
        // look of (0,1,0) flattens to zero and falls back to +Z.
        if (bee.LookDirection.HasValue)
        {
            flatAccel = bee.LookDirection.Value;
            flatAccel.Y = 0;
            NumericsVector flatLook = flatAccel;
            lookDirection = flatLook.LengthSquared() > 0.001f ? NumericsVector.Normalize(flatLook) : NumericsVector.UnitZ;
        }

        // The base body size of 0.5 with the divider of 32 gives an offset of 0.015625 blocks,
        // which scales every other part's placement.
        double sizeOffset = body.MinSize / BodyOffsetDivider;
        // Read once so both wings share the same phase in this frame and flap in step.
        bool wingPhase = bee.GetWingPhase();

        // Head and tail reuse the body's size rather than their own, so resizing a part's particle
        // does not move it.
        SpawnHead(world, hivePosition, position, velocity, lookDirection, sizeOffset, body.MinSize);
        SpawnTail(world, hivePosition, position, velocity, lookDirection, sizeOffset, body.MinSize);
        SpawnWing(world, hivePosition, position, velocity, lookDirection, sizeOffset, body.MinSize, wingPhase, WingSide.Left);
        SpawnWing(world, hivePosition, position, velocity, lookDirection, sizeOffset, body.MinSize, wingPhase, WingSide.Right);
        // Eyes and antennae add two plus two per antenna segment particles per bee (12 with the
        // default 5 segments), so they are gated by config.
        if (Config.Instance.EyesAndAntennaeEnabled)
        {
            SpawnEyes(world, hivePosition, position, velocity, lookDirection, sizeOffset, body.MinSize);
            SpawnAntennae(world, hivePosition, position, velocity, lookDirection, sizeOffset, body.MinSize);
        }
    }

    private static SimpleParticleProperties SpawnBody(IClientWorldAccessor world, BlockPos hivePosition, NumericsVector relativePosition, NumericsVector velocity)
    {
        // Clone is required because BaseProperties is shared across all bees and must stay
        // unchanged.
        SimpleParticleProperties props = BaseProperties.Clone(world);
        props.MinPos = (new Vec3d(relativePosition.X, relativePosition.Y, relativePosition.Z)).Add(hivePosition);
        props.MinVelocity = new Vec3f(velocity.X, velocity.Y, velocity.Z);
        // Returned after spawning so Spawn can read the body size used for all other offsets.
        world.SpawnParticles(props);
        return props;
    }

    private static void SpawnHead(IClientWorldAccessor world, BlockPos hivePosition, NumericsVector relativePosition, NumericsVector velocity, NumericsVector direction, double offset, float bodySize)
    {
        SimpleParticleProperties props = BaseProperties.Clone(world);
        props.Color = ColorUtil.ToRgba(255, 0, 0, 0);
        // Head is pushed forward horizontally and raised by half the body offset; the look
        // direction has no Y, so forward never changes height.
        props.MinPos = new Vec3d(
            relativePosition.X + (direction.X * offset * HeadOffsetMultiplier),
            relativePosition.Y + (bodySize / BodyOffsetDivider * HeadVerticalOffsetMultiplier),
            relativePosition.Z + (direction.Z * offset * HeadOffsetMultiplier)
        ).Add(hivePosition);
        props.MinVelocity = new Vec3f(velocity.X, velocity.Y, velocity.Z);
        world.SpawnParticles(props);
    }

    private static void SpawnTail(IClientWorldAccessor world, BlockPos hivePosition, NumericsVector relativePosition, NumericsVector velocity, NumericsVector direction, double offset, float bodySize)
    {
        SimpleParticleProperties props = BaseProperties.Clone(world);
        props.Color = ColorUtil.ToRgba(255, 0, 0, 0);
        // Mirror of the head: backward along the look direction and lowered by the same vertical
        // scale.
        props.MinPos = new Vec3d(
            relativePosition.X - (direction.X * offset * TailOffsetMultiplier),
            relativePosition.Y - (bodySize / BodyOffsetDivider * TailVerticalOffsetMultiplier),
            relativePosition.Z - (direction.Z * offset * TailOffsetMultiplier)
        ).Add(hivePosition);
        props.MinVelocity = new Vec3f(velocity.X, velocity.Y, velocity.Z);
        world.SpawnParticles(props);
    }

    private static void SpawnWing(IClientWorldAccessor world, BlockPos hivePosition, NumericsVector relativePosition, NumericsVector velocity, NumericsVector direction, double offset, float bodySize, bool wingPhase, WingSide side)
    {
        // Sideways is the flap axis for either wing. The wing phase changes only
        // the forward/backward and vertical offsets below, which gives the fast
        // flap effect without needing additional particles.
        NumericsVector sideways = side == WingSide.Left
            ? new NumericsVector(-direction.Z, 0, direction.X)
            : new NumericsVector(direction.Z, 0, -direction.X);

        SimpleParticleProperties props = CreateWingProps(world);
        float forwardOffsetMultiplier = wingPhase
            ? WingForwardOffsetMultiplierWhenFlap
            : WingForwardOffsetMultiplierWhenRest;
        float verticalOffsetMultiplier = wingPhase
            ? WingVerticalOffsetMultiplierWhenFlap
            : WingVerticalOffsetMultiplierWhenRest;

        // The min position is shifted back by half the random range so AddPos spreads the particle
        // evenly around the computed point instead of only in the positive direction.
        props.MinPos = new Vec3d(
            relativePosition.X + (sideways.X * offset * WingHorizontalOffsetMultiplier) + (direction.X * offset * forwardOffsetMultiplier),
            relativePosition.Y + (bodySize / BodyOffsetDivider * verticalOffsetMultiplier),
            relativePosition.Z + (sideways.Z * offset * WingHorizontalOffsetMultiplier) + (direction.Z * offset * forwardOffsetMultiplier)
        ).Add(hivePosition).Add(WingPosRandomness * -0.5);
        // With the default 0.005 on X and Z only, wings jitter horizontally by up to 0.005 blocks
        // but never vertically.
        props.AddPos = WingPosRandomness;
        props.MinVelocity = new Vec3f(velocity.X, velocity.Y, velocity.Z);
        world.SpawnParticles(props);
    }

    private static void SpawnEyes(IClientWorldAccessor world, BlockPos hivePosition, NumericsVector relativePosition, NumericsVector velocity, NumericsVector direction, double offset, float bodySize)
    {
        // Left perpendicular of the flat look direction; its length matches the look direction,
        // which is unit length or +Z from Spawn.
        NumericsVector sideways = new NumericsVector(-direction.Z, 0, direction.X);
        // Guards against a zero direction, where normalizing would produce NaN positions.
        if (sideways.Length() < 0.001f)
        {
            return;
        }

        sideways = NumericsVector.Normalize(sideways);
        NumericsVector forward = direction * (float)offset * EyeForwardOffsetMultiplier;
        float y = bodySize / BodyOffsetDivider * EyeVerticalOffsetMultiplier;
        NumericsVector lateral = sideways * (float)offset * EyeHorizontalOffsetMultiplier;

        SimpleParticleProperties leftEye = CreateEyeProps(world);
        // Left eye adds the lateral offset and the right eye subtracts it, so the two sit
        // symmetrically about the forward line.
        leftEye.MinPos = new Vec3d(relativePosition.X + forward.X + lateral.X, relativePosition.Y + y, relativePosition.Z + forward.Z + lateral.Z).Add(hivePosition);
        leftEye.MinVelocity = new Vec3f(velocity.X, velocity.Y, velocity.Z);
        world.SpawnParticles(leftEye);

        SimpleParticleProperties rightEye = CreateEyeProps(world);
        rightEye.MinPos = new Vec3d(relativePosition.X + forward.X - lateral.X, relativePosition.Y + y, relativePosition.Z + forward.Z - lateral.Z).Add(hivePosition);
        rightEye.MinVelocity = new Vec3f(velocity.X, velocity.Y, velocity.Z);
        world.SpawnParticles(rightEye);
    }

    private static void SpawnAntennae(IClientWorldAccessor world, BlockPos hivePosition, NumericsVector relativePosition, NumericsVector velocity, NumericsVector direction, double offset, float bodySize)
    {
        NumericsVector sideways = new NumericsVector(-direction.Z, 0, direction.X);
        if (sideways.Length() < 0.001f)
        {
            return;
        }

        sideways = NumericsVector.Normalize(sideways);
        NumericsVector forward = direction * (float)offset * AntennaForwardOffsetMultiplier;
        NumericsVector lateral = sideways * (float)offset * AntennaHorizontalOffsetMultiplier;
        float startY = bodySize / BodyOffsetDivider * AntennaVerticalStartMultiplier;

        // Each segment rises by a fixed step; with defaults the tip sits at start 0.9 plus 4 ×
        // 0.3, that is 2.1 body offsets above the body center.
        for (int i = 0; i < AntennaSegments; i++)
        {
            float y = startY + (bodySize / BodyOffsetDivider * AntennaVerticalStepMultiplier * i);
            // Antenna segments reuse eye colour and model and only override the size.
            SimpleParticleProperties left = CreateEyeProps(world);
            left.MinSize = AntennaSize;
            left.MaxSize = AntennaSize;
            left.MinPos = new Vec3d(relativePosition.X + forward.X + lateral.X, relativePosition.Y + y, relativePosition.Z + forward.Z + lateral.Z).Add(hivePosition);
            left.MinVelocity = new Vec3f(velocity.X, velocity.Y, velocity.Z);
            world.SpawnParticles(left);

            // Cloned from the left segment so it keeps the antenna size; only position and
            // velocity are replaced.
            SimpleParticleProperties right = left.Clone(world);
            right.MinPos = new Vec3d(relativePosition.X + forward.X - lateral.X, relativePosition.Y + y, relativePosition.Z + forward.Z - lateral.Z).Add(hivePosition);
            right.MinVelocity = new Vec3f(velocity.X, velocity.Y, velocity.Z);
            world.SpawnParticles(right);
        }
    }

    private static SimpleParticleProperties CreateWingProps(IClientWorldAccessor world)
    {
        SimpleParticleProperties props = BaseProperties.Clone(world);
        // Low alpha of 50 makes wings translucent compared with the opaque body parts.
        props.Color = ColorUtil.ToRgba(50, 255, 255, 100);
        props.ParticleModel = EnumParticleModel.Quad;
        props.MinSize = WingSize;
        props.MaxSize = WingSize;
        return props;
    }

    private static SimpleParticleProperties CreateEyeProps(IClientWorldAccessor world)
    {
        SimpleParticleProperties props = BaseProperties.Clone(world);
        props.Color = ColorUtil.ToRgba(255, 51, 51, 51);
        props.ParticleModel = EnumParticleModel.Quad;
        props.MinSize = EyeSize;
        props.MaxSize = EyeSize;
        return props;
    }
}
