/*
 * Holds the journal hotkey, default L, and whether unlock messages reach all players.
 */
using Vintagestory.API.Client;

namespace Achievements;

internal class AchievementsConfig
{
    public int AchievementsJournalMenuKey = (int)GlKeys.L;
    public bool SendAchievementGotMessageToAllPlayers = true;

    public AchievementsConfig()
    {
    }
}
