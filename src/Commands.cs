/*
 * Registers five console commands that pass the local player's position and the typed words to the
 * Crypts queries and print the answers, one console line per line of text. Optional words fall
 * back to null, or to a default range in metres, when they are missing.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Belvodex {
  // Console commands that put the module's queries to the local player's position.
  public static class Commands {
    public static void Register() {
      // Creating a ConsoleCommand is what registers it with the terminal; the object itself is not
      // kept.
      new Terminal.ConsoleCommand("crypts", "[name part] [item]: places with loot left, the most of the item first", args =>
        Print(args, Crypts.Places(Word(args, 1), Word(args, 2))));
      new Terminal.ConsoleCommand("loot", "[item] [within]: the things with loot in the place you are in, or the nearest one", args =>
        Print(args, Crypts.Things(Here(), Within(args, 2, 100f), Word(args, 1))));
      new Terminal.ConsoleCommand("inside", "the loot left in the place you are in", args =>
        Print(args, Crypts.Inside(Here()) ?? "you are not inside a place"));
      new Terminal.ConsoleCommand("lootnear", "[within]: the loot left in the nearest place", args => {
        var within = Within(args, 1, 300f);
        Print(args, Crypts.LootNear(Here(), within) ?? string.Format("no place within {0:0} m", within));
      });
      new Terminal.ConsoleCommand("veins", "[within]: the ore deposits around you, nearest first", args => {
        var within = Within(args, 1, 100f);
        var near = Crypts.Around(Here(), within);
        // A null or empty result gets a message here, since joining an empty list would print one
        // blank line.
        if (near == null || near.Count == 0) { Print(args, string.Format("no deposits within {0:0} m", within)); return; }
        Print(args, string.Join("\n", near.Select(vein => string.Format("{0} at x {1:0} z {2:0}, {3:0} m away, {4}", vein.name,
          vein.zdo.GetPosition().x, vein.zdo.GetPosition().z, vein.near, vein.found ? "found by a wishbone" : "not found yet"))));
      });
    }

    // A word the player left out is null.
    private static string Word(Terminal.ConsoleEventArgs args, int index) => args.Args.Length > index ? args.Args[index] : null;

    /// <summary>
    /// For example, "loot IronScrap 50" gives 50 for index 2; a missing word is null, which
    /// TryParse rejects, and "lootnear abc" likewise falls back to 300.
    /// </summary>
    private static float Within(Terminal.ConsoleEventArgs args, int index, float fallback) =>
      float.TryParse(Word(args, index), NumberStyles.Float, CultureInfo.InvariantCulture, out var within) ? within : fallback;

    private static Vector3 Here() => Player.m_localPlayer.transform.position;

    private static void Print(Terminal.ConsoleEventArgs args, string text) {
      foreach (var line in text.Split('\n')) args.Context.AddString(line);
    }
  }
}
