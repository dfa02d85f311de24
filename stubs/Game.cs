// Stand-in for the game itself (global namespace), which can't be had here: one peer's network
// objects, items and inventories, the player with its crafting and building calls, recipes, the
// crafting window and texts. Only what the plug-in, the example and the other stand-ins call.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// FNV-1a over the characters, so a key or prefab name hashes to the same number in every run.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        // FNV-1a gives other numbers than the game's own stable hash, so a key hashed here does
        // not match one the game itself stored.
        var hash = 2166136261u;
        foreach (var ch in str)
            hash = (hash ^ ch) * 16777619u;
        return (int)hash;
    }
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
}

/// <summary>
/// A network object's values by key and the peer that may write them.
/// </summary>
public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner = ZNetView.LocalSession;

    public float GetFloat(int hash, float defaultValue = 0f) => m_values.TryGetValue(hash, out var v) ? (float)v : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out var v) ? (int)v : defaultValue;

    public void Set(int hash, object value) => m_values[hash] = value;

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;
}

/// <summary>
/// This process is the only peer: an RPC calls the handler registered here at once.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public const long LocalSession = 1L;

    private ZDO m_zdo;
    private readonly Dictionary<string, Action<object[]>> m_functions = new Dictionary<string, Action<object[]>>();

    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo.GetOwner() == LocalSession;

    public void ClaimOwnership() => m_zdo.SetOwner(LocalSession);

    public void Register(string name, Action<long> f) => m_functions[name] = args => f(LocalSession);

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = args => f(LocalSession, (T)args[0]);

    /// <summary>
    /// Parameters past those the handler takes are left unread, as the game's RPCs leave them.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out var f))
            f(parameters);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
        }
    }
}

/// <summary>
/// A negative quality matches any quality; world level asks for an item level at least
/// Game.m_worldLevel.
/// </summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// A new stack made from the prefab's item.
    /// </summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        // Unlike the game's inventory, this one has no size limit and never refuses an item: each
        // call appends a new stack carrying the prefab item's values.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    private static bool Fits(ItemDrop.ItemData item, string name, int quality, bool worldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) &&
        (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        var n = 0;
        foreach (var item in m_inventory)
            if (Fits(item, name, quality, matchWorldLevel))
                n += item.m_stack;
        return n;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Exists(i => Fits(i, name, -1, matchWorldLevel));

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.Find(i => isPrefabName
            ? i.m_dropPrefab != null && i.m_dropPrefab.name == name && (quality < 0 || i.m_quality == quality)
            : Fits(i, name, quality, false));

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0)
                break;
            if (!Fits(item, name, itemQuality, worldLevelBased))
                continue;
            var take = Math.Min(item.m_stack, amount);
            amount -= take;
            RemoveItem(item, take);
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
            return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void GetWornItems(List<ItemDrop.ItemData> worn) =>
        worn.AddRange(m_inventory.FindAll(i => i.m_durability < i.GetMaxDurability()));
}

public class PlayerProfile
{
    private readonly long m_playerID = new Random().NextInt64(1, long.MaxValue);

    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class Skills
{
    public enum SkillType
    {
        Crafting,
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    /// <summary>
    /// Adds the factor straight to the level, while the game scales each raise by the skill's
    /// learning rate before it counts toward the next level.
    /// </summary>
    public void RaiseSkill(SkillType skillType, float factor) => m_levels[skillType] = GetSkillLevel(skillType) + factor;

    public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out var level) ? level : 0f;
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

/// <summary>
/// Texts by key, filled by the host; "$1", "$2" take the words, each localized in turn.
/// </summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text, params string[] words)
    {
        // Only a text that is itself one key is looked up here, while the game also replaces keys
        // found inside longer text.
        if (text.StartsWith("$") && m_translations.TryGetValue(text.Substring(1), out var found))
            text = found;
        for (var i = 0; i < words.Length; i++)
            text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild,
    }

    public float m_health = 100f;

    private readonly Inventory m_inventory = new Inventory();
    private readonly Skills m_skills = new Skills();

    /// <summary>
    /// The only player here is the local one.
    /// </summary>
    private void Awake() => m_localPlayer = this;

    public Inventory GetInventory() => m_inventory;

    public Skills GetSkills() => m_skills;

    public bool IsDead() => m_health <= 0f;

    public void RaiseSkill(Skills.SkillType skill, float value) => m_skills.RaiseSkill(skill, value);

    /// <summary>
    /// Prints to the console instead of showing the message on screen, which is how the tests read
    /// what the player was told.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");

    /// <summary>
    /// With discover the player need only hold some of each resource, else the whole amount.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) =>
        Holds(recipe.m_resources, !discover, amount);

    /// <summary>
    /// Building needs the whole amount; knowing or almost building a piece needs some of each.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        Holds(piece.m_resources, mode == RequirementMode.CanBuild, 1);

    /// <summary>
    /// The quality level never reaches this check, so the amounts do not grow with item quality as
    /// the game's per-level requirements do.
    /// </summary>
    private bool Holds(Piece.Requirement[] resources, bool whole, int amount)
    {
        foreach (var res in resources)
        {
            var name = res.m_resItem.m_itemData.m_shared.m_name;
            if (whole ? m_inventory.CountItems(name) < res.m_amount * amount : !m_inventory.HaveItem(name))
                return false;
        }
        return true;
    }

    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe)
    {
        foreach (var res in recipe.m_resources)
            if (res.m_resItem != null && res.m_amount > 0)
                return inventory.GetItem(res.m_resItem.m_itemData.m_shared.m_name);
        return null;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int multiplier)
    {
        foreach (var res in requirements)
            m_inventory.RemoveItem(res.m_resItem.m_itemData.m_shared.m_name, res.m_amount * multiplier);
    }
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class InventoryGui : MonoBehaviour
{
    public Recipe m_selectedRecipe;

    /// <summary>
    /// Writes "need/have" into the element's amount text; false when the requirement has no item.
    /// </summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player)
    {
        if (req.m_resItem == null)
            return false;
        var have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text = $"{req.m_amount}/{have}";
        return true;
    }

    public void DoCrafting(Player player)
    {
        var recipe = m_selectedRecipe;
        if (recipe == null || !player.HaveRequirements(recipe, false, 1) ||
            player.GetFirstRequiredItem(player.GetInventory(), recipe) == null)
            return;
        player.ConsumeResources(recipe.m_resources, 1);
        player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount);
    }
}
