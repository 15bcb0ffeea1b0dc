/*
 * Registers both footprint behaviors on every side. On the client it loads the config, runs the
 * print clock on the world's elapsed game time, and builds the renderer, the player tracker and
 * the shared animal tick. Dispose tears these down on the client only.
 */
using components.Footprints;
using Footprints;
using Footprints.src.behaviors.client;
using Footprints.src.behaviors.server;
using Footprints.src.managers;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

/// <summary>
/// The mod's start: the behaviors are registered on both sides; on the client the config is loaded
/// and the renderer, the player tracker and the animal tick are started.
/// </summary>
public class Core : ModSystem
{
    public const string ConfigFileName = "footprints-client.json";

    /// <summary>
    /// Holds the defaults until StartClientSide loads the file, so code that reads it before then,
    /// or on the server, sees default values.
    /// </summary>
    public static ClientConfig ConfigClient = new();
    public static FootprintRenderer renderer;

    private PlayerFootprintTracker tracker;

    public class ClientConfig
    {
        public bool FootprintEffect = true;
        public bool TogglePlayers = true;
        public bool ToggleWhenSneaking = false;
        public bool RequireSneaking = false;
        public float SneakFadeInSpeed = 0.5f;
        public float SneakFadeOutSpeed = 0.5f;
        public bool LowResolution = false;
        public bool ToggleAnimals = true;
        public bool ToggleDomesticated = false;
        public bool ToggleLoreMonster = false;
        public bool ToggleAnimalsWhitelist = false;
        public List<string> AnimalsWhitelist = new();
        public float MinimalStepDistance = 0.5f;
        public int MaxFootprints = 2000;
        public int MaxVisibleFootprints = 500;
        public float MinimalDistance = 0.1f;
        public float RenderDistance = 64;
        public float FootprintOpacity = 0.8f;
    }

    public override void Start(ICoreAPI api)
    {
        api.RegisterEntityBehaviorClass("footprints", typeof(EntityFootprintsBehavior));
        api.RegisterEntityBehaviorClass(EntityFootprintsBehaviorSync.Code, typeof(EntityFootprintsBehaviorSync));
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        try
        {
            // A null result from loading falls back to defaults, the same as a file that cannot be
            // read.
            ConfigClient = api.LoadModConfig<ClientConfig>(ConfigFileName) ?? new ClientConfig();
        }
        catch (Exception e)
        {
            api.Logger.Warning("[Footprints] Could not read the config, using defaults: " + e.Message);
            ConfigClient = new ClientConfig();
        }
        // Writing the config back creates the file when it was missing and adds the default value
        // of any field the file lacked.
        api.StoreModConfig(ConfigClient, ConfigFileName);

        // Ties print fading and expiry to the world's elapsed milliseconds rather than to the
        // machine's tick count.
        Footprint.Clock = () => api.World.ElapsedMilliseconds;
        renderer = new FootprintRenderer(api);
        tracker = new PlayerFootprintTracker(api, renderer);
        FootprintTickManager.Start(api);
    }

    public override void Dispose()
    {
        // Only the client's instance created the renderer, tracker and tick, so only it disposes them.
        if (tracker == null) return;
        // The tracker is disposed before the renderer it was given. The static renderer field is
        // cleared afterwards so no stale instance is left behind.
        tracker.Dispose();
        renderer.Dispose();
        FootprintTickManager.Stop();
        renderer = null;
    }
}
