// The start: it does the host's part. It builds the scene, loads the plug-in as the mod loader does, then runs
// the player's commands from standard input and prints each message the player gets, with the game time.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AFKFishing;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    public static TextWriter Out = System.Console.Out;
    private static GameObject _modLoader;
    private static Player _player;
    /// <summary>
    /// How many of the current player's messages Frame has already printed; Spawn sets it back to 0
    /// for the new player's empty list.
    /// </summary>
    private static int _printed;

    public static void Main()
    {
        Load();
        Spawn();
        for (string line; (line = System.Console.ReadLine()) != null;) Run(line);
    }

    // Land for z < 0 up to y = 1 and a floor under the water (level 0); then the plug-in, whose Awake binds
    // BepInEx/config/AFKFishing.cfg in the working directory and patches the game.
    public static void Load()
    {
        Physics.AddBox(new Vector3(-500f, -10f, -500f), new Vector3(500f, 1f, 0f), "terrain");
        Physics.AddBox(new Vector3(-500f, -10f, -500f), new Vector3(500f, -5f, 500f), "terrain");
        // This is the one live object that Spawn keeps, so the plug-in survives every respawn and
        // its Update runs each frame.
        _modLoader = new GameObject("BepInEx_Manager");
        _modLoader.AddComponent<Plugin>();
    }

    // A new player on the shore, facing the water, in Meadows; whatever the last one left in the world goes.
    public static void Spawn()
    {
        // ToArray copies the list first, because Destroy removes from Loop.Objects; inactive
        // objects, such as the ZNetScene prefabs, are kept.
        foreach (GameObject go in Loop.Objects.Where(go => go.activeSelf && go != _modLoader).ToArray()) Object.Destroy(go);
        Player.m_localPlayer = null;
        // One frame runs with no local player and nothing else live, which also advances Time.time
        // by one step, so per-frame code sees an empty world before the new player appears.
        Loop.Step();
        Game.instance.m_playerStats.Clear();
        InventoryGui.m_visible = false;
        var body = new GameObject("Player");
        // At y = 1, on top of the land box and one metre short of its edge at z = 0; the identity
        // rotation faces +z, toward the water.
        body.transform.position = new Vector3(0f, 1f, -1f);
        _player = Player.m_localPlayer = body.AddComponent<Player>();
        _printed = 0;
    }

    public static void Run(string line)
    {
        // An empty or blank line splits into no words, so FirstOrDefault gives null and nothing
        // happens.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Inventory inventory = _player.GetInventory();
        try
        {
            switch (w.FirstOrDefault())
            {
                case null:
                    break;
                case "give":
                    // AddItem adds one item at a time, so items added before room runs out stay;
                    // in an empty 32-slot inventory, give FishingBait 150 makes a stack of 100 and
                    // a stack of 50.
                    if (!inventory.AddItem(Prefab<ItemDrop>(w[1], "item"), w.Length > 2 ? int.Parse(w[2], CultureInfo.InvariantCulture) : 1))
                        Out.WriteLine("The inventory is full");
                    break;
                case "equip":
                    _player.EquipItem(inventory.GetAllItems().Find(i => i.m_dropPrefab.name == w[1]) ?? throw new ArgumentException("you have no " + w[1]), true);
                    break;
                case "unequip":
                    _player.m_rightItem = null;
                    break;
                case "fish":
                    // y = -1 is under the water level 0 and above the floor box at y = -5.
                    Object.Instantiate(Prefab<Fish>(w[1], "fish"), new Vector3(Number(w[2]), -1f, Number(w[3])), Quaternion.identity);
                    break;
                case "biome":
                    _player.m_biome = Enum.Parse<Heightmap.Biome>(w[1]);
                    break;
                case "turn":
                    // Yaw in degrees: 0 faces the water along +z, and 180 faces the land.
                    _player.transform.rotation = Quaternion.Euler(0f, Number(w[1]), 0f);
                    break;
                case "press":
                    // The key counts as down only for the frame run next; Loop.Step clears it
                    // afterwards.
                    Input.Press(Enum.Parse<KeyCode>(w[1]));
                    Frame();
                    break;
                case "menu":
                    InventoryGui.m_visible = !InventoryGui.m_visible;
                    break;
                case "attack":
                    // StartAttack fails with no projectile-throwing item in hand, with its
                    // durability at 0, or with no bait of its ammo type; no frame runs here, so
                    // the bait flies only during a later wait.
                    if (!_player.StartAttack(null, false)) Out.WriteLine("Nothing to cast with");
                    break;
                case "block":
                    _player.m_blocking = !_player.m_blocking;
                    break;
                case "wait":
                    // Frames are 0.02 s long: wait 1 runs 50 frames, wait 0.3 runs 15, and wait
                    // 0.005 runs none.
                    for (int n = (int)MathF.Round(Number(w[1]) / Time.fixedDeltaTime); n > 0; --n) Frame();
                    break;
                case "show":
                    Out.WriteLine("Inventory: " + string.Join(", ", inventory.GetAllItems().Select(i => i.m_dropPrefab.name + " " + i.m_stack +
                        (i.m_shared.m_useDurability ? $" (durability {i.m_durability:0}/{i.GetMaxDurability():0})" : "") +
                        (i == _player.GetRightItem() || i == _player.GetAmmoItem() ? " [equipped]" : ""))));
                    Game.instance.m_playerStats.TryGetValue(PlayerStatType.Fish, out float fishStat);
                    Out.WriteLine(FormattableString.Invariant($"Stamina {_player.m_stamina:0.0}, floats out {FishingFloat.GetAllInstances().Count}, Fish stat {fishStat}"));
                    break;
                default:
                    throw new ArgumentException("unknown command " + w[0]);
            }
        }
        catch (Exception e) when (e is ArgumentException or FormatException or OverflowException or IndexOutOfRangeException)
        {
            // Only errors from bad commands are reported, and any other exception ends the
            // program; missing words show up as an index past the end of w, reported as too few
            // words.
            Out.WriteLine($"Error in '{line}': " + (e is IndexOutOfRangeException ? "too few words" : e.Message));
        }
    }

    private static void Frame()
    {
        Loop.Step();
        // Prints only the messages added since the last frame, each after the game time padded to
        // seven characters, as in "   1.50  The line broke".
        for (; _printed < _player.m_messages.Count; ++_printed)
            Out.WriteLine(Time.time.ToString("0.00", CultureInfo.InvariantCulture).PadLeft(7) + "  " + _player.m_messages[_printed]);
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static GameObject Prefab<T>(string name, string what) where T : Component
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        // Both the prefab and the component must exist: fish Perch works, while fish FishingBait
        // fails, because the bait has no Fish.
        return prefab && prefab.GetComponent<T>() ? prefab : throw new ArgumentException("no " + what + " named " + name);
    }
}
