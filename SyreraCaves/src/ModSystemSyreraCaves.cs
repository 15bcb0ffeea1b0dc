/*
 * Hooks the fracture caves into server world generation. On start it loads SyreraCaves.json, or
 * writes a three-layer default, and scales the engine's vanilla cave rate. It then builds one
 * FractureLayer per configured entry and wraps them in the multi-layer generator. A worldgen
 * callback stores the block accessor that the Terrain-pass handler hands to every layer, and the
 * handler then marks the column's chunks modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

namespace SyreraCaves
{
    public class ModSystemSyreraCaves : ModSystem
    {
        ICoreServerAPI sapi;
        IWorldGenBlockAccessor chunkGenBlockAccessor;
        SyreraCavesConfig config;
        MultiLayerFractureCaveGenerator multiLayerFractureCaveGen;

        /// <summary>
        /// Null until StartServerSide has run, and it requires at least one configured layer.
        /// </summary>
        public FractureLayer GetPrimaryLayer() => multiLayerFractureCaveGen?.Layers?[0];

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
            sapi = api;

            // Load or create config
            config = sapi.LoadModConfig<SyreraCavesConfig>("SyreraCaves.json");
            // Defaults are built and saved only when no config was loaded; an existing file, even
            // one with an empty layer list, is used as it stands.
            if (config == null)
            {
                config = new SyreraCavesConfig
                {
                    VanillaCaveScaling = 0.15d,
                    GlobalSkipClusterFrequency = 0.55d
                };

                // Default fracture layer 1
                config.FractureLayers.Add(new FractureLayerConfig
                {
                    Name = "PrimaryFracture",
                    FloorOffset = -85,
                    AvgHeight = 11,
                    MinHeight = 9,
                    MaxHeight = 27,
                    NoiseScale = 0.75
                });

                // Default fracture layer 2 — shallower, taller caves
                config.FractureLayers.Add(new FractureLayerConfig
                {
                    Name = "SecondaryFracture",
                    FloorOffset = -60,
                    AvgHeight = 9,
                    MinHeight = 0,
                    MaxHeight = 35,
                    NoiseScale = 1.0
                });

                // Default fracture layer 3 — smallest and shallowest
                config.FractureLayers.Add(new FractureLayerConfig
                {
                    Name = "TertiaryFracture",
                    FloorOffset = -30,
                    AvgHeight = 7,
                    MinHeight = 0,
                    MaxHeight = 13,
                    NoiseScale = 1.2
                });

                sapi.StoreModConfig<SyreraCavesConfig>(config, "SyreraCaves.json");
                sapi.Logger.Notification("SyreraCaves: Created default config file with 3 fracture layers.");
            }
            else
            {
                sapi.Logger.Notification("SyreraCaves: Loaded config file.");
            }

            // Scale vanilla caves
            try
            {
                var originalRate = TerraGenConfig.CavesPerChunkColumn;
                // CavesPerChunkColumn is a static engine setting, so the multiplier affects all
                // vanilla cave generation in this process; a scaling of 0.15 turns a rate of 2
                // into 0.3.
                TerraGenConfig.CavesPerChunkColumn = TerraGenConfig.CavesPerChunkColumn * config.VanillaCaveScaling;
                api.Logger.Notification("SyreraCaves: Scaled vanilla cave density from {0} to {1} ({2:P0} rate).",
                    originalRate,
                    TerraGenConfig.CavesPerChunkColumn,
                    config.VanillaCaveScaling);
            }
            catch (Exception ex)
            {
                api.Logger.Error("SyreraCaves: Failed to scale vanilla cave density: {0}.", ex);
            }

            // The accessor arrives through this callback and sits in a single field that the chunk
            // handler reads.
            sapi.Event.GetWorldgenBlockAccessor(OnWorldGenBlockAccessor);

            // Build a FractureLayer for each config entry
            var layers = new List<FractureLayer>();
            // A null layer list yields a generator with no layers rather than failing.
            if (config.FractureLayers != null)
            {
                foreach (var layerConfig in config.FractureLayers)
                {
                    var layer = new FractureLayer(
                        api.World.Seed,
                        api,
                        layerConfig
                    );
                    layer.Name = layerConfig.Name;
                    layer.AvgHeight = layerConfig.AvgHeight;
                    layer.MinHeight = layerConfig.MinHeight;
                    layer.MaxHeight = layerConfig.MaxHeight;
                    layers.Add(layer);
                }
            }

            multiLayerFractureCaveGen = new MultiLayerFractureCaveGenerator(
                api.World.Seed,
                api,
                config,
                layers
            );

            // Runs once per chunk column during the Terrain pass of the standard world type.
            sapi.Event.ChunkColumnGeneration(OnChunkColumnGen, EnumWorldGenPass.Terrain, "standard");
            sapi.Logger.Notification("SyreraCaves: Multi-layer fracture caves hooked.");
        }

        void OnWorldGenBlockAccessor(IChunkProviderThread chunkProvider)
        {
            chunkGenBlockAccessor = chunkProvider.GetBlockAccessor(true);
        }

        void OnChunkColumnGen(IChunkColumnGenerateRequest request)
        {
            try
            {
                multiLayerFractureCaveGen.GenerateAllLayers(request.ChunkX, request.ChunkZ, chunkGenBlockAccessor);
            }
            finally
            {
                // Runs whether or not generation threw, so every chunk in the column is flagged
                // modified; any exception still propagates afterwards.
                if (request?.Chunks != null)
                {
                    for (int cy = 0; cy < request.Chunks.Length; cy++)
                    {
                        request.Chunks[cy]?.MarkModified();
                    }
                }
            }
        }
    }
}
