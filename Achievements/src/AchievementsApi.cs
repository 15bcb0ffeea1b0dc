using achievements.Achievements.JsonLoader;
using System.Linq;
using Vintagestory.API.Common;

namespace Achievements
{
    /// <summary>
    /// Public entry points for other mods; they pass calls to the static registry.
    /// </summary>
    public class AchievementsApi
    {
        /// <summary>
        /// Registers an achievement.
        /// Why two parameters for id? So we can access resources by mod id, i.e survival:graphics/thisachievement.png
        /// </summary>
        /// <param name="modId">The id of your mod</param>
        /// <param name="achievementId">The id of your achievement. Can be your mod id but doesn't have to be</param>
        /// <param name="achievementGraphicCode">the graphic code path you wish to read an achievement graphic from. Item OR Block background code supports the achievement</param>
        public static void RegisterAchievement(string modId, string achievementId, string achievementGraphicCode)
        {
            Achievements.RegisterAchievement(modId, achievementId, achievementGraphicCode);
        }

        /// <summary>
        /// Unlock an achievement for a specific player
        /// </summary>
        /// <param name="achievementId">An achievement ID on any modId</param>
        /// <param name="player">the player to unlock for</param>
        public static void UnlockAchievementForPlayer(string achievementId, EntityPlayer player)
        {
            // An unknown id does nothing and throws no error.
            Achievements.GetAchievementFromID(achievementId)?.UnlockAchievement(player);
        }

        /// <summary>
        /// Checks if a given achievement has been unlocked for a player
        /// </summary>
        /// <param name="achievementId">An achievement ID on any mod id</param>
        /// <param name="player">the player to check</param>
        /// <returns></returns>
        public static bool IsAchievementUnlockedForPlayer(string achievementId, EntityPlayer player)
        {
            Achievement achievement = Achievements.GetAchievementFromID(achievementId);
            // An unknown id counts as not unlocked.
            return achievement != null && achievement.IsAchievementGot(player);
        }
    }
}
