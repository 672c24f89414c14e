// Example host: does the part of Valheim, BepInEx's loader and Jotunn's events for the Fish Breeding
// plug-in on the stand-ins in stubs/, then lets the player look at the basket and press E.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using ValheimFishBreeding;

/// <summary>
/// Console host: Start builds the scene and the plug-in, Main reads arguments, places pieces and
/// fish, steps game time with Run, then prints what the player sees and carries.
/// </summary>
public static class Host
{
    /// <summary>
    /// Length of one Engine.Step, so the default 35 minutes is 2100 s, or 21000 steps.
    /// </summary>
    public const float FrameSeconds = 0.1f;
    public static readonly Vector3 BasketPosition = new Vector3(0f, Fish.WaterLevel, 0f);
    /// <summary>
    /// Twelve numbered names plus the cave one, 13 in all: Start makes a prefab for each, and Main
    /// accepts only these as fish arguments.
    /// </summary>
    private static readonly string[] FishNames = Enumerable.Range(1, 12).Select(i => "Fish" + i).Append("Fish4_cave").ToArray();

    /// <summary>The game's world, the loader's plug-in and Jotunn's event; returns the local player.</summary>
    public static Player Start(string language)
    {
        // Resets the scene, invokes and clock first, so a second Start keeps nothing from an
        // earlier run.
        Engine.Clear();
        LocalizationManager.Instance.SelectedLanguage = language;
        GameObject netScene = new GameObject("_NetScene");
        netScene.AddComponent<ZNet>();
        netScene.AddComponent<ZNetScene>();

        // Comes after the net scene, because GamePrefab registers into ZNetScene.instance; the
        // piece layer and box collider let LookAndPress's ray, masked to that layer, hit copies of
        // it.
        GameObject sign = GamePrefab("sign_notext");
        sign.layer = LayerMask.NameToLayer("piece");
        sign.AddComponent<Sign>();
        sign.AddComponent<Piece>();
        sign.AddComponent<ZNetView>();
        sign.AddComponent<Renderer>();
        sign.AddComponent<BoxCollider>().size = new Vector3(1f, 1.5f, 0.2f);
        foreach (string name in FishNames)
        {
            // Each fish's item name equals its prefab name, which the final inventory print groups
            // by; the Rigidbody lets Engine.Step move released copies by their velocity.
            GameObject fish = GamePrefab(name);
            fish.AddComponent<Fish>();
            fish.AddComponent<ItemDrop>().m_itemData.m_name = name;
            fish.AddComponent<ZNetView>();
            fish.AddComponent<Rigidbody>();
        }

        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        // Three metres from the basket along -z, inside LookAndPress's 5 m reach.
        Player.m_localPlayer.transform.position = BasketPosition + new Vector3(0f, 0f, -3f);
        // Created only once every prefab is registered, and the vanilla-prefabs event is raised
        // only after it.
        new GameObject("BepInEx_Manager").AddComponent<FishBreedingPlugin>();
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        return Player.m_localPlayer;
    }

    private static GameObject GamePrefab(string name)
    {
        GameObject prefab = Engine.NewPrefab(name);
        // A repeated name replaces the earlier entry, so later lookups by that name get the newer
        // prefab.
        ZNetScene.instance.m_namedPrefabs[name] = prefab;
        return prefab;
    }

    /// <summary>The player builds the basket from the Hammer table.</summary>
    public static GameObject BuildBasket(Vector3 position)
    {
        // First throws if the Hammer table holds no piece with this name, so Start must run before
        // this.
        GameObject piece = PieceManager.Instance.Tables[PieceTables.Hammer].First(p => p.GetComponent<Piece>().m_name == "$piece_fbb_basket");
        return UnityEngine.Object.Instantiate(piece, position, Quaternion.identity);
    }

    public static Fish Release(string name, Vector3 position) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), position, Quaternion.identity).GetComponent<Fish>();

    /// <summary>A built wall: a stone piece 8 m long, across the x axis at x.</summary>
    public static GameObject BuildWall(float x)
    {
        GameObject wall = new GameObject("stone_wall_4x2(Clone)");
        wall.AddComponent<Piece>();
        // Left on layer 0, not piece, so LookAndPress's ray passes it; 0.5 m thick along x, 4 m
        // high, 8 m along z.
        wall.AddComponent<BoxCollider>().size = new Vector3(0.5f, 4f, 8f);
        wall.transform.position = BasketPosition + new Vector3(x, 0f, 0f);
        return wall;
    }

    public static void Run(float seconds)
    {
        // Time that is not a whole number of frames rounds up: 0.25 s gives frames 0, 1 and 2, or
        // 0.3 s.
        for (int frame = 0; frame < seconds / FrameSeconds; frame++)
        {
            Engine.Step(FrameSeconds);
        }
    }

    /// <summary>The player looks at what is in view (its hover text is printed) and presses E.</summary>
    public static bool LookAndPress(Player player, Vector3 target, bool hold = false)
    {
        Vector3 eye = player.transform.position;
        RaycastHit[] hits = Physics.RaycastAll(eye, target - eye, 5f, 1 << LayerMask.NameToLayer("piece"), QueryTriggerInteraction.Ignore);
        if (hits.Length == 0)
        {
            Console.WriteLine("Nothing in view.");
            return false;
        }
        // The first hit is the nearest, and it or an ancestor must carry a Hoverable; newlines
        // become " | " so the text fits on one line.
        Console.WriteLine("Hover: " + hits[0].collider.GetComponentInParent<Hoverable>().GetHoverText().Replace("\n", " | "));
        return hits[0].collider.GetComponentInParent<Interactable>().Interact(player, hold, false);
    }

    public static void Main(string[] args)
    {
        var options = new Dictionary<string, string> { ["--minutes"] = "35", ["--language"] = "English" };
        var fishNames = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // Flags store an empty value; later code checks only that the key exists.
            if (args[i] == "--ward" || args[i] == "--full" || args[i] == "--not-owner")
            {
                options[args[i]] = "";
            }
            else if ((args[i] == "--minutes" || args[i] == "--language" || args[i] == "--wall") && i + 1 < args.Length)
            {
                options[args[i]] = args[++i];
            }
            else if (FishNames.Contains(args[i]))
            {
                // Names may repeat; each occurrence releases one more fish.
                fishNames.Add(args[i]);
            }
            else
            {
                Console.Error.WriteLine("usage: Example [--minutes 35] [--language English|German|Hungarian] [--wall METERS] [--ward] [--full] [--not-owner] [Fish1 ... Fish12 Fish4_cave ...]");
                Environment.Exit(2);
            }
        }

        Player player = Start(options["--language"]);
        GameObject basket = BuildBasket(BasketPosition);
        if (options.ContainsKey("--not-owner"))
        {
            basket.GetComponent<ZNetView>().GetZDO().m_owner = 2;
        }
        if (options.ContainsKey("--ward"))
        {
            new GameObject("guard_stone").AddComponent<PrivateArea>().transform.position = BasketPosition;
        }
        // Adds Stone until the inventory reports no room for one more item.
        while (options.ContainsKey("--full") && player.GetInventory().CanAddItem(null, 1))
        {
            player.GetInventory().AddItem(new ItemDrop.ItemData { m_name = "Stone" });
        }
        bool wall = options.TryGetValue("--wall", out string wallX);
        if (wall)
        {
            // Invariant culture, so "2.5" means 2.5 m in any locale; text that is not a number
            // throws.
            BuildWall(float.Parse(wallX, CultureInfo.InvariantCulture));
        }
        for (int i = 0; i < fishNames.Count; i++)
        {
            // Spaces the fish evenly on a 0.4 m circle 1 m below the basket: four fish get x,z
            // offsets (0.4,0), (0,0.4), (-0.4,0), (0,-0.4).
            double angle = 2 * Math.PI * i / fishNames.Count;
            Fish fish = Release(fishNames[i], BasketPosition + new Vector3(0.4f * (float)Math.Cos(angle), -1f, 0.4f * (float)Math.Sin(angle)));
            // With a wall, every fish sets off towards it.
            fish.GetComponent<Rigidbody>().velocity = wall ? new Vector3(1f, 0f, 0f) : Vector3.zero;
        }

        Console.WriteLine("Running " + options["--minutes"] + " minutes of game time...");
        Run(float.Parse(options["--minutes"], CultureInfo.InvariantCulture) * 60f);
        LookAndPress(player, BasketPosition);
        Console.WriteLine("Inventory: " + string.Join(", ", player.GetInventory().GetAllItems().GroupBy(item => item.m_name).Select(g => g.Count() + " x " + g.Key)));
        // Only active scene objects are found, so prefabs and destroyed fish are left out.
        foreach (Fish fish in UnityEngine.Object.FindObjectsOfType<Fish>())
        {
            Console.WriteLine("In the pond: " + fish.name + " quality " + fish.GetComponent<ItemDrop>().m_itemData.m_quality + " at " + fish.transform.position);
        }
    }
}
