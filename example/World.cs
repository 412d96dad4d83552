using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Example {
  // The host's part: a small world in the stand-ins, with crypts in several states, a cave nobody
  // came near, a place without an inside and two ore deposits, and the frames that the game plays.
  public class World {
    public const float Inside = 5000f;
    public Minimap Map;
    public Player Player;
    public Terminal Console;
    public ZDO Floor, Copper;
    // Where each place and deposit stands, by name, so that pins can be told apart.
    public readonly Dictionary<string, Vector3> Marks = new Dictionary<string, Vector3>();
    private readonly Dictionary<string, Color> shades = new Dictionary<string, Color>();
    private ZoneSystem zones;

    public static World Build() {
      var world = new World();
      new ZNet().m_peers.Add(new ZNetPeer { m_uid = ZRoutedRpc.instance.m_id, m_playerName = "Ingrid" });
      new ObjectDB();
      new ZNetScene();
      foreach (var name in new[] { "SurtlingCore", "IronScrap", "WitheredBone", "Chain", "WolfHairBundle", "WolfClaw", "JuteRed", "BlackCore", "DvergrKeyFragment", "RoyalJelly", "CopperOre", "TinOre", "SilverOre", "TrophyFrostTroll", "TrophyMorgen" })
        world.Item(name);
      var chest = Prefab("TreasureChest_crypt").AddComponent<Container>();
      chest.m_defaultItems = Table(2, ("SurtlingCore", 1, 1), ("WitheredBone", 2, 4));
      Prefab("Pickable_SurtlingCoreStand").AddComponent<Pickable>().m_itemPrefab = ObjectDB.instance.GetItemPrefab("SurtlingCore");
      Prefab("rock4_copper").AddComponent<MineRock5>().m_dropItems = Table(1, ("CopperOre", 3, 7));
      Prefab("silvervein").AddComponent<MineRock>().m_dropItems = Table(1, ("SilverOre", 2, 4));
      world.zones = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
      world.zones.m_locationProxyPrefab = Prefab("LocationProxy");
      world.Map = new GameObject("Minimap").AddComponent<Minimap>();
      world.Player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
      world.Console = new Terminal();
      new GameObject("Game").AddComponent<Game>();

      // Untouched: an unopened chest, a stand to pick and iron on the floor.
      var crypt = world.Place("Crypt2", new Vector3(130f, 30f, 200f), true, true);
      world.Put("TreasureChest_crypt", crypt, -2f, -4f);
      world.Put("Pickable_SurtlingCoreStand", crypt, 4f, 4f);
      world.Floor = world.Put("IronScrap", crypt, 1f, -1f);
      world.Floor.Set(ZDOVars.s_stack, 4);
      // Partly looted: one of its two stands was picked.
      var partly = world.Place("Crypt3", new Vector3(-190f, 25f, 70f), true, true);
      world.Put("Pickable_SurtlingCoreStand", partly, 0f, 3f).Set(ZDOVars.s_picked, true);
      world.Put("Pickable_SurtlingCoreStand", partly, 3f, 0f);
      // Empty: its one chest was opened and emptied.
      world.Put("TreasureChest_crypt", world.Place("Crypt4", new Vector3(10f, 40f, -250f), true, true), 0f, 2f).Set(ZDOVars.s_addedDefaultItems, true);
      // A sunken crypt with 20 iron left in an opened chest.
      var held = new Inventory("chest", null, 8, 8);
      held.AddItem(ObjectDB.instance.GetItemPrefab("IronScrap"), 20);
      var package = new ZPackage();
      held.Save(package);
      var sunken = world.Put("TreasureChest_crypt", world.Place("SunkenCrypt4", new Vector3(320f, 0f, 10f), true, true), 2f, 2f);
      sunken.Set(ZDOVars.s_addedDefaultItems, true);
      sunken.Set(ZDOVars.s_items, package.GetArray());
      world.Place("TrollCave02", new Vector3(-320f, 60f, -330f), true, false);
      world.Place("Runestone_Boars", new Vector3(60f, 20f, 60f), false, true);

      // A copper rock of 10 whole pieces and a silver vein out in the open, where a wishbone finds it.
      world.Copper = world.Vein("rock4_copper", new Vector3(40f, 10f, -60f));
      world.Pieces(10);
      var silver = world.Vein("silvervein", new Vector3(-60f, 30f, 70f));
      var vein = new GameObject("silvervein");
      vein.transform.position = silver.GetPosition();
      vein.AddComponent<ZNetView>().m_zdo = silver;
      vein.AddComponent<Beacon>();
      // The cave was never explored, so it gets no pin.
      foreach (var mark in world.Marks.Where(mark => mark.Key != "TrollCave02")) world.Map.Explore(mark.Value, 50f);
      return world;
    }

    // Sets how many pieces of the copper rock still stand, of 10.
    public void Pieces(int left) {
      var health = new ZPackage();
      health.Write(10);
      for (var i = 0; i < 10; i++) health.Write(i < left ? 30f : 0f);
      Copper.Set(ZDOVars.s_health, System.Convert.ToBase64String(health.GetArray()));
    }

    // The world starts in the first frame; the server then reads one kind of place a frame.
    public void Ready() {
      for (var frame = 0; frame <= zones.m_locationsByHash.Count; frame++) Engine.Frame();
    }

    // Opens the large map and plays frames until the pins are drawn, for 10 seconds at most.
    public void OpenMap() {
      Map.m_mode = Minimap.MapMode.Large;
      var until = Time.realtimeSinceStartup + 10f;
      do Engine.Frame(); while (Map.m_pins.Count == 0 && Time.realtimeSinceStartup < until);
    }

    public void Type(string line) => Console.TryRunCommand(line);

    // A pin read off its icon: the item whose colour the art has, the place that stands there and
    // the colour of the ring.
    public string Describe(Minimap.PinData pin) {
      var mark = Marks.FirstOrDefault(each => Utils.DistanceXZ(each.Value, pin.m_pos) < 1f).Key ?? "nothing known";
      var art = pin.m_icon.texture.GetPixel(32, 32);
      var item = shades.OrderByDescending(shade => Alike(shade.Value, art)).First();
      var ring = pin.m_icon.texture.GetPixel(53, 32);
      var state = ring.g > 0.7f && ring.r < 0.5f ? "green, untouched" : ring.r > 0.9f ? "yellow, partly looted" : "grey, empty";
      return string.Format("{0} pin at x {1:0} z {2:0}: {3} in a {4} ring", mark, pin.m_pos.x, pin.m_pos.z, Alike(item.Value, art) > 0.99f ? item.Key : "no item", state);
    }

    // How near two colours are in hue, since the art of an empty place is dimmed.
    private static float Alike(Color a, Color b) => (a.r * b.r + a.g * b.g + a.b * b.b) / Mathf.Max(1e-6f, Mathf.Sqrt((a.r * a.r + a.g * a.g + a.b * a.b) * (b.r * b.r + b.g * b.g + b.b * b.b)));

    private static GameObject Prefab(string name) {
      var prefab = new GameObject(name);
      ZNetScene.instance.m_prefabs.Add(prefab);
      return prefab;
    }

    // An item with an icon of one colour of its own.
    private void Item(string name) {
      var hash = name.GetStableHashCode();
      var shade = shades[name] = new Color((hash & 255) / 255f, (hash >> 8 & 255) / 255f, (hash >> 16 & 255) / 255f);
      var icon = new Texture2D(8, 8, TextureFormat.RGBA32, false);
      icon.SetPixels(Enumerable.Repeat(shade, 64).ToArray());
      var item = Prefab(name);
      item.AddComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f)) };
      ObjectDB.instance.m_items.Add(item);
    }

    private static DropTable Table(int rolls, params (string item, int min, int max)[] drops) {
      return new DropTable {
        m_dropMin = rolls, m_dropMax = rolls,
        m_drops = drops.Select(drop => new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(drop.item), m_stackMin = drop.min, m_stackMax = drop.max, m_weight = 1f }).ToList()
      };
    }

    private Vector3 Place(string name, Vector3 at, bool interior, bool placed) {
      var asset = new GameObject(name);
      asset.AddComponent<Location>().m_hasInterior = interior;
      var location = new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = new SoftReference<GameObject>(() => asset) };
      zones.m_locationsByHash[location.Hash] = location;
      zones.m_locationInstances[ZoneSystem.GetZone(at)] = new ZoneSystem.LocationInstance { m_location = location, m_position = at, m_placed = placed };
      if (placed) ZDOMan.instance.CreateNewZDO(at, "LocationProxy".GetStableHashCode());
      Marks[name] = at;
      return at;
    }

    // Puts an object into the inside of a place, which lies far above it.
    private ZDO Put(string prefab, Vector3 place, float dx, float dz) => ZDOMan.instance.CreateNewZDO(new Vector3(place.x + dx, Inside, place.z + dz), prefab.GetStableHashCode());

    private ZDO Vein(string prefab, Vector3 at) {
      Marks[prefab] = at;
      return ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
    }
  }
}
