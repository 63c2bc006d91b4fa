// Stand-in for the game itself (Valheim's players, pieces, wards, containers, items, crafting,
// damage and fuel), with the game's own behaviour done plainly so that what the plugin's patches
// change can be seen. Session stands in for the game's start-up.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

public static class Version
{
    /// <summary>
    /// Returns a fixed text in this stub, while the game reports its real build version here.
    /// </summary>
    public static string GetVersionString() => "0.0.0 (stand-in)";
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>
    /// Only a leading $ is stripped here, so "$piece_forge" comes back as "piece_forge". The game
    /// instead looks each $ token up in the translations for the chosen language.
    /// </summary>
    public string Localize(string text) => text.TrimStart('$');
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class HitData
{
    public float m_damage;

    public float GetTotalDamage() => m_damage;
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, Dverger }

    protected ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public long m_playerID;
    public string m_playerName = "";
    public bool m_noPlacementCost;
    /// <summary>Every message shown to this player, in order.</summary>
    public readonly List<string> m_messages = new List<string>();

    private readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
    private GameObject m_placementGhost;
    private Piece m_buildPiece;
    private CraftingStation m_currentStation;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_placementGhost != null) Destroy(m_placementGhost);
    }

    private void Update()
    {
        if (this == m_localPlayer) UpdatePlacement(true, Time.deltaTime);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Inventory GetInventory() => m_inventory;
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool NoCostCheat() => m_noPlacementCost;
    /// <summary>
    /// The message type is ignored and the text is only recorded in m_messages, while the game
    /// shows it on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add(msg);

    public bool InPlaceMode() => m_buildPiece != null;
    /// <summary>Takes the hammer with this piece selected; null puts it away.</summary>
    public void SetSelectedPiece(Piece piece) => m_buildPiece = piece;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    private static string NameOf(Piece.Requirement req) => req.m_resItem.m_itemData.m_shared.m_name;

    /// <summary>
    /// The mode is ignored here, so all three modes give the same answer: the counts in the
    /// inventory against GetAmount(0). In the game, each mode applies its own test.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (NoCostCheat()) return true;
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(NameOf(req)) < req.GetAmount(0)) return false;
        return true;
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(NameOf(req)) < req.GetAmount(qualityLevel) * amount) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
            if (req.m_resItem != null) m_inventory.RemoveItem(NameOf(req), req.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    // The ghost stands 2 m ahead of the player; a left click places the selected piece there.
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            return;
        }
        if (m_placementGhost == null) m_placementGhost = new GameObject("PlacementGhost");
        m_placementGhost.transform.position = transform.position + transform.rotation * new Vector3(0f, 0f, 2f);
        m_placementGhost.transform.rotation = transform.rotation;
        if (takeInput && Input.GetKeyDown(KeyCode.Mouse0)) TryPlacePiece(m_buildPiece);
    }

    private bool TryPlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        Transform at = m_placementGhost != null ? m_placementGhost.transform : transform;
        GameObject placed = ZNetScene.instance.Spawn(piece.gameObject.name, at.position, at.rotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        placed.GetComponent<PrivateArea>()?.Setup(GetPlayerName());
        ConsumeResources(piece.m_resources, 0);
        return true;
    }

    public bool CheckCanRemovePiece(Piece piece) => piece != null && piece.m_canBeRemoved;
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

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons[0];

        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The name, width and height are ignored, so this stub's inventory has no grid and never runs
    /// out of room. The game's inventory holds at most w × h stacks.
    /// </summary>
    public Inventory(string name, int w, int h) { }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// The item is always appended as its own entry. It is never merged into a matching stack and
    /// never refused, while the game's AddItem first fills existing stacks and can fail when the
    /// inventory is full.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)
            && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel)).Sum(i => i.m_stack);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
        }
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetCreator() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public void SetCreator(long uid) => m_nview.GetZDO().Set(ZDOVars.s_creator, uid);

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
}

public class Ship : MonoBehaviour { }

public class Vagon : MonoBehaviour
{
    public bool m_inUse;

    public bool InUse() => m_inUse;
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;

    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, 5, 2);
        Load();
    }

    // One process keeps the items in this Inventory, so there is no other copy to reload.
    private void Load() { }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    public bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || (m_piece != null && m_piece.GetCreator() == playerID);
}

public class PrivateArea : MonoBehaviour
{
    public string m_name = "$piece_guardstone";
    public float m_radius = 32f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    private void OnDestroy() { }

    private ZDO Zdo => m_nview.GetZDO();

    public void Setup(string name)
    {
        Zdo.Set(ZDOVars.s_creatorName, name);
        Zdo.Set(ZDOVars.s_enabled, true);
    }

    public bool IsEnabled() => m_nview.IsValid() && Zdo.GetBool(ZDOVars.s_enabled);

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 offset = point - transform.position;
        offset.y = 0f;
        return offset.magnitude < m_radius + radius;
    }

    // The creator switches the Ward on or off; anyone else adds or removes himself.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player)) return false;
        if (m_piece.GetCreator() == player.GetPlayerID()) Zdo.Set(ZDOVars.s_enabled, !IsEnabled());
        else if (IsPermitted(player.GetPlayerID())) RemovePermitted(player.GetPlayerID());
        else AddPermitted(player.GetPlayerID(), player.GetPlayerName());
        return true;
    }

    public string GetHoverText()
    {
        bool creator = Player.m_localPlayer != null && m_piece.GetCreator() == Player.m_localPlayer.GetPlayerID();
        return Localization.instance.Localize(m_name) + (IsEnabled() ? " (active)" : " (inactive)")
            + (creator ? "\n[E] Activate / deactivate" : "\n[E] Add / remove me");
    }

    private List<KeyValuePair<long, string>> GetPermitted()
    {
        var list = new List<KeyValuePair<long, string>>();
        for (int i = 0; i < Zdo.GetInt(ZDOVars.s_permitted); i++)
            list.Add(new KeyValuePair<long, string>(Zdo.GetLong("pu_id" + i), Zdo.GetString("pu_name" + i)));
        return list;
    }

    private void SetPermitted(List<KeyValuePair<long, string>> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            Zdo.Set("pu_id" + i, list[i].Key);
            Zdo.Set("pu_name" + i, list[i].Value);
        }
        Zdo.Set(ZDOVars.s_permitted, list.Count);
    }

    public bool IsPermitted(long playerID) => GetPermitted().Any(p => p.Key == playerID);

    public void AddPermitted(long playerID, string playerName)
    {
        List<KeyValuePair<long, string>> list = GetPermitted();
        list.Add(new KeyValuePair<long, string>(playerID, playerName));
        SetPermitted(list);
    }

    public void RemovePermitted(long playerID) => SetPermitted(GetPermitted().Where(p => p.Key != playerID).ToList());
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public float m_speed = 0.1f;
    public LayerMask m_mask;

    private readonly List<GameObject> m_segments = new List<GameObject>();

    private void Start() => CreateSegments();

    // Segments go round the circle on the ground, each facing along it.
    private void Update()
    {
        CreateSegments();
        float step = Mathf.PI * 2f / m_segments.Count;
        for (int i = 0; i < m_segments.Count; i++)
        {
            float angle = i * step + Time.time * m_speed;
            Vector3 point = transform.position + new Vector3(Mathf.Sin(angle) * m_radius, 0f, Mathf.Cos(angle) * m_radius);
            if (Physics.Raycast(point + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, m_mask.value)) point.y = hit.point.y;
            m_segments[i].transform.position = point;
            m_segments[i].transform.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(angle), 0f, -Mathf.Sin(angle)), Vector3.up);
        }
    }

    private void CreateSegments()
    {
        if (m_segments.Count == m_nrOfSegments) return;
        foreach (GameObject segment in m_segments) Destroy(segment);
        m_segments.Clear();
        for (int i = 0; i < m_nrOfSegments; i++)
        {
            var segment = new GameObject("segment");
            segment.transform.SetParent(transform);
            m_segments.Add(segment);
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public bool m_visible;
    public Recipe m_craftRecipe;
    /// <summary>The item selected for an upgrade; null when crafting a new one.</summary>
    public ItemDrop.ItemData m_craftUpgradeItem;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    // Shows "have/need" in the requirement element's text.
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        if (req.m_resItem == null) return false;
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        Text amount = elementRoot.gameObject.GetComponentInChildren<Text>();
        if (amount != null) amount.text = have + "/" + req.GetAmount(quality);
        return true;
    }

    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!player.HaveRequirementItems(m_craftRecipe, false, quality)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, quality);
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
            return;
        }
        ItemDrop.ItemData crafted = m_craftRecipe.m_item.m_itemData.Clone();
        crafted.m_stack = m_craftRecipe.m_amount;
        player.GetInventory().AddItem(crafted);
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noSupportWear = true;
    public float m_support = 1f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<bool>("RPC_Remove", RPC_Remove);
    }

    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);

    private bool HaveSupport() => m_support > 0f;

    // A piece without support loses a tenth of its health each second.
    public void UpdateWear(float dt)
    {
        if (m_noSupportWear && !HaveSupport()) ApplyDamage(m_health * 0.1f * dt, null);
    }

    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (damage <= 0f) return false;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview.IsOwner()) ApplyDamage(hit.GetTotalDamage(), hit);
    }

    public void RPC_Remove(long sender, bool blockDrop)
    {
        if (m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;

    public float GetHealth() => GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, m_health);

    /// <summary>
    /// There is no owner check here, so every instance that gets this call changes the stored
    /// health. In the game, only the owner of the object applies the damage.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        float health = GetHealth() - hit.GetTotalDamage();
        GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Fireplace : MonoBehaviour
{
    /// <summary>
    /// Fireplace only holds settings in this stub, and nothing burns its fuel. The game's fireplace
    /// uses up fuel over time while lit.
    /// </summary>
    public string m_name = "$piece_firepit";
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
}

public class CookingStation : MonoBehaviour
{
    public string m_name = "$piece_cookingstation";
    public float m_maxFuel = 10f;
    public bool m_useFuel = true;
    public ItemDrop m_fuelItem;

    public void DropAllItems() => FuelDrops.Drop(this, m_fuelItem);
}

public class Smelter : MonoBehaviour
{
    public string m_name = "$piece_smelter";
    public float m_maxFuel = 20f;
    public ItemDrop m_fuelItem;

    public void DropAllItems() => FuelDrops.Drop(this, m_fuelItem);
}

internal static class FuelDrops
{
    // The stored fuel falls out as one stack of the fuel item, and the station is left empty.
    internal static void Drop(Component station, ItemDrop fuelItem)
    {
        ZDO zdo = station.GetComponent<ZNetView>().GetZDO();
        int fuel = (int)zdo.GetFloat(ZDOVars.s_fuel);
        if (fuel > 0 && fuelItem != null)
            ZNetScene.instance.Spawn(fuelItem.name, station.transform.position, Quaternion.identity)
                .GetComponent<ItemDrop>().m_itemData.m_stack = fuel;
        zdo.Set(ZDOVars.s_fuel, 0f);
    }
}

/// <summary>The few prefabs of the game that the plugin's jobs touch.</summary>
internal static class StockPrefabs
{
    internal static void Add(ZNetScene scene)
    {
        foreach (string item in new[] { "Wood", "Stone", "Coal", "Resin" })
            scene.AddPrefab(item, go => go.AddComponent<ItemDrop>().m_itemData.m_shared =
                new ItemDrop.ItemData.SharedData { m_name = "$item_" + item.ToLowerInvariant(), m_icons = new[] { new Sprite() } });
        scene.AddPrefab("Player", go => go.AddComponent<Player>());
        scene.AddPrefab("guard_stone", go =>
        {
            go.AddComponent<Piece>().m_name = "$piece_guardstone";
            go.AddComponent<PrivateArea>();
            var marker = new GameObject("AreaMarker");
            marker.transform.SetParent(go.transform);
            marker.transform.localPosition = Vector3.zero;
            CircleProjector projector = marker.AddComponent<CircleProjector>();
            projector.m_radius = 32f;
            projector.m_nrOfSegments = 80;
        });
        scene.AddPrefab("piece_chest_wood", go =>
        {
            go.AddComponent<Piece>().m_name = "$piece_chest_wood";
            go.AddComponent<Container>().m_name = "$piece_chest_wood";
        });
        scene.AddPrefab("woodwall", go => { go.AddComponent<Piece>(); go.AddComponent<WearNTear>(); });
        scene.AddPrefab("forge", go => { go.AddComponent<Piece>(); go.AddComponent<CraftingStation>().m_name = "$piece_forge"; });
        scene.AddPrefab("fire_pit", go => { go.AddComponent<Piece>(); go.AddComponent<Fireplace>(); });
        scene.AddPrefab("smelter", go => { go.AddComponent<Piece>(); go.AddComponent<Smelter>().m_fuelItem = FuelItem("Coal"); });
        scene.AddPrefab("piece_cookingstation", go => { go.AddComponent<Piece>(); go.AddComponent<CookingStation>().m_fuelItem = FuelItem("Wood"); });
        scene.AddPrefab("Rock", go => go.AddComponent<Destructible>());
    }

    private static ItemDrop FuelItem(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<ItemDrop>();
}

/// <summary>Stand-in for the game's start-up: starts this process's session as the server (a
/// listen server) or as a client, spawns the local player, and ends the session.</summary>
public static class Session
{
    public static void Start(bool server, long uid = 1L)
    {
        Stop();
        ZNet.SetUID(uid);
        ZNet.startAsServer = server;
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<InventoryGui>();
        GUIManager.CustomGUIFront = new GameObject("CustomGUIFront");
    }

    public static Player SpawnLocalPlayer(long playerID, string name, Vector3 position)
    {
        GameObject go = ZNetScene.instance.Spawn("Player", position, Quaternion.identity);
        go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, playerID);
        Player player = go.GetComponent<Player>();
        player.m_playerID = playerID;
        player.m_playerName = name;
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>Destroys every object of the session (not those kept across scenes, such as the
    /// plugins) and its networked data.</summary>
    public static void Stop()
    {
        foreach (GameObject go in GameObject.Live.ToArray())
            if (!go.keepOnLoad && go.transform.parent == null) UnityEngine.Object.Destroy(go);
        ZDOMan.instance?.Clear();
        ZNet.instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        ZNetScene.instance = null;
        ZoneSystem.instance = null;
        InventoryGui.instance = null;
        Player.m_localPlayer = null;
        GUIManager.CustomGUIFront = null;
    }
}
