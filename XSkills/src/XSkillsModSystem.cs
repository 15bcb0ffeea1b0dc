using HarmonyLib;
using Vintagestory.API.Common;
using XLib.XLeveling;

namespace XSkills
{
    /// <summary>
    /// Registers the skills the patches look up and applies this assembly's Harmony patches.
    /// </summary>
    public class XSkillsModSystem : ModSystem
    {
        private Harmony harmony;

        public override void Start(ICoreAPI api)
        {
            XLeveling xLeveling = XLeveling.Instance(api);
            xLeveling.RegisterSkill(new Mining());
            xLeveling.RegisterSkill(new Forestry());
            harmony = new Harmony(Mod.Info.ModID);
            // Both sides start in one process in single player: patch once, or dt is scaled twice.
            if (!Harmony.HasAnyPatches(Mod.Info.ModID)) harmony.PatchAll();
        }

        public override void Dispose()
        {
            harmony?.UnpatchAll(Mod.Info.ModID);
        }
    }

    public class Mining : Skill
    {
        public int MiningSpeedId { get; }

        public Mining() : base("mining")
        {
            // Per tier: percent faster, plus percent per skill level.
            MiningSpeedId = AddAbility(new Ability("miningspeed", 2, 10, 1, 20, 2, 30, 3));
        }
    }

    public class Forestry : Skill
    {
        public int MiningSpeedId { get; }

        public Forestry() : base("forestry")
        {
            MiningSpeedId = AddAbility(new Ability("choppingspeed", 2, 10, 1, 20, 2, 30, 3));
        }
    }
}
