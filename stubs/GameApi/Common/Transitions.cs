// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumTransitionType { Perish, Dry, Burn, Cure, Ripen, Melt, Harden, Convert }

    public class TransitionableProperties
    {
        public EnumTransitionType Type;
        public NatFloat FreshHours;
        public NatFloat TransitionHours;
        public float TransitionRatio = 1;
    }

    public class CombustibleProperties
    {
        public float BurnTemperature;
        public float BurnDuration;
        public int MeltingPoint;
        public float MeltingDuration;
    }

    public enum EnumServerRunPhase { Start, Initialization, WorldReady, GameReady, LoadGamePre, ModsAndConfigReady, RunGame, Shutdown, Exit }
}

namespace Vintagestory.API.MathTools
{
    public enum EnumDistribution { UNIFORM, TRIANGLE, GAUSSIAN, NARROWGAUSSIAN, INVERSEGAUSSIAN }

    public class NatFloat
    {
        public float avg;
        public float var;
        public EnumDistribution dist;

        public NatFloat(float averagevalue, float variance, EnumDistribution distribution)
        {
            avg = averagevalue;
            var = variance;
            dist = distribution;
        }
    }
}
