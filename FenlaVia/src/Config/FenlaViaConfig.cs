/*
 * Holds the mod's settings as read from fenlavia.json: fresh hours for four raw meats, multipliers
 * for burn and melting durations, and two switches checked by the Harmony patches.
 */
namespace FenlaVia.Config
{
    public class FenlaViaConfig
    {
        public float RedMeatFreshHours { get; set; } = 36f;
        public float FishFreshHours { get; set; } = 12f;
        public float PoultryFreshHours { get; set; } = 24f;
        public float BushMeatFreshHours { get; set; } = 36f;
        public float BurnDurationMultiplier { get; set; } = 1.0f;
        public float CookingTimeMultiplier { get; set; } = 1.0f;
        public bool DisablePropickDensitySearch { get; set; } = true;
        public bool DisableSleeping { get; set; } = true;
    }
}
