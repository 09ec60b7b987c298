/*
 * Installs a Harmony prefix on CraftFromChests' nearby-container lookup, but only when that method
 * can be found at runtime. The prefix keeps one shared static cache of the last scan: the list,
 * position, radius, time and local-player identity. A call that matches all of these gets a
 * filtered copy of the cached list. Any other call runs Scan and refills the cache, and an
 * exception clears it and lets the original method run.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CraftFromChestsPerfFix
{
    // Client-side performance fix for CraftFromChests.
    //
    // CraftFromChests calls ContainerUtils.GetNearbyContainers() repeatedly during a
    // crafting-menu refresh, and each call is a full OverlapSphere plus GetComponentInParent
    // on each hit, filtered by CheckAccess.
    //
    // This mod caches the resulting chest list for a short interval and hands out a copy on
    // each call. Item counts stay live; only the nearby-chest LIST is reused for up to
    // CacheSeconds (default 0.75s), or until the player moves more than MoveThreshold, the
    // radius changes, or the local player changes. On rescan, CheckAccess is re-applied
    // against the local player.
    //
    // Fallback: if anything in the cached path fails, the original scan runs unmodified for
    // that call.
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("toxo.craftfromchests", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "renrinex.craftfromchestsperffix";
        public const string PluginName = "CraftFromChests Perf Fix";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Assigned in Awake and also used by the patch's error handler.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> CacheSeconds;
        internal static ConfigEntry<float> MoveThreshold;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Cache CraftFromChests' nearby-chest scan briefly so one crafting-menu refresh does one scan instead of hundreds. Client-side only.");
            // Both this value and MoveThreshold are read on every patched call, so a change made
            // while the game runs takes effect on the next lookup.
            CacheSeconds = Config.Bind("General", "CacheSeconds", 0.75f,
                new ConfigDescription("How long the nearby-chest list is reused. Item counts are always read live; only the chest list is cached.",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            MoveThreshold = Config.Bind("General", "MoveThreshold", 1.5f,
                new ConfigDescription("Rescan early if the player moves more than this many metres from the cached scan position.",
                    new AcceptableValueRange<float>(0.5f, 10f)));

            // When disabled, nothing is patched. Turning Enabled on later has no effect until
            // Awake runs again.
            if (!Enabled.Value)
            {
                Log.LogInfo("CraftFromChests Perf Fix disabled in config.");
                return;
            }

            // The type and the (Vector3, float) overload are looked up by name, so the mod loads
            // even without CraftFromChests. If either lookup fails, target stays null.
            var containerUtils = AccessTools.TypeByName("CraftFromChests.ContainerUtils");
            var target = containerUtils == null ? null
                : AccessTools.Method(containerUtils, "GetNearbyContainers", new[] { typeof(Vector3), typeof(float) });
            if (target == null)
            {
                Log.LogWarning("CraftFromChests not found; perf fix inactive, nothing patched.");
                return;
            }

            _harmony = new Harmony(PluginGUID);
            _harmony.Patch(target, prefix: new HarmonyMethod(typeof(GetNearbyContainersPatch), nameof(GetNearbyContainersPatch.Prefix)));
            Log.LogInfo("CraftFromChests Perf Fix v" + PluginVersion + " loaded (client-side scan cache, " + CacheSeconds.Value + "s).");
        }

        private void OnDestroy()
        {
            // _harmony is null when Awake returned early, and then there is nothing to unpatch.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }

    internal static class GetNearbyContainersPatch
    {
        /// <summary>
        /// Resolved by reflection. If it comes back null, Scan adds containers without the access
        /// filter.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CheckAccessMethod =
            AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

        /// <summary>
        /// This one buffer is shared by every scan. Scan switches to an allocating query when the
        /// buffer fills.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[16384];
        private static List<Container> _cached;
        private static Vector3 _cachedPosition;
        /// <summary>
        /// _cached starts null, so the very first call always scans whatever these starting values
        /// are.
        /// </summary>
        private static float _cachedRadius = -1f;
        private static float _cachedAt = -100f;
        private static long _cachedPlayerId;
        private static bool _cachedHadLocalPlayer;

        internal static bool Prefix(Vector3 position, float radius, ref List<Container> __result)
        {
            try
            {
                var now = Time.realtimeSinceStartup;
                var player = Player.m_localPlayer;
                // With no local player the id is 0. _cachedHadLocalPlayer keeps "no player" apart
                // from a real id of 0.
                var playerId = player != null ? player.GetPlayerID() : 0L;

                // Radius must match exactly, as a float. With the defaults, a move of 1.2 m gives
                // a squared distance of 1.44, which is within 2.25, so the list is reused. A move
                // of 1.6 m gives 2.56, which forces a rescan.
                if (_cached != null
                    && radius == _cachedRadius
                    && player != null == _cachedHadLocalPlayer
                    && playerId == _cachedPlayerId
                    && now - _cachedAt <= Plugin.CacheSeconds.Value
                    && (position - _cachedPosition).sqrMagnitude <= Plugin.MoveThreshold.Value * Plugin.MoveThreshold.Value)
                {
                    // Same menu refresh (or very near): reuse the chest list, skip the physics scan.
                    var copy = new List<Container>(_cached.Count);
                    // Skips chests destroyed since the scan, which Unity compares as null, and
                    // chests that no longer have an inventory. The cached list itself is not
                    // pruned.
                    foreach (var container in _cached)
                    {
                        if (container != null && container.GetInventory() != null) copy.Add(container);
                    }
                    // Callers always get a fresh list, so changes they make never reach _cached.
                    __result = copy;
                    return false; // skip original
                }

                var scanned = Scan(position, radius, player, playerId);
                _cached = scanned;
                _cachedPosition = position;
                _cachedRadius = radius;
                _cachedAt = now;
                _cachedPlayerId = playerId;
                _cachedHadLocalPlayer = player != null;
                // A copy again, so the caller cannot change the list that later calls reuse.
                __result = new List<Container>(scanned);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Perf fix scan failed, using original: " + ex.Message);
                // Clearing the cache makes the next call scan fresh instead of reusing a list from
                // before the failure.
                _cached = null;
                return true; // run original so behaviour matches upstream
            }
        }

        private static List<Container> Scan(Vector3 position, float radius, Player local, long playerId)
        {
            var result = new List<Container>();
            var seen = new HashSet<int>();
            var count = Physics.OverlapSphereNonAlloc(position, radius, Buffer);
            Collider[] hits;
            // A full buffer may mean hits were cut off, so the query is repeated with the
            // allocating overload, which returns every hit.
            if (count >= Buffer.Length)
            {
                hits = Physics.OverlapSphere(position, radius);
                count = hits.Length;
            }
            else
            {
                hits = Buffer;
            }

            for (var index = 0; index < count; index++)
            {
                var collider = hits[index];
                if (collider == null) continue;
                var container = collider.GetComponentInParent<Container>();
                // A chest with several colliders returns several hits, and the instance-id set
                // keeps only its first one.
                if (container == null || !seen.Add(container.GetInstanceID())) continue;
                if (container.GetInventory() == null) continue;
                // The access check runs only when there is a local player and the method was
                // resolved. It checks against the id captured at the start of Prefix.
                if (local != null && CheckAccessMethod != null && !(bool)CheckAccessMethod.Invoke(container, new object[] { playerId })) continue;
                result.Add(container);
            }
            return result;
        }
    }
}
