/*
 * Loads the plug-in as the loader would, by adding HotHost to a "BepInEx_Manager" object, and
 * checks its routed RPCs, map pins, map switch and config. Registration is checked by looking up
 * each name's stable hash in the RPC table. Pins are read through the world's own description of
 * each map pin.
 */
using System.IO;
using System.Linq;
using Belvodex.Hot;
using Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PluginTests : Session {
  /// <summary>
  /// The four routed calls whose registration the tests expect to appear and disappear together.
  /// </summary>
  private static readonly string[] Rpcs = { "bf_crypts_ask", "bf_crypts", "bf_crypts_found", "bf_chests_measured" };

  [Fact]
  public void LoadingAfterTheWorldStartedRegistersAndTheNextStartRegistersAgain() {
    // A frame runs before the host exists. A new Game and another frame follow, and registration
    // must still hold afterwards.
    Engine.Frame();
    host = new GameObject("BepInEx_Manager").AddComponent<HotHost>();
    Assert.All(Rpcs, name => Assert.True(Registered(name)));
    new GameObject("Game").AddComponent<Game>();
    Engine.Frame();
    Assert.All(Rpcs, name => Assert.True(Registered(name)));
  }

  [Fact]
  public void ADedicatedServerAnswersButTakesNoAnswersAndDrawsNoMap() {
    // Batch mode makes the session act as a dedicated server. It must be set before Start so the
    // plug-in sees it while loading.
    Application.isBatchMode = true;
    Start();
    Assert.True(Registered("bf_crypts_ask"));
    Assert.False(Registered("bf_crypts"));
    // A method that was never patched has no patch info, so null counts as no postfixes.
    Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Minimap), "Update"))?.Postfixes ?? Enumerable.Empty<Patch>());
  }

  [Fact]
  public void TheServerAnswersOnlyOnceEveryKindOfPlaceIsRead() {
    host = new GameObject("BepInEx_Manager").AddComponent<HotHost>();
    world.Map.m_mode = Minimap.MapMode.Large;
    // Two frames in large map mode, before world.Ready, must leave the map without pins.
    Engine.Frame();
    Engine.Frame();
    Assert.Empty(world.Map.m_pins);
    world.Ready();
    // Pins only appear once the world is ready, a question reaches the server and a frame passes.
    Ask();
    Engine.Frame();
    Assert.NotEmpty(world.Map.m_pins);
  }

  [Fact]
  public void TheMapRingsEachPlaceByWhatIsLeftOnExploredGroundOnly() {
    Start();
    world.OpenMap();
    var pins = Pins();
    Assert.Contains("Crypt2 pin at x 130 z 200: SurtlingCore in a green, untouched ring", pins);
    Assert.Contains("Crypt3 pin at x -190 z 70: SurtlingCore in a yellow, partly looted ring", pins);
    Assert.Contains("Crypt4 pin at x 10 z -250: SurtlingCore in a grey, empty ring", pins);
    // Only 20 of the 70 IronScrap that a sunken crypt needs are left.
    Assert.Contains("SunkenCrypt4 pin at x 320 z 10: IronScrap in a grey, empty ring", pins);
    Assert.DoesNotContain(pins, pin => pin.StartsWith("TrollCave02"));
    // The five pins are the four crypts plus rock4_copper. The silver vein stays unpinned until
    // something finds it.
    Assert.Equal(5, pins.Length);
  }

  [Fact]
  public void APlaceWhoseCountFallsBelowItsMarkIsPartlyLooted() {
    Start();
    Assert.Contains("x 130 z 200, untouched", Typed("crypts Crypt2"));
    // Removing this one object from the world lowers Crypt2's count below its mark.
    ZDOMan.instance.DestroyZDO(world.Floor);
    Assert.Contains("x 130 z 200, partly looted", Typed("crypts Crypt2"));
  }

  [Fact]
  public void CopperWithLittleOreLeftIsNotPinned() {
    Start();
    world.Pieces(4);
    world.OpenMap();
    Assert.DoesNotContain(Pins(), pin => pin.StartsWith("rock4_copper"));
  }

  [Fact]
  public void AWishboneNearASilverVeinPinsItOnTheNextAnswer() {
    Start();
    world.OpenMap();
    Assert.DoesNotContain(Pins(), pin => pin.StartsWith("silvervein"));
    world.Player.transform.position = new Vector3(-58f, 30f, 71f);
    // The finder effect ticks once with the player about √5 ≈ 2 m from the vein. The pin only
    // shows after the next question and frame.
    new SE_Finder { m_character = world.Player }.UpdateStatusEffect(0.1f);
    Ask();
    Engine.Frame();
    Assert.Contains("silvervein pin at x -60 z 70: SilverOre in a green, untouched ring", Pins());
    Assert.Contains("SilverOre at x -60 z 70, 2 m away, found by a wishbone", Typed("veins"));
  }

  [Fact]
  public void AChestMeasurementThatAPeerSendsReachesTheServersLog() {
    Start();
    // The text is sent to the server's peer id, and the server writes it to its log with the
    // sender's name.
    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "bf_chests_measured", "3 chests, 41 slots");
    Assert.Contains("chests: Ingrid measured 3 chests, 41 slots", Shown());
  }

  [Fact]
  public void DestroyingThePluginRemovesThePinsTheRpcsAndThePatches() {
    Start();
    // An icon with no pixels cannot be ringed, so the game's own sprite is pinned as it is.
    var icons = ObjectDB.instance.GetItemPrefab("SurtlingCore").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
    icons[0] = Sprite.Create(icons[0].texture, new Rect(0, 0, 0, 0), new Vector2(0.5f, 0.5f));
    world.OpenMap();
    Object.Destroy(host.gameObject);
    Assert.Empty(world.Map.m_pins);
    Assert.All(Rpcs, name => Assert.False(Registered(name)));
    Assert.False(Harmony.HasAnyPatches("belvodex.hot"));
    // The game's sprite and its texture must survive removal, because the plug-in pinned that
    // sprite without making it.
    Assert.True(icons[0] != null && icons[0].texture != null);
  }

  [Fact]
  public void TheMetalsSwitchHidesAndShowsTheOrePinsAndKeepsTheChoice() {
    Start();
    world.OpenMap();
    // The switch is found by the text "Metals" among the large map's buttons.
    var metals = world.Map.m_largeRoot.GetComponentsInChildren<Button>().Single(button => button.gameObject.GetComponent<Text>().text == "Metals");
    metals.onClick.Invoke();
    Engine.Frame();
    Assert.Equal(new[] { "Crypt2", "Crypt3", "Crypt4", "SunkenCrypt4" }, Pins().Select(pin => pin.Split(' ')[0]).OrderBy(name => name));
    // The default passed to GetInt is the opposite of the expected value, so the assertion only
    // passes if the choice was stored.
    Assert.Equal(0, PlayerPrefs.GetInt("bf_map_ores", 1));
    metals.onClick.Invoke();
    Engine.Frame();
    Assert.Contains(Pins(), pin => pin.StartsWith("rock4_copper"));
    Assert.Equal(1, PlayerPrefs.GetInt("bf_map_ores", 0));
  }

  [Fact]
  public void TheDropsSettingScalesWhatUnopenedChestsWouldGive() {
    Start();
    world.Player.transform.position = new Vector3(130f, World.Inside, 200f);
    Assert.Contains("TreasureChest_crypt nobody opened yet, about 1 SurtlingCore", Typed("loot SurtlingCore"));
    // The first scene is cleared so that a fresh world and host can be built after the config file
    // is written. Config values are read only once, when the file is opened.
    Engine.Clear();
    Directory.CreateDirectory("BepInEx/config");
    File.WriteAllText("BepInEx/config/belvodex.hot.cfg", "[Drops]\nItems = SurtlingCore:2, IronScrap:3\n");
    try {
      var again = World.Build();
      new GameObject("BepInEx_Manager").AddComponent<HotHost>();
      again.Ready();
      again.Player.transform.position = new Vector3(130f, World.Inside, 200f);
      Assert.Contains("TreasureChest_crypt nobody opened yet, about 2 SurtlingCore", Typed("loot SurtlingCore"));
      // Element 1 is the summary line after the echoed command. SurtlingCore:2 in the file doubles
      // the single core to 2.
      Assert.EndsWith("SurtlingCore drops 2 times", Typed("crypts Crypt SurtlingCore").Split('\n')[1]);
    } finally {
      // The file is deleted even when an assertion fails, so later tests keep the default drops.
      File.Delete("BepInEx/config/belvodex.hot.cfg");
    }
  }
}
