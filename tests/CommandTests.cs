/*
 * Drives the plug-in's console commands through the example world and checks what they print. The
 * constructor calls Start before every test, so the host is loaded and the world is ready. Each
 * expected answer begins with the echoed command and ends with an empty element, because the last
 * printed line ends in a newline.
 */
using Example;
using UnityEngine;
using Xunit;

public class CommandTests : Session {
  public CommandTests() {
    Start();
  }

  [Fact]
  public void CryptsListsThePlacesWithLootAndFiltersByNameAndItem() {
    var all = Typed("crypts");
    Assert.Contains("3 of 5 places still have loot", all);
    // Crypt4 at x 10 z -250 has nothing left, so the unfiltered list leaves it out.
    Assert.DoesNotContain("x 10 z -250", all);
    Assert.Equal(new[] {
      "> crypts Sunken IronScrap",
      "1 of 1 places with Sunken in the name still have loot, about 20 of the item in all, 0 more are not made yet as nobody came near. Resource rate 1, IronScrap drops 1 times",
      "x 320 z 10, grey on the map, under 70 IronScrap, about 20 IronScrap", ""
    }, Typed("crypts Sunken IronScrap").Split('\n'));
  }

  [Fact]
  public void LootInsideACryptListsItsThingsNearestFirst() {
    // The player stands at Crypt2's x and z at the World.Inside height, which counts as inside the
    // place.
    world.Player.transform.position = new Vector3(130f, World.Inside, 200f);
    // Order is nearest first from (130, 200): the floor scrap is √2 ≈ 1.4 m off, shown as 1; the
    // chest is √20 ≈ 4.5 m, shown as 4; the core is √32 ≈ 5.7 m, shown as 6.
    Assert.Equal(new[] {
      "> loot",
      "inside Crypt2 at x 130 z 200: 3 things with loot, about 2 SurtlingCore, SurtlingCore drops 1 times",
      "4 IronScrap on the floor, at x 131 z 199 height 5000, 1 m from the point",
      "TreasureChest_crypt nobody opened yet, about 1 SurtlingCore, at x 128 z 196 height 5000, 4 m from the point",
      "1 SurtlingCore to pick, at x 134 z 204 height 5000, 6 m from the point", ""
    }, Typed("loot").Split('\n'));
  }

  [Fact]
  public void InsideNamesTheLootThereAndSaysSoOutside() {
    world.Player.transform.position = new Vector3(-190f, World.Inside, 70f);
    Assert.Contains("inside Crypt3, left there: 1 SurtlingCore", Typed("inside"));
    // Same x and z as before, so only the height takes the player out of Crypt3.
    world.Player.transform.position = new Vector3(-190f, 25f, 70f);
    Assert.Contains("you are not inside a place", Typed("inside"));
  }

  [Fact]
  public void LootNearNamesTheNearestPlaceWithinTheDistance() {
    world.Player.transform.position = new Vector3(300f, 0f, 0f);
    // From (300, 0) to (320, 10) is √500 ≈ 22.4 m, so the 10 m limit below finds nothing.
    Assert.Contains("22 m away at x 320 z 10, inside SunkenCrypt4, left there: 20 IronScrap", Typed("lootnear"));
    Assert.Contains("no place within 10 m", Typed("lootnear 10"));
  }

  [Fact]
  public void VeinsListsTheDepositsNearestFirst() {
    world.Player.transform.position = new Vector3(0f, 20f, 0f);
    // 72 and 92 are the flat distances √(40²+60²) and √(60²+70²), rounded. A 50 m limit reaches
    // neither of them.
    Assert.Equal(new[] {
      "> veins",
      "CopperOre at x 40 z -60, 72 m away, not found yet",
      "SilverOre at x -60 z 70, 92 m away, not found yet", ""
    }, Typed("veins").Split('\n'));
    Assert.Contains("no deposits within 50 m", Typed("veins 50"));
  }
}
