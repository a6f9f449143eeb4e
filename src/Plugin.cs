/*
 * Sets up the plug-in when the mod loader creates it. Awake binds eleven settings from the
 * plug-in's config file into static entries that any class can read, then applies every Harmony
 * patch in the assembly. After that, the loader's frame loop calls Update each frame, which passes
 * control to AutoFisher.Update. Binding comes first, so every setting already holds its file or
 * default value before a patched method or the first Update runs.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AFKFishing;

[BepInPlugin("AFKFishing", "AFKFishing", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public static ConfigEntry<bool> ModEnabled;
    public static ConfigEntry<KeyboardShortcut> ToggleKey;
    public static ConfigEntry<float> RecastSeconds;
    public static ConfigEntry<float> CastDelay;
    public static ConfigEntry<int> LineCount;
    public static ConfigEntry<bool> AutoSelectBait;
    public static ConfigEntry<float> HookRange;
    public static ConfigEntry<bool> SpawnFishIfNone;
    public static ConfigEntry<float> SpawnDelay;
    public static ConfigEntry<bool> NoStamina;
    public static ConfigEntry<bool> NoDurability;

    private void Awake()
    {
        ModEnabled = Config.Bind("General", nameof(ModEnabled), true, "Turns the plug-in on or off");
        // The default is F6 alone; a file value such as F6 + LeftControl adds modifiers.
        ToggleKey = Config.Bind("General", nameof(ToggleKey), new KeyboardShortcut(KeyCode.F6), "Starts and stops auto fishing");
        RecastSeconds = Config.Bind("General", nameof(RecastSeconds), 30f, "Seconds a float may wait for a fish before it is recast");
        CastDelay = Config.Bind("General", nameof(CastDelay), 1f, "Seconds between the last float going and the next cast");
        LineCount = Config.Bind("General", nameof(LineCount), 1, "Lines thrown with each cast, one bait each");
        AutoSelectBait = Config.Bind("General", nameof(AutoSelectBait), true, "Equips the bait that the fish here take before each cast");
        HookRange = Config.Bind("General", nameof(HookRange), 10f, "Metres around the float in which a fish is hooked");
        SpawnFishIfNone = Config.Bind("General", nameof(SpawnFishIfNone), false, "Spawns a fitting fish under a float that waits with none near");
        SpawnDelay = Config.Bind("General", nameof(SpawnDelay), 20f, "Seconds a float waits in water before a fish is spawned");
        NoStamina = Config.Bind("General", nameof(NoStamina), false, "No stamina is spent while fishing");
        NoDurability = Config.Bind("General", nameof(NoDurability), false, "The rod in hand loses no durability");
        // PatchAll applies the [HarmonyPatch] classes of the calling assembly, registered under
        // the Harmony id AFKFishing.
        new Harmony("AFKFishing").PatchAll();
    }

    private void Update() => AutoFisher.Update();
}
