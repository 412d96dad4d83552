using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Belvodex.Hot {
  // The plug-in that the loader starts; it loads the modules and holds what they share.
  [BepInPlugin(Id, "Belvodex", "1.0.0")]
  public class HotHost : BaseUnityPlugin {
    private const string Id = "belvodex.hot";

    public ManualLogSource Log => Logger;
    public Harmony Harmony { get; } = new Harmony(Id);
    // A game that runs headless is a dedicated server, with no map and no player of its own.
    public bool IsDedicatedServer => Application.isBatchMode;

    // Handlers are kept by the hash of their names, and registering a name twice throws, so a module
    // takes its own out before it registers them again.
    public void UnregisterRpc(string[] names) {
      if (ZRoutedRpc.instance == null) return;
      foreach (var name in names) ZRoutedRpc.instance.m_functions.Remove(name.GetStableHashCode());
    }

    private void Awake() {
      Drops.Bind(Config);
      Commands.Register();
      Crypts.Load(this);
    }

    private void OnDestroy() {
      Crypts.Unload();
      Harmony.UnpatchAll(Id);
    }
  }
}
