/*
 * After assets finalize, this stores the API in a static field and disables every grid recipe
 * whose output path begins with hide-scraped-, also hiding it from created-by listings.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace MadHides
{
    public class MadhidesModSystem : ModSystem
    {
        /// <summary>
        /// Null until AssetsFinalize runs, so other code must not read it earlier.
        /// </summary>
        public static ICoreAPI _api;

        public override void AssetsFinalize(ICoreAPI api)
        {
            base.AssetsFinalize(api);
            _api = api;

            // Disable grid recipes that produce scraped hides
            api.World?.GridRecipes
                .FindAll(recipe => recipe.Output?.Code?.Path.StartsWith("hide-scraped-") ?? false)
                .ForEach(recipe =>
                {
                    recipe.Enabled = false;
                    recipe.ShowInCreatedBy = false;
                });
        }
    }
}
