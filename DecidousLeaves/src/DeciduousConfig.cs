namespace DecidousLeaves
{
    // Shared config for the addon.
    public class DeciduousConfig
    {
        // Leaves go dormant below this temperature. Higher = winter earlier.
        public float EnterDormancyTemp;

        // Re-leafing temperature. Higher = trees stay bare longer.
        public float LeaveDormancyTemp = 19f;

        // Tree types that NEVER go dormant (evergreen wood codes).
        public string[] KeepLeavesTrees = new string[]
        {"acacia", "baldcypress", "bamboo", "ebony", "cypress",
         "mediterraneancypress", "kapok", "pine", "purpleheart", "redwood"};
    }
}
