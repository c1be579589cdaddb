// Stand-in host (not part of the game): starts the game's managers, registers its item catalog and loads levels.
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class GameHost
{
    public const string ShopLevel = "Shop";
    public const string NativeDroneName = "Item Drone Zero Gravity";
    /// <summary>The game's item folder: what StatsManager.LoadItemsFromFolder reads.</summary>
    public static readonly List<Item> Catalog = new List<Item>();
    /// <summary>The kept object holding the managers.</summary>
    public static GameObject Managers;
    /// <summary>Where StatsManager.SaveGame/LoadGame keep the runs.</summary>
    public static string SaveFolder = Path.Combine(Path.GetTempPath(), "stand-in-game-saves");
    private static Transform prefabHolder;

    /// <summary>
    /// Creates the managers on one kept object and registers the catalog. The managers' Start
    /// (StatsManager loading the catalog) runs on the next frame. Calling it again does nothing.
    /// </summary>
    public static void Start()
    {
        if (Managers != null) return;
        Managers = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(Managers);
        Managers.AddComponent<GameManager>();
        Managers.AddComponent<StatsManager>();
        Managers.AddComponent<RunManager>();
        Managers.AddComponent<ItemManager>();
        Managers.AddComponent<ShopManager>();
        Managers.AddComponent<GameDirector>();
        if (prefabHolder == null)
        {
            prefabHolder = new GameObject("Game Prefabs").transform;
            prefabHolder.gameObject.SetActive(false);
            Object.DontDestroyOnLoad(prefabHolder.gameObject);
            Catalog.Clear();
            RegisterCatalog();
        }
    }

    /// <summary>
    /// Loads a level ("Shop" is the shop). The shop is stocked from the catalog; any other level
    /// gets its round directors and the run's owned items (spawned on the first frame if the stats have not started yet).
    /// </summary>
    public static void LoadLevel(string name)
    {
        if (RunManager.instance != null) RunManager.instance.levelCurrent = name;
        if (ShopManager.instance != null) { ShopManager.instance.stocked = false; ShopManager.instance.shopItems.Clear(); }
        SceneManager.LoadScene(name);
        bool ready = StatsManager.instance != null && StatsManager.instance.started;
        if (SemiFunc.RunIsShop())
        {
            if (ready && ShopManager.instance != null) { ShopManager.instance.stocked = true; ShopManager.instance.GetAllItemsFromStatsManager(); }
        }
        else
        {
            EnsureRound();
            if (ItemManager.instance == null) return;
            if (ready) ItemManager.instance.ItemsInitialize();
            else ItemManager.instance.itemsPending = true;
        }
    }

    static void RegisterCatalog()
    {
        // The game's zero-gravity drone.
        var drone = Prefab(NativeDroneName);
        var battery = drone.AddComponent<ItemBattery>();
        battery.batteryLife = 100f;
        drone.AddComponent<ItemToggle>();
        drone.AddComponent<ItemEquippable>();
        var itemDrone = drone.AddComponent<ItemDrone>();
        itemDrone.targetPlayers = false;
        itemDrone.batteryDrainPreset = ScriptableObject.CreateInstance<BatteryDrainPreset>();
        itemDrone.batteryDrainPreset.name = "Battery Drain Drone";
        itemDrone.batteryDrainPreset.batteryDrainRate = 0.1f;
        drone.AddComponent<ItemDroneZeroGravity>();
        drone.AddComponent<DroneTargetFilter>();
        Register(drone, "Zero Gravity Drone", "Attach it to anything: what it holds floats without gravity.", 2000f, 2600f, new Color(0.3f, 0.6f, 1f), 2);
        // Plain items.
        Register(Prefab("Item Health Pack"), "Health Pack", "Heals a player.", 800f, 1200f, new Color(1f, 0.3f, 0.3f), 4);
        var flashlight = Prefab("Item Flashlight");
        flashlight.AddComponent<ItemBattery>();
        flashlight.AddComponent<ItemToggle>();
        flashlight.AddComponent<ItemEquippable>();
        Register(flashlight, "Flashlight", "Lights the way while switched on.", 500f, 700f, new Color(1f, 0.9f, 0.5f), 3);
    }

    /// <summary>A dormant prefab: a grabbable body with one collider child.</summary>
    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabHolder, false);
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = 0.5f;
        go.AddComponent<PhotonView>();
        var collider = new GameObject("Collider");
        collider.transform.SetParent(go.transform, false);
        collider.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        collider.AddComponent<PhysGrabObjectCollider>();
        go.AddComponent<PhysGrabObject>().rb = rb;
        go.AddComponent<ItemAttributes>();
        return go;
    }

    static void Register(GameObject prefab, string shownName, string description, float valueMin, float valueMax, Color color, int inShop)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = prefab.name;
        item.itemName = shownName;
        item.description = description;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.name = "Value " + prefab.name;
        item.value.valueMin = valueMin;
        item.value.valueMax = valueMax;
        item.colorPreset = ScriptableObject.CreateInstance<ColorPreset>();
        item.colorPreset.name = "Color " + prefab.name;
        item.colorPreset.colorMain = color;
        item.colorPreset.colorLight = Color.Lerp(color, Color.white, 0.5f);
        item.colorPreset.colorDark = color * 0.5f;
        item.maxAmount = inShop * 2;
        item.maxAmountInShop = inShop;
        string path = "Items/" + prefab.name;
        item.prefab = new PrefabRef(path);
        prefab.GetComponent<ItemAttributes>().item = item;
        Resources.Register(path, prefab);
        Catalog.Add(item);
    }
}
