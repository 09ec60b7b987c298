// Stand-in for the CraftFromChests mod: the uncached lookup that the plug-in patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CraftFromChests
{
    public static class ContainerUtils
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Container> GetNearbyContainers(Vector3 position, float radius)
        {
            var result = new List<Container>();
            var player = Player.m_localPlayer;
            foreach (var hit in Physics.OverlapSphere(position, radius))
            {
                var container = hit.GetComponentInParent<Container>();
                if (container == null || result.Contains(container) || container.GetInventory() == null) continue;
                if (player == null || container.CheckAccess(player.GetPlayerID())) result.Add(container);
            }
            return result;
        }
    }
}
