namespace achievements.Achievements.JsonLoader;

/// <summary>
/// Rule: ValidateAchievement can only turn enabled off. It never turns it on, so a disabled entry
/// stays disabled.
/// </summary>
public class AchievementJson
{
    // The text a player has to type to find the achievement to get it via chat
    public string id = string.Empty;

    // This is how the achievement icon is linked
    public string graphicCode = string.Empty;

    // The check logic for the achievement
    public AchievementJsonCriteria criteriaType;

    // The data for the check logic
    public string[] criteriaData = { };

    // Lists the achievement in the appropriate order in the achievements GUI
    public int orderInList = 1000;
    
    // This is used if the achievement is added via the extended api.
    // It can also be used to disable the achievement with another mod is not loaded.
    public string requiredModId = string.Empty;

    /// <summary>
    /// This is set only through SetModDomain, not from a public field like the others.
    /// </summary>
    private string modID = string.Empty;
    public void SetModDomain(string modID)
    {
        this.modID = modID;
    }

    // Toggles the achievement on and off
    public bool enabled = false;

    public string GetModDomain()
    {
        return modID;
    }

    /// <summary>
    /// Legacy graphic codes are rewritten before the data checks. Any failed check disables the
    /// achievement and returns early.
    /// </summary>
    public void ValidateAchievement()
    {
        // Converts the old version of the water item code to the right one.
        if (this.graphicCode == "hydrateordiedrate:istilledwaterportion") { this.graphicCode = "hydrateordiedrate:waterportion-fresh-distilled-clean"; }
        else if (this.graphicCode == "hydrateordiedrate:boildwaterportion-fresh-rain-clean") { this.graphicCode = "hydrateordiedrate:waterportion-boiled-rain-clean"; }
        // A null array disables the achievement before any Length check could throw.
        if (this.criteriaData == null) { enabled = false; return; }
        // Each listed criteria type needs at least one data entry. ManualTrigger is not checked,
        // so it stays enabled with empty data.
        if (this.criteriaType == AchievementJsonCriteria.CreateAnyFromGridRecipe && this.criteriaData.Length < 1) { enabled = false; return; }
        if (this.criteriaType == AchievementJsonCriteria.HaveAnyInInventory && this.criteriaData.Length < 1) { enabled = false; return; }
        if (this.criteriaType == AchievementJsonCriteria.HaveAllInInventory && this.criteriaData.Length < 1) { enabled = false; return; }
        if (this.criteriaType == AchievementJsonCriteria.KillAnyEntity && this.criteriaData.Length < 1) { enabled = false; return; }
        if (this.criteriaType == AchievementJsonCriteria.EatAny && this.criteriaData.Length < 1) { enabled = false; return; }
        if (this.criteriaType == AchievementJsonCriteria.DestroyAnyBlock && this.criteriaData.Length < 1) { enabled = false; return; }
        if (this.criteriaType == AchievementJsonCriteria.PlaceAnyBlock && this.criteriaData.Length < 1) { enabled = false; return; }

    }
}
