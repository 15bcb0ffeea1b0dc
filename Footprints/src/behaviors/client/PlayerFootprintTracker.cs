/*
 * Places player footprints on the client by hooking each player entity's footstep and impact
 * events. The constructor defers its setup by 2000 ms. It then subscribes to world spawn, load and
 * despawn events, attaches to the local player and every listed player, and starts LODManager
 * processing with the local player entity. It also schedules a stats log about once a second.
 * Attachments are keyed by player UID, and playerHandlers keeps the exact delegates so they can be
 * removed again. Footsteps and hard landings both go through OnFootStep, which alternates sides
 * using one leftNext flag shared by all tracked players, and Dispose undoes the subscriptions.
 */
using System.Collections.Generic;
using System.Numerics;
using static Core;
using Footprints.src.managers;
using Footprints.src.managers.rendering;
using Footprints.src.utils;
using components.Footprints;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Footprints.src.behaviors.client
{
    public class PlayerFootprintTracker
    {
        private readonly ICoreClientAPI capi;
        private readonly FootprintRenderer renderer;
        private readonly LODManager lodManager = new();
        /// <summary>
        /// UIDs currently attached; this guards against subscribing the same player twice.
        /// </summary>
        private readonly HashSet<string> attachedPlayers = new();
        /// <summary>
        /// Per UID, the entity and the exact delegate instances that were added, because -= only
        /// removes that same delegate instance.
        /// </summary>
        private readonly Dictionary<string, (EntityPlayer player, System.Action onStep, System.Action<double> onImpact)> playerHandlers = new();
        private bool leftNext;
        /// <summary>
        /// -1 means no stats listener has been registered, so Dispose skips unregistering it.
        /// </summary>
        private long statsListenerId = -1;
        private const float StepOffset = 0.15f;
        /// <summary>
        /// Checked first in OnFootStep; false suppresses all player prints without detaching any
        /// handlers.
        /// </summary>
        public bool AffectPlayer = true;

        public PlayerFootprintTracker(ICoreClientAPI capi, FootprintRenderer renderer)
        {
            this.capi = capi;
            this.renderer = renderer;

            if (capi.Side.IsClient())
            {
                // Everything inside runs once, 2000 ms after construction.
                capi.Event.RegisterCallback(_ =>
                {
                    capi.Event.OnEntitySpawn += OnEntitySpawn;
                    capi.Event.OnEntityLoaded += OnEntityLoaded;
                    capi.Event.OnEntityDespawn += OnEntityDespawn;
                    var cep = capi.World.Player?.Entity;
                    // The local player is attached first; when the loop meets it again, the UID
                    // set turns the second attach into a no-op.
                    TryAttachToPlayer(cep);
                    foreach (var player in capi.World.AllPlayers)
                    {
                        TryAttachToPlayer(player.Entity);
                    }
                    // Start background footprint processing
                    lodManager.StartFootprintProcessing(cep, renderer);
                    
                    // Register stats logging to run periodically
                    statsListenerId = capi.Event.RegisterGameTickListener((dt) => {
                        lodManager.statsLogger.TryLog();
                    }, 1010);
                }, 2000);
            }
        }

        private void OnEntitySpawn(Entity entity)
        {
            // Entities that are not players cast to null and are ignored, as they are on load.
            TryAttachToPlayer(entity as EntityPlayer);
        }

        private void OnEntityLoaded(Entity entity)
        {
            TryAttachToPlayer(entity as EntityPlayer);
        }

        private void OnEntityDespawn(Entity entity, EntityDespawnData reasonData)
        {
            // Only disconnects detach; other despawn reasons keep handlers and the UID entry until
            // the player returns as a new entity, which then takes them over.
            if (reasonData.Reason == EnumDespawnReason.Disconnect)
            {
                if (entity is EntityPlayer ep)
                {
                    TryDetachFromPlayer(ep);
                }
            }
        }

        /// <summary>
        /// If the UID is mapped to a different entity object, that old entity is detached first,
        /// which frees the UID and lets the new entity attach. Passing the same entity again stops
        /// at the set Add.
        /// </summary>
        private void TryAttachToPlayer(EntityPlayer? ep)
        {
            if (ep == null) return;
            if (playerHandlers.TryGetValue(ep.PlayerUID, out var old) && old.player != ep) TryDetachFromPlayer(old.player);
            if (!attachedPlayers.Add(ep.PlayerUID)) return;

            // The closures capture ep, so each handler reports which player stepped or landed.
            System.Action onStep = () => OnFootStep(ep);
            System.Action<double> onImpact = (velocity) => _OnImpact(velocity, ep);
            ep.OnFootStep += onStep;
            ep.OnImpact += onImpact;
            playerHandlers[ep.PlayerUID] = (ep, onStep, onImpact);
        }

        /// <summary>
        /// Unsubscribes from the entity stored at attach time rather than from ep, so the delegates
        /// come off the object they were actually added to.
        /// </summary>
        private void TryDetachFromPlayer(EntityPlayer? ep)
        {
            if (ep == null) return;
            if (!attachedPlayers.Remove(ep.PlayerUID)) return;

            if (playerHandlers.Remove(ep.PlayerUID, out var handlers))
            {
                handlers.player.OnFootStep -= handlers.onStep;
                handlers.player.OnImpact -= handlers.onImpact;
            }
        }

        public void Dispose()
        {
            capi.Event.OnEntitySpawn -= OnEntitySpawn;
            capi.Event.OnEntityLoaded -= OnEntityLoaded;
            capi.Event.OnEntityDespawn -= OnEntityDespawn;
            if (statsListenerId >= 0) capi.Event.UnregisterGameTickListener(statsListenerId);
            foreach (var handlers in playerHandlers.Values)
            {
                handlers.player.OnFootStep -= handlers.onStep;
                handlers.player.OnImpact -= handlers.onImpact;
            }
            playerHandlers.Clear();
            attachedPlayers.Clear();
            lodManager.StopFootprintProcessing();
        }

        /// <summary>
        /// Only negative (downward) velocities count as landings. A magnitude above 0.15 gives two
        /// prints, one from 0.111 to 0.15 gives one or two depending on horizontal motion, and
        /// 0.111 or less gives none. Example: -0.12 while standing still becomes 0.12 and a dual
        /// print.
        /// </summary>
        private void _OnImpact(double velocity, EntityPlayer player)
        {
            if (velocity >= 0)
            {
                return;
            }

            velocity *= -1f;

            if (velocity > 0.15)
            {
                OnFootStep(player, true);
            }
            else if (velocity > 0.111)
            {
                var motion = player.Pos.Motion;
                // Moving in any direction gives the single print; landing in place gives two.
                if (Math.Abs(motion.X) > 0.0002 || Math.Abs(motion.Z) > 0.0002)
                {
                    OnFootStep(player); // 1 print
                }
                else
                {
                    OnFootStep(player, true);
                }
            }
        }

        /// <summary>
        /// Places one print, or two when dual, and returns the renderer's result for the last
        /// print, or null when skipped. Prints require the player to be alive and on the ground,
        /// and not sneaking unless ToggleWhenSneaking is set.
        /// </summary>
        Vec3f OnFootStep(EntityPlayer player, bool dual = false)
        {
            if (!AffectPlayer || !ConfigClient.FootprintEffect || !ConfigClient.TogglePlayers || player is null)
                return null;

            if (!player.Alive || player.Pos == null || renderer == null)
                return null;

            if (!player.OnGround || (player.Controls.Sneak && !ConfigClient.ToggleWhenSneaking))
                return null;

            var ppos = player.Pos.XYZ.Clone();
            float playerAngle = (float)player.Pos.Yaw;
            float playerAngleDeg = playerAngle * GameMath.RAD2DEG;
            Vec3f footprint = null;
            var count = dual ? 2 : 1;
            // Snapshot of the starting side, so the second print's side is set relative to the
            // first even though the field flips in between.
            bool currentLeft = leftNext;
            Vec3f prevPos = null;
            Vec3f lastStepPos = null;
            var textureType = TexturesManager.GetPlayerTexture(player);

            for (int i = 0; i < count; i++)
            {
                bool leftNext = i == 0 ? currentLeft : !currentLeft;

                if (i == 1)
                {
                    int initTextureIndex = UVCoordStorage.GetInitTextureIndex(textureType, ConfigClient.LowResolution);
                    lastStepPos = Footprint.GetGroundedPos(ppos, playerAngle, StepOffset, this.leftNext, textureType, initTextureIndex);
                    // A squared distance below 0.02 means the two prints lie within about 0.14 m
                    // of each other.
                    if (prevPos != null && lastStepPos != null && prevPos.DistanceSq(lastStepPos.X, lastStepPos.Y, lastStepPos.Z) < 0.02)
                    {
                        // If the prints are too close, flip the side of the second print
                        leftNext = !leftNext;
                        lastStepPos = Footprint.GetGroundedPos(ppos, playerAngle, StepOffset, leftNext, textureType, initTextureIndex);
                    }
                    footprint = renderer.AddFootprint(player, lastStepPos, playerAngleDeg, true, leftNext, 1, textureType, initTextureIndex);
                }
                else
                {
                    int initTextureIndex = UVCoordStorage.GetInitTextureIndex(textureType, ConfigClient.LowResolution);
                    prevPos = Footprint.GetGroundedPos(ppos, playerAngle, StepOffset, this.leftNext, textureType, initTextureIndex);
                    footprint = renderer.AddFootprint(player, prevPos, playerAngleDeg, true, leftNext, 1, textureType, initTextureIndex);
                }

                if (footprint != null)
                {
                    // The shared side flips only on accepted prints, so a rejected print does not
                    // break the alternation.
                    this.leftNext = !this.leftNext;
                }
            }

            return footprint;
        }
    }
}
