// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.Common
{
    public enum EnumGetClimateMode { WorldGenValues, NowValues, ForSuppliedDateValues, ForSuppliedDate_TemperatureOnly, ForSuppliedDate_TemperatureRainfallOnly }

    public class ClimateCondition
    {
        public float Temperature;
        public float Rainfall;
        public float WorldgenRainfall;
        public float Fertility;
        public float ForestDensity;
    }
}
