using HarmonyLib;
using Vintagestory.API.Common;

namespace ImprovedQuenching;

public class ImprovedQuenchingModSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        base.Start(api);

        // Initialize Harmony and apply all annotated patches in the assembly
        var harmony = new Harmony("improvedquenching");
        // PatchAll scans this assembly, so every class carrying HarmonyPatch attributes here is
        // applied at startup, once per process even when both sides start in it.
        if (!Harmony.HasAnyPatches("improvedquenching")) harmony.PatchAll();

        api.Logger.Event("[ImprovedQuenching] Mod started and patches applied.");
    }

    public override void Dispose()
    {
        // Clean up patches when the mod unloads
        var harmony = new Harmony("improvedquenching");
        // Unpatching by this id removes only patches registered under "improvedquenching", leaving
        // other mods' Harmony patches in place.
        harmony.UnpatchAll("improvedquenching");
        base.Dispose();
    }
}
