// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common.Entities
{
    public abstract class EntityBehavior
    {
        public Entity entity;

        protected EntityBehavior(Entity entity) { this.entity = entity; }

        public virtual string PropertyName() => GetType().Name;
        public virtual void OnGameTick(float deltaTime) { }
    }

    public class Entity
    {
        public ICoreAPI Api;
        public IWorldAccessor World;
        public long EntityId;
        public AssetLocation Code;
        public EntityStats Stats { get; }
        public List<EntityBehavior> SidedBehaviors = new();

        public Entity() { Stats = new EntityStats(this); }

        public bool WildCardMatch(AssetLocation pattern) => Code != null && Code.WildCardMatch(pattern);

        public T GetBehavior<T>() where T : EntityBehavior => SidedBehaviors.OfType<T>().FirstOrDefault();
        public void AddBehavior(EntityBehavior behavior) => SidedBehaviors.Add(behavior);

        /// <summary>The engine calls this each game tick; every behavior ticks in turn.</summary>
        public virtual void OnGameTick(float dt)
        {
            foreach (EntityBehavior behavior in SidedBehaviors.ToArray()) behavior.OnGameTick(dt);
        }
    }

    /// <summary>Named stat categories, each a set of coded values; the blended value is their sum.</summary>
    public class EntityStats
    {
        private readonly Entity entity;
        private readonly Dictionary<string, Dictionary<string, float>> categories = new();

        public EntityStats(Entity entity) { this.entity = entity; }

        public EntityStats Register(string category, float baseValue = 1f)
        {
            categories[category] = new Dictionary<string, float> { ["base"] = baseValue };
            return this;
        }

        public EntityStats Set(string category, string code, float value, bool persistent = false)
        {
            if (!categories.TryGetValue(category, out var values)) categories[category] = values = new Dictionary<string, float>();
            values[code] = value;
            return this;
        }

        public EntityStats Remove(string category, string code)
        {
            if (categories.TryGetValue(category, out var values)) values.Remove(code);
            return this;
        }

        public float GetBlended(string category) => categories.TryGetValue(category, out var values) ? values.Values.Sum() : 1f;

        /// <summary>The value stored under one code, or null.</summary>
        public float? Get(string category, string code) =>
            categories.TryGetValue(category, out var values) && values.TryGetValue(code, out float v) ? v : null;
    }
}

namespace Vintagestory.API.Common
{
    public class EntityControls
    {
        public bool FloorSitting;
        public bool Sneak;
        public bool ShiftKey;
    }

    public interface IMountableSeat
    {
        Entity Entity { get; }
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new();
        public IMountableSeat MountedOn;
    }

    public class EntityPlayer : EntityAgent
    {
        public IPlayer Player;
        public string PlayerUID => Player?.PlayerUID;
    }
}
