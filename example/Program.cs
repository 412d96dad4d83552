using Belvodex.Hot;
using UnityEngine;

namespace Example {
  // Plays the game's part: builds a world, starts the plug-in as the loader does, reads the pins off
  // the large map and types each console command once.
  public static class Program {
    public static int Main() {
      var world = World.Build();
      var plugin = new GameObject("BepInEx_Manager").AddComponent<HotHost>();
      world.Ready();
      world.OpenMap();
      foreach (var pin in world.Map.m_pins) System.Console.WriteLine(world.Describe(pin));
      // The switches stand in the order of their numbers: Crypts, then Metals.
      var metals = world.Map.m_largeRoot.GetComponentsInChildren<UnityEngine.UI.Button>()[1];
      metals.onClick.Invoke();
      Engine.Frame();
      System.Console.WriteLine("Metals switched off: {0} pins, bf_map_ores {1}", world.Map.m_pins.Count, PlayerPrefs.GetInt("bf_map_ores", 1));
      metals.onClick.Invoke();
      Engine.Frame();
      System.Console.WriteLine("Metals switched on: {0} pins, bf_map_ores {1}", world.Map.m_pins.Count, PlayerPrefs.GetInt("bf_map_ores", 1));
      world.Type("crypts");
      world.Type("crypts Sunken IronScrap");
      world.Player.transform.position = new Vector3(130f, World.Inside, 200f);
      world.Type("loot");
      world.Type("inside");
      world.Player.transform.position = new Vector3(0f, 20f, 0f);
      world.Type("inside");
      world.Type("lootnear");
      world.Type("veins");
      Object.Destroy(plugin.gameObject);
      System.Console.WriteLine("plug-in destroyed: {0} pins left", world.Map.m_pins.Count);
      return 0;
    }
  }
}
