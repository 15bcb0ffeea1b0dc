/*
 * Holds the tuning values read from the mod config file. The first time Initialize runs, it seeds
 * the mount code list with a sailed-boat wildcard.
 */
using System.Collections.Generic;

namespace RestfulSit.Code
{
    public class RestfulSitConfig
    {
        public bool EnableMultiplier;
        public float HungerRateModifier = -0.25f;
        public float HungerRateMultiplier = 0.75f;
        public float HoDCompatThirstRateModifier = -0.25f;
        public bool OneTimeGenerateDefaultMountCodes = true;
        public List<string> RestfulMountCodes = new();

        public void Initialize()
        {
            // The flag is cleared after seeding, so once it is stored, later edits to the list are
            // kept.
            if (OneTimeGenerateDefaultMountCodes)
            {
                RestfulMountCodes = new List<string>();
                RestfulMountCodes.Add("boat-sailed-*");
                OneTimeGenerateDefaultMountCodes = false;
            }
        }
    }
}
