// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw, Pitch;
        public int Dimension;

        public Vec3d XYZ => new(X, Y, Z);
        public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);

        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public void SetPos(Vec3d pos) => SetPos(pos.X, pos.Y, pos.Z);
        public double SquareDistanceTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
        public Vec3d Motion = new();

        public void SetFrom(EntityPos pos)
        {
            SetPos(pos.X, pos.Y, pos.Z);
            Yaw = pos.Yaw;
            Pitch = pos.Pitch;
            Dimension = pos.Dimension;
            Motion = new Vec3d(pos.Motion.X, pos.Motion.Y, pos.Motion.Z);
        }
    }

    public abstract class EntityBehavior
    {
        public Entity entity;

        protected EntityBehavior(Entity entity) { this.entity = entity; }

        public virtual string PropertyName() => GetType().Name;
        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        public virtual void OnEntityDeath(DamageSource damageSourceForDeath) { }
        public virtual void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data, ref EnumHandling handled) { }
    }

    public class Entity
    {
        public ICoreAPI Api;
        public IWorldAccessor World;
        public long EntityId;
        public AssetLocation Code;
        public EntityPos Pos = new();
        public EntityProperties Properties;
        public EnumEntityState State;
        public bool Alive = true;
        public TreeAttribute Attributes = new();
        public SyncedTreeAttribute WatchedAttributes = new();
        public TagSetFast Tags;
        public EntityStats Stats { get; }
        public List<EntityBehavior> SidedBehaviors = new();

        public Entity() { Stats = new EntityStats(this); }

        public bool WildCardMatch(AssetLocation pattern) => Code != null && Code.WildCardMatch(pattern);

        public T GetBehavior<T>() where T : EntityBehavior => SidedBehaviors.OfType<T>().FirstOrDefault();
        public void AddBehavior(EntityBehavior behavior) => SidedBehaviors.Add(behavior);
        public bool HasBehavior<T>() where T : EntityBehavior => GetBehavior<T>() != null;
        public string FirstCodePart() => Code?.Path.Split('-')[0];
        public virtual string GetName() => Vintagestory.API.Config.Lang.Get(Code.Domain + ":item-creature-" + Code.Path);

        /// <summary>The entity is hit; health is not kept here, so only whether a living entity took it is told.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage) => Alive && damage > 0;

        /// <summary>
        /// The entity dies: it is removed from its world, and the server tells who listens to deaths.
        /// A player stays in its world until it respawns.
        /// </summary>
        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            Alive = reason != EnumDespawnReason.Death && Alive;
            if (this is not EntityPlayer) State = EnumEntityState.Despawned;
            if (reason == EnumDespawnReason.Death) foreach (EntityBehavior behavior in SidedBehaviors.ToArray()) behavior.OnEntityDeath(damageSourceForDeath);
            if (this is not EntityPlayer) (World as GameApi.Host.World)?.Despawn(this, reason, damageSourceForDeath);
        }

        /// <summary>The entity leaves its world: each behavior hears why.</summary>
        public virtual void OnEntityDespawn(EntityDespawnData despawn)
        {
            foreach (EntityBehavior behavior in SidedBehaviors.ToArray()) behavior.OnEntityDespawn(despawn);
        }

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

        /// <summary>
        /// The persistent argument is ignored in this stub, so a persistent value is kept only in
        /// memory like any other; in the game, persistent stat values are saved with the entity.
        /// </summary>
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
        public bool CtrlKey;
    }

    public interface IMountableSeat
    {
        Entity Entity { get; }
    }

    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
    }

    public class EntityAgent : Entity
    {
        public Vec3d PositionBeforeFalling;

        public void TeleportTo(int x, int y, int z) => TeleportTo((double)x, y, z);
        /// <summary>
        /// Only Pos is moved in this stub, and at once; the game's teleport also handles the
        /// server-side position and loading the chunks at the target.
        /// </summary>
        public virtual void TeleportTo(double x, double y, double z) => Pos.SetPos(x, y, z);

        public EntityControls Controls = new();
        public IMountableSeat MountedOn;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null) => base.Die(reason, damageSourceForDeath);
    }

    public class EntityPlayer : EntityAgent
    {
        public event Action OnFootStep;
        public event Action<double> OnImpact;
        public bool OnGround = true;
        /// <summary>
        /// The eye offset is fixed here at 1.6 blocks above the feet; the game derives it from the
        /// entity's configured eye height.
        /// </summary>
        public Vec3d CameraPos => new(Pos.X, Pos.Y + 1.6, Pos.Z);

        /// <summary>The engine calls this at each step the player takes.</summary>
        public void FootStep() => OnFootStep?.Invoke();

        /// <summary>The engine calls this when the player hits something at this vertical speed (negative: downward).</summary>
        public void Impact(double motionY) => OnImpact?.Invoke(motionY);

        public IPlayer Player;
        public string PlayerUID => Player?.PlayerUID;
        public EntitySelection EntitySelection;
        public ItemSlot RightHandItemSlot => Player?.InventoryManager.ActiveHotbarSlot;
        public ItemSlot LeftHandItemSlot { get; } = new();
    }
}
