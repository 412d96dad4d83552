using System;
using System.IO;
using System.Linq;
using Belvodex.Hot;
using Example;
using UnityEngine;
using Xunit;

// The module and the stand-ins keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test builds the example's world, starts the plug-in as the loader does and reads what the
// console shows; the scene is cleared after it.
public abstract class Session : IDisposable {
  private readonly TextWriter was = Console.Out;
  private readonly StringWriter shown = new StringWriter();
  protected readonly World world = World.Build();
  protected HotHost host;

  protected Session() {
    Console.SetOut(shown);
  }

  public void Dispose() {
    Engine.Clear();
    Application.isBatchMode = false;
    Console.SetOut(was);
  }

  protected void Start() {
    host = new GameObject("BepInEx_Manager").AddComponent<HotHost>();
    world.Ready();
  }

  // What the console showed since the last call.
  protected string Shown() {
    var text = shown.ToString();
    shown.GetStringBuilder().Clear();
    return text;
  }

  // What the console answered to a typed line, without the log lines between.
  protected string Typed(string line) {
    Shown();
    world.Type(line);
    return string.Join("\n", Shown().Split('\n').Where(shown => !shown.StartsWith("[")));
  }

  protected string[] Pins() => world.Map.m_pins.Select(world.Describe).ToArray();

  protected static void Ask() => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "bf_crypts_ask");

  protected static bool Registered(string name) => ZRoutedRpc.instance.m_functions.ContainsKey(name.GetStableHashCode());
}
