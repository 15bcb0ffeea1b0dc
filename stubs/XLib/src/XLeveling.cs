// Stand-in for the XLib plug-in (skills and abilities), written from the parts' calls.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace XLib.XLeveling
{
    /// <summary>An ability of a skill; each tier holds ValuesPerTier values.</summary>
    public class Ability
    {
        public string Name { get; }
        public int Id { get; internal set; }
        public int ValuesPerTier { get; }
        public int[] Values { get; }

        public Ability(string name, int valuesPerTier, params int[] values)
        {
            Name = name;
            ValuesPerTier = valuesPerTier;
            Values = values;
        }
    }

    public class Skill
    {
        public string Name { get; }
        public int Id { get; internal set; }
        public List<Ability> Abilities { get; } = new();

        public Skill(string name) { Name = name; }

        /// <summary>Adds an ability and returns its id, the index into a player's abilities of this skill.</summary>
        public int AddAbility(Ability ability)
        {
            ability.Id = Abilities.Count;
            Abilities.Add(ability);
            return ability.Id;
        }
    }

    /// <summary>The skills registered by the mods; one per side.</summary>
    public class XLeveling : ModSystem
    {
        private readonly List<Skill> skills = new();

        public static XLeveling Instance(ICoreAPI api) => api.ModLoader.GetModSystem<XLeveling>();

        public void RegisterSkill(Skill skill)
        {
            skill.Id = skills.Count;
            skills.Add(skill);
        }

        public Skill GetSkill(string name) => skills.FirstOrDefault(s => s.Name == name);
        public IReadOnlyList<Skill> Skills => skills;

        public override void StartServerSide(ICoreServerAPI api)
        {
            api.Event.PlayerJoin += player => player.Entity.AddBehavior(new PlayerSkillSet(player.Entity, this));
        }
    }

    public class PlayerAbility
    {
        public Ability Ability { get; }
        public PlayerSkill PlayerSkill { get; }
        public int Tier { get; set; }

        public PlayerAbility(Ability ability, PlayerSkill playerSkill)
        {
            Ability = ability;
            PlayerSkill = playerSkill;
        }

        public int Value(int index) => Tier <= 0 ? 0 : Ability.Values[(Tier - 1) * Ability.ValuesPerTier + index];

        /// <summary>The value at index plus the next one per skill level, as a fraction of 100.</summary>
        public float SkillDependentFValue(int index) => (Value(index) + Value(index + 1) * PlayerSkill.Level) / 100f;
    }

    public class PlayerSkill
    {
        public Skill Skill { get; }
        public int Level { get; set; }
        public List<PlayerAbility> PlayerAbilities { get; }

        public PlayerSkill(Skill skill)
        {
            Skill = skill;
            PlayerAbilities = skill.Abilities.Select(a => new PlayerAbility(a, this)).ToList();
        }
    }

    /// <summary>A player's skills, indexed by skill id.</summary>
    public class PlayerSkillSet : EntityBehavior
    {
        public List<PlayerSkill> PlayerSkills { get; }

        public PlayerSkillSet(Entity entity, XLeveling xLeveling) : base(entity)
        {
            PlayerSkills = xLeveling.Skills.Select(s => new PlayerSkill(s)).ToList();
        }

        public PlayerSkill this[int id] => id >= 0 && id < PlayerSkills.Count ? PlayerSkills[id] : null;
    }
}
