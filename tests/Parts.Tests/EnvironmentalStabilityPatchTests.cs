/*
 * Checks the patched temporal stability on the server. With its default settings the value depends
 * only on height. A glitch strength lowers it, and the listeners then run in the order they were
 * subscribed. When stability is disabled the result is 2 and the listeners are not applied.
 * Disposing the mod system removes only this mod's Harmony patches and leaves other owners'
 * patches in place. Private fields are set through reflection and put back in finally blocks so
 * that later tests see the defaults.
 */
using HarmonyLib;
using Vintagestory.GameContent;
using wenvironmentalstabilitypatch;
using Xunit;

namespace Parts.Tests
{
    public class EnvironmentalStabilityPatchTests
    {
        private static SystemTemporalStability Stability => Program.Host.Server.ModLoader.GetModSystem<SystemTemporalStability>();

        /// <summary>
        /// Writes a private field of the server's SystemTemporalStability; AccessTools.all lets the
        /// lookup find non-public instance fields.
        /// </summary>
        private static void SetField(string name, object value) =>
            typeof(SystemTemporalStability).GetField(name, AccessTools.all).SetValue(Stability, value);

        [Fact]
        public void StabilityIsAPureHeightCurveWithTheGlitchPenaltyThenTheListeners()
        {
            // Samples the height curve: 1.45 at y 128, 1.5 at y 250 and 1.2 at y -40, each to four
            // decimals.
            Assert.Equal(1.45f, Stability.GetTemporalStability(0, 128, 0), 4);
            Assert.Equal(1.5f, Stability.GetTemporalStability(0, 250, 0), 4);
            Assert.Equal(1.2f, Stability.GetTemporalStability(0, -40, 0), 4);

            // A glitch strength of 0.5 lowers the value at y 128 from 1.45 to 0.7.
            SetField("modGlitchStrength", 0.5f);
            try { Assert.Equal(0.7f, Stability.GetTemporalStability(0, 128, 0), 4); }
            finally { SetField("modGlitchStrength", 0f); }

            GetTemporalStabilityDelegate half = (stab, x, y, z) => stab / 2;
            GetTemporalStabilityDelegate minus = (stab, x, y, z) => stab - 0.1f;
            // The listeners run in the order they were added: 1.45 / 2 = 0.725, then 0.725 - 0.1 =
            // 0.625.
            Stability.OnGetTemporalStability += half;
            Stability.OnGetTemporalStability += minus;
            try { Assert.Equal(0.625f, Stability.GetTemporalStability(0, 128, 0), 4); }
            finally
            {
                Stability.OnGetTemporalStability -= half;
                Stability.OnGetTemporalStability -= minus;
            }
        }

        [Fact]
        public void DisabledStabilityGivesTwoWithoutListeners()
        {
            GetTemporalStabilityDelegate zero = (stab, x, y, z) => 0;
            Stability.OnGetTemporalStability += zero;
            // The listener would force 0, so a result of 2 shows that disabled stability returns
            // before any listener runs.
            SetField("temporalStabilityEnabled", false);
            try { Assert.Equal(2f, Stability.GetTemporalStability(0, 128, 0)); }
            finally
            {
                SetField("temporalStabilityEnabled", true);
                Stability.OnGetTemporalStability -= zero;
            }
        }

        [Fact]
        public void DisposeRemovesOnlyItsOwnPatches()
        {
            var host = Program.Host;
            var target = AccessTools.Method(typeof(SystemTemporalStability), "GetTemporalStability");
            var other = new Harmony("tests.other");
            // A second Harmony owner patches the same method with an empty postfix, giving Dispose
            // a foreign patch that it must leave alone.
            other.Patch(target, postfix: new HarmonyMethod(typeof(EnvironmentalStabilityPatchTests), nameof(Postfix)));
            try
            {
                // Disposing on every side leaves only the other owner's patch, and the unpatched
                // method then returns 1 at y 128.
                foreach (var api in host.Sides) api.ModLoader.GetModSystem<EnvironmentalStabilityPatchSystem>().Dispose();
                Assert.Equal(new[] { "tests.other" }, Harmony.GetPatchInfo(target).Owners);
                Assert.Equal(1f, Stability.GetTemporalStability(0, 128, 0));
            }
            finally
            {
                other.UnpatchAll("tests.other");
                // Starting the server system again reapplies the patch, which is why the final
                // assertion sees 1.45 again.
                host.Server.ModLoader.GetModSystem<EnvironmentalStabilityPatchSystem>().Start(host.Server);
            }
            Assert.Equal(1.45f, Stability.GetTemporalStability(0, 128, 0), 4);
        }

        /// <summary>
        /// Has no body; it only gives the other Harmony owner something to register.
        /// </summary>
        private static void Postfix() { }
    }
}
