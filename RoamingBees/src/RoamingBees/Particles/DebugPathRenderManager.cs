/*
 * Turns a repeating client tick on or off. While it is on, the tick scans the blocks around the
 * player and outlines every path target box it finds. The listener is tied to one client API
 * instance, and switching to a new instance drops the old listener first. Each tick checks 11 × 11
 * × 11 = 1331 positions.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RoamingBees.Particles;

internal static class DebugPathRenderManager
{
    private const int debug_paths_radius = 5;

    // Kept intentionally slow: this debug view is a local eleven-by-eleven-by-eleven scan
    // and the particle budget is small compared to bee movement particles.
    private const int debug_paths_update_interval_ms = 100;

    private static ICoreClientAPI? clientApi;
    private static long? tickListenerId;

    public static void SetEnabled(ICoreClientAPI api, bool enabled)
    {
        // The stored listener id belongs to the previous API, so it is unregistered there before
        // the new API replaces it.
        if (!ReferenceEquals(clientApi, api))
        {
            DisableCurrent();
            clientApi = api;
        }

        if (clientApi is null)
        {
            return;
        }

        if (enabled)
        {
            // ??= means calling enable again does not add a second listener.
            tickListenerId ??= clientApi.Event.RegisterGameTickListener(OnTick, debug_paths_update_interval_ms);
            return;
        }

        DisableCurrent();
    }

    private static void DisableCurrent()
    {
        if (clientApi is not null && tickListenerId is not null)
        {
            clientApi.Event.UnregisterGameTickListener(tickListenerId.Value);
        }

        // The id is cleared even when there was no API to unregister from, so a later enable
        // registers a new listener.
        tickListenerId = null;
    }

    private static void OnTick(float _deltaTime)
    {
        // Before the world or the player entity is present, the tick does nothing.
        IClientWorldAccessor? world = clientApi?.World;
        if (world is null)
        {
            return;
        }

        EntityPlayer? player = world.Player?.Entity;
        if (player is null)
        {
            return;
        }

        BlockPos center = player.Pos.AsBlockPos;
        IBlockAccessor blockAccessor = world.BlockAccessor;
        for (int x = -debug_paths_radius; x <= debug_paths_radius; x++)
        {
            for (int y = -debug_paths_radius; y <= debug_paths_radius; y++)
            {
                for (int z = -debug_paths_radius; z <= debug_paths_radius; z++)
                {
                    BlockPos position = new(center.X + x, center.Y + y, center.Z + z);
                    // Only positions for which the path generator reports a target box are drawn.
                    if (BeePathGeneration.TryGetTargetBoxAtWorldBlock(blockAccessor, position, out Cuboidf box))
                    {
                        DebugPathBoxRenderer.Render(world, box);
                    }
                }
            }
        }
    }
}
