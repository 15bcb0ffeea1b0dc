/*
 * Simulates one bee flying along a precomputed list of path points. A caller invokes Step once per
 * frame and reads Position, LookDirection, GetWingPhase and ShouldBeDespawned. Each Step steers
 * toward the current target with a push whose strength depends on the distance band from
 * GetTravelState, adds wind-driven sinusoidal noise, caps the speed and moves the bee. The same
 * distance bands then decide whether to skip past an intermediate point, brake while approaching,
 * or hover and count dwell time before moving to the next point. Reaching a slowdown point equal
 * to DespawnPosition raises ShouldBeDespawned, and SolveCollision lets a caller push the bee out
 * of a box it has entered.
 */
using ProtoBuf;
using RoamingBees.Util;
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.ServerMods;

namespace RoamingBees.Particles
{
    public class InternalBeeParticle
    {
        /// <summary>
        /// Points are visited in order; currentTargetIndex indexes into this array, and Target
        /// becomes null once the index passes the end.
        /// </summary>
        private readonly BeePlannedPathPoint[] path;
        /// <summary>
        /// Seconds simulated so far; drives the wing flap phase and the one-second launch window in
        /// SetAccelerationTowardsTarget.
        /// </summary>
        private float totalDt;
        private int currentTargetIndex;

        public InternalBeeParticle(Vector3 startingPosition, Vector3 frontDirection, BeePlannedPathPoint[] path, BeeRole role, Vector3 despawnPosition, BeeSpawnPacket spawnPacket)
        {
            this.path = path;
            StartingPosition = startingPosition;
            DespawnPosition = despawnPosition;
            SpawnPacket = spawnPacket;
            Position = startingPosition;
            // Auto-property initializers run before the constructor body, so
            // TargetSpeedApproaching is already 0.3 here. A front direction of (1,0,0) gives a
            // launch velocity of (0.3,0.1,0), with a slight lift, while a near-zero direction
            // leaves the bee at rest.
            Velocity = frontDirection.Length() > 0.01f ? Vector3.Normalize(frontDirection) * TargetSpeedApproaching + Vector3.UnitY * 0.1f : Vector3.Zero;
            
            DesiredTimeAtTarget = 4f;

            Role = role;
            // On an empty path this reads a default point instead of throwing.
            LookDirection = path.ElementAtOrDefault(0).LookDirection;
        }

        public float MaxSpeedTraveling { get; } = 2.0f;
        public float TargetSpeedApproaching { get; } = 0.3f;
        public float TargetSpeedHovering { get; } = 0.1f;
        public float TargetSpeedReturning { get; } = 0.02f;
        public float SpeedChangeTimeSeconds { get; } = 1;

        /// <summary>
        /// Distance bands used by GetTravelState, in blocks: within 0.6 of an intermediate point
        /// counts as reached, under 0.3 is hovering, under 2.5 is approaching, and anything farther
        /// is fast travel.
        /// </summary>
        public float IntermediateWaypointDistanceThreshold { get; } = 0.6f;
        public float ApproachingDistanceThreshold { get; } = 2.5f;
        public float HoverDistanceThreshold { get; } = 0.3f;

        public Vector3 StartingPosition { get; }
        public Vector3 DespawnPosition { get; }
        public BeeSpawnPacket SpawnPacket { get; }

        public Vector3 Position { get; private set; }
        public Vector3 Velocity { get; private set; }
        public Vector3 AccelerationDirection { get; private set; }
        public float AccelerationMagnitude { get; private set; }
        public BeePlannedPathPoint? Target => currentTargetIndex < path.Length ? path[currentTargetIndex] : null;
        public Vector3? NextTarget { get; private set; }
        public float TimeAtTarget { get; private set; }
        public float DesiredTimeAtTarget { get; }
        public bool ShouldBeDespawned { get; private set; } = false;
        public int Ticks { get; private set; } = 0;

        public BeeRole Role { get; }

        /// <summary>
        /// Step overwrites this with the new target's LookDirection whenever the index advances.
        /// </summary>
        public Vector3? LookDirection { get; set; } = null;
        public void SolveCollision(Vector3 min, Vector3 max, Vector3 outDir)
        {
            // 1. Position Reposition
            Vector3 newPos = Position;
            // Only the first axis whose outDir component exceeds 0.5 in magnitude is used, checked
            // in X, Y, Z order, and the bee is placed 0.01 past that face. An outDir with no such
            // component falls through to the min Z face.
            if (outDir.X > 0.5f) newPos.X = max.X + 0.01f;
            else if (outDir.X < -0.5f) newPos.X = min.X - 0.01f;
            else if (outDir.Y > 0.5f) newPos.Y = max.Y + 0.01f;
            else if (outDir.Y < -0.5f) newPos.Y = min.Y - 0.01f;
            else if (outDir.Z > 0.5f) newPos.Z = max.Z + 0.01f;
            else newPos.Z = min.Z - 0.01f;
            Position = newPos;

            // 2. Velocity Reaction (Bounce off the surface)
            float velocityAlongNormal = Vector3.Dot(Velocity, outDir);
            // Only a velocity pointing into the surface changes, and its normal part is removed.
            // For example, Velocity (0,-1,0.5) with outDir (0,1,0) gives a dot of -1 and becomes
            // (0,0,0.5).
            if (velocityAlongNormal < 0)
            {
                Velocity -= outDir * velocityAlongNormal;
            }
        }

        public void Step(float dt, float windSpeed)
        {
            Ticks++;
            totalDt += dt;

            SetAccelerationTowardsTarget();

            // The push is a unit direction times a magnitude clamped to 0..2. With magnitude 0.7
            // and dt 0.05, velocity changes by 0.035 per step.
            if (AccelerationDirection.Length() > 0.1f)
            {
                Velocity += Vector3.Normalize(AccelerationDirection) * dt * Math.Clamp(AccelerationMagnitude, 0, 2);
            }

            var config = Config.Instance;
            // Linear blend from the base to the max noise strength, reaching the max at windSpeed
            // 1.
            var noiseStrength = config.BaseWindNoiseStrength + windSpeed * (config.MaxWindNoiseStrength - config.BaseWindNoiseStrength);
            Vector3 accelerationNoise = GetAccelerationNoise(windSpeed);
            // The noise is zero near slowdown targets and for Hovering-role bees in the near
            // bands, and the length check avoids normalizing it. Only its direction is used;
            // noiseStrength sets the size.
            if (accelerationNoise.Length() > 0.01f)
            {
                Velocity += Vector3.Normalize(accelerationNoise) * noiseStrength * dt;
            }
            if (Velocity.Length() > MaxSpeedTraveling)
            {
                Velocity = Vector3.Normalize(Velocity) * MaxSpeedTraveling;
            }

            Position += Velocity * dt;

            // Movement above still runs with no target left; only the state handling below needs
            // one.
            if (Target is not BeePlannedPathPoint target) return;

            // ====================== DESPAWN LOGIC ======================
            var travelState = GetTravelState();
            // An intermediate point is left at once without dwelling, and LookDirection takes the
            // next target's value, or null if the path is used up.
            if (travelState == TravelState.IntermediateWaypoint)
            {
                currentTargetIndex++;
                LookDirection = Target?.LookDirection;
                TimeAtTarget = 0;
            }
            else if (travelState == TravelState.Hovering)
            {
                TimeAtTarget += dt;
                // The speed goal drops to 0 while heading away from or sideways to the point, so
                // the bee brakes rather than circling.
                var movingAway = IsMovingAwayOrSideways();
                if (!Target.Value.IsSlowdown)
                {
                    // Hovering-role bees settle to a slower 0.06 and brake twice as fast.
                    var hoverSpeed = Role == BeeRole.Hovering ? 0.06f : TargetSpeedHovering;
                    var hoverDt = Role == BeeRole.Hovering ? dt * 2f : dt;
                    DecreaseVelocityTowardsSpeed(movingAway ? 0 : hoverSpeed, hoverDt);
                    HandleBeingAtPlantTarget();
                }
                else
                {
                    // Slowdown points brake at double rate and then follow the end-of-journey
                    // rules instead of the plant dwell time.
                    DecreaseVelocityTowardsSpeed(movingAway ? 0 : TargetSpeedHovering, dt * 2f);
                    HandleEndOfJourney();
                }
            }
            else if (travelState == TravelState.Approaching)
            {
                var movingAway = IsMovingAwayOrSideways();
                var speed = Target.Value.IsSlowdown ? TargetSpeedReturning : TargetSpeedApproaching;
                DecreaseVelocityTowardsSpeed(movingAway ? 0 : speed, dt);
            }
        }
        public bool GetWingPhase()
        {
            var wingSpeed = 8f;
            // The phase flips every 1/16 second. At totalDt 0.07 the product is 1.12, which
            // truncates to 1; that is odd, so the result is false.
            var phase = (int)(totalDt * wingSpeed * 2f) % 2 == 0;
            return phase;
        }
        /// <summary>
        /// A slowdown point other than the despawn position is left after more than 1 s of hovering
        /// within 0.1 of it. The despawn point instead sets ShouldBeDespawned under the same limits
        /// and leaves the index in place.
        /// </summary>
        void HandleEndOfJourney()
        {
            float distanceToTarget = Vector3.Distance(Target.Value.Position, Position);
            if (Target.Value.Position != DespawnPosition && distanceToTarget < 0.1f && TimeAtTarget > 1f)
            {
                currentTargetIndex++;
                LookDirection = Target?.LookDirection;
                TimeAtTarget = 0;
            }
            if (Target.Value.Position == DespawnPosition && TimeAtTarget > 1f && Vector3.Distance(DespawnPosition, Position) < 0.1f)
            {
                ShouldBeDespawned = true;
            }
        }

        void HandleBeingAtPlantTarget()
        {
            // Plant stops are held for DesiredTimeAtTarget (4 s) of hovering, and a point at
            // DespawnPosition is never left this way.
            if (TimeAtTarget > DesiredTimeAtTarget && Target.Value.Position != DespawnPosition)
            {
                TimeAtTarget = 0;
                currentTargetIndex++;
                LookDirection = Target?.LookDirection;
            }
        }

        /// <summary>
        /// Moves speed a fraction clamp(2*dt,0,1) toward toSpeed while keeping direction. Speed
        /// 1.0, toSpeed 0.3 and dt 0.05 give 1.0 + (0.3-1.0)*0.1 = 0.93; a speed below toSpeed
        /// rises instead. A speed under 0.01 is left alone, since a zero vector cannot be
        /// normalized.
        /// </summary>
        void DecreaseVelocityTowardsSpeed(float toSpeed, float dt)
        {
            var currentSpeed = Velocity.Length();
            if (currentSpeed < 0.01f) return;
            var factor = Math.Clamp(dt * 2f, 0.0f, 1.0f);
            var newSpeed = currentSpeed + (toSpeed - currentSpeed) * factor;
            Velocity = Vector3.Normalize(Velocity) * newSpeed;
        }

        bool IsMovingAwayOrSideways()
        {
            if (Target == null || Velocity.Length() < 0.01f) return false;

            Vector3 toTarget = Target.Value.Position - Position;
            if (toTarget.Length() < 0.01f) return false;

            Vector3 velocityDir = Vector3.Normalize(Velocity);
            Vector3 targetDir = Vector3.Normalize(toTarget);

            // Slowdown points demand a tight cone (dot 0.97, about 14 degrees), while other points
            // allow up to about 53 degrees (0.6) before counting as moving away.
            float dot = Vector3.Dot(velocityDir, targetDir);

            if (Target.Value.IsSlowdown)
            {
                return dot < 0.97f;
            }
            else
            {
                return dot < 0.6f;
            }
        }   

        void SetAccelerationTowardsTarget()
        {
            var distanceFromStart = Vector3.Distance(StartingPosition, Position);
            // With no target, or during the first second while still within 0.1 of the start, the
            // bee is not steered. A weak 0.01 push along its velocity is set only when speed
            // squared exceeds 0.1; otherwise the previous acceleration values stay.
            if (!Target.HasValue || (totalDt <= 1f && distanceFromStart <= 0.1f))
            {
                if (Velocity.LengthSquared() > 0.1)
                {
                    AccelerationDirection = Vector3.Normalize(Velocity);
                    AccelerationMagnitude = 0.01f;
                }
                return;
            }

            Vector3 dir = Target.Value.Position - Position;
            float distance = dir.Length();
            if (distance > 0.01f)
            {
                dir = Vector3.Normalize(dir);
                AccelerationDirection = dir;
                AccelerationMagnitude = 0.7f;  
            }
            else
            {
                AccelerationDirection = Vector3.Zero;
                AccelerationMagnitude = 0;
            }

            if (Target.Value.IsSlowdown)
            {
                AccelerationMagnitude = 1.0f;
                return;
            }

            // The fast-travel and intermediate bands keep 0.7, and the closer bands weaken the
            // pull so braking in Step can take over.
            var travelState = GetTravelState();
            if (travelState == TravelState.Approaching)
            {
                AccelerationMagnitude = 0.3f;
            }
            if (travelState == TravelState.Hovering)
            {
                AccelerationMagnitude = Role == BeeRole.Hovering ? 0.2f : 0.1f;
            }
        }

        Vector3 GetAccelerationNoise(float windSpeed)
        {
            var travelState = GetTravelState();
            if (travelState == TravelState.Approaching || travelState == TravelState.Hovering)
            {
                if (Target?.IsSlowdown == true)
                {
                    return Vector3.Zero;
                }
            }
            if (Role == BeeRole.Hovering && (travelState == TravelState.Approaching || travelState == TravelState.Hovering)) return Vector3.Zero;

            var config = Config.Instance;

            // The phase grows with the tick count rather than elapsed time, at a rate that rises
            // with windSpeed. The three axes use different rates and offsets so they do not peak
            // together.
            var speedPerSecond = config.BaseWindFrequency + windSpeed * config.BaseWindFrequency * config.WindFrequencyMultiplier;
            var speed = Ticks * speedPerSecond;

            var noiseX = MathF.Sin(speed);
            var noiseY = MathF.Sin(speed * 1.3f + 2.1f);
            var noiseZ = MathF.Sin(speed * 0.7f + 4.2f);
            return new Vector3(noiseX, noiseY, noiseZ);
        }

        TravelState GetTravelState()
        {
            // The intermediate check comes first, so a point 0.45 away counts as reached if it is
            // intermediate, but only as Approaching otherwise.
            if (!Target.HasValue) return TravelState.Idle;
            float distanceToTarget = Vector3.Distance(Position, Target.Value.Position);
            if (Target.Value.IsIntermediate && distanceToTarget < IntermediateWaypointDistanceThreshold) return TravelState.IntermediateWaypoint;
            if (distanceToTarget < HoverDistanceThreshold)
            {
                return TravelState.Hovering;
            }
            else if (distanceToTarget < ApproachingDistanceThreshold)
            {
                return TravelState.Approaching;
            }
            else
            {
                return TravelState.FastTraveling;
            }
        }

        enum TravelState { FastTraveling, Approaching, Hovering, IntermediateWaypoint, Idle }
    }

}
