/*
 * Static helpers shared by the temporal vessel and receiver blocks. They cover item and block code
 * checks, teleport target checks, chat notices, particles and the looping charge sound. They also
 * drive block animations through reflection, because the animation helper may sit on the block
 * entity, on an animatable behavior, or behind an animation manager. GetAnimationTarget and
 * GetAnimationUtil find that object, and GetMemberValue and SetMemberValue read and write its
 * members by name. When any reflected member is missing, the public animation calls do nothing or
 * return false instead of throwing.
 */
using System;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace TemporalVesselsCodex;

/// <summary>
/// Holds only constants and stateless methods, so callers on client and server can use it without
/// setup.
/// </summary>
internal static class TemporalVesselsUtil {
    /// <summary>
    /// Language keys sent through Notify, which passes them to the player's localised chat message.
    /// </summary>
    internal const string LangNoReceiver = "temporalvessels:teleport-no-receiver";
    internal const string LangNoAvailableReceiver = "temporalvessels:teleport-no-available-receiver";
    internal const string LangTargetBlocked = "temporalvessels:teleport-target-blocked";
    internal const string LangTeleportInProgress = "temporalvessels:teleport-in-progress";
    internal const string LangTeleportAborted = "temporalvessels:teleport-aborted";
    internal const string LangReceiverActivated = "temporalvessels:receiver-activated";
    internal const string LangReceiverAlreadyActive = "temporalvessels:receiver-already-active";
    internal const string LangReceiverBound = "temporalvessels:receiver-bound";
    internal const string LangReceiverUnbound = "temporalvessels:receiver-unbound";
    internal const string LangReceiverOwnedByOther = "temporalvessels:receiver-owned-by-other";
    internal const string LangReceiverOwnerUnbound = "temporalvessels:receiver-owner-unbound";
    internal const string LangReceiverOwnerBound = "temporalvessels:receiver-owner-bound";
    /// <summary>
    /// Compared by domain and path in IsTemporalGear, and resolved to an item in
    /// CreateTemporalGearStack.
    /// </summary>
    internal static readonly AssetLocation TemporalGearCode = new AssetLocation("game", "gear-temporal");
    internal static readonly AssetLocation LatchSound = new AssetLocation("game", "sounds/effect/latch");
    internal static readonly AssetLocation TeleportChargeSound = new AssetLocation("game", "sounds/effect/translocate-active");
    internal static readonly AssetLocation TeleportSound = new AssetLocation("game", "sounds/effect/translocate-breakdimension");

    /// <summary>
    /// Base code paths without the orientation suffix. CodeWithSameOrientation appends "-" plus the
    /// orientation to one of these to swap a block between its inactive and charged forms.
    /// </summary>
    internal const string InactiveVesselCodePath = "temporalvessel";
    internal const string ActiveVesselCodePath = "temporalvesselcharged";
    internal const string InactiveReceiverCodePath = "temporalvesselreceiver";
    internal const string ActiveReceiverCodePath = "temporalvesselreceivercharged";

    /// <summary>
    /// Matches both domain and path exactly, so a gear from another domain with the same path is
    /// rejected. A null stack, collectible or code gives false.
    /// </summary>
    internal static bool IsTemporalGear(ItemStack stack) {
        var code = stack?.Collectible?.Code;
        return code != null && code.Domain == TemporalGearCode.Domain && code.Path == TemporalGearCode.Path;
    }

    /// <summary>
    /// Matches any item whose code path begins with "wrench-", whatever its domain. A null anywhere
    /// in the chain makes the comparison with true fail, giving false.
    /// </summary>
    internal static bool IsWrench(ItemStack stack) => stack?.Collectible?.Code?.Path?.StartsWith("wrench-", StringComparison.Ordinal) == true;

    /// <summary>
    /// Returns null when the world has no item under TemporalGearCode, so callers must check before
    /// giving or dropping the stack.
    /// </summary>
    internal static ItemStack? CreateTemporalGearStack(IWorldAccessor world) {
        Item item = world.GetItem(TemporalGearCode);
        return item == null ? null : new ItemStack(item);
    }

    /// <summary>
    /// Convenience overload that unpacks the position and defers to the coordinate version.
    /// </summary>
    internal static bool IsTeleportTargetFree(IWorldAccessor world, BlockPos targetPos) {
        return IsTeleportTargetFree(world, targetPos.X, targetPos.Y, targetPos.Z);
    }

    /// <summary>
    /// A position counts as free when the block there has id 0 or its Replaceable value is at least
    /// 6000. Any other block blocks the teleport.
    /// </summary>
    internal static bool IsTeleportTargetFree(IWorldAccessor world, int x, int y, int z) {
        Block targetBlock = world.BlockAccessor.GetBlock(new BlockPos(x, y, z));
        return targetBlock.Id == 0 || targetBlock.Replaceable >= 6000;
    }

    /// <summary>
    /// Keeps the source block's domain and orientation suffix. For example, block
    /// "temporalvessel-east" with target "temporalvesselcharged" gives
    /// "temporalvesselcharged-east".
    /// </summary>
    internal static AssetLocation CodeWithSameOrientation(Block block, string targetBasePath) {
        string orientation = GetOrientation(block);
        return new AssetLocation(block.Code.Domain, targetBasePath + "-" + orientation);
    }

    /// <summary>
    /// Uses an ordinal prefix test, so a shorter base path also matches every code that extends it.
    /// For example, "temporalvessel" matches receiver and charged codes too.
    /// </summary>
    internal static bool HasCodePrefix(Block? block, string prefix) {
        return block?.Code?.Path?.StartsWith(prefix, StringComparison.Ordinal) == true;
    }

    /// <summary>
    /// InactiveReceiverCodePath is itself a prefix of ActiveReceiverCodePath, so the first test
    /// already accepts charged receivers as well.
    /// </summary>
    internal static bool IsReceiverBlock(Block block) => HasCodePrefix(block, InactiveReceiverCodePath) || HasCodePrefix(block, ActiveReceiverCodePath);

    /// <summary>
    /// Does nothing for players that are not IServerPlayer, so messages only go out when this is
    /// called on the server.
    /// </summary>
    internal static void Notify(IPlayer player, string langCode, params object[] args) {
        if (player is IServerPlayer serverPlayer) {
            serverPlayer.SendLocalisedMessage(GlobalConstants.GeneralChatGroup, langCode, args);
        }
    }

    /// <summary>
    /// Spawns two layers over the block: a wide burst filling the column from just above the floor
    /// to above the block top, then a smaller, slower cluster higher up. dualCallByPlayer is passed
    /// through to SpawnParticles unchanged.
    /// </summary>
    internal static void SpawnTeleportParticles(IWorldAccessor world, BlockPos pos, IPlayer? dualCallByPlayer = null) {
        // The box is inset 0.15 from each side and extends to 1.15 in height, so particles start
        // inside the block column and rise past its top.
        var minPos = new Vec3d(pos.X + 0.15, pos.Y + 0.05, pos.Z + 0.15);
        var maxPos = new Vec3d(pos.X + 0.85, pos.Y + 1.15, pos.Z + 0.85);
        world.SpawnParticles(
            70f,
            -1066342145,
            minPos,
            maxPos,
            new Vec3f(-0.15f, 0.03f, -0.15f),
            new Vec3f(0.15f, 0.34f, 0.15f),
            1.2f,
            -0.04f,
            0.62f,
            EnumParticleModel.Quad,
            dualCallByPlayer
        );
        // Second layer, spawning fewer particles in a narrower and higher box, with lower speeds
        // and a smaller scale than the first.
        world.SpawnParticles(
            36f,
            -2001141761,
            new Vec3d(pos.X + 0.22, pos.Y + 0.78, pos.Z + 0.22),
            new Vec3d(pos.X + 0.78, pos.Y + 1.45, pos.Z + 0.78),
            new Vec3f(-0.05f, 0.06f, -0.05f),
            new Vec3f(0.05f, 0.22f, 0.05f),
            0.9f,
            -0.01f,
            0.32f,
            EnumParticleModel.Quad,
            dualCallByPlayer
        );
    }

    /// <summary>
    /// One smaller layer above the block top (y from 0.84 to 1.18), with gentle upward speeds.
    /// </summary>
    internal static void SpawnChargingParticles(IWorldAccessor world, BlockPos pos, IPlayer? dualCallByPlayer = null) {
        world.SpawnParticles(
            22f,
            -1866925825,
            new Vec3d(pos.X + 0.18, pos.Y + 0.84, pos.Z + 0.18),
            new Vec3d(pos.X + 0.82, pos.Y + 1.18, pos.Z + 0.82),
            new Vec3f(-0.04f, 0.01f, -0.04f),
            new Vec3f(0.04f, 0.10f, 0.04f),
            0.72f,
            -0.01f,
            0.22f,
            EnumParticleModel.Quad,
            dualCallByPlayer
        );
    }

    /// <summary>
    /// Spawns a single particle per call, so callers that want a steady glow must call it
    /// repeatedly.
    /// </summary>
    internal static void SpawnReceiverActiveParticles(IWorldAccessor world, BlockPos pos, IPlayer? dualCallByPlayer = null) {
        // Random size in the range 3 to 5, so repeated calls vary the particle's look.
        float size = 3f + (float) world.Rand.NextDouble() * 2f;
        world.SpawnParticles(
            1f,
            1891170559,
            new Vec3d(pos.X + 0.42, pos.Y + 1.01, pos.Z + 0.42),
            new Vec3d(pos.X + 0.58, pos.Y + 1.14, pos.Z + 0.58),
            new Vec3f(-0.008f, 0.012f, -0.008f),
            new Vec3f(0.008f, 0.028f, 0.008f),
            size,
            -0.002f,
            0.08f,
            EnumParticleModel.Quad,
            dualCallByPlayer
        );
    }

    /// <summary>
    /// Client-only. The sound is positioned at the block's horizontal centre and loops. Because
    /// DisposeOnFinish is false, the caller owns the returned sound and must release it with
    /// DisposeSound. The result may be null.
    /// </summary>
    internal static ILoadedSound? LoadChargeSound(ICoreClientAPI capi, BlockPos pos, float pitch = 0.78f) {
        return capi.World.LoadSound(new SoundParams {
            Location = TeleportChargeSound,
            Position = new Vec3f(pos.X + 0.5f, pos.Y + 0.6f, pos.Z + 0.5f),
            ShouldLoop = true,
            DisposeOnFinish = false,
            Pitch = pitch,
            Volume = 0.95f,
            Range = 24f
        });
    }

    /// <summary>
    /// Accepts null so callers can pass a field that was never loaded. Stop comes before Dispose so
    /// a looping sound ends before release.
    /// </summary>
    internal static void DisposeSound(ILoadedSound? sound) {
        if (sound == null) {
            return;
        }
        sound.Stop();
        (sound as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Finds the animation object through GetAnimationTarget and starts the animation by
    /// reflection. Overloads taking AnimationMetaData are preferred, so code and speed can be
    /// passed. Returns silently when no target or suitable method exists.
    /// </summary>
    internal static void TryStartBlockAnimation(BlockEntity blockEntity, string code, string animation, float animationSpeed = 1f) {
        object? target = GetAnimationTarget(blockEntity);
        if (target == null) {
            return;
        }

        // TryStartAnimation is looked up before StartAnimation for the metadata overload. The
        // string fallback below tries them in the opposite order.
        MethodInfo? methodWithMetadata =
            target.GetType().GetMethod("TryStartAnimation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(AnimationMetaData) }, null) ??
            target.GetType().GetMethod("StartAnimation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(AnimationMetaData) }, null);
        if (methodWithMetadata != null) {
            // Fixed ease speeds: the animation blends in at 15 and out at 6, whatever
            // animationSpeed is.
            var animationMetaData = new AnimationMetaData {
                Code = code,
                Animation = animation,
                AnimationSpeed = animationSpeed,
                EaseInSpeed = 15f,
                EaseOutSpeed = 6f
            };
            methodWithMetadata.Invoke(target, new object?[] { animationMetaData });
            return;
        }

        // The string overloads take only the animation name, so code and animationSpeed are lost
        // on this path. A later stop by code may then not match.
        MethodInfo? plainMethod =
            target.GetType().GetMethod("StartAnimation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null) ??
            target.GetType().GetMethod("TryStartAnimation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
        if (plainMethod == null) {
            return;
        }

        plainMethod.Invoke(target, new object?[] { animation });
    }

    /// <summary>
    /// Stops by animation code, not by animation name, so the code passed here must match the one
    /// given to TryStartBlockAnimation.
    /// </summary>
    internal static void TryStopBlockAnimation(BlockEntity blockEntity, string code) {
        object? target = GetAnimationTarget(blockEntity);
        if (target == null) {
            return;
        }

        MethodInfo? stopMethod = target.GetType().GetMethod("StopAnimation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
        stopMethod?.Invoke(target, new object?[] { code });
    }

    /// <summary>
    /// Checks both "animator" and "Animator" on the resolved target, because either casing may
    /// exist. The check is made on whatever GetAnimationTarget returned, which may be a helper or a
    /// manager.
    /// </summary>
    internal static bool HasBlockAnimator(BlockEntity blockEntity) {
        object? target = GetAnimationTarget(blockEntity);
        if (target == null) {
            return false;
        }

        return GetMemberValue(target, "animator", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) != null
            || GetMemberValue(target, "Animator", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) != null;
    }

    /// <summary>
    /// Reads a member named activeAnimationsByAnimCode and calls its ContainsKey(string) by
    /// reflection. If the target, the member or the method is missing, the result is false.
    /// </summary>
    internal static bool IsBlockAnimationActive(BlockEntity blockEntity, string code) {
        object? target = GetAnimationTarget(blockEntity);
        if (target == null) {
            return false;
        }

        object? activeAnimationsValue = GetMemberValue(target, "activeAnimationsByAnimCode", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        if (activeAnimationsValue == null) {
            return false;
        }

        MethodInfo? containsKeyMethod = activeAnimationsValue.GetType().GetMethod("ContainsKey", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
        if (containsKeyMethod == null) {
            return false;
        }

        // The pattern "is true" turns a null or non-boolean result into false.
        return containsKeyMethod.Invoke(activeAnimationsValue, new object?[] { code }) is true;
    }

    /// <summary>
    /// Works on the helper from GetAnimationUtil, not on GetAnimationTarget's result. It clears the
    /// animator under both casings and empties both animation collections. Returns true whenever a
    /// helper was found, even if none of those members exist on it.
    /// </summary>
    internal static bool TryResetBlockAnimator(BlockEntity blockEntity) {
        object? target = GetAnimationUtil(blockEntity);
        if (target == null) {
            return false;
        }

        SetMemberValue(target, "animator", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null);
        SetMemberValue(target, "Animator", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null);

        object? activeAnimations = GetMemberValue(target, "activeAnimationsByAnimCode", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        activeAnimations?.GetType().GetMethod("Clear", BindingFlags.Public | BindingFlags.Instance)?.Invoke(activeAnimations, null);

        object? running = GetMemberValue(target, "runningAnimations", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        running?.GetType().GetMethod("Clear", BindingFlags.Public | BindingFlags.Instance)?.Invoke(running, null);

        return true;
    }

    /// <summary>
    /// Search order: first the helper from GetAnimationUtil, returned if it has a start method,
    /// else its animation manager. Next the block entity's own manager. Last, each behavior whose
    /// type name contains "Animatable", checking its helper, then the helper's manager, or the
    /// behavior's own manager. The first non-null match wins.
    /// </summary>
    private static object? GetAnimationTarget(BlockEntity blockEntity) {
        object? animUtil = GetAnimationUtil(blockEntity);
        if (animUtil != null) {
            MethodInfo? utilMethod =
                animUtil.GetType().GetMethod("TryStartAnimation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(AnimationMetaData) }, null) ??
                animUtil.GetType().GetMethod("StartAnimation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(AnimationMetaData) }, null) ??
                animUtil.GetType().GetMethod("StartAnimation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            if (utilMethod != null) {
                return animUtil;
            }

            object? animManager = GetMemberValue(animUtil, "AnimManager", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                ?? GetMemberValue(animUtil, "animManager", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (animManager != null) {
                return animManager;
            }
        }

        object? animatableData = GetMemberValue(blockEntity, "AnimManager", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
            ?? GetMemberValue(blockEntity, "animManager", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        if (animatableData != null) {
            return animatableData;
        }

        // Behaviors may be null on a block entity, so this check guards the loop.
        if (blockEntity.Behaviors == null) {
            return null;
        }

        // Unlike GetAnimationUtil, this loop keeps going past behaviors whose helper has no start
        // method or manager. A later behavior can therefore still supply the target.
        foreach (BlockEntityBehavior behavior in blockEntity.Behaviors) {
            if (behavior == null || !behavior.GetType().Name.Contains("Animatable")) {
                continue;
            }

            object? behaviorAnimUtil = GetMemberValue(behavior, "animUtil", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                ?? GetMemberValue(behavior, "AnimUtil", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (behaviorAnimUtil != null) {
                MethodInfo? behaviorUtilMethod =
                    behaviorAnimUtil.GetType().GetMethod("TryStartAnimation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(AnimationMetaData) }, null) ??
                    behaviorAnimUtil.GetType().GetMethod("StartAnimation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(AnimationMetaData) }, null) ??
                    behaviorAnimUtil.GetType().GetMethod("StartAnimation", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
                if (behaviorUtilMethod != null) {
                    return behaviorAnimUtil;
                }

                object? behaviorManager = GetMemberValue(behaviorAnimUtil, "AnimManager", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? GetMemberValue(behaviorAnimUtil, "animManager", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (behaviorManager != null) {
                    return behaviorManager;
                }
            } else {
                object? behaviorOwnManager = GetMemberValue(behavior, "AnimManager", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? GetMemberValue(behavior, "animManager", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (behaviorOwnManager != null) {
                    return behaviorOwnManager;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the block entity's own helper field or property (either casing). Otherwise it
    /// returns the first helper found on a behavior whose type name contains "Animatable". Null
    /// means none was found.
    /// </summary>
    private static object? GetAnimationUtil(BlockEntity blockEntity) {
        object? animUtil = GetMemberValue(blockEntity, "animUtil", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
            ?? GetMemberValue(blockEntity, "AnimUtil", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        if (animUtil != null) {
            return animUtil;
        }

        if (blockEntity.Behaviors == null) {
            return null;
        }

        foreach (BlockEntityBehavior behavior in blockEntity.Behaviors) {
            if (behavior == null || !behavior.GetType().Name.Contains("Animatable")) {
                continue;
            }

            object? behaviorAnimUtil = GetMemberValue(behavior, "animUtil", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                ?? GetMemberValue(behavior, "AnimUtil", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (behaviorAnimUtil != null) {
                return behaviorAnimUtil;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries a property, then a field, then a get_ method with the same name, returning the first
    /// non-null value. A property that exists but holds null falls through to a same-named field.
    /// </summary>
    private static object? GetMemberValue(object instance, string memberName, BindingFlags flags) {
        object? value = instance.GetType().GetProperty(memberName, flags)?.GetValue(instance);
        if (value != null) {
            return value;
        }

        value = instance.GetType().GetField(memberName, flags)?.GetValue(instance);
        if (value != null) {
            return value;
        }

        MethodInfo? getter = instance.GetType().GetMethod("get_" + memberName, flags);
        return getter?.Invoke(instance, null);
    }

    /// <summary>
    /// Writes a writable property if there is one, otherwise a same-named field. If neither exists
    /// it does nothing, so TryResetBlockAnimator can try both casings safely.
    /// </summary>
    private static void SetMemberValue(object instance, string memberName, BindingFlags flags, object? value) {
        PropertyInfo? property = instance.GetType().GetProperty(memberName, flags);
        if (property != null && property.CanWrite) {
            property.SetValue(instance, value);
            return;
        }

        FieldInfo? field = instance.GetType().GetField(memberName, flags);
        field?.SetValue(instance, value);
    }

    /// <summary>
    /// Takes the text after the last "-" in the code path. For example,
    /// "temporalvesselreceiver-west" gives "west". A path with no dash defaults to "north", and a
    /// path ending in "-" gives an empty string.
    /// </summary>
    private static string GetOrientation(Block block) {
        string path = block.Code?.Path ?? string.Empty;
        int index = path.LastIndexOf('-');
        return index < 0 ? "north" : path.Substring(index + 1);
    }
}
