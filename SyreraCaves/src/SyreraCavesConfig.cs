/*
 * Settings objects serialized to and from the mod's JSON config. A key absent from the file keeps
 * its property initializer value, and _Instructions is stored alongside the settings as help text.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace SyreraCaves
{
    public class SyreraCavesConfig
    {
        public List<string> _Instructions { get; set; } = new List<string>()
        {
            "SyreraCaves Mod Config",
            "----------------------------------------",
            "VanillaCaveScaling: Scale vanilla cave density.",
            "  1.0 = full vanilla caves",
            "  0.15 = 15% density",
            "  0 = no vanilla caves",
            "",
            "GlobalSkipClusterFrequency:",
            "  Chance a solid rock cluster appears per chunk (0.0–1.0).",
            "  These clusters cut through ALL fracture layers.",
            "",
            "FractureLayers:",
            "  Define one or more fracture cave layers.",
            "  Each layer has:",
            "    Name: Descriptive name",
            "    FloorOffset: Vertical shift from mantle",
            "    AvgHeight: Average floor-to-ceiling spacing",
            "    MinHeight: Minimum spacing allowed floor to ceiling",
            "    MaxHeight: Maximum spacing allowed floor to ceiling",
            "    NoiseScale: Horizontal noise frequency multiplier (1.0 = default)"
        };

        /// <summary>
        /// Multiplied into the engine's vanilla cave rate at server start: 1.0 keeps it and 0
        /// removes vanilla caves.
        /// </summary>
        public double VanillaCaveScaling { get; set; } = 0.15d;
        public double GlobalSkipClusterFrequency { get; set; } = 0.55d;
        public List<FractureLayerConfig> FractureLayers { get; set; } = new List<FractureLayerConfig>();
    }

    public class FractureLayerConfig
    {
        public string Name { get; set; } = "NewLayer";
        /// <summary>
        /// Added to each floor height after the noise sum, so more negative values place the layer
        /// deeper.
        /// </summary>
        public int FloorOffset { get; set; } = -85;
        public int AvgHeight { get; set; } = 9;
        /// <summary>
        /// Only MaxHeight - MinHeight is used, halved as the noise swing around AvgHeight; 0 and 35
        /// allow 17.5 blocks per unit of noise.
        /// </summary>
        public int MinHeight { get; set; } = 0;
        public int MaxHeight { get; set; } = 35;
        /// <summary>
        /// Multiplies horizontal sample coordinates, so 0.5 doubles feature size.
        /// </summary>
        public double NoiseScale { get; set; } = 1.0;
    }
}
