/*
 * Holds every tunable setting of the mod in one object that protobuf serializes for the config
 * sync packet and the mod config file stores on disk, with each ConfigCommand attribute exposing a
 * property to the chat config commands. The static Instance is the copy the rest of the mod reads.
 * The mod system replaces it on load, on setting changes and when a server packet arrives, so a
 * reference held across those events can go stale.
 */
using BeltaBex.Common.Configs;
using ProtoBuf;

namespace RoamingBees;

/// <summary>
/// SkipConstructor makes deserialized copies skip the constructor, so the initializers below don't
/// run for them and any member absent from a packet keeps zero or false.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class Config
{
    /// <summary>
    /// This has no initializer, so a freshly constructed Config starts with a radius of 0.
    /// </summary>
    [ProtoMember(1)] [ConfigCommand(true, Min = 0, Max = 200)]
    public int BeeRoamingRadius { get; set; }

    /// <summary>
    /// Without a ProtoMember tag this property is left out of the synced packet.
    /// </summary>
    public bool EyesAndAntennaeEnabled { get; set; }

    /// <summary>Client-only: whether to receive bee particle spawn packets. Not shared with server.</summary>
    [ProtoMember(16)] [ConfigCommand(false)]
    public bool ReceiveParticles { get; set; } = true;
    
    [ProtoMember(17)] [ConfigCommand(true)]
    public bool EnableOnVanillaSkeps { get; set; } = true;
    [ProtoMember(18)] [ConfigCommand(true, Min = 0, Max = 100)]
    public int RoamingBeesPerVanillaSkep { get; set; } = 15;

    [ProtoMember(19)] [ConfigCommand(true)]
    public bool EnableOnFgcCeramic { get; set; } = true;
    [ProtoMember(20)] [ConfigCommand(true, Min = 0, Max = 100)]
    public int RoamingBeesPerFgcCeramic { get; set; } = 15;
    
    [ProtoMember(21)] [ConfigCommand(true)]
    public bool EnableOnFgcLangstroth { get; set; } = true;
    [ProtoMember(22)] [ConfigCommand(true, Min = 0, Max = 100)]
    public int RoamingBeesPerFgcLangstroth { get; set; } = 25;

    [ProtoMember(23)] [ConfigCommand(true, Min = 0, Max = 50)]
    public int BeesPerSwarmHovering { get; set; } = 15;
    [ProtoMember(24)] [ConfigCommand(true, Min = 0, Max = 50)]
    public int BeesPerSwarmTraveling { get; set; } = 15;
    
    /// <summary>
    /// Tags are the wire identity and don't follow declaration order; 16 to 24 are already used
    /// above, so a new member takes the next unused number.
    /// </summary>
    [ProtoMember(2)] [ConfigCommand(true, Min = 0, Max = 1)]
    public float RainfallSpawnStopThreshold { get; set; } = 0.1f;

    [ProtoMember(3)] [ConfigCommand(true, Min = 0, Max = 300)]
    public float MaxRainfallCooldownPenalty { get; set; } = 60.0f;

    [ProtoMember(4)] [ConfigCommand(true)]
    public bool GreenhouseAffectsBeehive { get; set; } = true;

    [ProtoMember(5)] [ConfigCommand(true, Min = -20, Max = 40)]
    public float MinTemperatureParticleSpawn { get; set; } = 8.0f;

    [ProtoMember(6)] [ConfigCommand(true, Min = -20, Max = 50)]
    public float MaxTemperatureParticleSpawn { get; set; } = 18.0f;

    [ProtoMember(7)] [ConfigCommand(true, Min = 0, Max = 1)]
    public float OptimalTemperatureSpawnChance { get; set; } = 0.75f;

    [ProtoMember(8)] [ConfigCommand(true, Min = 0, Max = 1)]
    public float BaseWindFrequency { get; set; } = 0.1f;
    [ProtoMember(9)] [ConfigCommand(true, Min = 0, Max = 20)]
    public float WindFrequencyMultiplier { get; set; } = 4.0f;
    [ProtoMember(10)] [ConfigCommand(true, Min = 0, Max = 1)]
    public float BaseWindNoiseStrength { get; set; } = 0.2f;
    [ProtoMember(11)] [ConfigCommand(true, Min = 0, Max = 5)]
    public float MaxWindNoiseStrength { get; set; } = 1f;

    [ProtoMember(12)] [ConfigCommand(true, Min = -90, Max = 90)]
    public float SunAltitudeMinDegrees { get; set; } = -5.0f;

    [ProtoMember(13)] [ConfigCommand(true, Min = 0, Max = 180)]
    public float SunAltitudeRangeDegrees { get; set; } = 10.0f;

    [ProtoMember(14)] [ConfigCommand(true, Min = 0, Max = 300)]
    public float MaxSunAltitudeCooldownPenalty { get; set; } = 30.0f;

    [ProtoMember(15)] [ConfigCommand(true, Min = 1, Max = 2000)]
    public int MaxGlobalRoamingBees { get; set; } = 200;
    
    public static Config Instance { get; internal set; } = new();
    
}
