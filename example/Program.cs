// The host's part: BepInEx loading the mods, the game building chests and asking for nearby ones.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using CraftFromChestsPerfFix;
using UnityEngine;

// Replays the scene script named by the first argument, echoing each non-blank line behind "> "
// and dispatching on its first word. The commands load the CraftFromChests assembly, add or
// destroy the Plugin's host object, set or clear the local player, place or destroy named chests,
// sleep, or print the chests found near a point. "look" calls the lookup only after "mod" has run.
var chests = new Dictionary<string, GameObject>();
GameObject host = null;
var modLoaded = false;
foreach (var line in File.ReadAllLines(args[0]))
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + line);
    // Invariant culture, so "0.5" parses the same under any system locale.
    float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
    switch (words[0])
    {
        case "mod":
            Assembly.Load("CraftFromChests");
            modLoaded = true;
            break;
        case "start":
            host = new GameObject("BepInEx").AddComponent<Plugin>().gameObject;
            break;
        case "stop":
            UnityEngine.Object.Destroy(host);
            break;
        case "player":
            // A bare "player" clears the local player, while "player ID" makes a new one with that
            // ID.
            Player.m_localPlayer = words.Length > 1 ? new GameObject("player").AddComponent<Player>() : null;
            if (words.Length > 1) Player.m_localPlayer.m_playerID = long.Parse(words[1]);
            break;
        case "chest":
            var chest = new GameObject(words[1]) { position = new Vector3(Number(2), Number(3), Number(4)) };
            // The owner is the optional sixth word and is 0 when it is absent.
            chest.AddComponent<Container>().m_owner = words.Length > 5 ? long.Parse(words[5]) : 0;
            chest.AddComponent<Collider>();
            // A second collider on the same chest gives the lookup two hits on one container in
            // each look.
            chest.AddComponent<Collider>();
            // Reusing a name replaces the entry, which leaves the earlier chest in the world but
            // out of reach of "destroy".
            chests[words[1]] = chest;
            break;
        case "destroy":
            UnityEngine.Object.Destroy(chests[words[1]]);
            break;
        case "wait":
            Thread.Sleep(TimeSpan.FromSeconds(Number(1)));
            break;
        case "look":
            Console.WriteLine(modLoaded ? Look(new Vector3(Number(1), Number(2), Number(3)), Number(4)) : "CraftFromChests not loaded");
            break;
    }
}

// Out of line, so that only "mod" loads the CraftFromChests assembly.
[MethodImpl(MethodImplOptions.NoInlining)]
static string Look(Vector3 position, float radius) =>
    "chests: " + string.Join(" ", CraftFromChests.ContainerUtils.GetNearbyContainers(position, radius).Select(container => container.gameObject.name));
