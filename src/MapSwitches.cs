/*
 * Holds switches sorted by number, each pairing a label and an item icon with a getter and a
 * setter for whether one kind of pin shows. Draw makes each switch's button the first time it
 * meets it and afterwards only tints it; a click flips the setting, and Clear destroys the buttons
 * and drops every switch.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Belvodex {
  // Buttons on the large map, each hiding or showing one kind of pin.
  public static class MapSwitches {
    /// <summary>
    /// Button slot i sits at x 20 + 48 i, so the second switch is at x 68, y 20.
    /// </summary>
    private const float Left = 20f, Top = 20f, Step = 48f;
    private static readonly List<Switch> switches = new List<Switch>();

    private class Switch {
      public int number;
      public string label, item;
      public System.Func<bool> on;
      public System.Action<bool> set;
      public Image image;
    }

    public static void Add(int number, string label, string item, System.Func<bool> on, System.Action<bool> set) {
      switches.Add(new Switch { number = number, label = label, item = item, on = on, set = set });
      switches.Sort((a, b) => a.number.CompareTo(b.number));
    }

    // Called every frame while the large map is open, so the buttons are made once and then only
    // dimmed or lit to follow their switches.
    public static void Draw(Minimap map) {
      for (var i = 0; i < switches.Count; i++) {
        var each = switches[i];
        // A destroyed image also compares equal to null, so a button destroyed with the map is
        // made again on the next draw.
        if (each.image == null) each.image = Make(map, each, i);
        // A switch that is off is drawn at 35 percent opacity; the white tint leaves the icon's
        // own colours unchanged.
        each.image.color = each.on() ? new Color(1f, 1f, 1f) : new Color(1f, 1f, 1f, 0.35f);
      }
    }

    private static Image Make(Minimap map, Switch each, int slot) {
      var button = new GameObject("switch " + each.label);
      button.transform.SetParent(map.m_largeRoot.transform);
      button.transform.position = new Vector3(Left + slot * Step, Top, 0f);
      var image = button.AddComponent<Image>();
      var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(each.item) : null;
      var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      if (drop != null && drop.m_itemData.m_shared.m_icons.Length > 0) image.sprite = drop.m_itemData.m_shared.m_icons[0];
      button.AddComponent<Text>().text = each.label;
      // The state is read when the click happens, so a click always flips the current setting.
      button.AddComponent<Button>().onClick.AddListener(() => each.set(!each.on()));
      return image;
    }

    public static void Clear() {
      foreach (var each in switches) if (each.image != null) Object.Destroy(each.image.gameObject);
      switches.Clear();
    }
  }
}
