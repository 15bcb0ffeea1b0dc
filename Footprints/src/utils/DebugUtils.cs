#if DEBUG
using Footprints.src.managers.rendering;
using System;
using System.Linq;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Footprints.src.utils;

internal static class DebugUtils
{
    private const float GRID_SPACING = 0.6f;
    private const int GRID_COLUMNS = 8; // Number of columns in the grid
    private const float STARTING_RIGHT_OFFSET = 0.6f; // Start to the right of the player

    /// <summary>
    /// Spawns a grid of all footprint types in front of the player (DEBUG ONLY)
    /// </summary>
    public static void SpawnDebugGrid(ICoreClientAPI capi, FootprintRenderer renderer, Vec3d origin)
    {
        if (capi?.World?.Player?.Entity == null || renderer == null)
        {
            return;
        }

        var textures = Enum.GetValues(typeof(EPrintTexture))
            .Cast<EPrintTexture>()
            .Where(t => t != EPrintTexture.fallback)
            .ToList();

        int footprintCount = 0;

        // Log legend
        capi.Logger.Notification("[Footprints Debug] ===== GRID LEGEND =====");

        // Round to nearest 90° so grid is perfectly aligned
        float playerYawRad = (float)(Math.Round(capi.World.Player.Entity.Pos.Yaw / (Math.PI / 2)) * (Math.PI / 2));

        // Player's forward vector (XZ plane)
        float fwdX = (float)Math.Sin(playerYawRad);
        float fwdZ = (float)Math.Cos(playerYawRad);

        // Player's right vector (perpendicular to forward)
        float rightX = -fwdZ;
        float rightZ = fwdX;

        // Spawn grid in a 2D array: rows are forward, columns are rightward
        foreach (var texture in textures)
        {
            int variantCount = GetVariantCount(texture);
            for (int variantIndex = 0; variantIndex < variantCount; variantIndex++)
            {
            // Calculate grid position
            int row = footprintCount / GRID_COLUMNS;    // which forward row
            int col = footprintCount % GRID_COLUMNS;    // which rightward column
            int gridCol = col + 1;
            int gridRow = row + 1;

            // Offset: first rightward from player, then forward by rows, then rightward by columns
            float rightDist = STARTING_RIGHT_OFFSET + col * GRID_SPACING;
            float fwdDist = row * GRID_SPACING;

            Vec3f spawnPos = new Vec3f(
                (float)origin.X + rightDist * rightX + fwdDist * fwdX,
                (float)(Math.Floor(origin.Y)) + 0.02f,
                (float)origin.Z + rightDist * rightZ + fwdDist * fwdZ
            );

            if (variantCount > 1)
            {
                capi.Logger.Notification($"[Footprints Debug] ({gridCol},{gridRow}) -> {texture} [variant {variantIndex}]");
            }
            else
            {
                capi.Logger.Notification($"[Footprints Debug] ({gridCol},{gridRow}) -> {texture}");
            }

            try
            {
                if (TexturesManager.GetTexture(false, texture) == -1)
                {
                    capi.Logger.Warning($"[Footprints Debug] Missing texture atlas for [{texture}]");
                }

                renderer.AddFootprint(
                    entity: capi.World.Player.Entity,
                    pos: spawnPos,
                    yawDeg: playerYawRad * GameMath.RAD2DEG,
                    isForPlayer: false,
                    leftFoot: false,
                    intensity: 1.0f,
                    texture: texture,
                    textureIndex: variantIndex
                );
            }
            catch (Exception ex)
            {
                capi.Logger.Error($"[Footprints Debug] Failed spawning debug footprint [{texture}] variant [{variantIndex}] : {ex}");
            }

            footprintCount++;
            }
        }

        capi.Logger.Notification("[Footprints Debug] =======================");
        capi.Logger.Notification($"[Footprints Debug] Spawned {footprintCount} debug footprints.");
    }

    private static int GetVariantCount(EPrintTexture texture)
    {
        int variantIndex = 0;
        while (true)
        {
            try
            {
                var coords = UVCoordStorage.GetCoords(new components.Footprints.Footprint(new Vec3f(), 0f, false, false, 1f, texture, true, variantIndex), false);
                if (coords == null)
                {
                    break;
                }

                variantIndex++;
            }
            catch
            {
                break;
            }
        }

        return Math.Max(variantIndex, 1);
    }
}
#endif
