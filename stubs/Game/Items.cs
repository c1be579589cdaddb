// Stand-in for the game's item classes (Item and its presets, PrefabRef, ItemAttributes, ItemBattery, ItemToggle, ItemEquippable). Not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A catalog entry: names, price preset, colours, shop limits and the prefab it spawns.</summary>
public partial class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public Value value;
    public ColorPreset colorPreset;
    public int maxAmount = 1;
    public int maxAmountInShop = 1;
    public int minPlayerCount = 1;
    public bool disabled;
    public bool maxPurchase;
    public bool physicalItem = true;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public PrefabRef prefab;
}

public partial class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public partial class ColorPreset : ScriptableObject
{
    public Color colorMain = Color.white;
    public Color colorLight = Color.white;
    public Color colorDark = new Color(0.5f, 0.5f, 0.5f);
}

/// <summary>A prefab named by its resource path; loaded through Resources when asked for.</summary>
public partial class PrefabRef
{
    private GameObject registered;
    public string ResourcePath { get; set; }
    /// <summary>Resources.Load of the path, else the prefab this reference was created with.</summary>
    public GameObject Prefab
    {
        get
        {
            var loaded = string.IsNullOrEmpty(ResourcePath) ? null : Resources.Load<GameObject>(ResourcePath);
            return loaded != null ? loaded : registered;
        }
    }
    public PrefabRef() { }
    /// <summary>Host-side: a reference to a prefab registered under a resource path.</summary>
    public PrefabRef(string resourcePath) { ResourcePath = resourcePath; }
    public static PrefabRef Create(string resourcePath, GameObject prefab) => new PrefabRef(resourcePath) { registered = prefab };
}

/// <summary>The item on a spawned object: which catalog item it is, its shown names and its instance name.</summary>
public partial class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Texture2D icon;
    private string itemName;
    private string cachedName;
    private string itemTag;
    private string promptName;
    private string instanceName;

    private void Start() => StartSetup();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartSetup()
    {
        itemTag = item != null && item.itemSecretShopType != SemiFunc.itemSecretShopType.none ? "[" + item.itemSecretShopType + "]" : string.Empty;
        RefreshLocalizations();
    }

    /// <summary>Takes the shown names from the item: its localized name when it has one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshLocalizations()
    {
        if (item == null) return;
        itemName = string.IsNullOrEmpty(item.itemNameLocalized) ? item.itemName : item.itemNameLocalized;
        cachedName = itemName;
        promptName = itemName;
    }

    internal void InstanceNameSet(string name) => instanceName = name;
}

public partial class BatteryDrainPreset : ScriptableObject
{
    public float batteryDrainRate = 0.1f;
}

public partial class ItemBattery : MonoBehaviour
{
    /// <summary>Charge left, 0 to 100.</summary>
    public float batteryLife = 100f;
    public void Drain(float amount) => batteryLife = Mathf.Clamp(batteryLife - amount, 0f, 100f);
}

/// <summary>An item's on/off switch and the player who last switched it.</summary>
public partial class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    /// <summary>photonView.ViewID of the player who switched it last; -1 for none.</summary>
    public int playerTogglePhotonID = -1;
    public void ToggleItem(bool toggle, int player = -1)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }
}

public partial class ItemEquippable : MonoBehaviour
{
    /// <summary>Host-side: whether the item sits in a player's inventory slot.</summary>
    public bool isEquipped;
    public bool IsEquipped() => isEquipped;
}

/// <summary>A behaviour on a drone that may veto the targets the drone would take.</summary>
public interface ITargetingCondition
{
    bool CustomTargetingCondition(GameObject target);
}
