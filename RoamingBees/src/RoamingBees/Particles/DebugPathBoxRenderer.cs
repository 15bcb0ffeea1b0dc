/*
 * Draws the outline of a cuboid as short-lived particles. Render builds the eight corners,
 * SpawnEdge lays evenly spaced points along each of the twelve edges, and SpawnPoint spawns one
 * marker per point from a shared template. The markers fade quickly, so the outline stays visible
 * only while a caller keeps rendering the box again.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RoamingBees.Particles;

internal static class DebugPathBoxRenderer
{
    // A step of 0.5 leaves gaps in several cuboid edges at draw distance because
    // particle positions also drift before they fill in. 0.04 keeps all twelve
    // edges connected while staying below the pending debug particle count cap.
    private const double edge_step = 0.04;

    /// <summary>
    /// Built once on first use and then only cloned, so every marker shares the same size, lifetime
    /// and color.
    /// </summary>
    private static SimpleParticleProperties? _markerProperties;

    private static SimpleParticleProperties MarkerProperties() => _markerProperties ??= new()
    {
        MinPos = new Vec3d(),
        MinVelocity = new Vec3f(),
        MinSize = 0.16f,
        MaxSize = 0.16f,
        LifeLength = 0.45f,
        WithTerrainCollision = false,
        ParticleModel = EnumParticleModel.Quad,
        MinQuantity = 1,
        AddQuantity = 0,
        Color = ColorUtil.ToRgba(235, 40, 255, 255),
        GravityEffect = 0,
        SelfPropelled = false,
        RandomVelocityChange = false,
        WindAffected = false,
    };

    public static void Render(IClientWorldAccessor world, Cuboidf box)
    {
        // In each corner name the three digits pick the X, Y and Z bound in turn: 0 takes the
        // first bound (X1, Y1, Z1) and 1 takes the second.
        Vec3d p000 = new(box.X1, box.Y1, box.Z1);
        Vec3d p100 = new(box.X2, box.Y1, box.Z1);
        Vec3d p010 = new(box.X1, box.Y2, box.Z1);
        Vec3d p110 = new(box.X2, box.Y2, box.Z1);
        Vec3d p001 = new(box.X1, box.Y1, box.Z2);
        Vec3d p101 = new(box.X2, box.Y1, box.Z2);
        Vec3d p011 = new(box.X1, box.Y2, box.Z2);
        Vec3d p111 = new(box.X2, box.Y2, box.Z2);

        // Three edges leave p000, three leave p111, and the last six join the remaining corners,
        // so each edge of the box is drawn exactly once.
        SpawnEdge(world, p000, p100);
        SpawnEdge(world, p000, p010);
        SpawnEdge(world, p000, p001);
        SpawnEdge(world, p111, p011);
        SpawnEdge(world, p111, p101);
        SpawnEdge(world, p111, p110);
        SpawnEdge(world, p100, p101);
        SpawnEdge(world, p100, p110);
        SpawnEdge(world, p010, p011);
        SpawnEdge(world, p010, p110);
        SpawnEdge(world, p001, p011);
        SpawnEdge(world, p001, p101);
    }

    private static void SpawnEdge(IClientWorldAccessor world, Vec3d from, Vec3d to)
    {
        Vec3d delta = to - from;
        double length = delta.Length();
        // A zero-length edge still gets one marker at its start.
        if (length <= 0)
        {
            SpawnPoint(world, from.X, from.Y, from.Z);
            return;
        }

        // Math.Max keeps at least one step, so both endpoints are always drawn. A one-block edge
        // gets about 25 steps and, because the loop includes i == steps, about 26 points. Corners
        // are drawn once by each of their three edges.
        int steps = Math.Max(1, (int)Math.Ceiling(length / edge_step));
        for (int i = 0; i <= steps; i++)
        {
            double t = i / (double)steps;
            SpawnPoint(
                world,
                from.X + (delta.X * t),
                from.Y + (delta.Y * t),
                from.Z + (delta.Z * t));
        }
    }

    private static void SpawnPoint(IClientWorldAccessor world, double x, double y, double z)
    {
        // Cloning leaves the shared template unchanged when MinPos is set.
        SimpleParticleProperties properties = MarkerProperties().Clone(world);
        properties.MinPos = new Vec3d(x, y, z);
        world.SpawnParticles(properties);
    }
}
