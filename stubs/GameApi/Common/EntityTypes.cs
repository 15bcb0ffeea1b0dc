// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Datastructures
{
    public enum TagRegistryError { None, UnknownTag, TooManyTags }

    /// <summary>A set of entity tags, one bit per tag registered in the world's tag registry.</summary>
    public readonly struct TagSetFast
    {
        public readonly ulong Bits;

        public TagSetFast(ulong bits) { Bits = bits; }

        public bool IsEmpty => Bits == 0;
        public bool Overlaps(TagSetFast other) => (Bits & other.Bits) != 0;
        /// <summary>True when the set has tags and all of them are among the given tags.</summary>
        public bool IsFullyContainedIn(ref TagSetFast tags) => Bits != 0 && (Bits & tags.Bits) == Bits;
    }
}

namespace Vintagestory.API.Common
{
    public enum EnumEntityState { Active, Inactive, Despawned }
    public enum EnumLightLevelType { OnlyBlockLight, OnlySunLight, MaxLight, MaxTimeOfDayLight, TimeOfDaySunLight, Sunbrightness }
    public enum EnumDamageSource { Block, Player, Fall, Drown, Revive, Void, Explosion, Machine, Unknown, Internal, Entity, Weather }
    public enum EnumDespawnReason { Death, Combusted, OutOfRange, PickedUp, Unload, Disconnect, Expire, Removed }

    public static class GlobalConstants
    {
        public const int ChunkSize = 32;
        public const int GeneralChatGroup = 0;
    }

    public interface IProjectile
    {
        ItemStack ProjectileStack { get; }
        ItemStack WeaponStack { get; }
        Entities.Entity FiredBy { get; }
    }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public Entities.Entity SourceEntity;
        public Entities.Entity CauseEntity;

        public Entities.Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }

    /// <summary>The entities whose positions fall in one chunk.</summary>
    public interface IWorldChunk
    {
        Entities.Entity[] Entities { get; }
        int EntitiesCount { get; }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class RuntimeSpawnConditions
    {
        public string Group = "hostile";
        public EnumLightLevelType LightLevelType = EnumLightLevelType.MaxLight;
        public int MinLightLevel;
        public int MaxLightLevel = 32;
        public double MinDistanceToPlayer = 18;
    }

    public class SpawnConditions
    {
        public RuntimeSpawnConditions Runtime;
    }

    public class EntityClientProperties
    {
        public float SizeGrowthFactor;
    }

    public class EntityServerProperties
    {
        public SpawnConditions SpawnConditions;
        public ITreeAttribute Attributes;
    }

    /// <summary>An entity type: its code, tags, attributes and server-side spawn rules.</summary>
    public class EntityProperties
    {
        public AssetLocation Code;
        public string Class;
        public TagSetFast Tags;
        public JsonObject Attributes;
        public EntityServerProperties Server;
        public EntityClientProperties Client = new();
        /// <summary>The behaviors each side gives entities of this type: code and attributes.</summary>
        public JsonObject[] ClientBehaviors = Array.Empty<JsonObject>();
        public JsonObject[] ServerBehaviors = Array.Empty<JsonObject>();
    }

    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
        public DamageSource DamageSourceForDeath;
    }
}
