/*
 * Registers the mod's settings, sets up translations and applies every Harmony patch in its
 * assembly at load. It then pays out cosmetic tokens left unpaid in the round director's extracted
 * list whenever the result screen ends, is closed, or the level changes. Awake sets the shared Log
 * and the Ready flag that Flush reads, and Flush does nothing until Ready is set. Flush compares
 * the result screen's position with the extracted list and adds a token for each remaining entry.
 * It then moves the position to the end, so any later call finds nothing pending.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SoloShared;
using UnityEngine;

namespace SoloCrates;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.solo.repo.solocrates";
    public const string Name = "SoloCrates";
    public const string Version = "1.2.1";

    /// <summary>
    /// Assigned in Awake before any logging happens there; Flush and the patches write through it
    /// too.
    /// </summary>
    internal static ManualLogSource Log = null!;
    /// <summary>
    /// Flush returns early while this is false, so a patched method that fires before Awake sets it
    /// pays nothing out.
    /// </summary>
    internal static bool Ready;

    internal static ConfigEntry<bool> HostOnlyEverything = null!;
    internal static ConfigEntry<int> ExtraPerCrate = null!;
    internal static ConfigEntry<int> MaxCosmeticsPerLevel = null!;
    internal static ConfigEntry<bool> ShowInGameSettings = null!;
    internal static ConfigEntry<bool> DumpTranslationList = null!;

    void Awake()
    {
        HostOnlyEverything = Config.Bind("Host", "HostOnlyEverything", true,
            "Only spawn extra crates when you are hosting or playing alone — spawning is the host's " +
            "job in R.E.P.O. The higher extraction limit is not affected: it only decides which of the " +
            "crates in the level count towards YOUR cosmetics, so it works as a guest too.");

        Log = Logger;
        // The acceptable range in the description holds this value to 0 through 20.
        ExtraPerCrate = Config.Bind("General", "ExtraCratesPerSpawn", 0,
            new ConfigDescription(
                "For every cosmetic crate the game spawns naturally, spawn this many extra. Real total is still " +
                "capped by how many cosmetic spawn spots the level has. 0 = vanilla.",
                new AcceptableValueRange<int>(0, 20)));

        MaxCosmeticsPerLevel = Config.Bind("General", "MaxCosmeticsPerLevel", 20,
            new ConfigDescription(
                "How many cosmetic crates you're allowed to EXTRACT per level. Vanilla caps this very low " +
                "(crates past the cap silently give no token), so this is the setting that actually controls " +
                "how many cosmetics you get.",
                new AcceptableValueRange<int>(1, 1000)));

        ShowInGameSettings = Config.Bind("General", "ShowInGameSettings", true,
            "Add these settings to the game's own Gameplay settings page, under a SOLOCRATES heading.");

        // Set before the translation setup and patching below, so Flush can act as soon as any
        // patch fires.
        Ready = true;

        DumpTranslationList = Config.Bind("General", "WriteTranslationList", false,
            "Write every line this mod shows to lang/_english.txt as you play, ready to be copied into a " +
            "new language file. For translating; off otherwise.");
        // Reads the translation-list setting bound just above, so that bind has to come first.
        Loc.Init(Name, Info.Location, s => Log.LogInfo(s), s => Log.LogWarning(s), DumpTranslationList.Value);

        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        // Counts the methods Harmony reports as patched after PatchAll; zero means none of the
        // hooks applied.
        int patchCount = new List<MethodBase>(harmony.GetPatchedMethods()).Count;
        Log.LogInfo($"{Name} v{Version} loaded; {patchCount} patch(es). Extra crates per spawn: {ExtraPerCrate.Value}.");
        if (patchCount == 0)
            Log.LogWarning("[SoloCrates] Patched nothing — the cosmetic spawn hook did not apply.");
    }
}

// Rescue: pay out any cosmetic tokens the result screen didn't reach.
//
// Paying out anything beyond what the screen already gave is safe: every token from the
// screen's current position onward is added once, and the screen's position is then moved
// past the end so it can't pay the same ones out again.
internal static class TokenRescue
{
    internal static void Flush(string why)
    {
        try
        {
            if (!Plugin.Ready) return;
            var screen = ResultScreenUI.instance;
            var director = RoundDirector.instance;
            var meta = MetaManager.instance;
            // If any of the three singletons is missing, there is no screen or round to pay from.
            if (screen == null || director == null || meta == null) return;

            var extracted = director.cosmeticWorldObjectsExtracted;
            if (extracted == null || extracted.Count == 0) return;

            int start = screen.cosmeticIndex;
            // An entry at the index that hasn't been rewarded is paid here as well. For example,
            // with 5 extracted, cosmeticIndex 3 and not rewarded, start becomes 2, pending is 3,
            // and entries 2, 3 and 4 each get a token.
            if (!screen.cosmeticIndexRewarded && start > 0) start--;
            int pending = extracted.Count - start;
            if (pending <= 0) return;

            for (int i = start; i < extracted.Count; i++)
                meta.CosmeticTokenAdd(extracted[i]);

            // Stop a real run of the screen from paying the same ones out again.
            screen.cosmeticIndex = extracted.Count;
            // With the index at the end and marked rewarded, a second Flush computes start equal
            // to Count and pending 0, so repeated calls add nothing.
            screen.cosmeticIndexRewarded = true;

            Plugin.Log.LogInfo($"[SoloCrates] Paid out {pending} cosmetic token(s) the result screen " +
                        $"didn't reach ({why}).");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[SoloCrates] Couldn't pay out the remaining tokens: {e.Message}"); }
    }

    // Watch for the screen finishing: state leaving RESULT means it has gone.
    [HarmonyPatch(typeof(ResultScreenUI), nameof(ResultScreenUI.Update))]
    internal static class WatchForEnd
    {
        /// <summary>
        /// Static, so it holds whether the previous Update call saw the Result state.
        /// </summary>
        static bool _wasResult;

        static void Postfix()
        {
            bool isResult = GameDirector.instance != null &&
                            GameDirector.instance.currentState == GameDirector.gameState.Result;
            // Fires only on the call where the state moves from Result to something else, not on
            // every later call.
            if (_wasResult && !isResult) Flush("the result screen ended");
            _wasResult = isResult;
        }
    }

    // When the result screen is closed.
    [HarmonyPatch(typeof(ResultScreenUI), nameof(ResultScreenUI.Disable))]
    internal static class OnDisable
    {
        /// <summary>
        /// As a prefix, this reads the screen before the game's own Disable code runs.
        /// </summary>
        static void Prefix() => Flush("the result screen was closed");
    }

    // Also on the way INTO the next level.
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    internal static class OnLevelChange
    {
        /// <summary>
        /// As a prefix, this pays out before ChangeLevel's own code runs.
        /// </summary>
        static void Prefix() => Flush("the level changed");
    }
}
