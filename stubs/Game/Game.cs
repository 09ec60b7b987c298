// Stand-in for the game's own types that the plug-in and CraftFromChests use: plain data, no game.
using UnityEngine;

public class Inventory { }

public class Container : MonoBehaviour
{
    public Inventory m_inventory = new Inventory();
    // The player who may open this container; 0 lets anyone in.
    public long m_owner;

    public Inventory GetInventory() => m_inventory;

    public bool CheckAccess(long playerID) => m_owner == 0 || m_owner == playerID;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public long m_playerID;

    public long GetPlayerID() => m_playerID;
}
