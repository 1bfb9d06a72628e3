/*
 * Each test starts a host game on a free loopback port, drives it frame by frame with Play and
 * Until, and types terminal lines with Command. It then checks the terminal screen, group credits,
 * values in the ES3 save file and Harmony's patch list. Some tests add a second machine: either an
 * in-process NetworkManager client that writes the plug-in's named messages itself, or a separate
 * dotnet process that runs this assembly as a client. Commands that need the host's upgrade
 * settings only run after OverdriveRuntime.HasState turns true. Tests also set static Plugin
 * config entries and share the one save file on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Example;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using TeleporterOverdrive;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>One test a job, with the plug-in loaded as the game loads it into the example's scene.</summary>
public class Jobs
{
    /// <summary>
    /// Save is the ES3 file every Game here reads and writes. Owned is the key holding relay
    /// ownership in that file, as Job6 and Job11 read it back.
    /// </summary>
    private const string Save = "LCSaveFile1", Owned = "TeleporterOverdrive.InverseFlashlightRelay.v1";
    private const string Request = "TeleporterOverdrive.Request.v1";

    /// <summary>
    /// Binding to port 0 lets the operating system choose an unused loopback port. The port is read
    /// back and the listener stopped, so Game or the client can bind it next.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Deleting the save first means each host starts without credits or ownership left by an
    /// earlier test. The port is handed out so a client can connect to this host.
    /// </summary>
    private static Game Host(out int port)
    {
        File.Delete(Save);
        return new Game("host", port = FreePort());
    }

    private static void Until(Game game, Func<bool> condition, double seconds = 10)
    {
        // At least one frame, so the plug-in sees the scene before the condition is read.
        double end = Time.realtimeSinceStartupAsDouble + seconds;
        do
        {
            // The deadline is checked before every frame, so a condition that never comes true
            // fails the test, with the terminal's text in the message, instead of hanging. The
            // default is 10 seconds of real Stopwatch time, not game time.
            Assert.True(Time.realtimeSinceStartupAsDouble < end, "Timed out; the terminal shows:\n" + Screen(game));
            game.Play(0);
        }
        while (!condition());
    }

    private static string Screen(Game game) => game.Terminal.screenText.text;
    /// <summary>
    /// The regular slots come first and the item-only slot is appended last, with null for an empty
    /// slot. So a five-slot result such as [null, null, "Flashlight", null, null] has its final
    /// entry for the item-only slot.
    /// </summary>
    private static string[] Names(PlayerControllerB player) => [.. player.ItemSlots.Append(player.ItemOnlySlot).Select(item => item?.itemProperties.itemName)];

    /// <summary>A second machine in this process that speaks the plug-in's protocol.</summary>
    private static NetworkManager Client(int port, bool hello)
    {
        // The client is a second NetworkManager in this same process, connected to the host's
        // port. With hello false it stays connected without announcing itself, which Job10 relies
        // on.
        var client = new GameObject("Client").AddComponent<NetworkManager>();
        client.StartClient(port);
        if (hello) Hello(client);
        return client;
    }

    /// <summary>
    /// Sends the byte 0 followed by the int 1 on the Request channel. In Job10, state.Ready only
    /// turns true after this has been sent.
    /// </summary>
    private static void Hello(NetworkManager client) => Send(client, writer => { writer.WriteValueSafe((byte)0); writer.WriteValueSafe(1); });

    /// <summary>
    /// The writer starts at 32 bytes and the using block frees it once the message is sent to
    /// ServerClientId. The longest message here fits: 1 + 4 + 1 + 4 + 8 = 18 bytes.
    /// </summary>
    private static void Send(NetworkManager client, Action<FastBufferWriter> write)
    {
        using var writer = new FastBufferWriter(32, Allocator.Temp);
        write(writer);
        client.CustomMessagingManager.SendNamedMessage(Request, NetworkManager.ServerClientId, writer);
    }

    [Fact]
    public void Job1_LoadPatchesTheGameUnlessTheInventoryApiIsUnsupported()
    {
        using (var game = Host(out _))
        {
            var patched = Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name + "." + method.Name).ToList();
            Assert.Contains("ShipTeleporter.TeleportPlayerOutWithInverseTeleporter", patched);
            Assert.Contains("Terminal.ParsePlayerSentence", patched);
            Assert.Contains("GameNetworkManager.SaveGameValues", patched);
            Assert.NotNull(game.Plugin.GetComponent<OverdriveRuntime>());
        }
        // This is a ref to InventoryTransit's private static DropOne field, so assigning drop
        // rewrites the field that the plug-in inspects on load.
        ref MethodInfo drop = ref AccessTools.StaticFieldRefAccess<MethodInfo>(typeof(InventoryTransit), "DropOne");
        var supported = drop;
        drop = typeof(PlayerControllerB).GetMethod(nameof(PlayerControllerB.TeleportPlayer));
        var loader = new GameObject("BepInEx plug-ins");
        try
        {
            // Plugin's Awake runs through MethodInfo.Invoke inside AddComponent, so its
            // NotSupportedException arrives wrapped as the inner exception.
            var error = Assert.Throws<TargetInvocationException>(() => loader.AddComponent<Plugin>());
            Assert.IsType<NotSupportedException>(error.InnerException);
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
            Assert.Null(Object.FindObjectOfType<OverdriveRuntime>());
        }
        finally
        {
            // Restoring the field and destroying the loader in finally keeps the broken method out
            // of the tests that follow, even when an assertion above fails.
            drop = supported;
            Object.Destroy(loader);
        }
    }

    [Fact]
    public void Job2_ConfigMenuSetsTheHostPriceWithoutRestart()
    {
        // LethalConfigManager.Items keeps entries from earlier loads in this process. Counting
        // first and skipping that many isolates the ten entries added by this host.
        int before = LethalConfigManager.Items.Count;
        using var game = Host(out _);
        var menu = LethalConfigManager.Items.Skip(before).ToList();
        Assert.Equal(5, menu.Count(item => item is not BoolCheckBoxConfigItem));
        Assert.Equal(5, menu.Count(item => item is BoolCheckBoxConfigItem));
        Assert.DoesNotContain(menu, item => item.RequiresRestart);
        Until(game, () => OverdriveRuntime.HasState);
        // The price is set as a string through BoxedValue, like the menu does. One frame of play
        // follows so the new cost shows in the quote without a restart.
        menu.Single(item => item.Entry.Key == "InverseFlashlightUpgradeCost").Entry.BoxedValue = "700";
        game.Play(0);
        game.Command("flashlight relay");
        Assert.Contains("Permanent for this save: $700", Screen(game));
    }

    [Fact]
    public void Job3_StorePageAloneListsTheUpgrades()
    {
        // The upgrade section appears after the game's own store entries, such as Shovel, and must
        // not leak onto the moons page.
        using var game = Host(out _);
        Until(game, () => OverdriveRuntime.HasState);
        game.Command("store");
        Assert.Contains("* Shovel", Screen(game));
        Assert.Contains("TELEPORTER OVERDRIVE\n* Inverse Flashlight Relay // $650 permanent upgrade", Screen(game));
        Assert.Contains("* Priority Extraction // $500 per use", Screen(game));
        game.Command("moons");
        Assert.DoesNotContain("TELEPORTER OVERDRIVE", Screen(game));
    }

    [Fact]
    public void Job4_HelpPageShowsBothUpgradesWithPrices()
    {
        using var game = Host(out _);
        Until(game, () => OverdriveRuntime.HasState);
        // Extra spaces and mixed case in the typed command still reach the help page.
        game.Command("  Teleporter   UPGRADES ");
        Assert.Contains("FLASHLIGHT RELAY: $650 once per save", Screen(game));
        Assert.Contains("PRIORITY EXTRACT: $500 each time", Screen(game));
    }

    [Fact]
    public void Job5_QuoteWaitsForTheHostAndDenySpendsNothing()
    {
        // Before HasState the quote only says it is waiting. A second attempt, once the state has
        // arrived, shows the target, the price and the charge time.
        using var game = Host(out _);
        game.Command("priority extract");
        Assert.Contains("Waiting for the host's upgrade settings.", Screen(game));
        Until(game, () => OverdriveRuntime.HasState);
        game.Command("priority extract");
        Assert.Contains("Target: Host\nOne extraction: $500\nCharge: 6.0 seconds", Screen(game));
        game.Command("deny");
        Assert.Contains("Order cancelled. No credits spent.", Screen(game));
        // Half a second of play before the credits are read, so the check also covers anything
        // that happens after the deny; credits stay at the starting 1500.
        game.Play(0.5);
        Assert.Equal(1500, game.Terminal.groupCredits);
        // Off the quote page, DENY is the game's word again.
        game.Command("deny");
        Assert.Contains("There was no action supplied with the word.", Screen(game));
    }

    [Fact]
    public void Job6_RelayPurchaseSavesChargesAndIsRefusedTwice()
    {
        // Credits go from 1500 to 850 after the $650 relay. Both the ownership flag and
        // GroupCredits are written to the save file.
        using var game = Host(out _);
        Until(game, () => OverdriveRuntime.HasState);
        game.Command("flashlight relay");
        game.Command("confirm");
        Until(game, () => Screen(game).Contains("INVERSE FLASHLIGHT RELAY INSTALLED"));
        Assert.Equal(850, game.Terminal.groupCredits);
        Assert.True(ES3.Load(Owned, Save, false));
        Assert.Equal(850, ES3.Load("GroupCredits", Save, 0));
        game.Command("store");
        Assert.Contains("Inverse Flashlight Relay // INSTALLED", Screen(game));

        // Refused; the answer comes as a tip because the terminal shows another page by then.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            game.Play(0.5);
            game.Command("flashlight relay");
            game.Command("confirm");
            game.Command("store");
            game.Play(0);
        }
        finally { Console.SetOut(console); }
        Assert.Contains("[tip] Teleporter Overdrive: The Inverse Flashlight Relay is already installed", output.ToString());
        // The refused second purchase leaves credits at 850.
        Assert.Equal(850, game.Terminal.groupCredits);
    }

    [Fact]
    public void Job7_InverseTeleportKeepsOneFlashlightOnlyWithTheRelay()
    {
        using var game = Host(out _);
        // Ownership is written to the save before the runtime reads its state, so the relay loads
        // as already owned.
        ES3.Save(Owned, true, Save);
        Until(game, () => OverdriveRuntime.HasState);
        // A zero cooldown lets the inverse teleporter fire twice in a row within one test.
        game.Inverse.cooldownAmount = 0f;

        // With the relay off, player 1 arrives inside with every slot empty.
        Plugin.RelayEnabled.Value = false;
        game.Play(0);
        game.Players[1].isPlayerControlled = true;
        game.Command("/move 1 pad");
        game.Command("/press inverse");
        Assert.True(game.Players[1].isInsideFactory);
        Assert.All(Names(game.Players[1]), Assert.Null);

        // With the relay on, player 0 holding slot 2 keeps only that item and still holds it. The
        // dropped shovel lies at the teleporter's output position with no holder.
        Plugin.RelayEnabled.Value = true;
        game.Play(0);
        var player = game.Players[0];
        var shovel = player.ItemSlots[0];
        game.Command("/move 0 pad");
        game.Command("/hold 0 2");
        game.Command("/press inverse");
        Assert.True(player.isInsideFactory);
        Assert.Equal([null, null, "Flashlight", null, null], Names(player));
        Assert.Same(player.ItemSlots[2], player.currentlyHeldObjectServer);
        Assert.Null(shovel.playerHeldBy);
        Assert.Equal(game.Inverse.teleportOutPosition.position, shovel.transform.position);
    }

    [Fact]
    public async Task Job8_PriorityExtractionBringsTheClientsPlayerAboardWithTheHeldItem()
    {
        // The charge is shortened to 3 seconds so the order finishes inside the 15-second wait
        // below.
        using var game = Host(out int port);
        Plugin.ChargeSeconds.Value = 3f;
        using var client = Process.Start(new ProcessStartInfo("dotnet", [typeof(Game).Assembly.Location, "client", port.ToString()])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        });
        // Output is read from the start, in the background, so the child process never blocks on a
        // full pipe. The task completes only once the process closes its output.
        var output = client.StandardOutput.ReadToEndAsync();
        // The limit is raised to 20 seconds because a separate dotnet process has to start and
        // connect first.
        Until(game, () => OverdriveRuntime.CrewReady && game.Players[1].isPlayerControlled, 20);
        game.Command("/radar 1");
        game.Command("priority extract");
        game.Command("confirm");
        Until(game, () => Screen(game).Contains("EXTRACTION COMPLETE"), 15);

        var target = game.Players[1];
        Assert.True(target.isInHangarShipRoom);
        Assert.Equal(game.Regular.teleporterPosition.position, target.transform.position);
        Assert.Equal(["Shovel", null, null, null, null], Names(target));
        Assert.True(TeleporterPatches.Cooldown(game.Regular) > 40f);
        // Credits are 1500 minus the $500 extraction.
        Assert.Equal(1000, game.Terminal.groupCredits);
        client.StandardInput.WriteLine("/status");
        // /status makes the client print its view of player 1. Closing its input ends the client's
        // command stream before its output is awaited.
        client.StandardInput.Close();
        string seen = await output.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Contains("[tip] EXTRACTION COMPLETE", seen);
        Assert.Contains("Crewmate (player 1, playing) in the ship at (-3.0, 0.0, 2.0), holding Shovel, slots [Shovel, -, -, - | -]", seen);
    }

    [Fact]
    public void Job9_TargetLeavingRefundsOnceAndAResetKeepsThePayment()
    {
        using var game = Host(out int port);
        // A 15-second charge keeps the order pending while the client shuts down.
        Plugin.ChargeSeconds.Value = 15f;
        var client = Client(port, hello: true);
        Until(game, () => OverdriveRuntime.CrewReady && game.Players[1].isPlayerControlled);
        game.Command("/radar 1");
        game.Command("priority extract");
        game.Command("confirm");
        game.Play(0);
        Assert.Contains("PRIORITY EXTRACTION AUTHORIZED", Screen(game));
        Assert.Equal(1000, game.Terminal.groupCredits);
        client.Shutdown();
        // The refund restores credits to 1500, and Play(0.5) shows that it is not paid twice.
        Until(game, () => Screen(game).Contains("The target disconnected.\nRefunded $500."));
        game.Play(0.5);
        Assert.Equal(1500, game.Terminal.groupCredits);

        // Player 1 is marked as controlled again directly so a second order can be placed without
        // a client.
        game.Players[1].isPlayerControlled = true;
        game.Command("priority extract");
        game.Command("confirm");
        game.Play(0);
        Assert.Equal(1000, game.Terminal.groupCredits);
        game.Command("/reset");
        game.Play(0);
        Assert.Contains("The company reset this ship.\nOrder cancelled.", Screen(game));
        // A reset cancels this order but keeps the payment, so credits stay at 1000.
        Assert.Equal(1000, game.Terminal.groupCredits);
    }

    [Fact]
    public void Job10_ClientsSayHelloGetTheStateAndGetAnswers()
    {
        using var game = Host(out int port);
        ulong left = 0;
        game.Network.OnClientDisconnectCallback += id => left = id;
        var client = Client(port, hello: false);
        (int Version, bool Ready, int Price) state = default;
        string reply = null;
        // The handler reads the state fields in the order the host writes them: a version int,
        // three bools it skips, then the ready bool and the price int.
        client.CustomMessagingManager.RegisterNamedMessageHandler("TeleporterOverdrive.State.v1", (sender, reader) =>
        {
            reader.ReadValueSafe(out int version);
            for (int i = 0; i < 3; i++) reader.ReadValueSafe(out bool _);
            reader.ReadValueSafe(out bool ready);
            reader.ReadValueSafe(out int price);
            state = (version, ready, price);
        });
        client.CustomMessagingManager.RegisterNamedMessageHandler("TeleporterOverdrive.Reply.v1", (sender, reader) => reader.ReadValueSafe(out reply));

        // Connected without the plug-in: nothing goes ahead for anyone.
        Until(game, () => state.Version == 1);
        Assert.False(state.Ready);
        game.Command("flashlight relay");
        game.Command("confirm");
        Until(game, () => Screen(game).Contains("Waiting for compatible Teleporter Overdrive installations on every player."));

        Hello(client);
        Until(game, () => state.Ready);
        Assert.Equal((1, true, 650), state);
        // This message is built by hand, and the host answers it on the reply channel with a
        // refusal.
        Send(client, writer => { writer.WriteValueSafe((byte)1); writer.WriteValueSafe(1); writer.WriteValueSafe((byte)1); writer.WriteValueSafe(650); writer.WriteValueSafe(ulong.MaxValue); });
        Until(game, () => reply != null);
        Assert.Equal("A living crew member must use the ship terminal.", reply);

        client.Shutdown();
        // Shutting down this client raises the host's disconnect callback with id 1, and player 1
        // is then no longer player-controlled.
        Until(game, () => left == 1);
        Assert.False(game.Players[1].isPlayerControlled);
    }

    [Fact]
    public void Job11_OwnershipOutlivesARestartButNotAResetOrAChallenge()
    {
        using (var game = Host(out _))
        {
            Until(game, () => OverdriveRuntime.HasState);
            game.Command("flashlight relay");
            game.Command("confirm");
            Until(game, () => OverdriveRuntime.RelayOwned);
            // Deleting the file before /save shows that the save command alone writes the
            // ownership flag back.
            File.Delete(Save);
            game.Command("/save");
            Assert.True(ES3.Load(Owned, Save, false));
        }
        // This new Game is created without Host, so the save from the block above survives, yet a
        // challenge file still starts without the relay.
        using (var challenge = new Game("host", FreePort()))
        {
            challenge.Round.isChallengeFile = true;
            Until(challenge, () => OverdriveRuntime.HasState);
            Assert.False(OverdriveRuntime.RelayOwned);
        }
        using (var game = new Game("host", FreePort()))
        {
            // The third game loads the saved 850 credits along with ownership.
            Assert.Equal(850, game.Terminal.groupCredits);
            Until(game, () => OverdriveRuntime.HasState);
            Assert.True(OverdriveRuntime.RelayOwned);
            game.Command("/reset");
            Assert.False(OverdriveRuntime.RelayOwned);
            // The default here is true, so reading false proves that the reset stored false under
            // the key rather than leaving it missing.
            Assert.False(ES3.Load(Owned, Save, true));
        }
    }

    [Fact]
    public void Job12_EffectsFollowTheirLocalSettings()
    {
        using var game = Host(out _);
        // The volume setting is copied onto every AudioSource that the effects create.
        Plugin.EffectsVolume.Value = .4f;
        TransitEffects.Priority(1, game.Players[1], game.Regular, 0, 6);
        var sounds = Object.FindObjectsOfType<AudioSource>();
        Assert.Equal(2, sounds.Length);
        // Each priority effect makes two playing sounds of 144000 samples each, plus six line
        // renderers.
        Assert.All(sounds, sound => Assert.True(sound.isPlaying && sound.clip.samples == 144000 && sound.volume == .4f));
        Assert.Equal(6, Object.FindObjectsOfType<LineRenderer>().Length);

        // With sound and visuals both off, transit fields are still made, but with no AudioSource
        // or LineRenderer.
        Plugin.SoundEnabled.Value = Plugin.VisualsEnabled.Value = false;
        TransitEffects.Priority(2, game.Players[1], game.Regular, 0, 6);
        Assert.Equal(2, Object.FindObjectsOfType<TransitField>().Length);
        Assert.Empty(Object.FindObjectsOfType<AudioSource>());
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());

        Plugin.SoundEnabled.Value = Plugin.VisualsEnabled.Value = true;
        TransitEffects.Arrive(game.Players[1], game.Regular);
        var arrival = Object.FindObjectOfType<TransitField>();
        Assert.Equal(43200, arrival.GetComponent<AudioSource>().clip.samples);
        Assert.NotNull(arrival.GetComponent<Light>());
        // Two seconds of play are enough for the arrival field to remove itself.
        game.Play(2);
        Assert.Null(Object.FindObjectOfType<TransitField>());
    }

    [Fact]
    public void Job13_LeavingClearsTheSessionAndUnloadingRefundsAndUnpatches()
    {
        using var game = Host(out int port);
        Until(game, () => OverdriveRuntime.HasState);
        // Shutting down the network and playing one frame clears the runtime's session state.
        game.Network.Shutdown();
        game.Play(0);
        Assert.False(OverdriveRuntime.HasState);

        game.Network.StartHost(port);
        // A 15-second charge keeps this order pending when the plug-in is unloaded.
        Plugin.ChargeSeconds.Value = 15f;
        Until(game, () => OverdriveRuntime.HasState);
        game.Players[1].isPlayerControlled = true;
        game.Command("/radar 1");
        game.Command("priority extract");
        game.Command("confirm");
        game.Play(0);
        Assert.Equal(1000, game.Terminal.groupCredits);
        // Destroying the plug-in's object refunds the pending $500 at once, taking credits back to
        // 1500, and removes every patch under the plug-in's id.
        Object.Destroy(game.Plugin.gameObject);
        Assert.Equal(1500, game.Terminal.groupCredits);
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
    }
}
