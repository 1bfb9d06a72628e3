// The game's part, with no game here: loads the plug-in as BepInEx does, builds the ship's scene
// the same way in every process, starts the network as host or client, plays frames and applies a
// player's commands. Places, held items and the radar are not synced between processes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalConfig;
using TeleporterOverdrive;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// Holds the one scene this process runs. The constructor builds it and starts the network, Command
/// and Play drive it afterwards, and Dispose tears it down once. Every network object gets a fixed
/// id, so the host and the client refer to the same objects without any spawn messages.
/// </summary>
public sealed class Game : IDisposable
{
    /// <summary>
    /// These are the names /move accepts. An unknown name makes the dictionary throw
    /// KeyNotFoundException, which Command catches and prints.
    /// </summary>
    private static readonly Dictionary<string, Vector3> Places = new()
    {
        ["terminal"] = new(1f, 0f, 0f), ["pad"] = new(4f, 0f, 3f), ["outside"] = new(30f, -120f, 60f),
    };
    /// <summary>
    /// The array is indexed by the kind that Give takes: 1 and 2 become flashlights, 3 becomes the
    /// belt bag and 5 goes inside the bag. Each weight is above 1 because carryWeight adds only the
    /// part of a weight above 1 to a base of 1.
    /// </summary>
    private static readonly (string Name, float Weight)[] Kit =
        [("Shovel", 1.08f), ("Pro-flashlight", 1.05f), ("Flashlight", 1.02f), ("Belt bag", 1.04f), ("Walkie-talkie", 1.01f), ("Key", 1.03f)];

    public readonly Plugin Plugin;
    public readonly NetworkManager Network;
    public readonly StartOfRound Round;
    public readonly Terminal Terminal;
    public readonly ShipTeleporter Regular, Inverse;
    /// <summary>
    /// The index is the client id. The host is client 0 and the first client to join is 1, so only
    /// two processes get a player of their own.
    /// </summary>
    public readonly PlayerControllerB[] Players = new PlayerControllerB[2];
    public bool Quit { get; private set; }
    /// <summary>
    /// Holds the terminal text that Show printed last. Command sets it to null after typing, so the
    /// page is printed even when the text comes out unchanged.
    /// </summary>
    private string shown = "";

    public Game(string role, int port)
    {
        // As the game loads it: LethalConfig is loaded, and the plug-in comes before the scene.
        Chainloader.PluginInfos["ainavt.lc.lethalconfig"] = new BepInEx.PluginInfo();
        Plugin = new GameObject("BepInEx plug-ins").AddComponent<Plugin>();

        var world = new GameObject("Systems");
        // NetworkObject.Spawn in Teleporter and Player registers with NetworkManager.Singleton,
        // which this component's Awake sets. It therefore has to be added before them.
        Network = world.AddComponent<NetworkManager>();
        // ShipTeleporter reads StartOfRound.Instance for the player list and the radar target.
        Round = world.AddComponent<StartOfRound>();
        Round.mapScreen = world.AddComponent<ManualCameraRenderer>();
        Round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        // The round starts landed and out of the ship phase. /orbit and /land flip both flags
        // together.
        Round.inShipPhase = false;
        Round.shipHasLanded = true;
        world.AddComponent<RoundManager>();
        world.AddComponent<TimeOfDay>();
        var hud = world.AddComponent<HUDManager>();
        // There are four icons, one for each of the four ItemSlots a player has.
        hud.itemSlotIcons = [.. Enumerable.Range(0, 4).Select(_ => world.AddComponent<Image>())];
        hud.itemOnlySlotIcon = world.AddComponent<Image>();
        hud.holdingTwoHandedItem = world.AddComponent<Image>();
        world.AddComponent<AudioReverbPresets>().audioPresets = [.. Enumerable.Range(0, 4).Select(_ => world.AddComponent<AudioReverbTrigger>())];
        var save = world.AddComponent<GameNetworkManager>();

        var console = new GameObject("Terminal");
        Terminal = console.AddComponent<Terminal>();
        Terminal.screenText = console.AddComponent<TMP_InputField>();
        // Credits come from the save file named by currentSaveFileName, and are 1500 when that
        // file or key is absent. /save writes them back and /reset deletes the file, so the next
        // start is back at 1500.
        Terminal.groupCredits = ES3.Load("GroupCredits", save.currentSaveFileName, 1500);
        // Teleporters get network ids 1 and 2, players 10 and 11, and items 100 and up. The ranges
        // must not overlap, because Spawn overwrites any earlier entry with the same id.
        Regular = Teleporter(1, false, new(-3f, 0f, 2f));
        // The inverse pad sits exactly on the pad place. After /move N pad, the player is 0 units
        // away, which is inside the 1.5-unit reach of the inverse teleporter.
        Inverse = Teleporter(2, true, Places["pad"]);
        for (int i = 0; i < Players.Length; i++) Players[i] = Player(i);
        // The teleporters index this array by the same number as Players, so the two must stay the
        // same array.
        Round.allPlayerScripts = Players;
        // The regular teleporter pulls whichever player the radar targets, so by default it pulls
        // the host.
        Round.mapScreen.targetedPlayer = Players[0];

        // A client that joins or leaves marks its player as controlled or not. The inverse
        // teleporter ignores players who are not controlled.
        Network.OnClientConnectedCallback += id => Control(id, true);
        Network.OnClientDisconnectCallback += id => Control(id, false);
        // Any role other than host starts a client. That client connects at once, so the
        // constructor throws if no host is listening on the port.
        if (role == "host") Network.StartHost(port);
        else Network.StartClient(port);
        // Neither start raises the connected callback for the processes already known, so both are
        // marked here. On the host, both ids are 0.
        Control(NetworkManager.ServerClientId, true);
        Control(Network.LocalClientId, true);
        // Math.Min keeps a third process, given client id 2, from indexing past the two players;
        // it is reported as Crewmate.
        Console.WriteLine($"Joined as {role}, client {Network.LocalClientId} ({Players[Math.Min((int)Network.LocalClientId, 1)].playerUsername}).");
    }

    private ShipTeleporter Teleporter(ulong id, bool inverse, Vector3 pad)
    {
        var body = new GameObject(inverse ? "Inverse teleporter" : "Teleporter");
        body.transform.position = pad;
        body.AddComponent<NetworkObject>().Spawn(id);
        var teleporter = body.AddComponent<ShipTeleporter>();
        teleporter.isInverseTeleporter = inverse;
        // Both positions are the body's own transform. A regular teleport therefore lands on the
        // same pad where the inverse teleporter gathers players.
        teleporter.teleporterPosition = teleporter.teleportOutPosition = body.transform;
        teleporter.buttonTrigger = body.AddComponent<InteractTrigger>();
        return teleporter;
    }

    private PlayerControllerB Player(int index)
    {
        var body = new GameObject("Player " + index);
        var network = body.AddComponent<NetworkObject>();
        // Setting the owner to the index makes IsOwner true only in the process whose
        // LocalClientId matches this player.
        network.OwnerClientId = (ulong)index;
        network.Spawn(10 + (ulong)index);
        var player = body.AddComponent<PlayerControllerB>();
        player.actualClientId = (ulong)index;
        player.playerUsername = index == 0 ? "Host" : "Crewmate";
        player.playerBodyAnimator = body.AddComponent<Animator>();
        player.localItemHolder = Part(body, new(.3f, 1.4f, .4f));
        player.playerEye = Part(body, new(0f, 1.6f, 0f));
        // The host starts at the terminal in the ship and the crewmate starts outside.
        Move(player, index == 0 ? "terminal" : "outside");
        // The same kit, with the same network ids, in every process.
        ulong id = 100 + 10 * (ulong)index;
        // Slots 0 to 3 get kinds 0 to 3, in the order: Shovel, Pro-flashlight, Flashlight, Belt
        // bag.
        for (int slot = 0; slot < 4; slot++) player.ItemSlots[slot] = Give(player, player.localItemHolder, id + (ulong)slot, slot);
        player.ItemOnlySlot = Give(player, player.localItemHolder, id + 4, 4);
        ((BeltBagItem)player.ItemSlots[3]).objectsInBag.Add(Give(null, player.ItemSlots[3].transform, id + 5, 5));
        // For the kit this is 1 + 0.08 + 0.05 + 0.02 + 0.04 + 0.01 = 1.20. The key is not counted.
        player.carryWeight = 1f + player.ItemSlots.Append(player.ItemOnlySlot).Sum(item => item.itemProperties.weight - 1f);
        // The shovel starts in hand and everything else is pocketed.
        Hold(player, 0);
        return player;
    }

    private static Transform Part(GameObject body, Vector3 offset)
    {
        var part = new GameObject(body.name + " part").transform;
        // The position is set in world space before parenting, and the part keeps it once it is a
        // child of the body.
        part.position = body.transform.position + offset;
        part.SetParent(body.transform);
        return part;
    }

    private static GrabbableObject Give(PlayerControllerB owner, Transform holder, ulong id, int kind)
    {
        var body = new GameObject(Kit[kind].Name);
        body.AddComponent<NetworkObject>().Spawn(id);
        GrabbableObject item = kind switch { 1 or 2 => body.AddComponent<FlashlightItem>(), 3 => body.AddComponent<BeltBagItem>(), _ => body.AddComponent<GrabbableObject>() };
        if (item is FlashlightItem light)
        {
            // The Pro-flashlight (kind 1) gets type 0 and the plain Flashlight (kind 2) gets type
            // 1.
            light.flashlightTypeID = kind == 1 ? 0 : 1;
            light.flashlightBulb = body.AddComponent<Light>();
            light.flashlightBulbGlow = body.AddComponent<Light>();
        }
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = Kit[kind].Name;
        item.itemProperties.weight = Kit[kind].Weight;
        // Owned items start both held and pocketed. Hold then unpockets the one in hand.
        item.isHeld = item.isPocketed = owner != null;
        item.playerHeldBy = owner;
        body.transform.position = holder.position;
        body.transform.SetParent(holder);
        return item;
    }

    private void Control(ulong id, bool controlled)
    {
        // Ids of 2 or more are ignored, so a third process changes no player.
        if (id < (ulong)Players.Length) Players[id].isPlayerControlled = controlled;
    }

    private static void Move(PlayerControllerB player, string place)
    {
        // Any name other than outside counts as the ship room and elevator. Outside sets
        // isInsideFactory, so Status reports that player as in the facility.
        player.TeleportPlayer(Places[place]);
        player.isInHangarShipRoom = player.isInElevator = place != "outside";
        player.isInsideFactory = place == "outside";
    }

    private static void Hold(PlayerControllerB player, int slot)
    {
        // Slot 50 selects the only-slot. Any other value outside 0 to 3 throws
        // IndexOutOfRangeException, which Command reports. A slot emptied by a drop gives null,
        // and the player then holds nothing.
        var item = slot == 50 ? player.ItemOnlySlot : player.ItemSlots[slot];
        // Every item is pocketed first, so at most one item is ever out of the pocket.
        foreach (var other in player.ItemSlots.Append(player.ItemOnlySlot)) if (other != null) other.isPocketed = true;
        if (item != null) item.isPocketed = false;
        player.currentItemSlot = slot;
        player.currentlyHeldObjectServer = item;
        player.isHoldingObject = item != null;
    }

    /// <summary>Applies one line: a command when it starts with '/', else typing at the terminal.</summary>
    public void Command(string line)
    {
        // With a blank line, words is empty. That is harmless, because such a line does not start
        // with '/' and goes to the terminal.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            // The check looks at the untrimmed line, so " /wait" with a leading space is typed at
            // the terminal rather than run as a command.
            if (!line.StartsWith('/'))
            {
                Terminal.Type(line);
                shown = null;
                Show();
                return;
            }
            // A missing or non-numeric index, or one other than 0 or 1, throws. The catch below
            // prints that error.
            PlayerControllerB Named() => Players[int.Parse(words[1])];
            switch (words[0])
            {
                // Parsing with the invariant culture means "0.5" means half a second on every
                // machine.
                case "/wait": Play(double.Parse(words[1], CultureInfo.InvariantCulture)); break;
                case "/move": Move(Named(), words[2]); break;
                case "/hold": Hold(Named(), int.Parse(words[2])); break;
                case "/radar": Round.mapScreen.targetedPlayer = Named(); break;
                // Any word except inverse presses the regular teleporter.
                case "/press": (words[1] == "inverse" ? Inverse : Regular).PressTeleportButtonServerRpc(); break;
                case "/orbit": Round.shipHasLanded = false; Round.inShipPhase = true; break;
                case "/land": Round.shipHasLanded = true; Round.inShipPhase = false; break;
                case "/kill": Named().isPlayerDead = true; break;
                case "/save": GameNetworkManager.Instance.SaveGameValues(); break;
                case "/reset": GameNetworkManager.Instance.ResetSavedGameValues(); break;
                case "/config":
                    foreach (var item in LethalConfigManager.Items)
                        Console.WriteLine($"{item.GetType().Name}: {item.Entry.Section} / {item.Entry.Key} = {item.Entry.BoxedValue}{(item.RequiresRestart ? " (needs a restart)" : "")}");
                    break;
                // The last item with a matching key wins, compared without regard to case. No
                // match makes Last throw InvalidOperationException, and text the entry cannot
                // convert throws as well; both are printed.
                case "/set": LethalConfigManager.Items.Last(item => item.Entry.Key.Equals(words[1], StringComparison.OrdinalIgnoreCase)).Entry.BoxedValue = words[2]; break;
                case "/status": Status(); break;
                case "/quit": Dispose(); break;
                default: Console.WriteLine("Unknown command " + words[0]); break;
            }
        }
        catch (Exception error)
        {
            // Errors thrown during the frames that /wait plays also land here, so one failing
            // command never ends the session.
            Console.WriteLine($"Cannot do '{line}': {error.Message}");
        }
    }

    private void Status()
    {
        static string Name(GrabbableObject item) => item == null ? "-" : item.itemProperties.itemName;
        foreach (var player in Players)
        {
            string place = player.isInHangarShipRoom ? "in the ship" : player.isInsideFactory ? "in the facility" : "outside";
            string state = player.isPlayerDead ? "dead" : player.isPlayerControlled ? "playing" : "not connected";
            Console.WriteLine($"{player.playerUsername} (player {player.actualClientId}, {state}) {place} at {player.transform.position}, holding {(player.isHoldingObject ? Name(player.currentlyHeldObjectServer) : "nothing")}, slots [{string.Join(", ", player.ItemSlots.Select(Name))} | {Name(player.ItemOnlySlot)}], weight {player.carryWeight:0.00}");
        }
        // Only items with no parent count as on the floor. A dropped item is unparented, but the
        // key stays under the belt bag.
        foreach (var item in Object.FindObjectsOfType<GrabbableObject>().Where(item => item.transform.parent == null))
            Console.WriteLine($"On the floor: {Name(item)} at {item.transform.position}");
        Console.WriteLine($"Credits ${Terminal.groupCredits}; teleporter cooldown {TeleporterPatches.Cooldown(Regular):0.0} s, inverse {TeleporterPatches.Cooldown(Inverse):0.0} s");
        var effects = Object.FindObjectsOfType<GameObject>().Where(body => body.name.StartsWith(Plugin.Name, StringComparison.Ordinal)).Select(body => body.name);
        Console.WriteLine("Effects: " + (effects.Any() ? string.Join(", ", effects) : "none"));
    }

    /// <summary>Plays frames, about 30 a second, for the given seconds (at least one frame).</summary>
    public void Play(double seconds)
    {
        // The end time is fixed once before the loop. The do loop still plays a single frame for
        // zero or negative seconds, which Dispose relies on.
        double until = Time.realtimeSinceStartupAsDouble + seconds;
        do
        {
            Engine.Frame();
            Show();
            Thread.Sleep(33);
        }
        while (Time.realtimeSinceStartupAsDouble < until);
    }

    private void Show()
    {
        // Printing happens only when the text differs from the last print, so idle frames stay
        // quiet.
        if (Terminal == null || Terminal.screenText.text == shown) return;
        shown = Terminal.screenText.text;
        Console.WriteLine("--- terminal ---\n" + shown.TrimEnd() + "\n----------------");
    }

    /// <summary>Leaves the lobby, lets the plug-in see it, destroys the plug-in and then the scene.</summary>
    public void Dispose()
    {
        // The guard means a second Dispose, after /quit for example, does nothing.
        if (Quit) return;
        Quit = true;
        Network.Shutdown();
        Play(0);
        Object.Destroy(Plugin.gameObject);
        foreach (var body in Object.FindObjectsOfType<GameObject>()) Object.Destroy(body);
    }
}
