// Stand-in for the game's managers (DataManager, SimulationManager, GameManager, PlayerFarming,
// Inventory, DoctrineUpgradeSystem, MonoSingleton), written from what src/ calls.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class DataManager
{
    public static DataManager Instance { get; internal set; }
    public string SaveUniqueID = "";
    public int CurrentDayIndex = 1;
    public bool ShowLoyaltyBars = true;
    public List<int> Followers_Imprisoned_IDs = new List<int>();
    public List<FollowerInfo> Followers = new List<FollowerInfo>();
}

public static class SimulationManager
{
    public static bool IsPaused { get; private set; }
    /// <summary>
    /// Pausing here only sets IsPaused and stops nothing, since no simulation clock runs in this
    /// stub; in the game, pausing stops the followers' simulated time, as it does while a follower
    /// is being talked to.
    /// </summary>
    public static void Pause() { IsPaused = true; }
    public static void UnPause() { IsPaused = false; }
    internal static void Reset() { IsPaused = false; }
}

/// <summary>The game's conversation camera and letterbox; the stand-in shows neither.</summary>
public class GameManager : MonoBehaviour
{
    private static GameManager instance;

    public static GameManager GetInstance()
    {
        if (instance == null) instance = new GameObject("GameManager").AddComponent<GameManager>();
        return instance;
    }

    public void OnConversationNew(bool SnapLetterBox = true, bool ShowLetterBox = true) { }

    public void OnConversationNext(GameObject Spokesperson, float Zoom = 8f) { }

    public void OnConversationEnd(bool SetPlayerToIdle = true, bool ShowHUD = true) { }
}

public class PlayerFarming : MonoBehaviour
{
    public static PlayerFarming Instance;
    public static FollowerLocation Location = FollowerLocation.Base;
}

public class InventoryItem
{
    public enum ITEM_TYPE
    {
        NONE, BLACK_GOLD, LOG, STONE, BERRY, FLOWER_RED, GIFT_SMALL, GIFT_MEDIUM, NECKLACE_GOLD, DRINK_BEER, DRINK_WINE
    }

    public ITEM_TYPE type;
    public int quantity;

    private static readonly Dictionary<ITEM_TYPE, string> Names = new Dictionary<ITEM_TYPE, string>
    {
        { ITEM_TYPE.BLACK_GOLD, "Gold Coins" },
        { ITEM_TYPE.LOG, "Lumber" },
        { ITEM_TYPE.STONE, "Stone" },
        { ITEM_TYPE.BERRY, "Berries" },
        { ITEM_TYPE.FLOWER_RED, "Red Flower" },
        { ITEM_TYPE.GIFT_SMALL, "Small Gift" },
        { ITEM_TYPE.GIFT_MEDIUM, "Large Gift" },
        { ITEM_TYPE.NECKLACE_GOLD, "Gold Necklace" },
        { ITEM_TYPE.DRINK_BEER, "Beer" },
        { ITEM_TYPE.DRINK_WINE, "Wine" },
    };

    public static string LocalizedName(ITEM_TYPE type) => Names.TryGetValue(type, out string name) ? name : type.ToString();
}

public static class Inventory
{
    public static List<InventoryItem> items = new List<InventoryItem>();

    public static int GetItemQuantity(InventoryItem.ITEM_TYPE itemType) =>
        items.Where(item => item.type == itemType).Sum(item => item.quantity);

    /// <summary>Adds (or with a negative amount takes) items; a count never drops below zero.</summary>
    public static void AddItem(InventoryItem.ITEM_TYPE itemType, int quantity)
    {
        InventoryItem item = items.FirstOrDefault(entry => entry.type == itemType);
        if (item == null) items.Add(item = new InventoryItem { type = itemType });
        item.quantity = System.Math.Max(0, item.quantity + quantity);
    }
}

public static class DoctrineUpgradeSystem
{
    public enum DoctrineType { TITHE, Tithing, Inspire }

    internal static readonly HashSet<DoctrineType> Unlocked = new HashSet<DoctrineType>();

    public static bool GetUnlocked(DoctrineType type) => Unlocked.Contains(type);
}

public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T instance;

    /// <summary>The live instance; one is made when none exists.</summary>
    public static T Instance
    {
        get
        {
            if (instance == null) instance = FindObjectOfType<T>() ?? new GameObject(typeof(T).Name).AddComponent<T>();
            return instance;
        }
    }
}
