// Stand-in for the game's stations (global namespace), which can't be had here: crafting stations,
// chests, smelters, fires and fermenters, their values kept in the ZDO of their network view and
// changed through its RPCs. Only what the plug-in, the example and the other stand-ins call.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> Instances = new List<CraftingStation>();

    public string m_name;
    public bool m_canRepair = true;
    /// <summary>
    /// How much of the sky above is covered, from 0 to 1; the engine's ray casts that measure it
    /// are not here, so whoever places the station sets it.
    /// </summary>
    public float m_cover = 1f;
    public int m_attachedExtensions;

    private void Awake() => Instances.Add(this);

    /// <summary>
    /// A station works only under a roof.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_cover >= 0.7f)
            return true;
        if (showMessage)
            player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
        return false;
    }

    public int GetLevel(bool checkExtensions = true) => 1 + (checkExtensions ? m_attachedExtensions : 0);
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Public,
    }

    public PrivacySetting m_privacy = PrivacySetting.Public;
    public long m_creator;

    private ZNetView m_nview;
    private readonly Inventory m_inventory = new Inventory();

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public Inventory GetInventory() => m_inventory;

    public bool CheckAccess(long playerID) => m_privacy == PrivacySetting.Public || m_creator == playerID;
}

public class ItemConversion
{
    public ItemDrop m_from;
    public ItemDrop m_to;
}

/// <summary>
/// There is no Update here, so fuel never burns and queued ore is never smelted, unlike the game's
/// smelter, which works through both over time.
/// </summary>
public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 3;
    public int m_maxOre = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    private int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);

    private ItemDrop.ItemData FindCookableItem(Inventory inventory) => Stations.FindCookable(m_conversion, inventory);

    /// <summary>
    /// The player adds one cookable item by hand.
    /// </summary>
    public bool OnAddOre(Player user)
    {
        if (GetQueueSize() >= m_maxOre)
            return Stations.Refuse(user, "$msg_itsfull");
        var item = FindCookableItem(user.GetInventory());
        if (item == null)
            return Stations.Refuse(user, "$msg_noprocessableitems");
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    public bool OnAddFuel(Player user)
    {
        var fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (GetFuel() > m_maxFuel - 1)
            return Stations.Refuse(user, "$msg_itsfull");
        if (!user.GetInventory().HaveItem(fuel))
            return Stations.Refuse(user, "$msg_donthaveany");
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddOre(long sender, string name)
    {
        if (m_conversion.Exists(c => c.m_from.gameObject.name == name))
            m_nview.GetZDO().Set(ZDOVars.s_queued, GetQueueSize() + 1);
    }

    private void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
}

/// <summary>
/// With no Update the fuel never burns down, so a fire that has fuel stays burning, unlike the
/// game's, which uses up fuel as time passes.
/// </summary>
public class Fireplace : MonoBehaviour
{
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    public bool Interact(Player user, bool hold, bool alt)
    {
        if (hold)
            return false;
        var fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (Mathf.CeilToInt(GetFuel()) >= m_maxFuel)
            return Stations.Refuse(user, "$msg_cantaddmore");
        if (!user.GetInventory().HaveItem(fuel))
            return Stations.Refuse(user, "$msg_outof");
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, System.Math.Min(GetFuel() + 1f, m_maxFuel));
}

/// <summary>
/// The ZDO holds the hash of the fermenting item's prefab name (0 when empty) and the time it went
/// in.
/// </summary>
public class Fermenter : MonoBehaviour
{
    public enum Status
    {
        Empty = 0,
        Fermenting = 1,
        Ready = 3,
    }

    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<int>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    private Status GetStatus()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_content) == 0)
            return Status.Empty;
        return Time.time - zdo.GetFloat(ZDOVars.s_startTime) >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private ItemDrop.ItemData FindCookableItem(Inventory inventory) => Stations.FindCookable(m_conversion, inventory);

    private ItemConversion GetConversion(int hash) => m_conversion.Find(c => c.m_from.gameObject.name.GetStableHashCode() == hash);

    /// <summary>
    /// A ready fermenter is tapped, an empty one takes one cookable item from the player.
    /// </summary>
    public bool Interact(Player user, bool hold, bool alt)
    {
        if (hold)
            return false;
        var status = GetStatus();
        if (status == Status.Ready)
        {
            m_nview.InvokeRPC("RPC_Tap");
            return true;
        }
        if (status != Status.Empty)
            return false;
        var item = FindCookableItem(user.GetInventory());
        if (item == null)
            return Stations.Refuse(user, "$msg_noprocessableitems");
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name.GetStableHashCode());
        return true;
    }

    private void RPC_AddItem(long sender, int hash)
    {
        if (GetStatus() != Status.Empty || GetConversion(hash) == null)
            return;
        m_nview.GetZDO().Set(ZDOVars.s_content, hash);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, Time.time);
    }

    /// <summary>
    /// The product drops beside the fermenter, which is empty again.
    /// </summary>
    private void RPC_Tap(long sender)
    {
        if (GetStatus() != Status.Ready)
            return;
        var product = GetConversion(m_nview.GetZDO().GetInt(ZDOVars.s_content)).m_to;
        m_nview.GetZDO().Set(ZDOVars.s_content, 0);
        var drop = new GameObject(product.gameObject.name).AddComponent<ItemDrop>();
        drop.m_itemData = product.m_itemData.Clone();
        drop.m_itemData.m_dropPrefab = product.gameObject;
        drop.transform.position = transform.position;
    }
}

/// <summary>
/// What the stations share.
/// </summary>
internal static class Stations
{
    internal static ItemDrop.ItemData FindCookable(List<ItemConversion> conversions, Inventory inventory)
    {
        foreach (var c in conversions)
        {
            var item = inventory.GetItem(c.m_from.m_itemData.m_shared.m_name);
            if (item != null)
                return item;
        }
        return null;
    }

    internal static bool Refuse(Player user, string message)
    {
        user.Message(MessageHud.MessageType.Center, message);
        return false;
    }
}
