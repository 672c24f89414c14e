/*
 * These xUnit tests run the mod end to end through a Host helper, share the console, the settings
 * file and the static scene instances, and so turn off parallel runs. Each test captures console
 * output, deletes the settings file, starts the host world in a chosen language and builds a
 * basket at Host.BasketPosition. Fish are then released one metre below the basket. World time is
 * pushed by editing ZNet.instance.m_netTime, and Host.Run passes seconds of play so that breeding
 * and containment act. The assertions read the fish in the scene, the player's inventory, the
 * basket's ZDO longs and the centre messages and log lines printed to the console.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts as the game does: the example host's world, the plug-in, the basket built from the Hammer table.
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// The constructor deletes this file, so every test starts from the plug-in's defaults unless
    /// Begin writes settings first.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/community.valheim.fishbreeding.cfg";
    /// <summary>
    /// This is the prefix the mod's log lines carry in the captured output; the load and birth
    /// assertions match on it.
    /// </summary>
    private const string Log = "[Info: Fish Breeding - Natural Fish Ponds] ";
    private readonly StringWriter _output = new StringWriter();
    /// <summary>
    /// The real console writer is kept here so that Dispose can restore it after each test.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    private Player _player;

    public JobTests()
    {
        // Player.Message and the mod's logging both print to the console, so redirecting it lets
        // the tests assert on centre messages and log lines.
        Console.SetOut(_output);
        Directory.CreateDirectory("BepInEx/config");
        File.Delete(ConfigPath);
    }

    public void Dispose() => Console.SetOut(_console);

    /// <summary>
    /// Given text lands under the [Pond] header unless it opens its own section, as
    /// "[General]\nEnabled = false" does; an empty string leaves the file deleted so the defaults
    /// are written.
    /// </summary>
    private GameObject Begin(string settings = "", string language = "English")
    {
        if (settings != "")
        {
            File.WriteAllText(ConfigPath, "[General]\n[Pond]\n" + settings);
        }
        _player = Host.Start(language);
        return Host.BuildBasket(Host.BasketPosition);
    }

    private static Fish Release(string name, float x, float z = 0f) => Host.Release(name, Host.BasketPosition + new Vector3(x, -1f, z));

    /// <summary>
    /// Instantiate names copies with a "(Clone)" suffix, so this counts only spawned fish of that
    /// species.
    /// </summary>
    private static Fish[] Pond(string name) => UnityEngine.Object.FindObjectsOfType<Fish>().Where(f => f.name == name + "(Clone)").ToArray();

    private static ZDO Zdo(GameObject basket) => basket.GetComponent<ZNetView>().GetZDO();

    [Fact]
    public void Load_WritesSettingsFile_UsesEditedValue_BringsItIntoRange()
    {
        Begin();
        string settings = File.ReadAllText(ConfigPath);
        foreach (string key in new[] { "[General]", "Enabled = True", "[Pond]", "RadiusMeters = 12", "ParentsWithinMeters = 6", "BreedingMinutes = 30", "MaxFishPerPond = 12", "PreventWallEscape = True", "ContainmentIntervalSeconds = 0.5" })
        {
            Assert.Contains(key, settings);
        }
        Assert.Contains(Log + "Fish Breeding v0.1.7.2 loaded", _output.ToString());

        // 99 lies above the allowed radius, so on the next load the plug-in writes back 25; the
        // cap of 3 is kept as edited.
        File.WriteAllText(ConfigPath, settings.Replace("MaxFishPerPond = 12", "MaxFishPerPond = 3").Replace("RadiusMeters = 12", "RadiusMeters = 99"));
        Begin();
        Assert.Contains("RadiusMeters = 25", File.ReadAllText(ConfigPath));
        Release("Fish1", -1f);
        Release("Fish1", 1f);
        Release("Fish2", 0f, 1f);
        // The first 12 seconds let the basket see the fish and start its clock; then 3600 s is an
        // hour, past the 30-minute breeding time, yet three fish already meet the cap of 3, so
        // none is born.
        Host.Run(12f);
        ZNet.instance.m_netTime += 3600;
        Host.Run(30f);
        Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<Fish>().Length);
    }

    [Fact]
    public void BasketPiece_InHammerTable_WithRecipeIcon_AndBasketVisual()
    {
        GameObject basket = Begin();
        Piece piece = basket.GetComponent<Piece>();
        Assert.Equal("Misc", piece.m_category);
        Assert.NotNull(piece.m_icon);
        Assert.Equal("FineWood 20 True, Stone 5 True, GreydwarfEye 5 True, Root 10 True, Thunderstone 1 True",
            string.Join(", ", piece.m_resources.Select(r => r.m_resItem + " " + r.m_amount + " " + r.m_recover)));
        Assert.Equal("FishBreeding_PondMarker(Clone)", basket.name);
        Assert.NotNull(basket.GetComponent<ValheimFishBreeding.FishPondMarker>());
        // Both checks together show the loaded basket visual replaced the sign look: the sign's
        // own renderer is off, and the single enabled collider belongs to a Hoverable that is not
        // a Sign.
        Assert.False(basket.GetComponent<Renderer>().enabled);
        Hoverable visual = basket.GetComponentsInChildren<Collider>(false).Single(c => c.enabled).GetComponentInParent<Hoverable>();
        Assert.False(visual is Sign);
    }

    [Fact]
    public void WithoutBundle_SignLookStays_SignPatchesServeBasket_OrdinarySignKeepsItsOwn()
    {
        string bundle = Path.Combine(AppContext.BaseDirectory, "fishbreedingbasket");
        // Moving the bundle file away makes loading it fail; the finally block puts it back even
        // if Begin throws, so later tests find it.
        File.Move(bundle, bundle + ".away");
        GameObject basket;
        try
        {
            basket = Begin();
        }
        finally
        {
            File.Move(bundle + ".away", bundle);
        }
        Assert.Contains("Basket AssetBundle unavailable; using original sign appearance.", _output.ToString());
        Assert.True(basket.GetComponent<Renderer>().enabled);
        Release("Fish1", 0f);
        Release("Fish1", 1f);
        Release("Fish1", 2f);
        Assert.True(Host.LookAndPress(_player, Host.BasketPosition));
        Assert.Contains("Hover: Spawning Basket | [<color=yellow><b>E</b></color>] Collect fish", _output.ToString());
        // Exactly one line of captured output may be a centre message.
        Assert.Single(_output.ToString().Split("\n"), l => l.StartsWith("[Center"));
        // Three Fish1 with two kept leaves one surplus, hence 1.
        Assert.Contains("Fish collection started: 1.", _output.ToString());

        // A plain sign from the game's prefab must keep Sign's own name, hover text and Interact
        // result, and it must collect nothing: the inventory still holds only the one fish taken
        // from the basket.
        Sign sign = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sign_notext"), new Vector3(9f, 30f, 9f), Quaternion.identity).GetComponent<Sign>();
        Assert.Equal("Sign", sign.GetHoverName());
        Assert.StartsWith("Sign\n", sign.GetHoverText());
        Assert.True(sign.Interact(_player, false, false));
        Assert.Single(_player.GetInventory().GetAllItems());
    }

    [Fact]
    public void Hover_InPlayersLanguage()
    {
        Begin("", "German");
        Host.LookAndPress(_player, Host.BasketPosition);
        Assert.Contains("Hover: Laichkorb | [<color=yellow><b>E</b></color>] Fische einsammeln", _output.ToString());
        Assert.Contains("Keine überschüssigen Fische.", _output.ToString());
    }

    [Fact]
    public void Collect_KeepsTwoOfEachSpecies_TheRestGoesToInventory()
    {
        Begin();
        // Worked count: three Fish1, two Fish2 and four Fish3 give surpluses of 1 + 0 + 2 = 3. The
        // inventory gets Fish1 Fish3 Fish3 in release order, and two of each species stay.
        foreach (string name in new[] { "Fish1", "Fish1", "Fish1", "Fish2", "Fish2", "Fish3", "Fish3", "Fish3", "Fish3" })
        {
            Release(name, 0f);
        }
        Assert.True(Host.LookAndPress(_player, Host.BasketPosition));
        Assert.Contains("Fish collection started: 3. Two of each species remain.", _output.ToString());
        Assert.Equal("Fish1 Fish3 Fish3", string.Join(" ", _player.GetInventory().GetAllItems().Select(i => i.m_name)));
        Assert.All(new[] { "Fish1", "Fish2", "Fish3" }, name => Assert.Equal(2, Pond(name).Length));
    }

    [Theory]
    [InlineData("only two", "No surplus fish to collect.")]
    [InlineData("inventory full", "Inventory full or fish too heavy.")]
    [InlineData("basket of another peer", "owned by another player")]
    [InlineData("fish of another peer", "owned by another player")]
    [InlineData("ward", null)]
    [InlineData("holding E", null)]
    [InlineData("other player", null)]
    public void Collect_ErrorPaths_LeaveThePond(string situation, string message)
    {
        GameObject basket = Begin();
        Fish[] fish = { Release("Fish1", 0f), Release("Fish1", 1f), Release("Fish1", 2f) };
        Player player = _player;
        switch (situation)
        {
            case "only two": UnityEngine.Object.Destroy(fish[2].gameObject); break;
            // This fills the inventory until CanAddItem refuses; in the stub each item takes one
            // of 32 slots.
            case "inventory full": while (player.GetInventory().CanAddItem(null, 1)) player.GetInventory().AddItem(new ItemDrop.ItemData()); break;
            // Any owner other than ZDO.LocalPeer makes IsOwner false for the local peer.
            case "basket of another peer": Zdo(basket).m_owner = 2; break;
            case "fish of another peer": fish[2].GetComponent<ZNetView>().GetZDO().m_owner = 2; break;
            // A PrivateArea that does not permit the local player, placed right at the basket,
            // makes CheckAccess refuse.
            case "ward": new GameObject("guard_stone").AddComponent<PrivateArea>().transform.position = Host.BasketPosition; break;
            // A second Player, standing where the first stands, presses E with an inventory of its
            // own.
            case "other player": player = new GameObject("Other").AddComponent<Player>(); player.transform.position = _player.transform.position; break;
        }
        int itemsBefore = player.GetInventory().GetAllItems().Count;
        Host.LookAndPress(player, Host.BasketPosition, situation == "holding E");
        // Only "only two" starts with two fish, because one was destroyed; every other case must
        // leave all three.
        Assert.Equal(situation == "only two" ? 2 : 3, Pond("Fish1").Length);
        Assert.Equal(itemsBefore, player.GetInventory().GetAllItems().Count);
        string shown = string.Join("\n", _output.ToString().Split('\n').Where(l => l.StartsWith("[Center message]")));
        // A null message means no centre message may appear at all.
        Assert.True(message == null ? shown == "" : shown.Contains(message), shown);
    }

    [Fact]
    public void Breeding_ClockStartsAtFirstSighting_RestartsWhenBackwards_OneBirthBetweenParentsPerTick()
    {
        GameObject basket = Begin();
        Release("Fish1", -1f);
        Release("Fish1", 1f);
        Release("Fish2", 0f, -1f);
        Release("Fish2", 0f, 1f);
        Host.Run(12f);
        // After the first 12 seconds the basket stores its first sighting of Fish1 under this key
        // as the start of the breeding clock.
        long firstSighting = Zdo(basket).GetLong("FishBreeding.LastBirth.Fish1", 0L);
        Assert.True(firstSighting > 0L);
        // Moving time back 60 s must restart the clock, so the stored stamp ends up below the
        // first sighting.
        ZNet.instance.m_netTime -= 60;
        Host.Run(15f);
        Assert.True(Zdo(basket).GetLong("FishBreeding.LastBirth.Fish1", 0L) < firstSighting);
        // 29 minutes after the restart is still short of 30, so no fish is born and the count
        // stays at 4.
        ZNet.instance.m_netTime += 29 * 60;
        Host.Run(15f);
        Assert.Equal(4, UnityEngine.Object.FindObjectsOfType<Fish>().Length);
        // One more minute passes 30 for both pairs, yet the count rises to only 5 and then to 6 on
        // the next run: one birth per run.
        ZNet.instance.m_netTime += 60;
        Host.Run(15f);
        Assert.Equal(5, UnityEngine.Object.FindObjectsOfType<Fish>().Length);
        Fish child = UnityEngine.Object.FindObjectsOfType<Fish>().Last();
        // The Fish1 parents sit at x = -1 and 1 and the Fish2 parents at z = -1 and 1, so either
        // child's midpoint is the basket's x and z; 0.25 leaves room for swimming.
        Assert.InRange(child.transform.position.x, -0.25f, 0.25f);
        Assert.InRange(child.transform.position.z, -0.25f, 0.25f);
        Assert.InRange(child.GetComponent<ItemDrop>().m_itemData.m_quality, 1, 5);
        Assert.Contains(Log + "New " + child.name.Replace("(Clone)", "") + " (quality ", _output.ToString());
        Host.Run(15f);
        Assert.Equal(6, UnityEngine.Object.FindObjectsOfType<Fish>().Length);
    }

    [Fact]
    public void Breeding_CaveFishAlwaysQualityOne()
    {
        // Raising the cap to 40 keeps the cap out of the way: 30 steps of 30 minutes, one birth
        // each, turn two fish into 32.
        Begin("MaxFishPerPond = 40\n");
        Release("Fish4_cave", -1f);
        Release("Fish4_cave", 1f);
        Host.Run(12f);
        for (int birth = 0; birth < 30; birth++)
        {
            ZNet.instance.m_netTime += 30 * 60;
            Host.Run(15f);
        }
        Assert.Equal(32, Pond("Fish4_cave").Length);
        Assert.All(Pond("Fish4_cave"), fish => Assert.Equal(1, fish.GetComponent<ItemDrop>().m_itemData.m_quality));
    }

    [Theory]
    [InlineData("MaxFishPerPond = 2\n", 1f)]
    [InlineData("", 4f)]
    [InlineData("[General]\nEnabled = false\n", 1f)]
    public void Breeding_NoBirth_AtCap_ParentsApart_OrDisabled(string settings, float x)
    {
        Begin(settings);
        Release("Fish1", -x);
        Release("Fish1", x);
        Host.Run(12f);
        ZNet.instance.m_netTime += 60 * 60;
        Host.Run(30f);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<Fish>().Length);
    }

    [Fact]
    public void Breeding_FishNearerToAnotherBasketBelongToIt()
    {
        GameObject basket = Begin();
        // The fish at x = 7 and 8 lie within the first basket's 12 m radius but are only 3 and 2 m
        // from this one, so only this basket starts a clock.
        GameObject other = Host.BuildBasket(Host.BasketPosition + new Vector3(10f, 0f, 0f));
        Release("Fish1", 7f);
        Release("Fish1", 8f);
        Host.Run(12f);
        Assert.Equal(0L, Zdo(basket).GetLong("FishBreeding.LastBirth.Fish1", 0L));
        Assert.True(Zdo(other).GetLong("FishBreeding.LastBirth.Fish1", 0L) > 0L);
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("PreventWallEscape = false\n", false)]
    [InlineData("[General]\nEnabled = false\n", false)]
    public void Containment_SteersFishHeadingAtWallInwards(string settings, bool contained)
    {
        Begin(settings);
        Host.BuildWall(3f);
        Fish fish = Release("Fish1", 0.5f);
        // The stub Fish sets its own velocity only once it has a waypoint, so this push toward +x
        // carries the fish unless containment steers it.
        fish.GetComponent<Rigidbody>().velocity = new Vector3(1f, 0f, 0f);
        float farthest = 0f;
        for (int frame = 0; frame < 100; frame++)
        {
            Host.Run(Host.FrameSeconds);
            farthest = Math.Max(farthest, fish.transform.position.x);
        }
        // A farthest x below 2.75 means the fish turned back before the wall that BuildWall(3f)
        // set up.
        Assert.Equal(contained, farthest < 2.75f);
    }

    [Theory]
    [InlineData(false, 0.5f)]
    [InlineData(true, 5f)]
    public void Containment_PutsBackFishThatCrossedAWall_LetsHookedFishGo(bool hooked, float endX)
    {
        Begin();
        Host.BuildWall(3f);
        Fish fish = Release("Fish1", 0.5f);
        // The first second lets the fish settle in the pond. The jump to x = 5 then puts it past
        // the wall, and 0.6 s covers at least one 0.5 s containment pass: an unhooked fish is put
        // back near 0.5, while a hooked one stays at 5.
        Host.Run(1f);
        fish.m_hooked = hooked;
        fish.transform.position = Host.BasketPosition + new Vector3(5f, -1f, 0f);
        Host.Run(0.6f);
        Assert.Equal(endX, fish.transform.position.x, 0.5f);
    }
}
