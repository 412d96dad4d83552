using BepInEx.Configuration;

namespace Belvodex {
  // How many times the server is set to drop each loot item, from the plug-in's config.
  public static class Drops {
    private static ConfigEntry<string> items;

    public static void Bind(ConfigFile config) {
      items = config.Bind("Drops", "Items", "", "Items the server drops more than once, as item:count split by commas, for example SurtlingCore:2, IronScrap:3.");
    }

    // An item that is not set, or set without a whole count, drops once.
    public static int Rate(string item) {
      foreach (var entry in (items?.Value ?? "").Split(',')) {
        var pair = entry.Split(':');
        if (pair.Length == 2 && pair[0].Trim() == item && int.TryParse(pair[1].Trim(), out var count)) return count;
      }
      return 1;
    }
  }
}
