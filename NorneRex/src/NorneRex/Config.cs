/*
 * Holds the mod's settings as one protobuf-serializable object, with the defaults set by the
 * property initializers. The growth and yield patches read Config.Instance on each call, so
 * replacing Instance takes effect on their next call. Three settings are stored as strings and
 * turned into enums by the getters at the bottom; each getter falls back to a fixed value on
 * unrecognised text. The verbosity getters combine a local level, a server level and a mode string
 * into the level actually used.
 */
using BeltaBex.Common.Configs;
using ProtoBuf;

namespace NorneRex;

/// <summary>
/// With SkipConstructor, protobuf-net does not run the constructor when deserializing. The
/// initializer defaults below therefore apply only to instances made with new, and a member missing
/// from the data keeps its type's zero value.
/// </summary>
[ProtoContract(SkipConstructor = true)]
public class Config
{
    /// <summary>
    /// The internal setter lets only this assembly swap in a loaded instance. Until then, readers
    /// see a default-valued one.
    /// </summary>
    public static Config Instance { get; internal set; } = new();
    /// <summary>
    /// The ProtoMember numbers identify each setting in serialized data and do not follow
    /// declaration order. Renumbering or reusing one would put stored or transmitted values into
    /// the wrong property.
    /// </summary>
    [ProtoMember(1)] [ConfigCommand(true, Min = 5, Max = 70)]
    public int BeehiveRadius { get; set; } = 35;

    /// <summary>
    /// ApplySpeedBoost multiplies the growth rate by 1 plus the hive effectiveness times this
    /// value. With an effectiveness of 1 and the default 0.2, crops grow 1.2 times as fast.
    /// </summary>
    [ProtoMember(2)] [ConfigCommand(true, Min = 0, Max = 1)]
    public float GrowthSpeedBonus { get; set; } = 0.2f;

    // Multiplicador de rendimento: +20% de frutos (em peso e quantidade)
    [ProtoMember(41)] [ConfigCommand(true)]
    public bool YieldBoost { get; set; } = true;
    /// <summary>
    /// The drop patch uses this value minus 1 as its bonus fraction, clamped at zero. A setting of
    /// 1.5 adds half again, while any value at or below 1 disables the bonus even when YieldBoost
    /// is true.
    /// </summary>
    [ProtoMember(37)] [ConfigCommand(true, Min = 0.1, Max = 3.0)]
    public float YieldMultiplier { get; set; } = 1.2f; // 1.2 = +20%
    [ProtoMember(31)] [ConfigCommand(true, Min = 5, Max = 50)]
    public int PlantsFullBoostDistanceToHive { get; set; } = 20;
    [ProtoMember(32)] [ConfigCommand(true, Min = 100, Max = 5000)]
    public int MinBeesForPlantBoost { get; set; } = 1000;
    /// <summary>
    /// GetBoostCalculationType matches this text case-sensitively. Any other text yields Full, not
    /// this default.
    /// </summary>
    [ProtoMember(46)] [ConfigCommand(true, AllowedValues = new[] { "Full", "LinearPopulation", "NormalizedLogk10Population" })]
    public string BoostCalculation { get; set; } = "NormalizedLogk10Population";
    [ProtoMember(47)] [ConfigCommand(true, Min = 0, Max = 100)]
    public float PopulationPercentForMaxBoost { get; set; } = 100;
    /// <summary>
    /// Unrecognised text maps to Max, the same as the default.
    /// </summary>
    [ProtoMember(48)] [ConfigCommand(true, AllowedValues = new[] { "Additive", "Max" })]
    public string MultipleBeehivesBoostCombination { get; set; } = "Max";

    [ProtoMember(3)] [ConfigCommand(true, Min=1000, Max=200000)]
    public int MaxBeePopulation { get; set; } = 50000;
    [ProtoMember(4)] [ConfigCommand(true, Min=100, Max=50000)]
    public int InitialBeePopulation { get; set; } = 5000;
    [ProtoMember(49)] [ConfigCommand(true, Min = 0, Max = 200000)]
    public int BeehiveConsideredEmptyBelowPopulation { get; set; } = 500;
    [ProtoMember(50)] [ConfigCommand(true, Min=40, Max=100)]
    public int PopulationPercentRequirementForSwarm { get; set; } = 80;
    [ProtoMember(51)] [ConfigCommand(true, Min=1, Max=70)]
    public int SwarmPopulationPercentage { get; set; } = 40;
    [ProtoMember(52)] [ConfigCommand(true, Min = 1, Max = 30)]
    public int SwarmCooldownDays { get; set; } = 8;
    [ProtoMember(53)] [ConfigCommand(true, Min = 0, Max = 100)]
    public int SwarmReturnToOriginOnFailedMigrationPercent { get; set; } = 20;
    [ProtoMember(54)] [ConfigCommand(true, Min = 0, Max = 70)]
    public int SwarmPopulationPercentageWhenNoBeehivesAvailable { get; set; } = 0;
    [ProtoMember(56)] [ConfigCommand(true, Min = 1, Max = 1000)]
    public int PreSwarmDurationHours { get; set; } = 40;
    [ProtoMember(55)] [ConfigCommand(true)]
    public bool EnableSwarms { get; set; } = true;
    [ProtoMember(57)] [ConfigCommand(true)]
    public bool SwarmSettingAfterPlacing { get; set; } = true;

    [ProtoMember(5)] [ConfigCommand(true, Min=0, Max=1000)]
    public int BaseDeathsPerDay { get; set; } = 100;
    [ProtoMember(6)] [ConfigCommand(true, Min=0, Max=50)]
    public int FlowerThreshold { get; set; } = 10;
    [ProtoMember(7)] [ConfigCommand(true, Min=0, Max=500)]
    public int DeathPerMissingFlower { get; set; } = 100;
    [ProtoMember(8)] [ConfigCommand(true, Min=1, Max=30)]
    public float DoublingTimeDays { get; set; } = 9;
    [ProtoMember(9)] [ConfigCommand(true, Min=0, Max=2000)]
    public int BonusGrowthPerFilledFrame { get; set; } = 100;
    [ProtoMember(10)] [ConfigCommand(true, Min=1, Max=50)]
    public float ReferenceFlowers { get; set; } = 10;
    [ProtoMember(11)] [ConfigCommand(true, Min=1000, Max=50000)]
    public float ReferenceBees { get; set; } = 25000;
    [ProtoMember(12)] [ConfigCommand(true, Min=1, Max=100)]
    public int MaxFlowersForHoneyProduction { get; set; } = 25;
    [ProtoMember(39)] [ConfigCommand(true, Min=0, Max=50000)]
    public int WinterDailyBeeDeathsWithoutFood { get; set; } = 500;
    [ProtoMember(40)] [ConfigCommand(true, Min=0, Max=1)]
    public float WinterFoodConsumptionMultiplier { get; set; } = 0.1f;
    [ProtoMember(16)] [ConfigCommand(true, Min=0, Max=40)]
    public float TemperatureOptimal { get; set; } = 10;
    [ProtoMember(15)] [ConfigCommand(true, Min=-20, Max=20)]
    public float TemperatureMinimum { get; set; } = -0;
    [ProtoMember(35)] [ConfigCommand(true)]
    public bool GreenhouseAffectsBeehive { get; set; } = true;
    [ProtoMember(38)] [ConfigCommand(true)]
    public bool WinterHardMode { get; set; } = true;
    [ProtoMember(28)] [ConfigCommand(true, Min=100, Max=5000)]
    public int BeesPerParticle { get; set; } = 1000;
    [ProtoMember(34)] [ConfigCommand(true, Min=0, Max=50)]
    public int BeehiveAlwaysSpawnNumberOfBees { get; set; } = 0;
    [ProtoMember(29)] [ConfigCommand(false, Min=0, Max=4)]
    public int InformationVerbosity { get; set; } = 2;
    [ProtoMember(33)] [ConfigCommand(false, Min=0, Max=1)]
    public float BeehiveAmbientVolume { get; set; } = 0.5f;
    [ProtoMember(42)] [ConfigCommand(true)]
    public bool SpeedBoost { get; set; } = true;
    /// <summary>
    /// Only consulted in ServerRecommended mode, where true keeps the local InformationVerbosity
    /// instead of the server level.
    /// </summary>
    [ProtoMember(44)] [ConfigCommand(false)]
    public bool DisableServerRecommended { get; set; } = false;
    /// <summary>
    /// Selects which of InformationVerbosity and InformationVerbosityServer
    /// GetEffectiveInformationVerbosity returns. Unrecognised text behaves as ClientSide.
    /// </summary>
    [ProtoMember(43)] [ConfigCommand(true, AllowedValues = new[] { "ClientSide", "ServerRecommended", "ServerForced" })]
    public string InformationVerbosityServerSideType { get; set; } = "ClientSide";
    [ProtoMember(45)] [ConfigCommand(true, Min=0, Max=4)]
    public int InformationVerbosityServer { get; set; } = 1;
    
    public InformationVerbosityServerSideType GetInformationVerbosityServerSideType()
    {
        return InformationVerbosityServerSideType switch
        {
            "ClientSide" => NorneRex.InformationVerbosityServerSideType.ClientSide,
            "ServerRecommended" => NorneRex.InformationVerbosityServerSideType.ServerRecommended,
            "ServerForced" => NorneRex.InformationVerbosityServerSideType.ServerForced,
            _ => NorneRex.InformationVerbosityServerSideType.ClientSide
        };
    }

    /// <summary>
    /// With the defaults (ClientSide), this returns the local level 2. Under ServerRecommended with
    /// DisableServerRecommended false, or under ServerForced, it returns the server level 1.
    /// </summary>
    public int GetEffectiveInformationVerbosity()
    {
        return GetInformationVerbosityServerSideType() switch
        {
            NorneRex.InformationVerbosityServerSideType.ClientSide => InformationVerbosity,
            NorneRex.InformationVerbosityServerSideType.ServerRecommended => DisableServerRecommended ? InformationVerbosity : InformationVerbosityServer,
            NorneRex.InformationVerbosityServerSideType.ServerForced => InformationVerbosityServer,
            _ => InformationVerbosity
        };
    }

    public BoostCalculationType GetBoostCalculationType()
    {
        return BoostCalculation switch
        {
            "Full" => BoostCalculationType.Full,
            "LinearPopulation" => BoostCalculationType.LinearPopulation,
            "NormalizedLogk10Population" => BoostCalculationType.NormalizedLogk10Population,
            _ => BoostCalculationType.Full
        };
    }

    public MultipleBeehivesBoostCombinationType GetMultipleBeehivesBoostCombinationType()
    {
        return MultipleBeehivesBoostCombination switch
        {
            "Additive" => MultipleBeehivesBoostCombinationType.Additive,
            "Max" => MultipleBeehivesBoostCombinationType.Max,
            _ => MultipleBeehivesBoostCombinationType.Max
        };
    }
}
