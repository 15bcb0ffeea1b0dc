// Stand-in for the host game's API, written from the parts' calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public delegate float GetTemporalStabilityDelegate(float stability, double x, double y, double z);

    public class TemporalStormRunTimeData
    {
        public bool nowStormActive;
        public double stormGlitchStrength;
    }

    /// <summary>The host's temporal stability system; here stability is a flat 1, shifted by the listeners.</summary>
    public class SystemTemporalStability : ModSystem
    {
        private ICoreAPI api;
        private bool temporalStabilityEnabled = true;
        private float modGlitchStrength;

        public event GetTemporalStabilityDelegate OnGetTemporalStability;

        public TemporalStormRunTimeData StormData = new();

        /// <summary>Where the world's rifts are.</summary>
        public List<Vec3d> Rifts = new();

        private float NearestRiftDistance(Vec3d pos) =>
            Rifts.Count == 0 ? 9999 : Rifts.Min(r => (float)Math.Sqrt((r.X - pos.X) * (r.X - pos.X) + (r.Y - pos.Y) * (r.Y - pos.Y) + (r.Z - pos.Z) * (r.Z - pos.Z)));

        public override void Start(ICoreAPI api)
        {
            this.api = api;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetTemporalStability(double x, double y, double z)
        {
            if (!temporalStabilityEnabled) return 2f;
            // Stability starts at a flat 1 wherever it is asked for, before the listeners run; in
            // the game it depends on the position and on temporal storms.
            float stability = 1f;
            if (OnGetTemporalStability != null)
            {
                foreach (GetTemporalStabilityDelegate listener in OnGetTemporalStability.GetInvocationList()) stability = listener(stability, x, y, z);
            }
            return stability;
        }
    }
}
