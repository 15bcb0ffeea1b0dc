namespace achievements.Achievements.JsonLoader;

/// <summary>
/// Selects the criteria required to unlock an achievement.
/// </summary>
public enum AchievementJsonCriteria
{
    /// <summary>
    /// Uses vanilla grid recipe outputs to unlock the achievements (example: "game:firestarter")
    /// </summary>
    CreateAnyFromGridRecipe,

    /// <summary>
    /// Checks for any (one) of the items of the inventory! Examples:
    /// game:log-grown-oak
    /// game:hammer-flint
    /// </summary>
    HaveAnyInInventory,

    /// <summary>
    /// Checks for all of the items of the inventory! Examples:
    /// game:log-grown-oak
    /// game:hammer-flint
    /// </summary>
    HaveAllInInventory,

    /// <summary>
    /// Checks for killing any (one) of the entities! Examples:
    /// game:hornedsnake-male
    /// game:hornedsnake-female
    /// </summary>
    KillAnyEntity,

    /// <summary>
    /// Checks for eating any (one) of the items! Examples:
    /// game:rot-acidic
    /// game:rot-humid
    /// </summary>
    EatAny,

    /// <summary>
    /// Checks for destroying any (one) of the blocks! Examples:
    /// game:stone-granite
    /// game:stone-andesite
    /// </summary>
    DestroyAnyBlock,

    /// <summary>
    /// Checks for placing any (one) of the blocks! Examples:
    /// game:stone-granite
    /// game:stone-andesite
    /// </summary>
    PlaceAnyBlock,

    /// <summary>
    /// ValidateAchievement checks no data count for this value. An empty criteriaData therefore
    /// leaves an achievement of this type enabled.
    /// </summary>
    ManualTrigger
}
