/*
 * Counts, on the server, the loot left in locations that have an interior and the ore deposits in
 * the world, and shows both as ringed icons on each client's large map. Load hooks game methods
 * with Harmony. ServerTick reads one location prefab per tick to learn which kinds have an
 * interior, and Watch sorts every network prefab into loot kinds and ore veins before any count. A
 * client's MapTick asks over a routed RPC, OnAsk answers with a package built by Count and cached
 * for a while, and OnAnswer unpacks it into places that MapTick turns into pins. A wishbone
 * reaching a hidden silver vein is reported by Wishbone and marked by OnFound, and the internal
 * text methods report loot per place or per object.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Belvodex.Hot;
using HarmonyLib;
using UnityEngine;

namespace Belvodex {
  /// <summary>
  /// All state is static; a hosting player runs both the server fields and the client fields.
  /// Register and Unload reset the caches, while marks written to ZDOs stay in the world.
  /// </summary>
  public static class Crypts {
    /// <summary>
    /// Register and Unload pass this list to UnregisterRpc, so every route this class adds is
    /// dropped before being added again; the names are constants, so their values are in place
    /// before this array is built.
    /// </summary>
    private static readonly string[] RpcNames = { Ask, Answer, Found, Measured };
    private const string Ask = "bf_crypts_ask";
    private const string Answer = "bf_crypts";
    private const string Found = "bf_crypts_found";
    private const string Measured = "bf_chests_measured";

    private const string Copper = "CopperOre";
    /// <summary>
    /// Pinned hides a copper rock in pieces whose standing pieces would give less than this much
    /// ore at the server's resource rate.
    /// </summary>
    private const float FewCopper = 25f;
    /// <summary>
    /// Items that make an object worth watching; Watch warns about and skips any name the game's
    /// ObjectDB lacks, and only the remaining names' hashes go into lootHashes.
    /// </summary>
    private static readonly string[] Loot = { "SurtlingCore", "IronScrap", "WitheredBone", "Chain", "WolfHairBundle", "WolfClaw", "JuteRed", "BlackCore", "DvergrKeyFragment", "RoyalJelly" };
    /// <summary>
    /// An ore's index in this array is the byte stored in ores and sent to clients, and OnAnswer
    /// turns it back into a name by the same index, so server and client need the same order. Ore
    /// picks the first entry its table drops.
    /// </summary>
    private static readonly string[] Ores = { "CopperOre", "TinOre", "SilverOre" };
    /// <summary>
    /// Silver found in the open stays off the map until OnFound has marked it.
    /// </summary>
    private const string Hidden = "SilverOre";

    private const string IronPlace = "SunkenCrypt";
    private const string Iron = "IronScrap";
    /// <summary>
    /// In Shown, a place whose name starts with IronPlace and whose remaining IronScrap is
    /// estimated under this amount is shown as Empty even if some loot is left.
    /// </summary>
    private const float FewIron = 70f;
    /// <summary>
    /// Location name prefixes matched with StartsWith, first match wins, giving the item whose icon
    /// marks the place on the map and the item Places and Things estimate when none is asked for.
    /// </summary>
    private static readonly (string place, string item)[] Icons = {
      ("SunkenCrypt", "IronScrap"), ("Crypt", "SurtlingCore"), ("TrollCave", "TrophyFrostTroll"),
      ("MountainCave", "WolfClaw"), ("Mistlands_DvergrTownEntrance", "BlackCore"),
      ("MorgenHole", "TrophyMorgen")
    };

    /// <summary>
    /// Loot states of a place, sent as one byte; Count also uses them as indices into a three-slot
    /// array, so they must stay 0, 1 and 2. For an ore pin the same byte carries the pieced flag
    /// instead, so a whole rock rings like Untouched and a rock in pieces like Partly.
    /// </summary>
    private const byte Untouched = 0, Partly = 1, Empty = 2;
    private static HotHost host;
    private static ManualLogSource log;

    /// <summary>
    /// Objects at or above this height are treated as being inside a location's interior;
    /// everything lower is in the open world.
    /// </summary>
    private const float InsideFrom = 3000f;
    private const float AnswerAge = 20f;
    /// <summary>
    /// Prefab hash to kind of loot object; null until Watch fills it, and each entry point calls
    /// Watch while it is null. Register and Unload set it back to null so the next use rebuilds it.
    /// </summary>
    private static Dictionary<int, Kind> watched;
    /// <summary>
    /// Prefab hash to the deposit's index in Ores and whether it is a rock in pieces read through
    /// Pieces (1) or a whole one (0).
    /// </summary>
    private static Dictionary<int, (byte ore, byte pieced)> ores;
    private static HashSet<int> lootHashes;
    /// <summary>
    /// Location kinds whose prefab ServerTick has not read yet: null before the first tick builds
    /// it, empty once every kind is known.
    /// </summary>
    private static Queue<ZoneSystem.ZoneLocation> unknown;
    /// <summary>
    /// The last package Count built and when, handed to every asking peer until AnswerAge seconds
    /// pass or something clears it.
    /// </summary>
    private static ZPackage answer;
    private static float answerAt;
    /// <summary>
    /// Set after the first Count has logged the per-kind breakdown, so later counts only log the
    /// one summary line.
    /// </summary>
    private static bool detailed;
    /// <summary>
    /// Seconds between asks while the map is open, and the shorter wait used while no answer has
    /// arrived yet.
    /// </summary>
    private const float AskEvery = 30f;
    private const float AskSoon = 5f;
    private const int IconSize = 64;
    /// <summary>
    /// Set whenever the pins need rebuilding; MapTick clears it after drawing.
    /// </summary>
    private static bool redraw;
    private const string PlacesKey = "bf_map_places";
    private const string OresKey = "bf_map_ores";
    /// <summary>
    /// The fraction of the wishbone beacon's range within which the find is reported.
    /// </summary>
    private const float Close = 0.2f;
    /// <summary>
    /// ZDO key set true on a silver deposit once a wishbone led a player to it; it is saved with
    /// the world.
    /// </summary>
    private static readonly int FoundMark = "bf_found".GetStableHashCode();
    /// <summary>
    /// ZDO key on a location proxy holding the highest count of loot objects seen there; read as -1
    /// when unset.
    /// </summary>
    private static readonly int Mark = "bf_loot_mark".GetStableHashCode();
    /// <summary>
    /// Client side: what the last answer held, places and veins together.
    /// </summary>
    private static readonly List<Place> places = new List<Place>();
    /// <summary>
    /// Only pins this class added, so RemovePins never removes the player's own.
    /// </summary>
    private static readonly List<Minimap.PinData> pins = new List<Minimap.PinData>();
    private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
    /// <summary>
    /// Starts far in the past so the first MapTick with the large map open asks at once.
    /// </summary>
    private static float askedAt = -1000f;
    private static bool showPlaces = true;
    private static bool showOres = true;
    /// <summary>
    /// ZDOs this client already reported through Found, so one beacon is sent only once per world;
    /// Register clears it.
    /// </summary>
    private static readonly HashSet<ZDOID> told = new HashSet<ZDOID>();

    /// <summary>
    /// What Add gathered for one location: left counts watched objects that still hold loot, maybe
    /// counts chests not yet filled and random items not yet chosen, taken counts pickables already
    /// picked, and visited is set by a spawner that shows it has run. proxy is the location proxy
    /// within a metre of the location's position.
    /// </summary>
    private class Tally {
      public ZoneSystem.LocationInstance place;
      public ZDO proxy;
      public int left;
      public int maybe;
      public int taken;
      public bool visited;
    }

    /// <summary>
    /// One pin on the client. For a deposit, ore is true, position has a y of 0 and state is the
    /// pieced byte rather than a loot state.
    /// </summary>
    private class Place {
      public string item;
      public Vector3 position;
      public byte state;
      public bool ore;
    }

    /// <summary>
    /// The order of the checks in Watch decides which kind a prefab gets when it matches more than
    /// one.
    /// </summary>
    private enum Kind {
      Pickable,
      RandomPick,
      Chest,
      Breakable,
      Item,
      Spawner
    }

    /// <summary>
    /// Hooks run after Game.Start to register routes, after ZoneSystem.Update to read location
    /// kinds on the server, and, on any instance that is not a dedicated server, after
    /// Minimap.Update and the wishbone's status update. The map switches keep their setting in
    /// PlayerPrefs and ask for a redraw when changed. When routes already exist the game started
    /// before this load, so Register is called here directly.
    /// </summary>
    public static void Load(HotHost from) {
      host = from;
      log = from.Log;
      host.Harmony.Patch(AccessTools.Method(typeof(Game), "Start"), postfix: new HarmonyMethod(typeof(Crypts), "Register"));
      host.Harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "Update"), postfix: new HarmonyMethod(typeof(Crypts), "ServerTick"));
      if (!host.IsDedicatedServer) {
        host.Harmony.Patch(AccessTools.Method(typeof(Minimap), "Update"), postfix: new HarmonyMethod(typeof(Crypts), "MapTick"));
        host.Harmony.Patch(AccessTools.Method(typeof(SE_Finder), "UpdateStatusEffect"), postfix: new HarmonyMethod(typeof(Crypts), "Wishbone"));
        showPlaces = PlayerPrefs.GetInt(PlacesKey, 1) == 1;
        showOres = PlayerPrefs.GetInt(OresKey, 1) == 1;
        MapSwitches.Add(1, "Crypts", "SurtlingCore", () => showPlaces, on => { showPlaces = on; PlayerPrefs.SetInt(PlacesKey, on ? 1 : 0); redraw = true; });
        MapSwitches.Add(2, "Metals", Copper, () => showOres, on => { showOres = on; PlayerPrefs.SetInt(OresKey, on ? 1 : 0); redraw = true; });
      }
      if (ZRoutedRpc.instance != null) Register();
    }

    /// <summary>
    /// Removes the pins, destroys each cached ring sprite along with its texture, drops the routes
    /// and clears the cached counts; ZDO marks written to the world stay.
    /// </summary>
    public static void Unload() {
      RemovePins();
      MapSwitches.Clear();
      foreach (var sprite in sprites.Values)
        if (sprite != null) { Object.Destroy(sprite.texture); Object.Destroy(sprite); }
      sprites.Clear();
      places.Clear();
      host?.UnregisterRpc(RpcNames);
      watched = null;
      ores = null;
      inside.Clear();
      unknown = null;
      answer = null;
      detailed = false;
      host = null;
    }

    /// <summary>
    /// Runs after each Game.Start and again from Load. Routes are unregistered first so a second
    /// call does not add them twice. The server takes asks, finds and measurements, any
    /// non-dedicated instance takes answers, so a hosting player registers both sides. Everything
    /// cached from an earlier world is reset, and askedAt is moved back so the map asks at once.
    /// </summary>
    private static void Register() {
      if (host == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
      host.UnregisterRpc(RpcNames);
      if (ZNet.instance.IsServer()) {
        ZRoutedRpc.instance.Register(Ask, OnAsk);
        ZRoutedRpc.instance.Register<ZDOID>(Found, OnFound);
        ZRoutedRpc.instance.Register<string>(Measured, OnMeasured);
      }
      if (!host.IsDedicatedServer)
        ZRoutedRpc.instance.Register<ZPackage>(Answer, OnAnswer);
      places.Clear();
      watched = null;
      ores = null;
      inside.Clear();
      unknown = null;
      answer = null;
      askedAt = -1000f;
      told.Clear();
    }

    /// <summary>
    /// Location hash to whether that kind of location has an interior; filled by ServerTick one
    /// kind per tick and read by Tallies, PlaceAt and PlaceNear.
    /// </summary>
    private static readonly Dictionary<int, bool> inside = new Dictionary<int, bool>();

    /// <summary>
    /// The first call only builds the queue of distinct location kinds and returns; every later
    /// call reads one prefab, which spreads asset loading over many frames. When the world has no
    /// location instances yet, the queue goes back to null and building is tried again next tick.
    /// After the last kind is read a summary is logged and the cached answer cleared.
    /// </summary>
    private static void ServerTick(ZoneSystem __instance) {
      if (host == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
      if (unknown == null) {
        unknown = new Queue<ZoneSystem.ZoneLocation>();
        var queued = new HashSet<int>();
        foreach (var found in __instance.m_locationInstances.Values)
          if (found.m_location != null && found.m_location.m_prefab.IsValid && queued.Add(found.m_location.Hash))
            unknown.Enqueue(found.m_location);
        if (unknown.Count == 0) unknown = null;
        return;
      }
      if (unknown.Count == 0) return;
      var location = unknown.Dequeue();
      try {
        // The asset is loaded only to read its Location component; the finally releases it whether
        // or not that read throws. A kind that cannot be read counts as having no interior.
        location.m_prefab.Load();
        var prefab = location.m_prefab.Asset.GetComponent<Location>();
        inside[location.Hash] = prefab != null && prefab.m_hasInterior;
      } catch (System.Exception e) {
        inside[location.Hash] = false;
        log.LogWarning("crypts: the location " + location.m_prefabName + " could not be read: " + e.Message);
      } finally {
        location.m_prefab.Release();
      }
      if (unknown.Count == 0) {
        var have = string.Join(", ", inside.Where(kind => kind.Value).Select(kind => NameOf(__instance, kind.Key)).OrderBy(name => name));
        log.LogInfo(string.Format("crypts: {0} of {1} kinds of places have an inside: {2}", inside.Count(kind => kind.Value), inside.Count, have));
        answer = null;
      }
    }

    private static string NameOf(ZoneSystem zones, int hash) {
      return zones.m_locationsByHash.TryGetValue(hash, out var location) ? location.m_prefabName : hash.ToString();
    }

    /// <summary>
    /// Answers the sender only, with a count that may be up to AnswerAge seconds old. An ask that
    /// arrives before every location kind is read gets no reply, and the client asks again on its
    /// own timer.
    /// </summary>
    private static void OnAsk(long sender) {
      if (host == null || ZoneSystem.instance == null || ZNetScene.instance == null || ObjectDB.instance == null) return;
      // Nothing is answered until the kinds of all places have been read.
      if (unknown == null || unknown.Count > 0) return;
      try {
        // The count is kept for a while, so frequent asks do not count again.
        if (answer == null || Time.realtimeSinceStartup - answerAt > AnswerAge) {
          answer = Count();
          answerAt = Time.realtimeSinceStartup;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, answer);
      } catch (System.Exception e) {
        log.LogError(string.Format("crypts: the count failed: {0}", e));
      }
    }

    /// <summary>
    /// Only logs what a peer sent, by player name when the peer is known, else by its id.
    /// </summary>
    private static void OnMeasured(long sender, string text) {
      var name = ZNet.instance != null ? ZNet.instance.GetPeer(sender)?.m_playerName : null;
      log?.LogInfo("chests: " + (name ?? sender.ToString()) + " measured " + text);
    }

    /// <summary>
    /// Marks a reported deposit only if its prefab is a silver vein and it is not marked yet;
    /// anything else is ignored. Clearing the answer makes the next ask recount, so the vein shows
    /// up on the map.
    /// </summary>
    private static void OnFound(long sender, ZDOID id) {
      if (host == null || ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null) return;
      if (watched == null) Watch();
      var deposit = ZDOMan.instance.GetZDO(id);
      // The index of Hidden in Ores, compared against the ore byte stored in ores.
      var silver = System.Array.IndexOf(Ores, Hidden);
      if (deposit == null || !ores.TryGetValue(deposit.GetPrefab(), out var vein) || vein.ore != silver || deposit.GetBool(FoundMark)) return;
      deposit.Set(FoundMark, true);
      answer = null;
      log.LogInfo(string.Format("crypts: a wishbone found the vein at {0}", deposit.GetPosition()));
    }

    // Every vein near the point, nearest first.
    internal static List<(string name, ZDO zdo, bool found, float near)> Around(Vector3 from, float within) {
      // Scans every sector, indoors and outdoors, measuring distance on the XZ plane only, and
      // returns null while the world is not loaded. Each entry holds the ore name, the deposit,
      // whether a wishbone found it and its distance.
      if (ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null) return null;
      if (watched == null) Watch();
      var near = new List<(string name, ZDO zdo, bool found, float near)>();
      foreach (var sector in ZDOMan.instance.m_objectsBySector) {
        if (sector == null) continue;
        foreach (var zdo in sector) {
          if (!ores.TryGetValue(zdo.GetPrefab(), out var vein)) continue;
          var apart = Utils.DistanceXZ(from, zdo.GetPosition());
          if (apart > within) continue;
          near.Add((Ores[vein.ore], zdo, zdo.GetBool(FoundMark), apart));
        }
      }
      near.Sort((a, b) => a.near.CompareTo(b.near));
      return near;
    }

    // Whether a deposit is put on the map. Silver out in the open shows only once a wishbone has found it,
    // and a copper rock in pieces only while enough of it is left.
    internal static bool Pinned(ZDO zdo) {
      // Needs ores built by Watch. A deposit at interior height is never pinned. Example: a copper
      // rock in pieces with 10 pieces standing, 2 ore per piece, at resource rate 1 gives 20,
      // under 25, so it is hidden. A rock whose health string is empty makes Pieces return null,
      // and it is pinned.
      if (!ores.TryGetValue(zdo.GetPrefab(), out var vein)) return false;
      if (zdo.GetPosition().y >= InsideFrom) return false;
      if (Ores[vein.ore] == Hidden && vein.pieced == 0 && !zdo.GetBool(FoundMark)) return false;
      if (Ores[vein.ore] == Copper && vein.pieced != 0) {
        var stone = Pieces(zdo, Copper);
        if (stone.HasValue) return !(stone.Value.amount < FewCopper);
      }
      return true;
    }

    // The pieces of a rock still standing, how many it had, and how much ore those would drop
    // at the resource rate the server runs at.
    internal static (int left, int whole, float amount)? Pieces(ZDO deposit, string ore) {
      // The health string is base64 of a package holding a piece count and then one float per
      // piece; a piece counts as standing while its float is above zero. Example: 10 pieces with 4
      // above zero, 1.5 copper per roll and rate 1 give (4, 10, 6). No MineRock5, an empty string,
      // a count outside 1 to 2000 or unreadable data give null.
      try {
        var prefab = ZNetScene.instance.GetPrefab(deposit.GetPrefab());
        var node = prefab != null ? prefab.GetComponent<MineRock5>() : null;
        var health = deposit.GetString(ZDOVars.s_health, "");
        if (node == null || health.Length == 0) return null;
        var data = new ZPackage(System.Convert.FromBase64String(health));
        var whole = data.ReadInt();
        if (whole <= 0 || whole > 2000) return null;
        var left = 0;
        for (var i = 0; i < whole; i++) if (data.ReadSingle() > 0f) left++;
        return (left, whole, left * PerRoll(node.m_dropItems, ore) * Game.m_resourceRate);
      } catch (System.Exception e) {
        log.LogWarning(string.Format("crypts: the pieces of the deposit at {0} could not be read: {1}", deposit.GetPosition(), e.Message));
        return null;
      }
    }

    // The items a table can throw when it falls, counted over its weights.
    private static float PerRoll(DropTable drops, string item) {
      // Expected items per roll: drop chance times the mean number of drops times, for each
      // matching entry, its weight share and mean stack. Example: chance 1 and 1 to 3 drops give
      // 2; weights 3 and 1 with the matching entry stacking 2 to 4 give 0.25 times 3, so 2 times
      // 0.75 is 1.5. Zero total weight returns 0 before dividing.
      if (drops == null) return 0f;
      var weights = drops.m_drops.Sum(drop => drop.m_weight);
      if (weights <= 0f) return 0f;
      return drops.m_dropChance * (drops.m_dropMin + drops.m_dropMax) / 2f *
        drops.m_drops.Where(drop => drop.m_item != null && drop.m_item.name == item).Sum(drop => drop.m_weight / weights * (drop.m_stackMin + drop.m_stackMax) / 2f);
    }

    /// <summary>
    /// True when any entry of the table is one of the loot items; it reads lootHashes, so Watch
    /// must have run first.
    /// </summary>
    private static bool Drops(DropTable table) {
      return table != null && table.m_drops.Any(drop => drop.m_item != null && lootHashes.Contains(drop.m_item.name.GetStableHashCode()));
    }

    // Which ore a veined piece of rock drops, seen from its own table.
    private static int Ore(DropTable table) {
      // Returns -1 for a null table or one dropping no ore. A table dropping both copper and tin
      // gives 0, the first of Ores it drops.
      return table == null ? -1 : System.Array.FindIndex(Ores, ore => table.m_drops.Any(drop => drop.m_item != null && drop.m_item.name == ore));
    }

    /// <summary>
    /// Runs once per world over every prefab in ZNetScene and builds lootHashes, watched and ores,
    /// which all the counts rely on. A second pass over walls lets a Destructible take on the kind
    /// or ore of what it turns into. The logged lists name each kind's prefabs.
    /// </summary>
    private static void Watch() {
      watched = new Dictionary<int, Kind>();
      ores = new Dictionary<int, (byte, byte)>();
      lootHashes = new HashSet<int>();
      foreach (var name in Loot) {
        if (ObjectDB.instance.GetItemPrefab(name) == null) log.LogWarning("crypts: the game has no item " + name);
        else lootHashes.Add(name.GetStableHashCode());
      }
      var walls = new List<(int id, GameObject prefab)>();
      foreach (var prefab in ZNetScene.instance.m_prefabs) {
        if (prefab == null) continue;
        var hash = prefab.name.GetStableHashCode();
        var pickable = prefab.GetComponentInChildren<Pickable>(true);
        var piece = prefab.GetComponentInChildren<PickableItem>(true);
        var container = prefab.GetComponentInChildren<Container>(true);
        var pile = prefab.GetComponentInChildren<DropOnDestroyed>(true);
        var rock = prefab.GetComponentInChildren<MineRock>(true);
        var node = prefab.GetComponentInChildren<MineRock5>(true);
        var wall = prefab.GetComponentInChildren<Destructible>(true);
        // Which ore the rock gives, read off the prefab.
        var vein = System.Math.Max(rock != null ? Ore(rock.m_dropItems) : -1, node != null ? Ore(node.m_dropItems) : -1);
        // With no rock or node ore, a destroyed-drop pile counts as a vein only when every one of
        // its drops is an ore, so a pile that also drops other things is left out.
        if (vein < 0 && pile != null && pile.m_dropWhenDestroyed.m_drops.Count > 0 && pile.m_dropWhenDestroyed.m_drops.All(drop => drop.m_item != null && Ores.Contains(drop.m_item.name)))
          vein = Ore(pile.m_dropWhenDestroyed);
        // pieced is 1 only for a MineRock5, the one shape whose standing pieces Pieces can read.
        if (vein >= 0) ores[hash] = ((byte)vein, (byte)(node != null ? 1 : 0));
        // Walls that become another prefab are kept for the second pass, which runs after every
        // prefab has a kind.
        if (wall != null && wall.m_spawnWhenDestroyed != null) walls.Add((hash, wall.m_spawnWhenDestroyed));
        // An item lying on the floor is checked before anything else.
        if (lootHashes.Contains(hash) && prefab.GetComponent<ItemDrop>() != null) watched[hash] = Kind.Item;
        else if (pickable != null && (pickable.m_itemPrefab != null && lootHashes.Contains(pickable.m_itemPrefab.name.GetStableHashCode()) || Drops(pickable.m_extraDrops))) watched[hash] = Kind.Pickable;
        else if (piece != null && piece.m_itemPrefab != null && lootHashes.Contains(piece.m_itemPrefab.name.GetStableHashCode())) watched[hash] = Kind.Breakable;
        else if (piece != null && piece.m_randomItemPrefabs.Any(item => item.m_itemPrefab != null && lootHashes.Contains(item.m_itemPrefab.name.GetStableHashCode()))) watched[hash] = Kind.RandomPick;
        else if (container != null && Drops(container.m_defaultItems)) watched[hash] = Kind.Chest;
        else if (prefab.GetComponentInChildren<Door>(true) != null) {
          // A door is never counted as loot.
        } else if ((pile != null && Drops(pile.m_dropWhenDestroyed)) || (rock != null && Drops(rock.m_dropItems)) || (node != null && Drops(node.m_dropItems))) watched[hash] = Kind.Breakable;
        else if (prefab.GetComponentInChildren<CreatureSpawner>(true) != null) watched[hash] = Kind.Spawner;
      }
      // What turns into something breakable or veined when destroyed counts as that too.
      foreach (var (spawning, wall) in walls) {
        // Only the prefab a wall turns into is looked up, and only a Breakable kind is passed on;
        // a kind the wall already has wins. A wall that becomes a vein gets pieced 0.
        if (!watched.ContainsKey(spawning) && watched.TryGetValue(wall.name.GetStableHashCode(), out var kind) && kind == Kind.Breakable) watched[spawning] = Kind.Breakable;
        if (!ores.ContainsKey(spawning) && ores.TryGetValue(wall.name.GetStableHashCode(), out var vein)) ores[spawning] = (vein.ore, 0);
      }
      // The four counted kinds only; items on the floor and spawners are not listed.
      foreach (var kind in new[] { Kind.Pickable, Kind.RandomPick, Kind.Chest, Kind.Breakable })
        log.LogInfo(string.Format("crypts: loot of the kind {0}: {1}", kind, string.Join(", ", watched.Where(entry => entry.Value == kind).Select(entry => ZNetScene.instance.GetPrefab(entry.Key).name).OrderBy(name => name))));
      log.LogInfo("crypts: deposits: " + string.Join(", ", ores.Select(entry => ZNetScene.instance.GetPrefab(entry.Key).name + " " + Ores[entry.Value.ore]).OrderBy(name => name)));
    }

    /// <summary>
    /// Package layout: the count and names of the location kinds, then per location its name index,
    /// position and shown state, then per pinned deposit its ore byte, x, z and pieced byte.
    /// OnAnswer reads in exactly this order, so the two must change together. Computing states here
    /// can also write the loot mark on proxies, through State.
    /// </summary>
    private static ZPackage Count() {
      if (watched == null) Watch();
      var zones = ZoneSystem.instance;
      var tallies = Tallies(zones);
      var pack = new ZPackage();
      // Each location is sent as an index into this sorted list of distinct kind names instead of
      // repeating the name.
      var placed = tallies.Values.Select(tally => tally.place.m_location.m_prefabName).Distinct().OrderBy(name => name).ToList();
      pack.Write(placed.Count);
      foreach (var name in placed) pack.Write(name);
      pack.Write(tallies.Count);
      var counts = new int[3];
      foreach (var entry in tallies) {
        var tally = entry.Value;
        var state = Shown(zones, entry.Key, tally);
        // The state byte indexes the three counters used by the summary line.
        counts[state]++;
        pack.Write(placed.IndexOf(tally.place.m_location.m_prefabName));
        pack.Write(tally.place.m_position);
        pack.Write(state);
      }
      var veins = new List<(byte ore, Vector3 position, byte pieced)>();
      foreach (var sector in ZDOMan.instance.m_objectsBySector) {
        if (sector == null) continue;
        // Pinned drops interior deposits, unfound silver and copper rocks with little left.
        foreach (var zdo in sector) if (ores.TryGetValue(zdo.GetPrefab(), out var vein) && Pinned(zdo)) veins.Add((vein.ore, zdo.GetPosition(), vein.pieced));
      }
      pack.Write(veins.Count);
      foreach (var (ore, position, pieced) in veins) {
        pack.Write(ore);
        // Only x and z go out; the map needs no height and OnAnswer sets y to 0.
        pack.Write(position.x);
        pack.Write(position.z);
        pack.Write(pieced);
      }
      // The first count writes one line for every kind of place it found.
      if (!detailed) {
        detailed = true;
        foreach (var kind in tallies.Values.GroupBy(tally => tally.place.m_location.m_prefabName).OrderBy(kind => kind.Key))
          log.LogInfo(string.Format("crypts: {0}: {1} places, {2} placed, {3} with a proxy, left {4}, maybe {5}, taken {6}, {7} visited", kind.Key, kind.Count(), kind.Count(tally => tally.place.m_placed), kind.Count(tally => tally.proxy != null), kind.Sum(tally => tally.left), kind.Sum(tally => tally.maybe), kind.Sum(tally => tally.taken), kind.Count(tally => tally.visited)));
      }
      log.LogInfo(string.Format("crypts: {0} places, {1} untouched, {2} partly looted, {3} empty, {4} deposits", tallies.Count, counts[Untouched], counts[Partly], counts[Empty], veins.Count));
      return pack;
    }

    // Every place with an inside gets a tally, whether or not it is placed yet. The watched objects around
    // the placed ones are counted into the nearest of them.
    private static Dictionary<Vector2s, Tally> Tallies(ZoneSystem zones) {
      // Keys are the zones of the locations. Only placed locations have objects, so their 3×3
      // block of zones is scanned and each object handed to Add; an unplaced one keeps an empty
      // tally, which State reads as Untouched. One seen set is shared across all of these scans.
      var tallies = new Dictionary<Vector2s, Tally>();
      foreach (var entry in zones.m_locationInstances)
        if (entry.Value.m_location != null && inside.TryGetValue(entry.Value.m_location.Hash, out var interior) && interior) tallies[entry.Key] = new Tally { place = entry.Value };
      var proxyHash = zones.m_locationProxyPrefab.name.GetStableHashCode();
      var seen = new HashSet<ZoneSystem.SectorIndex>();
      var objects = new List<ZDO>();
      foreach (var entry in tallies)
        if (entry.Value.place.m_placed) {
          for (var zx = -1; zx <= 1; zx++)
            for (var zy = -1; zy <= 1; zy++) {
              objects.Clear();
              ZDOMan.instance.FindObjects(new Vector2s(entry.Key.x + zx, entry.Key.y + zy), objects, seen);
              foreach (var zdo in objects) Add(zdo, tallies, proxyHash);
            }
        }
      return tallies;
    }

    internal static string Places(string part, string item) {
      if (ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null) return "the world is not loaded yet";
      // The kind of a place is not known until every prefab has been read, one place a server tick. Saying so is
      // better than a count of none while that is running.
      if (unknown == null || unknown.Count > 0) return "the kinds of places are not read yet, ask again in a minute";
      // Places not made yet count toward the total and pending; places found Empty are left out of
      // the lines.
      if (watched == null) Watch();
      var zones = ZoneSystem.instance;
      var lines = new List<(float amount, string text)>();
      var total = 0; var pending = 0; var left = 0f;
      foreach (var entry in Tallies(zones)) {
        var tally = entry.Value;
        var name = tally.place.m_location.m_prefabName;
        // part filters place names as a case-insensitive substring; null keeps them all.
        if (part != null && name.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
        total++;
        if (!tally.place.m_placed) { pending++; continue; }
        var state = State(tally);
        if (state == Empty) continue;
        // An asked item wins; otherwise the place's icon item, and a place matching no icon has
        // none.
        var drop = item ?? Icons.FirstOrDefault(icon => name.StartsWith(icon.place)).item;
        // Grey on the map means Shown turned a sunken crypt that still has loot into Empty because
        // its iron is below the limit.
        var title = string.Format("x {0:0} z {1:0}, {2}", tally.place.m_position.x, tally.place.m_position.z,
          Shown(zones, entry.Key, tally) == Empty ? string.Format("grey on the map, under {0:0} {1}", FewIron, Iron) : state == Untouched ? "untouched" : "partly looted");
        // Without a loot item to estimate, the line lists the loot by name and sorts last with
        // amount 0.
        if (drop == null || !lootHashes.Contains(drop.GetStableHashCode())) { lines.Add((0f, title + ", " + LootOf(zones, entry.Key, name))); continue; }
        var inPlace = Left(zones, entry.Key, drop);
        left += inPlace;
        lines.Add((inPlace, string.Format("{0}, about {1:0} {2}", title, inPlace, drop)));
      }
      // The rate in the summary comes from Drops.Rate, the same factor Left multiplies rolls by.
      var summary = string.Format("{0} of {1} places{2} still have loot, about {3:0} of the item in all, {4} more are not made yet as nobody came near. Resource rate {5:0.##}{6}",
        lines.Count, total, part != null ? " with " + part + " in the name" : "", left, pending, Game.m_resourceRate, item != null ? string.Format(", {0} drops {1} times", item, Belvodex.Drops.Rate(item)) : "");
      return string.Join("\n", new[] { summary }.Concat(lines.OrderByDescending(line => line.amount).Select(line => line.text)));
    }

    // How much of one item the places in a crypt would give between them now, each with loot left by its own
    // table, by its chest contents, by its pickables and by its walls and its piles, each scaled by how many
    // of the drops the server is set to.
    private static float Left(ZoneSystem zones, Vector2s home, string item) {
      // Objects already decided, such as floor items, filled chests and pickables, add whole
      // counts; chests not yet filled and things still to be broken add expected rolls from their
      // tables times rate. Example: an unopened chest whose table gives 1.5 per roll at rate 2
      // adds 3. Spawners add nothing.
      var hash = item.GetStableHashCode();
      var rate = Belvodex.Drops.Rate(item);
      var left = 0; var rolls = 0f;
      foreach (var (zdo, kind, prefab) in Objects(zones, home)) {
        switch (kind) {
          case Kind.Pickable:
            var pickable = prefab.GetComponentInChildren<Pickable>(true);
            if (!zdo.GetBool(ZDOVars.s_picked, false) && pickable != null && pickable.m_itemPrefab != null && pickable.m_itemPrefab.name == item)
              left += System.Math.Max(1, pickable.m_amount);
            break;
          case Kind.RandomPick:
            // A random pick counts only when it already chose this item; one still unchosen adds
            // nothing here.
            if (zdo.GetInt(ZDOVars.s_itemPrefab) == hash) left++;
            break;
          case Kind.Chest:
            // A filled chest is read from its stored inventory, an unfilled one estimated from its
            // default items.
            if (zdo.GetBool(ZDOVars.s_addedDefaultItems)) left += Held(zdo, item);
            else {
              var chest = prefab.GetComponentInChildren<Container>(true);
              rolls += (chest != null ? PerRoll(chest.m_defaultItems, item) : 0f) * rate;
            }
            break;
          case Kind.Breakable:
            var piece = prefab.GetComponentInChildren<PickableItem>(true);
            // A breakable that is a lying item counts its stack, at least 1; only breakables
            // without one are estimated through Breaks.
            if (piece != null && piece.m_itemPrefab != null) { if (piece.m_itemPrefab.name == item) left += System.Math.Max(1, piece.m_stack); }
            else rolls += Breaks(zdo, prefab, item) * rate;
            break;
          case Kind.Item:
            if (prefab.name == item) left += zdo.GetInt(ZDOVars.s_stack, 1);
            break;
        }
      }
      return left + rolls;
    }

    // The watched objects inside one place.
    private static IEnumerable<(ZDO, Kind, GameObject)> Objects(ZoneSystem zones, Vector2s home) {
      // An iterator, so nothing is read until the caller enumerates it, and it needs watched
      // built. Only interior objects of watched kinds count, and only when PlaceAt gives this same
      // zone, so the overlapping 3×3 scans of two neighbouring places never both claim an object.
      var seen = new HashSet<ZoneSystem.SectorIndex>();
      var objects = new List<ZDO>();
      for (var zx = -1; zx <= 1; zx++)
        for (var zy = -1; zy <= 1; zy++) {
          objects.Clear();
          ZDOMan.instance.FindObjects(new Vector2s(home.x + zx, home.y + zy), objects, seen);
          foreach (var zdo in objects) {
            var position = zdo.GetPosition();
            if (position.y < InsideFrom || !watched.TryGetValue(zdo.GetPrefab(), out var kind)) continue;
            // An object near more than one place is kept only by the nearest one.
            if (!PlaceAt(zones, position, out var place, out _) || !place.Equals(home)) continue;
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab != null) yield return (zdo, kind, prefab);
          }
        }
    }

    // The items sitting in one chest, as the game stored them.
    private static int Held(ZDO zdo, string item) {
      // The inventory is loaded into an 8 by 8 grid and the stacks of the matching item summed;
      // data that cannot be read counts as none.
      var bytes = zdo.GetByteArray(ZDOVars.s_items);
      if (bytes == null || bytes.Length == 0) return 0;
      try {
        var held = new Inventory("crypts", null, 8, 8);
        held.Load(new ZPackage(bytes));
        return held.GetAllItems().Where(it => it.m_dropPrefab != null && it.m_dropPrefab.name == item).Sum(it => it.m_stack);
      } catch (System.Exception) {
        return 0;
      }
    }

    // How much of an item something breakable still drops at the server's resource rate.
    private static float Breaks(ZDO zdo, GameObject prefab, string item) {
      // Checks in this order: a MineRock5 uses its standing pieces, or every collider as a piece
      // when Pieces gives nothing; a Destructible is valued by what it turns into, taken whole,
      // and the self check keeps the recursion from looping on one prefab; a MineRock counts parts
      // whose stored health is above zero; a destroyed-drop pile is one roll. Example: a MineRock
      // with 3 parts, one at zero health, 0.5 per roll at rate 1 gives 1.
      var node = prefab.GetComponentInChildren<MineRock5>(true);
      if (node != null) {
        var left = zdo != null ? Pieces(zdo, item)?.amount : null;
        return left ?? node.GetComponentsInChildren<Collider>(true).Length * PerRoll(node.m_dropItems, item) * Game.m_resourceRate;
      }
      var wall = prefab.GetComponentInChildren<Destructible>(true);
      if (wall != null && wall.m_spawnWhenDestroyed != null && wall.m_spawnWhenDestroyed != prefab) return Breaks(null, wall.m_spawnWhenDestroyed, item);
      var rock = prefab.GetComponentInChildren<MineRock>(true);
      if (rock != null) {
        var parts = rock.m_areaRoot != null ? rock.m_areaRoot : rock.gameObject;
        var hull = parts.GetComponentsInChildren<Collider>(true).Length;
        // With no ZDO, as in the recursion, every part counts as standing; a part with no stored
        // health reads the rock's full health and counts as standing.
        return (zdo == null ? hull : Enumerable.Range(0, hull).Count(index => zdo.GetFloat("Health" + index, rock.m_health) > 0f)) * PerRoll(rock.m_dropItems, item) * Game.m_resourceRate;
      }
      var pile = prefab.GetComponentInChildren<DropOnDestroyed>(true);
      if (pile == null) return 0f;
      return PerRoll(pile.m_dropWhenDestroyed, item) * Game.m_resourceRate;
    }

    /// <summary>
    /// Gives one object to a tally. A proxy attaches to the tally of its own zone when within a
    /// metre of the location's position. Other objects count only at interior height and for a
    /// watched kind, and go to the placed location among the 3×3 zones whose zone centre is
    /// nearest, the same rule PlaceAt uses, so Tallies and Objects agree.
    /// </summary>
    private static void Add(ZDO zdo, Dictionary<Vector2s, Tally> tallies, int proxyHash) {
      var position = zdo.GetPosition();
      var prefab = zdo.GetPrefab();
      if (prefab == proxyHash) {
        if (tallies.TryGetValue(ZoneSystem.GetZone(position), out var tally) && Utils.DistanceXZ(position, tally.place.m_position) < 1f)
          tally.proxy = zdo;
        return;
      }
      if (position.y < InsideFrom || !watched.TryGetValue(prefab, out var type)) return;
      var home = ZoneSystem.GetZone(position);
      Tally nearest = null;
      var nearDistance = float.MaxValue;
      for (var zx = -1; zx <= 1; zx++)
        for (var zy = -1; zy <= 1; zy++) {
          var zone = new Vector2s(home.x + zx, home.y + zy);
          if (!tallies.TryGetValue(zone, out var tally) || !tally.place.m_placed) continue;
          var apart = Utils.DistanceXZ(position, ZoneSystem.GetZonePos(zone));
          if (apart < nearDistance) { nearDistance = apart; nearest = tally; }
        }
      if (nearest == null) return;
      switch (type) {
        case Kind.Pickable:
          if (zdo.GetBool(ZDOVars.s_picked, false)) nearest.taken++; else nearest.left++;
          break;
        case Kind.RandomPick:
          // No item is chosen until somebody comes near, so it may still be loot.
          var chosen = zdo.GetInt(ZDOVars.s_itemPrefab);
          // An unchosen random item may still become loot, so it counts as maybe.
          if (chosen == 0) { nearest.maybe++; break; }
          // A chosen item counts only when it is loot; any other item is ignored.
          if (lootHashes.Contains(chosen)) nearest.left++;
          break;
        case Kind.Chest:
          // Not opened yet is not the same as empty, the container is only filled when somebody comes near,
          // so a chest without the mark may still have loot waiting to be drawn.
          if (!zdo.GetBool(ZDOVars.s_addedDefaultItems, false)) { nearest.maybe++; break; }
          if (HoldsLoot(zdo)) nearest.left++;
          break;
        case Kind.Breakable:
        case Kind.Item:
          // Breakables and floor items count as left for as long as their ZDO exists.
          nearest.left++;
          break;
        case Kind.Spawner:
          // A spawner that has a nonzero alive time or a target connection marks the place
          // visited, which State reads as partly looted.
          if (zdo.GetLong(ZDOVars.s_aliveTime) != 0 || zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target) != ZDOID.None) nearest.visited = true;
          break;
      }
    }

    // The nearest placed place with an inside around a position.
    private static bool PlaceAt(ZoneSystem zones, Vector3 position, out Vector2s place, out string name) {
      // Only zones holding a placed location of an interior kind are candidates, and distance is
      // to the zone centre on the XZ plane. Returns false, with an empty name, when none of the
      // 3×3 zones qualifies.
      place = default(Vector2s);
      name = "";
      var home = ZoneSystem.GetZone(position);
      var nearDistance = float.MaxValue;
      for (var zx = -1; zx <= 1; zx++)
        for (var zy = -1; zy <= 1; zy++) {
          var zone = new Vector2s(home.x + zx, home.y + zy);
          if (!zones.m_locationInstances.TryGetValue(zone, out var found) || !found.m_placed || found.m_location == null || !inside.TryGetValue(found.m_location.Hash, out var interior) || !interior) continue;
          var apart = Utils.DistanceXZ(position, ZoneSystem.GetZonePos(zone));
          if (apart < nearDistance) { nearDistance = apart; place = zone; name = found.m_location.m_prefabName; }
        }
      return nearDistance < float.MaxValue;
    }

    internal static string Inside(Vector3 at) {
      // Returns null outdoors or while the world is not loaded, otherwise the loot summary of the
      // place the point is inside.
      if (at.y < InsideFrom || ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null) return null;
      if (watched == null) Watch();
      var zones = ZoneSystem.instance;
      if (!PlaceAt(zones, at, out var home, out var name)) return "in an inside of no known place";
      return LootOf(zones, home, name);
    }

    internal static string LootNear(Vector3 at, float within) {
      // Returns null when nothing qualifies within the distance, otherwise the distance, position
      // and loot summary of the nearest place.
      if (ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null) return null;
      if (watched == null) Watch();
      var zones = ZoneSystem.instance;
      if (!PlaceNear(zones, at, within, out var home, out var best, out var apart)) return null;
      return string.Format("{0:0} m away at x {1:0} z {2:0}, {3}", apart, best.m_position.x, best.m_position.z, LootOf(zones, home, best.m_location.m_prefabName));
    }

    // The nearest placed place with an inside within a distance.
    private static bool PlaceNear(ZoneSystem zones, Vector3 at, float within, out Vector2s home, out ZoneSystem.LocationInstance best, out float nearest) {
      // Unlike PlaceAt, any placed interior location counts and the distance is to the location's
      // own position. nearest starts at the limit, so only places strictly closer qualify; the
      // default location instance has no location, which is how a miss is reported.
      home = default(Vector2s);
      best = default(ZoneSystem.LocationInstance);
      nearest = within;
      foreach (var entry in zones.m_locationInstances) {
        if (!entry.Value.m_placed || entry.Value.m_location == null || !inside.TryGetValue(entry.Value.m_location.Hash, out var interior) || !interior) continue;
        var apart = Utils.DistanceXZ(at, entry.Value.m_position);
        if (apart < nearest) { nearest = apart; home = entry.Key; best = entry.Value; }
      }
      return best.m_location != null;
    }

    // Every object with loot inside the place the point is in, or the nearest one when the point is outside.
    internal static string Things(Vector3 at, float within, string item) {
      // Indoors the place comes from PlaceAt and lines sort by 3D distance from the point;
      // outdoors the nearest place within the distance is used and lines sort by amount. The drop
      // item is cleared when it is not a loot item, and the rate stays 1 then.
      if (ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null) return "the world is not loaded yet";
      if (watched == null) Watch();
      var zones = ZoneSystem.instance;
      var indoors = at.y >= InsideFrom;
      Vector2s home;
      ZoneSystem.LocationInstance place;
      if (indoors) {
        if (!PlaceAt(zones, at, out home, out _)) return "in an inside of no known place";
        place = zones.m_locationInstances[home];
      } else if (!PlaceNear(zones, at, within, out home, out place, out _))
        return string.Format("no crypt or cave within {0:0} m", within);
      var name = place.m_location.m_prefabName;
      var drop = item ?? Icons.FirstOrDefault(icon => name.StartsWith(icon.place)).item;
      if (drop != null && !lootHashes.Contains(drop.GetStableHashCode())) drop = null;
      var rate = drop != null ? Belvodex.Drops.Rate(drop) : 1;
      var lines = new List<(float apart, float amount, string text)>();
      foreach (var (zdo, kind, prefab) in Objects(zones, home)) {
        string what = null;
        var amount = 0f;
        switch (kind) {
          case Kind.Pickable:
            var pickable = prefab.GetComponentInChildren<Pickable>(true);
            if (!zdo.GetBool(ZDOVars.s_picked, false)) {
              var picked = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : prefab.name;
              var count = pickable != null ? System.Math.Max(1, pickable.m_amount) : 1;
              what = string.Format("{0} {1} to pick", count, picked);
              amount = picked == drop ? count : 0f;
            }
            break;
          case Kind.RandomPick:
            var chosen = zdo.GetInt(ZDOVars.s_itemPrefab, 0);
            if (chosen == 0) what = prefab.name + ", a random item nobody came near yet";
            else if (lootHashes.Contains(chosen)) {
              var chosenName = ObjectDB.instance.GetItemPrefab(chosen)?.name ?? chosen.ToString();
              what = "1 " + chosenName + " to pick";
              amount = chosenName == drop ? 1f : 0f;
            }
            break;
          case Kind.Chest:
            if (!zdo.GetBool(ZDOVars.s_addedDefaultItems, false)) {
              var chest = prefab.GetComponentInChildren<Container>(true);
              amount = drop != null && chest != null ? PerRoll(chest.m_defaultItems, drop) * rate : 0f;
              what = prefab.name + " nobody opened yet" + (drop != null ? string.Format(", about {0:0.#} {1}", amount, drop) : "");
            } else if (HoldsLoot(zdo)) {
              amount = drop != null ? Held(zdo, drop) : 0f;
              what = prefab.name + ", opened, with loot in it" + (drop != null ? string.Format(", {0:0} {1}", amount, drop) : "");
            }
            break;
          case Kind.Breakable:
            var piece = prefab.GetComponentInChildren<PickableItem>(true);
            if (piece != null && piece.m_itemPrefab != null) {
              what = string.Format("{0} {1} to pick", System.Math.Max(1, piece.m_stack), piece.m_itemPrefab.name);
              amount = piece.m_itemPrefab.name == drop ? System.Math.Max(1, piece.m_stack) : 0f;
            } else {
              amount = drop != null ? Breaks(zdo, prefab, drop) * rate : 0f;
              // With no drop item this is called with an empty name only to get the piece counts;
              // the amount is not used then.
              var stone = Pieces(zdo, drop ?? "");
              var hits = stone.HasValue ? string.Format("{0} of {1} pieces left", stone.Value.left, stone.Value.whole) : "never hit";
              what = prefab.name + ", " + hits + (drop != null ? string.Format(", about {0:0.#} {1}", amount, drop) : "");
            }
            break;
          case Kind.Item:
            var stack = zdo.GetInt(ZDOVars.s_stack, 1);
            what = string.Format("{0} {1} on the floor", stack, prefab.name);
            amount = prefab.name == drop ? stack : 0f;
            break;
        }
        // Objects with nothing to report, such as picked pickables or opened chests without loot,
        // add no line.
        if (what == null) continue;
        var position = zdo.GetPosition();
        var apart = Vector3.Distance(at, position);
        // The distance from the point is added only indoors, where it is the sort key.
        lines.Add((apart, amount, string.Format("{0}, at x {1:0.#} z {2:0.#} height {3:0.#}{4}", what, position.x, position.z, position.y, indoors ? string.Format(", {0:0} m from the point", apart) : "")));
      }
      var summary = string.Format("inside {0} at x {1:0} z {2:0}: {3} things with loot{4}", name, place.m_position.x, place.m_position.z, lines.Count,
        drop != null ? string.Format(", about {0:0} {1}, {2} drops {3} times", lines.Sum(line => line.amount), drop, drop, rate) : "");
      var order = indoors ? lines.OrderBy(line => line.apart) : lines.OrderByDescending(line => line.amount);
      return string.Join("\n", new[] { summary }.Concat(order.Select(line => line.text)));
    }

    // What loot is left inside one place, item by item.
    private static string LootOf(ZoneSystem zones, Vector2s home, string name) {
      // Goes over the same objects as Objects but names each loot item and sums it, in name order.
      // Chests not filled, random items not chosen and breakables with no lying item are counted
      // as groups instead, since what they give is not known yet.
      var left = new SortedDictionary<string, int>();
      // Adds at least 1 per call, so a pickable with amount 0 still counts as 1.
      void Tell(string item, int amount) {
        left.TryGetValue(item, out var had);
        left[item] = had + System.Math.Max(1, amount);
      }
      var closed = 0; var random = 0; var breakable = 0;
      var seen = new HashSet<ZoneSystem.SectorIndex>();
      var objects = new List<ZDO>();
      for (var zx = -1; zx <= 1; zx++)
        for (var zy = -1; zy <= 1; zy++) {
          objects.Clear();
          ZDOMan.instance.FindObjects(new Vector2s(home.x + zx, home.y + zy), objects, seen);
          foreach (var zdo in objects) {
            var position = zdo.GetPosition();
            if (position.y < InsideFrom || !watched.TryGetValue(zdo.GetPrefab(), out var kind)) continue;
            if (!PlaceAt(zones, position, out var place, out _) || !place.Equals(home)) continue;
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            switch (kind) {
              case Kind.Pickable:
                var pickable = prefab.GetComponentInChildren<Pickable>(true);
                if (zdo.GetBool(ZDOVars.s_picked, false)) break;
                Tell(pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : prefab.name, pickable != null ? pickable.m_amount : 1);
                break;
              case Kind.RandomPick:
                var chosen = zdo.GetInt(ZDOVars.s_itemPrefab, 0);
                if (chosen == 0) random++;
                else if (lootHashes.Contains(chosen)) Tell(ObjectDB.instance.GetItemPrefab(chosen)?.name ?? chosen.ToString(), 1);
                break;
              case Kind.Chest:
                if (!zdo.GetBool(ZDOVars.s_addedDefaultItems, false)) { closed++; break; }
                var bytes = zdo.GetByteArray(ZDOVars.s_items);
                if (bytes == null || bytes.Length == 0) break;
                var inventory = new Inventory("crypts", null, 8, 8);
                inventory.Load(new ZPackage(bytes));
                foreach (var held in inventory.GetAllItems())
                  if (held.m_dropPrefab != null && lootHashes.Contains(held.m_dropPrefab.name.GetStableHashCode())) Tell(held.m_dropPrefab.name, held.m_stack);
                break;
              case Kind.Breakable:
                var piece = prefab.GetComponentInChildren<PickableItem>(true);
                if (piece != null && piece.m_itemPrefab != null) Tell(piece.m_itemPrefab.name, piece.m_stack);
                else breakable++;
                break;
              case Kind.Item:
                Tell(prefab.name, zdo.GetInt(ZDOVars.s_stack, 1));
                break;
            }
          }
        }
      var parts = left.Select(entry => string.Format("{0} {1}", entry.Value, entry.Key)).ToList();
      if (closed > 0) parts.Add(string.Format("{0} chests nobody opened yet", closed));
      if (random > 0) parts.Add(string.Format("{0} random items nobody came near yet", random));
      if (breakable > 0) parts.Add(string.Format("{0} things that drop loot when broken", breakable));
      return "inside " + name + ", left there: " + (parts.Count > 0 ? string.Join(", ", parts) : "no loot");
    }

    /// <summary>
    /// Reads the chest's stored inventory; true when any item in it is loot. Data that cannot be
    /// read is taken as loot here, while Held counts it as none.
    /// </summary>
    private static bool HoldsLoot(ZDO zdo) {
      var bytes = zdo.GetByteArray(ZDOVars.s_items);
      if (bytes == null || bytes.Length == 0) return false;
      try {
        var inventory = new Inventory("crypts", null, 8, 8);
        inventory.Load(new ZPackage(bytes));
        return inventory.GetAllItems().Any(item => item.m_dropPrefab != null && lootHashes.Contains(item.m_dropPrefab.name.GetStableHashCode()));
      } catch (System.Exception) {
        // An inventory that cannot be read is counted as holding loot.
        return true;
      }
    }

    // A sunken crypt with little iron left is shown as empty.
    private static byte Shown(ZoneSystem zones, Vector2s home, Tally tally) {
      // Only placed locations whose name starts with IronPlace and that are not already Empty are
      // estimated; the others keep State's result.
      var state = State(tally);
      if (state == Empty || !tally.place.m_placed || !tally.place.m_location.m_prefabName.StartsWith(IronPlace)) return state;
      return Left(zones, home, Iron) < FewIron ? Empty : state;
    }

    // What is known about a place. The proxy keeps the most loot ever counted there, so less than that
    // means the place was partly looted.
    private static byte State(Tally tally) {
      // An unplaced location is Untouched. With a proxy, the first count with no visit or pickup
      // stores left as the mark; later, left below the mark or any taken pickable gives Partly.
      // Example: mark 5, now 3 left, Partly. If left rises above the mark, as when random items
      // get chosen, the mark is raised to it. Without a proxy nothing is stored, and only a visit
      // or a pickup gives Partly. This writes to the proxy's ZDO.
      if (!tally.place.m_placed) return Untouched;
      // Empty only when no object holds loot and none might; maybe is never compared with the
      // mark.
      if (tally.left + tally.maybe == 0) return Empty;
      var mark = tally.proxy != null ? tally.proxy.GetInt(Mark, -1) : -1;
      if (mark < 0) {
        if (tally.visited || tally.taken > 0) return Partly;
        tally.proxy?.Set(Mark, tally.left);
        return Untouched;
      }
      if (tally.left > mark) { tally.proxy.Set(Mark, tally.left); mark = tally.left; }
      return tally.left < mark || tally.taken != 0 ? Partly : Untouched;
    }

    private static void OnAnswer(long sender, ZPackage package) {
      // Replaces the whole list with the answer, read in the order Count wrote it.
      places.Clear();
      var names = new List<string>();
      int count = package.ReadInt();
      for (var i = 0; i < count; i++) names.Add(package.ReadString());
      count = package.ReadInt();
      for (var i = 0; i < count; i++) {
        var index = package.ReadInt();
        var position = package.ReadVector3();
        var state = package.ReadByte();
        // A location matching no icon gets an empty item, which Icon draws with the map's own pin
        // sprite.
        var drop = Icons.FirstOrDefault(icon => names[index].StartsWith(icon.place)).item ?? "";
        places.Add(new Place { item = drop, position = position, state = state });
      }
      count = package.ReadInt();
      for (var i = 0; i < count; i++) {
        var ore = package.ReadByte();
        var x = package.ReadSingle();
        var z = package.ReadSingle();
        var pieced = package.ReadByte();
        // An ore byte outside Ores gives an empty item; the pieced byte goes into state, so it
        // picks the ring colour.
        places.Add(new Place { item = ore < Ores.Length ? Ores[ore] : "", position = new Vector3(x, 0, z), state = pieced, ore = true });
      }
      redraw = true;
    }

    // When the local player comes close to what the wishbone points at, the server is told about it.
    private static void Wishbone(SE_Finder __instance) {
      // Runs after each wishbone status update. Only the local player counts, and only within
      // Close times the beacon's range on the XZ plane; at range 20 that is within 4 m. The ZDO is
      // sent to the server once, and askedAt is moved so that the next ask, if the map is open,
      // comes 2 seconds later instead of up to 30.
      var beacon = __instance.m_beacon;
      var character = __instance.m_character;
      if (host == null || beacon == null || character == null || character != Player.m_localPlayer || ZRoutedRpc.instance == null) return;
      if (Utils.DistanceXZ(character.transform.position, beacon.transform.position) >= beacon.m_range * Close) return;
      var view = beacon.GetComponentInParent<ZNetView>();
      if (view == null || !view.IsValid() || !told.Add(view.GetZDO().m_uid)) return;
      ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Found, view.GetZDO().m_uid);
      askedAt = Time.realtimeSinceStartup - AskEvery + 2f;
    }

    // The server is asked while the map is open, and the pins redrawn
    // when the answer changes what is shown.
    private static void MapTick(Minimap __instance) {
      // While the large map is closed the pins are removed and a redraw is queued when there is
      // anything to draw, so opening it draws again. While open it asks every 5 seconds until
      // places arrive, then every 30. Pins are rebuilt only when redraw is set, and only for
      // enabled layers and explored positions, so newly explored ground shows its pins at the next
      // redraw.
      if (host == null) return;
      if (__instance.m_mode != Minimap.MapMode.Large) { redraw = places.Count > 0; RemovePins(); return; }
      MapSwitches.Draw(__instance);
      if (ZRoutedRpc.instance != null && Time.realtimeSinceStartup - askedAt > (places.Count == 0 ? AskSoon : AskEvery)) {
        askedAt = Time.realtimeSinceStartup;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Ask);
      }
      if (!redraw) return;
      redraw = false;
      RemovePins();
      foreach (var place in places) {
        if (!(place.ore ? showOres : showPlaces)) continue;
        if (!__instance.IsExplored(place.position)) continue;
        // Pins are added with PinType None and no name; their icon is replaced by the ring right
        // after.
        var pin = __instance.AddPin(place.position, Minimap.PinType.None, "", false, false);
        pin.m_icon = Icon(__instance, place);
        pins.Add(pin);
      }
    }

    private static void RemovePins() {
      if (pins.Count == 0) return;
      if (Minimap.instance != null) foreach (var pin in pins) Minimap.instance.RemovePin(pin);
      pins.Clear();
    }

    // The item in a ring, the colour says how much is left of it.
    private static Sprite Icon(Minimap map, Place place) {
      var item = place.item;
      // The cache is keyed by item and state, and Unload destroys the sprites and their textures,
      // so only rings made here are kept in it.
      var key = item + " " + place.state;
      // A cached sprite that has been destroyed compares equal to null in Unity, so it is built
      // again.
      if (sprites.TryGetValue(key, out var kept) && kept != null) return kept;
      Sprite artwork = null;
      if (item.Length > 0 && ObjectDB.instance != null) {
        var prefab = ObjectDB.instance.GetItemPrefab(item);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop != null && drop.m_itemData.m_shared.m_icons.Length > 0) artwork = drop.m_itemData.m_shared.m_icons[0];
      }
      // When the item has no icon or ObjectDB is not up, the map's Icon3 pin sprite is ringed
      // instead.
      if (artwork == null) artwork = map.GetSprite(Minimap.PinType.Icon3);
      try { kept = Ringed(artwork, place.state); }
      catch (System.Exception e) { log.LogWarning("crypts: no icon for " + place.item + ": " + e.Message); return artwork; }
      sprites[key] = kept;
      return kept;
    }

    private static Sprite Ringed(Sprite source, byte state) {
      // Green for Untouched, amber for Partly, grey for Empty; Empty also dims the artwork to 45%.
      var colour = state == Untouched ? new Color(0.3f, 0.85f, 0.35f) : state == Partly ? new Color(1f, 0.8f, 0.2f) : new Color(0.55f, 0.55f, 0.55f);
      var fade = state == Empty ? 0.45f : 1f;
      var pixels = Read(source);
      var icon = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
      var buffer = new Color[IconSize * IconSize];
      // For 64 pixels: centre 31.5, the ring's outer edge at 23.04 and inner edge at 19.04 from
      // it, and an artwork square 28.56 across starting at 17.22, so the artwork sits inside the
      // dark disc.
      var centre = (IconSize - 1) / 2f;
      var outer = IconSize * 0.36f;
      var radius = outer - 4f;
      var disc = radius * 1.5f;
      var origin = centre - disc / 2f;
      for (var y = 0; y < IconSize; y++)
        for (var x = 0; x < IconSize; x++) {
          var apart = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre));
          Color pixel;
          // Past the inner edge the ring colour fades out over one pixel: alpha is 1 up to 23.04
          // from the centre, 0.5 at 23.54 and 0 from 24.04 on, which also clears the corners.
          if (apart > radius) { pixel = colour; pixel.a = Mathf.Clamp01(outer + 1f - apart); }
          else {
            // Inside, a 60% black disc is blended toward the artwork by the artwork's alpha,
            // keeping the larger of the two alphas.
            pixel = new Color(0f, 0f, 0f, 0.6f);
            var u = (x - origin) / disc;
            var v = (y - origin) / disc;
            if (u >= 0f && u <= 1f && v >= 0f && v <= 1f) {
              var texel = pixels.GetPixelBilinear(u, v);
              pixel = new Color(Mathf.Lerp(pixel.r, texel.r * fade, texel.a), Mathf.Lerp(pixel.g, texel.g * fade, texel.a), Mathf.Lerp(pixel.b, texel.b * fade, texel.a), Mathf.Max(pixel.a, texel.a));
            }
          }
          buffer[y * IconSize + x] = pixel;
        }
      // The copy made by Read is only needed for sampling; the new texture belongs to the sprite,
      // which Unload destroys through the cache.
      Object.Destroy(pixels);
      icon.SetPixels(buffer);
      icon.Apply();
      return Sprite.Create(icon, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f));
    }

    private static Texture2D Read(Sprite sprite) {
      // The sprite's texture may not be readable from the CPU, so it is blitted whole into a
      // temporary render texture and only the sprite's rect is read back with ReadPixels. The
      // previously active render texture is restored and the temporary one released even when
      // reading throws. The caller owns the returned texture.
      var source = sprite.texture;
      var region = sprite.textureRect;
      var buffer = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
      var was = RenderTexture.active;
      try {
        Graphics.Blit(source, buffer);
        RenderTexture.active = buffer;
        var result = new Texture2D((int)region.width, (int)region.height, TextureFormat.RGBA32, false);
        result.ReadPixels(new Rect(region.x, region.y, region.width, region.height), 0, 0);
        result.Apply();
        return result;
      } finally {
        RenderTexture.active = was;
        RenderTexture.ReleaseTemporary(buffer);
      }
    }
  }
}
