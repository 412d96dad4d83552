// Stand-in for the game's own assembly: only the members that the plug-in and the example's host
// call, each doing its work plainly in this one process. The network stays in this process, so a
// routed call reaches only this peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods {
  // FNV-1a over the characters, so a name gives the same hash in every run.
  public static int GetStableHashCode(this string text) {
    var hash = 2166136261u;
    foreach (var c in text) hash = (hash ^ c) * 16777619u;
    return (int)hash;
  }
}

public readonly record struct ZDOID(long m_userID, uint m_id) {
  public static readonly ZDOID None = default(ZDOID);
}

public readonly record struct Vector2s(int x, int y);

public static class ZDOVars {
  public static readonly int s_health = "health".GetStableHashCode();
  public static readonly int s_picked = "picked".GetStableHashCode();
  public static readonly int s_itemPrefab = "itemPrefab".GetStableHashCode();
  public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
  public static readonly int s_items = "items".GetStableHashCode();
  public static readonly int s_stack = "stack".GetStableHashCode();
  public static readonly int s_aliveTime = "alive_time".GetStableHashCode();
}

public static class ZDOExtraData {
  public enum ConnectionType { Target }
}

// One networked object: its prefab, its position and values kept by the hash of their names.
public class ZDO {
  public ZDOID m_uid;
  private readonly int prefab;
  private readonly Vector3 position;
  private readonly Dictionary<int, object> values = new Dictionary<int, object>();

  public ZDO(ZDOID id, int prefab, Vector3 position) {
    m_uid = id;
    this.prefab = prefab;
    this.position = position;
  }

  public int GetPrefab() => prefab;
  public Vector3 GetPosition() => position;
  public void Set(int hash, object value) => values[hash] = value;
  private T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out var value) && value is T kept ? kept : fallback;
  public bool GetBool(int hash, bool fallback = false) => Get(hash, fallback);
  public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
  public long GetLong(int hash, long fallback = 0) => Get(hash, fallback);
  public float GetFloat(string name, float fallback = 0f) => Get(name.GetStableHashCode(), fallback);
  public string GetString(int hash, string fallback = "") => Get(hash, fallback);
  public byte[] GetByteArray(int hash) => Get<byte[]>(hash, null);
  // A connection is kept among the values, under the hash of its type's name.
  public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => Get(type.ToString().GetStableHashCode(), ZDOID.None);
}

// Keeps every object in the sector of its zone, over a square of sectors around the origin.
public class ZDOMan {
  public static ZDOMan instance;
  private const int Across = 256;
  public readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[Across * Across];
  private readonly Dictionary<ZDOID, ZDO> byId = new Dictionary<ZDOID, ZDO>();
  private readonly long session;
  private uint made;

  public ZDOMan(long session) {
    instance = this;
    this.session = session;
  }

  private static int Sector(Vector2s zone) {
    var x = zone.x + Across / 2;
    var y = zone.y + Across / 2;
    return x < 0 || y < 0 || x >= Across || y >= Across ? -1 : y * Across + x;
  }

  public ZDO CreateNewZDO(Vector3 position, int prefab) {
    var zdo = new ZDO(new ZDOID(session, ++made), prefab, position);
    var sector = Sector(ZoneSystem.GetZone(position));
    (m_objectsBySector[sector] ??= new List<ZDO>()).Add(zdo);
    byId[zdo.m_uid] = zdo;
    return zdo;
  }

  public void DestroyZDO(ZDO zdo) {
    m_objectsBySector[Sector(ZoneSystem.GetZone(zdo.GetPosition()))].Remove(zdo);
    byId.Remove(zdo.m_uid);
  }

  public ZDO GetZDO(ZDOID id) => byId.TryGetValue(id, out var zdo) ? zdo : null;

  // Adds the objects of one sector, unless seen already holds it; then seen holds it.
  public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> seen) {
    var index = Sector(sector);
    if (index < 0 || !seen.Add(new ZoneSystem.SectorIndex(index)) || m_objectsBySector[index] == null) return;
    objects.AddRange(m_objectsBySector[index]);
  }
}

// A prefab that is loaded only while somebody holds it.
public class SoftReference<T> where T : UnityEngine.Object {
  private readonly Func<T> load;
  public T Asset { get; private set; }
  public bool IsValid => load != null;

  public SoftReference(Func<T> load) {
    this.load = load;
  }

  public void Load() => Asset = load();
  public void Release() => Asset = null;
}

public class ZoneSystem : MonoBehaviour {
  public static ZoneSystem instance;
  private const float ZoneSize = 64f;
  public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
  public readonly Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();
  public GameObject m_locationProxyPrefab;

  public struct LocationInstance {
    public ZoneLocation m_location;
    public Vector3 m_position;
    public bool m_placed;
  }

  public class ZoneLocation {
    public string m_prefabName;
    public SoftReference<GameObject> m_prefab;
    public int Hash => m_prefabName.GetStableHashCode();
  }

  public readonly record struct SectorIndex(int index);

  private void Awake() {
    instance = this;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Update() {
    // Zones are not generated here; the host places what the world holds.
  }

  // Zones are 64 m squares centred on multiples of 64 m.
  public static Vector2s GetZone(Vector3 point) => new Vector2s((int)Math.Floor((point.x + ZoneSize / 2) / ZoneSize), (int)Math.Floor((point.z + ZoneSize / 2) / ZoneSize));
  public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);
}

public class Location : MonoBehaviour {
  public bool m_hasInterior;
}

public class ZNetScene {
  public static ZNetScene instance;
  public readonly List<GameObject> m_prefabs = new List<GameObject>();

  public ZNetScene() {
    instance = this;
  }

  public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(prefab => prefab.name.GetStableHashCode() == hash);
}

public class ObjectDB {
  public static ObjectDB instance;
  public readonly List<GameObject> m_items = new List<GameObject>();

  public ObjectDB() {
    instance = this;
  }

  public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
  public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(item => item.name.GetStableHashCode() == hash);
}

public class ZNetPeer {
  public long m_uid;
  public string m_playerName;
}

// The network of this process: it makes the routed calls and the objects of one session.
public class ZNet {
  public static ZNet instance;
  public bool m_isServer = true;
  public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

  public ZNet() {
    instance = this;
    var session = new System.Random().NextInt64(1, long.MaxValue);
    new ZRoutedRpc(session);
    new ZDOMan(session);
  }

  public bool IsServer() => m_isServer;
  public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
}

public class ZRoutedRpc {
  public static ZRoutedRpc instance;
  public readonly long m_id;
  // Handlers by the hash of their names; each takes the sender and the call's arguments.
  public readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

  public ZRoutedRpc(long id) {
    instance = this;
    m_id = id;
  }

  // A name registered twice throws, as Dictionary.Add does.
  public void Register(string name, Action<long> handler) => m_functions.Add(name.GetStableHashCode(), (sender, _) => handler(sender));
  public void Register<T>(string name, Action<long, T> handler) => m_functions.Add(name.GetStableHashCode(), (sender, args) => handler(sender, (T)args[0]));

  // Only this peer is reachable; with no other server, it is one when ZNet says so.
  public long GetServerPeerID() => ZNet.instance != null && ZNet.instance.IsServer() ? m_id : 0;

  // A package arrives as a fresh copy read from its start, as one sent over the wire does.
  public void InvokeRoutedRPC(long target, string name, params object[] parameters) {
    if (target != m_id || !m_functions.TryGetValue(name.GetStableHashCode(), out var handler)) return;
    handler(m_id, parameters.Select(value => value is ZPackage package ? new ZPackage(package.GetArray()) : value).ToArray());
  }
}

public class ZPackage {
  private readonly MemoryStream stream = new MemoryStream();
  private readonly BinaryWriter writer;
  private readonly BinaryReader reader;

  public ZPackage() {
    writer = new BinaryWriter(stream);
    reader = new BinaryReader(stream);
  }

  public ZPackage(byte[] data) : this() {
    stream.Write(data);
    stream.Position = 0;
  }

  public byte[] GetArray() => stream.ToArray();
  public void Write(int value) => writer.Write(value);
  public void Write(float value) => writer.Write(value);
  public void Write(byte value) => writer.Write(value);
  public void Write(string value) => writer.Write(value);
  public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
  public int ReadInt() => reader.ReadInt32();
  public float ReadSingle() => reader.ReadSingle();
  public byte ReadByte() => reader.ReadByte();
  public string ReadString() => reader.ReadString();
  public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}

public static class Utils {
  public static float DistanceXZ(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}

public class Game : MonoBehaviour {
  public static float m_resourceRate = 1f;

  // The world starts here.
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Start() {
  }
}

public class DropTable {
  public List<DropData> m_drops = new List<DropData>();
  public int m_dropMin = 1;
  public int m_dropMax = 1;
  public float m_dropChance = 1f;

  public struct DropData {
    public GameObject m_item;
    public int m_stackMin;
    public int m_stackMax;
    public float m_weight;
  }
}

public class Pickable : MonoBehaviour {
  public GameObject m_itemPrefab;
  public int m_amount = 1;
  public DropTable m_extraDrops = new DropTable();
}

public class PickableItem : MonoBehaviour {
  public GameObject m_itemPrefab;
  public int m_stack = 1;
  public RandomItem[] m_randomItemPrefabs = new RandomItem[0];

  public struct RandomItem {
    public GameObject m_itemPrefab;
  }
}

public class Container : MonoBehaviour {
  public DropTable m_defaultItems = new DropTable();
}

public class DropOnDestroyed : MonoBehaviour {
  public DropTable m_dropWhenDestroyed = new DropTable();
}

public class MineRock : MonoBehaviour {
  public DropTable m_dropItems = new DropTable();
  public GameObject m_areaRoot;
  public float m_health = 10f;
}

public class MineRock5 : MonoBehaviour {
  public DropTable m_dropItems = new DropTable();
}

public class Destructible : MonoBehaviour {
  public GameObject m_spawnWhenDestroyed;
}

public class Door : MonoBehaviour {
}

public class CreatureSpawner : MonoBehaviour {
}

public class ItemDrop : MonoBehaviour {
  public ItemData m_itemData = new ItemData();

  public class ItemData {
    public SharedData m_shared = new SharedData();
    public GameObject m_dropPrefab;
    public int m_stack = 1;
  }

  public class SharedData {
    public Sprite[] m_icons = new Sprite[0];
  }
}

// Items with their stacks; the grid size is not kept.
public class Inventory {
  private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

  public Inventory(string name, Sprite background, int width, int height) {
  }

  public List<ItemDrop.ItemData> GetAllItems() => items;

  public void AddItem(GameObject prefab, int stack) => items.Add(new ItemDrop.ItemData { m_dropPrefab = prefab, m_stack = stack, m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared });

  public void Save(ZPackage package) {
    package.Write(items.Count);
    foreach (var item in items) { package.Write(item.m_dropPrefab.name); package.Write(item.m_stack); }
  }

  public void Load(ZPackage package) {
    items.Clear();
    var count = package.ReadInt();
    for (var i = 0; i < count; i++) AddItem(ObjectDB.instance.GetItemPrefab(package.ReadString()), package.ReadInt());
  }
}

public class ZNetView : MonoBehaviour {
  public ZDO m_zdo;
  public bool IsValid() => m_zdo != null;
  public ZDO GetZDO() => m_zdo;
}

public class Beacon : MonoBehaviour {
  public static readonly List<Beacon> m_instances = new List<Beacon>();
  public float m_range = 20f;
  private void Awake() => m_instances.Add(this);
  private void OnDestroy() => m_instances.Remove(this);
}

public class Character : MonoBehaviour {
}

public class Player : Character {
  public static Player m_localPlayer;
}

// The wishbone's effect: it points at the nearest beacon whose range reaches its wearer.
public class SE_Finder {
  public Character m_character;
  public Beacon m_beacon;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void UpdateStatusEffect(float dt) {
    var at = m_character.transform.position;
    m_beacon = Beacon.m_instances.Where(beacon => Utils.DistanceXZ(at, beacon.transform.position) < beacon.m_range)
      .OrderBy(beacon => Utils.DistanceXZ(at, beacon.transform.position)).FirstOrDefault();
  }
}

public class Minimap : MonoBehaviour {
  public static Minimap instance;
  public MapMode m_mode = MapMode.Small;
  // What the large map shows hangs below this root, which is active only while the large map is.
  public GameObject m_largeRoot;
  public readonly List<PinData> m_pins = new List<PinData>();
  private readonly List<(Vector3 at, float radius)> explored = new List<(Vector3, float)>();
  private readonly Dictionary<PinType, Sprite> sprites = new Dictionary<PinType, Sprite>();

  public enum MapMode { None, Small, Large }

  public enum PinType { None, Icon3 }

  public class PinData {
    public Vector3 m_pos;
    public Sprite m_icon;
  }

  private void Awake() {
    instance = this;
    m_largeRoot = new GameObject("large map");
    m_largeRoot.transform.SetParent(transform);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Update() {
    m_largeRoot.SetActive(m_mode == MapMode.Large);
  }

  public void Explore(Vector3 at, float radius) => explored.Add((at, radius));
  public bool IsExplored(Vector3 point) => explored.Any(area => Utils.DistanceXZ(point, area.at) <= area.radius);

  public PinData AddPin(Vector3 position, PinType type, string name, bool save, bool isChecked) {
    var pin = new PinData { m_pos = position };
    m_pins.Add(pin);
    return pin;
  }

  public void RemovePin(PinData pin) => m_pins.Remove(pin);

  // A blank, clear placeholder for each kind of pin.
  public Sprite GetSprite(PinType type) {
    if (!sprites.TryGetValue(type, out var sprite)) sprites[type] = sprite = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
    return sprite;
  }
}

// The game's console: commands by name, and the lines it shows.
public class Terminal {
  private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

  public delegate void ConsoleEvent(ConsoleEventArgs args);

  public class ConsoleEventArgs {
    // The words typed, the command's name first.
    public string[] Args;
    public Terminal Context;
  }

  public class ConsoleCommand {
    public readonly ConsoleEvent Action;

    public ConsoleCommand(string command, string description, ConsoleEvent action) {
      Action = action;
      commands[command.ToLowerInvariant()] = this;
    }
  }

  public void AddString(string text) => Console.WriteLine(text);

  // Runs a typed line as the console does when Enter is pressed.
  public void TryRunCommand(string line) {
    AddString("> " + line);
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) return;
    if (commands.TryGetValue(words[0].ToLowerInvariant(), out var command)) command.Action(new ConsoleEventArgs { Args = words, Context = this });
    else AddString("unknown command " + words[0]);
  }
}
