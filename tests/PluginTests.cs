/*
 * Exercises the cached nearby-container lookup against the in-memory world. Each test writes its
 * settings, loads CraftFromChests, adds a Plugin host, places chests and compares Look results,
 * then destroys the host so that the next test starts unpatched. Chests are never removed, so each
 * test places its own at a distinct x (100, 200, 250, 300, 400, 500), farther apart than any look
 * radius. The last test runs the example in its own process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using CraftFromChests;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CraftFromChestsPerfFix.Tests
{
    // The patch, its cache and the world are process-wide: one class, and a place a test.
    public class PluginTests
    {
        /// <summary>
        /// Each call overwrites the config file at the path BaseUnityPlugin reads, so a test sees
        /// only its own settings under [General].
        /// </summary>
        private static GameObject Start(string settings = "")
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/" + Plugin.PluginGUID + ".cfg", "[General]\n" + settings);
            // Without this load the plug-in reports CraftFromChests as missing and patches
            // nothing, as the last test shows through the example.
            Assembly.Load("CraftFromChests");
            return new GameObject("BepInEx").AddComponent<Plugin>().gameObject;
        }

        /// <summary>
        /// The chest has one collider and owner 0, so any player may open it.
        /// </summary>
        private static Container Chest(float x)
        {
            var chest = new GameObject("chest") { position = new Vector3(x, 0, 0) };
            chest.AddComponent<Collider>();
            return chest.AddComponent<Container>();
        }

        private static void SetPlayer(long id)
        {
            Player.m_localPlayer = new GameObject("player").AddComponent<Player>();
            Player.m_localPlayer.m_playerID = id;
        }

        private static List<Container> Look(float x, float radius) => ContainerUtils.GetNearbyContainers(new Vector3(x, 0, 0), radius);

        [Fact]
        public void LookupReusesItsScanUntilMoveRadiusPlayerOrTimeChange()
        {
            var host = Start("CacheSeconds = 0.5");
            SetPlayer(1);
            var a = Chest(100);
            var b = Chest(100);
            // Clearing the returned list must not empty the cached scan, because the next look
            // still expects a.
            Look(100, 5).Clear();
            var c = Chest(101);
            Object.Destroy(b.gameObject);
            // This look reuses the scan instead of rescanning: it moved by 1, the new c is
            // missing, and the destroyed b is left out.
            var reused = Look(101, 5);
            Assert.Equal(new[] { a }, reused);
            // Adding to a returned list must not change the cache either.
            reused.Add(c);
            Assert.Equal(new[] { a }, Look(100, 5));
            // A move of 2 from the scanned point rescans and finds c at 101.
            Assert.Equal(new[] { a, c }, Look(102, 5));
            var d = Chest(102);
            // A changed radius rescans.
            Assert.Equal(new[] { a, c, d }, Look(102, 6));
            var e = Chest(102);
            SetPlayer(2);
            // A changed player rescans, even at the same point and radius.
            Assert.Equal(new[] { a, c, d, e }, Look(102, 6));
            var f = Chest(102);
            // 600 ms outlasts the 0.5 s CacheSeconds set above, so the scan has expired.
            Thread.Sleep(600);
            Assert.Equal(new[] { a, c, d, e, f }, Look(102, 6));
            Object.Destroy(host);
        }

        [Fact]
        public void ScanTakesEachOpenChestWithInventoryOnce()
        {
            var host = Start();
            var twoColliders = Chest(200);
            // The lid's collider sits on a child object and resolves to the parent's Container, so
            // that chest gets two hits but must be listed once.
            var lid = new GameObject("lid") { position = new Vector3(200, 0, 0), parent = twoColliders.gameObject };
            lid.AddComponent<Collider>();
            // This chest is left out for having no inventory.
            Chest(200).m_inventory = null;
            var locked = Chest(200);
            locked.m_owner = 9;
            SetPlayer(7);
            // Player 7 may not open the chest owned by 9.
            Assert.Equal(new[] { twoColliders }, Look(200, 5));
            Player.m_localPlayer = null;
            // With no local player the access check is skipped, so the locked chest is listed.
            Assert.Equal(new[] { twoColliders, locked }, Look(200, 5));
            // More hits than the shared buffer holds: none is cut off.
            for (var index = 0; index <= 16384; index++) Chest(250);
            Assert.Equal(16385, Look(250, 5).Count);
            Object.Destroy(host);
        }

        [Fact]
        public void DisabledInConfigPatchesNothing()
        {
            var host = Start("Enabled = false");
            var a = Chest(300);
            Assert.Equal(new[] { a }, Look(300, 5));
            var b = Chest(300);
            // b was placed after the first look and still appears, so nothing was cached.
            Assert.Equal(new[] { a, b }, Look(300, 5));
            Object.Destroy(host);
        }

        [Fact]
        public void FailureReturnsOriginalAndClearsCache()
        {
            var host = Start();
            var a = Chest(400);
            Assert.Equal(new[] { a }, Look(400, 5));
            var b = Chest(400);
            var cacheSeconds = Plugin.CacheSeconds;
            // With the setting null, the look still includes b, which was placed after the cached
            // scan, so the unpatched lookup answered.
            Plugin.CacheSeconds = null;
            Assert.Equal(new[] { a, b }, Look(400, 5));
            Plugin.CacheSeconds = cacheSeconds;
            var c = Chest(400);
            // c was placed after every earlier look and is found, so no earlier scan survives the
            // failed call.
            Assert.Equal(new[] { a, b, c }, Look(400, 5));
            Object.Destroy(host);
        }

        [Fact]
        public void DestroyingThePluginUnpatches()
        {
            var host = Start();
            var a = Chest(500);
            Look(500, 5);
            // Destroy runs OnDestroy on the host's Plugin, and b then appears right after a lookup
            // that would otherwise still be cached.
            Object.Destroy(host);
            var b = Chest(500);
            Assert.Equal(new[] { a, b }, Look(500, 5));
        }

        [Fact]
        public void ExampleWithoutCraftFromChestsPatchesNothing()
        {
            // A fresh temporary working directory holds no BepInEx/config file, so the example's
            // plug-in runs on its defaults.
            var folder = Directory.CreateTempSubdirectory().FullName;
            // The scene has no "mod" line, so the example never loads CraftFromChests and "look"
            // prints its not-loaded line instead of calling the lookup.
            File.WriteAllText(Path.Combine(folder, "scene.txt"), "start\nchest a 0 0 0\nlook 0 0 0 5\nstop\n");
            using var example = Process.Start(new ProcessStartInfo("dotnet", "\"" + AppContext.BaseDirectory + "example.dll\" scene.txt")
                { WorkingDirectory = folder, RedirectStandardOutput = true });
            var output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            Assert.Equal(0, example.ExitCode);
            Assert.Contains("CraftFromChests not found; perf fix inactive, nothing patched.", output);
            Assert.DoesNotContain("loaded (", output);
        }
    }
}
