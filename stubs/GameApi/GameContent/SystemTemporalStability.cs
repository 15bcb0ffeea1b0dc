// Stand-in for the host game's API, written from the parts' calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public delegate float GetTemporalStabilityDelegate(float stability, double x, double y, double z);

    /// <summary>The host's temporal stability system; here stability is a flat 1, shifted by the listeners.</summary>
    public class SystemTemporalStability : ModSystem
    {
        private ICoreAPI api;
        private bool temporalStabilityEnabled = true;
        private float modGlitchStrength;

        public event GetTemporalStabilityDelegate OnGetTemporalStability;

        public override void Start(ICoreAPI api)
        {
            this.api = api;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetTemporalStability(double x, double y, double z)
        {
            if (!temporalStabilityEnabled) return 2f;
            float stability = 1f;
            if (OnGetTemporalStability != null)
            {
                foreach (GetTemporalStabilityDelegate listener in OnGetTemporalStability.GetInvocationList()) stability = listener(stability, x, y, z);
            }
            return stability;
        }
    }
}
