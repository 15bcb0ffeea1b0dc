/*
 * A Harmony prefix on Block.OnGettingBroken that speeds up block breaking with skill abilities. It
 * scales the dt time step that the method receives. Pickaxes read the mining skill's mining speed
 * ability and axes read the forestry skill's. Any other tool leaves dt unchanged.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using XLib;
using XLib.XLeveling;
using Vintagestory.API.Common.Entities;

namespace XSkills.Compatibility
{
    [HarmonyPatch(typeof(Block), nameof(Block.OnGettingBroken))]
    public class ImmersiveMining
    {

        /// <summary>
        /// Runs last so that the scaling applies on top of any dt that earlier prefixes already
        /// changed, before the original method uses it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        //Prefix for getting broken
        public static void Prefix(IPlayer player, ItemSlot itemslot, ref float dt)
        {
            // Missing entities and non-positive dt exit early, so only a positive step is ever
            // scaled.
            if (player?.Entity == null || dt <= 0) return;
            if (itemslot?.Itemstack?.Item?.Tool == null) return;
            EnumTool? itemTool = itemslot?.Itemstack?.Item?.Tool;

            PlayerSkillSet skillSet = player.Entity.GetBehavior<PlayerSkillSet>();
            if (skillSet == null)
                return;

            XLeveling xLeveling = XLeveling.Instance(player.Entity.Api);
            float multiplier = 1;

            if (itemTool == EnumTool.Pickaxe)
            {
                Mining skill = xLeveling.GetSkill("mining") as Mining;

                // If the player has no entry for this skill, the ability is null and the
                // multiplier stays 1.
                PlayerAbility miningSpeedAbility = skillSet[skill.Id]?.PlayerAbilities[skill.MiningSpeedId];
                if (miningSpeedAbility != null && miningSpeedAbility.Tier > 0)
                {
                    // The ability value is added to a base of 1, so a value of 0.25 turns a dt of
                    // 0.04 into 0.05.
                    multiplier += miningSpeedAbility.SkillDependentFValue(0);
                }
            }
            else if (itemTool == EnumTool.Axe)
            {

                Forestry skill = xLeveling.GetSkill("forestry") as Forestry;

                PlayerAbility miningSpeedAbility = skillSet[skill.Id]?.PlayerAbilities[skill.MiningSpeedId];
                if (miningSpeedAbility != null && miningSpeedAbility.Tier > 0) multiplier += miningSpeedAbility.SkillDependentFValue(0);
            }

            // Because dt is passed by ref, the original method works with the scaled step.
            dt *= multiplier;
            
        }
    }
}
