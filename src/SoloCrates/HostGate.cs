using HarmonyLib;
using UnityEngine;

namespace SoloCrates
{
    // The "host only" switch: when it is on, the extra crates apply only on the
    // master client or in singleplayer.
    internal static class HostGate
    {
        public static bool Active
        {
            get
            {
                // Nothing applies before the plugin is ready.
                if (!Plugin.Ready) return false;
                // With the switch off, the extras apply everywhere.
                if (!Plugin.HostOnlyEverything.Value) return true;
                // If the check throws, this counts as not hosting, so no extra crates spawn.
                try { return SemiFunc.IsMasterClientOrSingleplayer(); } catch { return false; }
            }
        }
    }

    // Marks the time a cosmetic world object's extract is running.
    [HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.ExtractRPC))]
    internal static class CrateExtractWindowPatch
    {
        internal static bool InExtract;
        private static void Prefix() { InExtract = true; }
        /// <summary>
        /// A Finalizer runs even when ExtractRPC throws, so the flag is never left on.
        /// </summary>
        private static void Finalizer() { InExtract = false; }
    }

    // While an extract is running, the level's cosmetic count is raised to at
    // least the configured number of crates a run can keep.
    [HarmonyPatch(typeof(ValuableDirector), nameof(ValuableDirector.CosmeticWorldObjectLevelLoopsClampedGet))]
    internal static class CrateCapPatch
    {
        private static void Postfix(ref int __result)
        {
            if (!Plugin.Ready || !CrateExtractWindowPatch.InExtract) return;
            // Only raises the count, never lowers it.
            __result = Mathf.Max(__result, Plugin.MaxCosmeticsPerLevel.Value);
        }
    }

    // Each cosmetic spawn is followed by the configured number of extra spawns
    // with the same arguments. The re-entry flag keeps the extra spawns from
    // multiplying themselves.
    [HarmonyPatch(typeof(ValuableDirector), nameof(ValuableDirector.SpawnCosmeticWorldObject))]
    internal static class CrateMultiplierPatch
    {
        private static bool _reentry;

        private static void Postfix(ValuableDirector __instance, SemiFunc.Rarity _cosmeticRarity, int[] _volumeIndex, System.Collections.Generic.List<ValuableVolume>[] _volumes)
        {
            // The extra spawns call this method again, which would run this Postfix again without
            // the flag.
            if (_reentry || !HostGate.Active) return;
            var extra = Plugin.ExtraPerCrate.Value;
            if (extra <= 0) return;

            // With 3 extras, each spawn becomes 4 in all. The finally clears the flag even if a
            // spawn throws.
            _reentry = true;
            try { for (var i = 0; i < extra; i++) __instance.SpawnCosmeticWorldObject(_cosmeticRarity, _volumeIndex, _volumes); }
            finally { _reentry = false; }
        }
    }
}
