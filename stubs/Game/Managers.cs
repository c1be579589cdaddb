// Stand-in for the game's managers (GameManager, StatsManager, RunManager, ItemManager, ShopManager, GameDirector). Not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 single player, 1 multiplayer.</summary>
    public int gameMode;
    private void Awake() => instance = this;
}

public partial class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    private void Awake() => instance = this;
    private void Update() => PlayerList.RemoveAll(p => p == null);
}

/// <summary>
/// The run's stats: the item catalog and the named stats dictionaries (owned item instances,
/// purchases...) that are saved and loaded with the run.
/// </summary>
public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    private SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new SortedDictionary<string, Dictionary<string, int>>();
    /// <summary>Owned item instances: "&lt;item id&gt;/&lt;n&gt;" -> 1.</summary>
    private Dictionary<string, int> item = new Dictionary<string, int>();
    private Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    private Dictionary<string, int> itemsPurchasedTotal = new Dictionary<string, int>();
    internal bool started;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        dictionaryOfDictionaries["item"] = item;
        dictionaryOfDictionaries["itemsPurchased"] = itemsPurchased;
        dictionaryOfDictionaries["itemsPurchasedTotal"] = itemsPurchasedTotal;
        LoadItemsFromFolder();
        started = true;
    }

    /// <summary>Fills the catalog from the game's items folder, with a purchase count for each.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadItemsFromFolder()
    {
        foreach (var entry in GameHost.Catalog)
        {
            if (entry == null) continue;
            itemDictionary[entry.name] = entry;
            if (!itemsPurchased.ContainsKey(entry.name)) itemsPurchased[entry.name] = 0;
            if (!itemsPurchasedTotal.ContainsKey(entry.name)) itemsPurchasedTotal[entry.name] = 0;
        }
    }

    /// <summary>Records a new owned instance "&lt;itemName&gt;/&lt;n&gt;" with the next free number.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemPurchase(string itemName)
    {
        int n = 1;
        while (item.ContainsKey(itemName + "/" + n)) n++;
        item[itemName + "/" + n] = 1;
        itemsPurchased[itemName] = itemsPurchased.TryGetValue(itemName, out int bought) ? bought + 1 : 1;
        itemsPurchasedTotal[itemName] = itemsPurchasedTotal.TryGetValue(itemName, out int total) ? total + 1 : 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemRemove(string instanceName)
    {
        if (!item.Remove(instanceName)) return;
        int slash = instanceName.LastIndexOf('/');
        string id = slash > 0 ? instanceName.Substring(0, slash) : instanceName;
        if (itemsPurchased.TryGetValue(id, out int bought) && bought > 0) itemsPurchased[id] = bought - 1;
    }

    internal IEnumerable<string> OwnedInstances => item.Keys;

    static string SavePath(string run) => Path.Combine(GameHost.SaveFolder, run + ".stats");

    /// <summary>Host-side: writes every stats dictionary of the run ("[name]" then "key<TAB>value" lines).</summary>
    public void SaveGame(string run)
    {
        Directory.CreateDirectory(GameHost.SaveFolder);
        using var writer = new StreamWriter(SavePath(run));
        foreach (var dictionary in dictionaryOfDictionaries)
        {
            writer.WriteLine("[" + dictionary.Key + "]");
            foreach (var entry in dictionary.Value) writer.WriteLine(entry.Key + "\t" + entry.Value);
        }
    }

    /// <summary>Reads a saved run back into the live dictionaries: keys are added or overwritten.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string run)
    {
        Dictionary<string, int> current = null;
        foreach (var line in File.ReadAllLines(SavePath(run)))
        {
            if (line.Length == 0) continue;
            if (line[0] == '[' && line[line.Length - 1] == ']')
            {
                string name = line.Substring(1, line.Length - 2);
                if (!dictionaryOfDictionaries.TryGetValue(name, out current)) dictionaryOfDictionaries.Add(name, current = new Dictionary<string, int>());
                continue;
            }
            int tab = line.LastIndexOf('\t');
            if (current != null && tab > 0 && int.TryParse(line.Substring(tab + 1), out int value)) current[line.Substring(0, tab)] = value;
        }
    }
}

/// <summary>The run: the current level and the singleplayer prefab pool.</summary>
public partial class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public string levelCurrent = "";
    public string levelShop = "Shop";
    private Dictionary<string, UnityEngine.Object> singleplayerPool = new Dictionary<string, UnityEngine.Object>();
    private List<PlayerVoiceChat> voiceChats = new List<PlayerVoiceChat>();

    private void Awake() => instance = this;

    private void Update() => voiceChats.RemoveAll(v => v == null);

    /// <summary>A joining player's voice chat enters the run's list.</summary>
    public void VoiceChatAdd(PlayerVoiceChat voice) { if (voice != null && !voiceChats.Contains(voice)) voiceChats.Add(voice); }

    /// <summary>A prefab by resource path; single player keeps what it loaded in its pool.</summary>
    internal GameObject PrefabGet(string path)
    {
        if (SemiFunc.IsMultiplayer()) return Resources.Load<GameObject>(path);
        if (singleplayerPool.TryGetValue(path, out var pooled) && pooled is GameObject pooledObject && pooledObject != null) return pooledObject;
        var loaded = Resources.Load<GameObject>(path);
        if (loaded != null) singleplayerPool[path] = loaded;
        return loaded;
    }
}

/// <summary>Spawns the items the run owns into a level.</summary>
public partial class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    /// <summary>Owned instance names found by GetPurchasedItems.</summary>
    public List<string> purchasedItems = new List<string>();
    /// <summary>Where the first owned item appears; the others follow 1 m apart along x.</summary>
    public Vector3 spawnPosition = new Vector3(0f, 1f, 0f);

    internal bool itemsPending;

    private void Awake() => instance = this;

    private void Update()
    {
        if (!itemsPending || StatsManager.instance == null || !StatsManager.instance.started) return;
        itemsPending = false;
        ItemsInitialize();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemsInitialize()
    {
        if (SemiFunc.RunIsShop() || !SemiFunc.IsMasterClientOrSingleplayer() || StatsManager.instance == null) return;
        GetPurchasedItems();
        int slot = 0;
        foreach (var instanceName in purchasedItems)
        {
            if (!StatsManager.instance.itemDictionary.TryGetValue(ItemId(instanceName), out var entry) || entry == null || entry.prefab == null) continue;
            var prefab = RunManager.instance != null ? RunManager.instance.PrefabGet(entry.prefab.ResourcePath) : Resources.Load<GameObject>(entry.prefab.ResourcePath);
            if (prefab == null) continue;
            var spawned = Instantiate(prefab, spawnPosition + Vector3.right * slot++, Quaternion.identity);
            var attributes = spawned.GetComponent<ItemAttributes>();
            if (attributes != null) attributes.InstanceNameSet(instanceName);
        }
    }

    /// <summary>Lists the owned instances whose item is in the catalog.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        if (StatsManager.instance == null) return;
        foreach (var name in StatsManager.instance.OwnedInstances.OrderBy(n => n, StringComparer.Ordinal))
            if (StatsManager.instance.itemDictionary.ContainsKey(ItemId(name))) purchasedItems.Add(name);
    }

    static string ItemId(string instanceName) { int slash = instanceName.LastIndexOf('/'); return slash > 0 ? instanceName.Substring(0, slash) : instanceName; }
}

/// <summary>Stocks the shop from the catalog.</summary>
public partial class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<Item> shopItems = new List<Item>();
    internal bool stocked;

    private void Awake() => instance = this;

    private void Update()
    {
        if (stocked || !SemiFunc.RunIsShop() || StatsManager.instance == null || !StatsManager.instance.started) return;
        stocked = true;
        GetAllItemsFromStatsManager();
    }

    /// <summary>The shop list: every enabled catalog item the shop stocks, by item id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        shopItems.Clear();
        if (StatsManager.instance == null) return;
        foreach (var entry in StatsManager.instance.itemDictionary.Values.OrderBy(i => i.name, StringComparer.Ordinal))
            if (entry != null && !entry.disabled && entry.maxAmountInShop > 0) shopItems.Add(entry);
    }
}
