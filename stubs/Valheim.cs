// Plain stand-in for the game (Valheim): only the classes and members that the Fish Breeding mod
// and its host use, in the global namespace as the game has them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private readonly Inventory m_inventory = new Inventory(32);

    public Inventory GetInventory() => m_inventory;

    // Shown on the player's screen; printed here.
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[" + type + " message] " + msg);
}

public class MessageHud
{
    public enum MessageType
    {
        Center = 2
    }
}

public class Inventory
{
    private readonly int m_slots;
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public Inventory(int slots)
    {
        m_slots = slots;
    }

    // Each item takes one slot.
    public bool CanAddItem(ItemDrop.ItemData item, int stack) => m_items.Count < m_slots;

    public void AddItem(ItemDrop.ItemData item) => m_items.Add(item);

    public List<ItemDrop.ItemData> GetAllItems() => m_items;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public bool CanPickup(bool autoPickupDelay) => true;

    public void Pickup(Humanoid character)
    {
        ((Player)character).GetInventory().AddItem(m_itemData);
        Destroy(gameObject);
    }

    public void SetQuality(int quality) => m_itemData.m_quality = quality;

    [Serializable]
    public class ItemData
    {
        public string m_name;
        public int m_quality = 1;
    }
}

public class Fish : MonoBehaviour
{
    // The world's one water surface.
    public const float WaterLevel = 30f;
    // True while the fish is on a fishing line.
    public bool m_hooked;
    private Vector3 m_waypoint;

    // Swims to its waypoint, once it has one, and stops there.
    private void Update()
    {
        Vector3 toWaypoint = m_waypoint - transform.position;
        if (m_waypoint.sqrMagnitude > 0f)
        {
            GetComponent<Rigidbody>().velocity = toWaypoint.magnitude > 0.1f ? toWaypoint.normalized : Vector3.zero;
        }
    }

    private bool IsOutOfWater() => transform.position.y > WaterLevel;

    private bool IsHooked() => m_hooked;
}

public class Sign : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Sign";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[<color=yellow><b>E</b></color>] Write";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;

    // The game opens the sign's text input here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Piece : MonoBehaviour
{
    public string m_name;
    public string m_description;
    public string m_category;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public class Requirement
    {
        public string m_resItem;
        public int m_amount;
        public bool m_recover;
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public bool m_permitsLocalPlayer;

    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        foreach (PrivateArea area in FindObjectsOfType<PrivateArea>())
        {
            if (area.enabled && !area.m_permitsLocalPlayer && (area.transform.position - point).magnitude <= area.m_radius + radius)
            {
                return false;
            }
        }
        return true;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // World time in seconds, from a new world's first morning: it moves on with the frames,
    // and the host or a test may set it.
    public double m_netTime = 2040.0;

    private void Awake() => instance = this;

    private void Update() => m_netTime += Time.deltaTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZDO.LocalPeer;

    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    public const long LocalPeer = 1;
    // The peer that owns the object; any other value hands it to another peer.
    public long m_owner = LocalPeer;
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();

    public long GetLong(string name, long defaultValue) => m_longs.TryGetValue(name, out long value) ? value : defaultValue;

    public void Set(string name, long value) => m_longs[name] = value;
}
