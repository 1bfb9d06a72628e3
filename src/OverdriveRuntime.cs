/*
 * Runs two host-decided teleporter purchases over Netcode named messages: a permanent
 * inverse-teleporter relay stored in the save file, and a paid one-shot extraction that pulls a
 * player back to the ship keeping only the item they hold. Each frame, Update binds four message
 * handlers to the current NetworkManager and resets everything when the round object changes. On
 * the host it then loads ownership, applies config and broadcasts a state snapshot every second;
 * clients instead send a protocol hello. Orders go from Request to the host's Order. An extraction
 * ticket then asks the target's machine for its held item and drop pose (PrepareLocal), the host
 * checks that answer again in Commit, and the result is broadcast so Execute runs on the host and
 * each client. On clients, the static fields hold the host's values, and ResetSession clears them.
 */
using BepInEx;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace TeleporterOverdrive;

// Owns network state for one lobby.
public sealed class OverdriveRuntime : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the most recently created runtime is the one other code reaches through it.
    /// </summary>
    internal static OverdriveRuntime Instance;

    /// <summary>
    /// On clients each host snapshot overwrites these; on the host HasState turns true only once
    /// ownership is loaded, and CrewReady is recomputed every frame and before each order.
    /// </summary>
    internal static bool HasState, RelayOwned, RelayAllowed = true, ExtractionAllowed = true, CrewReady;
    /// <summary>
    /// Defaults until ReadHostConfig or a host snapshot replaces them.
    /// </summary>
    internal static int RelayPrice = 650, ExtractPrice = 500;
    internal static float ChargeTime = 6f, CooldownTime = 45f;
    /// <summary>
    /// The relay works only once host state has arrived, the upgrade is owned, the host allows it
    /// and every connected client runs a matching protocol.
    /// </summary>
    internal static bool RelayActive => HasState && RelayOwned && RelayAllowed && CrewReady;
    /// <summary>
    /// The host knows from its own ticket; clients rely on remoteBusy, which snapshots and the
    /// cancel and execute events set.
    /// </summary>
    internal bool Busy => network != null && network.IsServer ? ticket != null : remoteBusy;

    /// <summary>
    /// Client ids that sent a hello with a matching protocol; AllClientsReady needs every connected
    /// id in here, including the host's own, which is added at session start.
    /// </summary>
    HashSet<ulong> compatible = [];
    NetworkManager network;
    StartOfRound session;
    Terminal terminal;
    ShipTeleporter extractionPad;
    ExtractionTicket ticket;
    /// <summary>
    /// Highest request id seen per sender; Order drops any id not above it, so replayed or
    /// out-of-order duplicates are ignored.
    /// </summary>
    Dictionary<ulong, int> requestIds = [];
    /// <summary>
    /// Time of each sender's last accepted order, used for the 0.4 second rate limit.
    /// </summary>
    Dictionary<ulong, double> lastOrder = [];
    /// <summary>
    /// Refreshed once per second by Update instead of being searched on every lookup.
    /// </summary>
    ShipTeleporter[] teleporters = [];
    bool listening, initialized, remoteBusy;
    float sessionSince, nextHello, nextBroadcast, nextDiscovery;
    /// <summary>
    /// requestId numbers this machine's outgoing orders, sequence numbers the host's extraction
    /// tickets, and lastCommit is the highest extraction id Execute has run here, with -1 meaning
    /// none.
    /// </summary>
    int requestId, sequence, lastCommit = -1;

    /// <summary>
    /// Channel names must be identical on host and clients; Bind registers one handler under each.
    /// </summary>
    const string RequestName = "TeleporterOverdrive.Request.v1";
    const string StateName = "TeleporterOverdrive.State.v1";
    const string EventName = "TeleporterOverdrive.Event.v1";
    const string ReplyName = "TeleporterOverdrive.Reply.v1";
    /// <summary>
    /// Key under which both the relay purchase and SaveOwnership store ownership in the save file.
    /// </summary>
    const string SaveKey = "TeleporterOverdrive.InverseFlashlightRelay.v1";
    /// <summary>
    /// Uses server time once networked, so start times set on the host and elapsed times computed
    /// on clients share one clock.
    /// </summary>
    double Now => network == null ? Time.realtimeSinceStartupAsDouble : network.ServerTime.Time;

    void Awake() => Instance = this;

    /// <summary>
    /// Order each frame: flush terminal output, follow the NetworkManager, follow the round object,
    /// refresh lookups, then do the host duties or send the client hello.
    /// </summary>
    void Update()
    {
        // Runs even while offline, so queued terminal output still appears.
        TerminalCommands.Flush();
        var current = NetworkManager.Singleton;
        if (current == null || !current.IsListening)
        {
            // Tears down only once after the connection ends; later offline frames just return.
            if (listening)
            {
                Unbind();
                ResetSession();
            }

            listening = false;
            return;
        }

        // A new NetworkManager instance gets all four handlers moved onto it.
        if (network != current || !listening) Bind(current);
        listening = true;
        if (StartOfRound.Instance == null) return;
        // A new round object means a new lobby or scene, so every per-session value is cleared
        // first.
        if (session != StartOfRound.Instance)
        {
            ResetSession();
            session = StartOfRound.Instance;
            sessionSince = Time.realtimeSinceStartup;
            // The host's own client id counts as compatible without sending a hello.
            compatible.Add(current.LocalClientId);
        }

        if (terminal == null) terminal = FindObjectOfType<Terminal>();
        if (Time.realtimeSinceStartup >= nextDiscovery)
        {
            nextDiscovery = Time.realtimeSinceStartup + 1f;
            teleporters = FindObjectsOfType<ShipTeleporter>();
        }

        if (current.IsServer)
        {
            // Waits until the round has existed for 2 seconds and the terminal and clock exist
            // before reading the save, and does so once per session.
            if (!initialized && terminal != null && TimeOfDay.Instance != null && Time.realtimeSinceStartup - sessionSince > 2f)
            {
                initialized = true;
                LoadOwnership();
                HasState = true;
            }

            if (!initialized) return;
            // Config is reapplied every frame, so edits take effect at once and reach clients with
            // the next snapshot.
            ReadHostConfig();
            // One connected client without a matching hello makes this false, which blocks orders
            // and makes UpdateExtraction cancel a running ticket.
            CrewReady = AllClientsReady();
            UpdateExtraction();
            // The full snapshot goes out once per second, which also brings clients up to date if
            // they missed an event.
            if (Time.realtimeSinceStartup >= nextBroadcast)
            {
                nextBroadcast = Time.realtimeSinceStartup + 1f;
                SendState();
            }
        }
        else if (Time.realtimeSinceStartup >= nextHello)
        {
            // Sends a hello every second until the first snapshot arrives, then every 4 seconds;
            // it keeps repeating because a host session reset clears the host's compatible set.
            nextHello = Time.realtimeSinceStartup + (HasState ? 4f : 1f);
            // Hello layout is kind byte 0 then the protocol int, 5 bytes in an 8 byte buffer.
            using var writer = new FastBufferWriter(8, Allocator.Temp);
            const byte kind = 0;
            writer.WriteValueSafe(kind);
            writer.WriteValueSafe(Rules.Protocol);
            current.CustomMessagingManager.SendNamedMessage(RequestName, NetworkManager.ServerClientId, writer);
        }
    }

    /// <summary>
    /// Host only; passes costs through Rules.Cost, and passes charge time with 6, 3 and 15 and
    /// cooldown with 45, 10 and 300 to Rules.Seconds.
    /// </summary>
    void ReadHostConfig()
    {
        RelayPrice = Rules.Cost(Plugin.RelayCost.Value);
        ExtractPrice = Rules.Cost(Plugin.ExtractionCost.Value);
        RelayAllowed = Plugin.RelayEnabled.Value;
        ExtractionAllowed = Plugin.ExtractionEnabled.Value;
        ChargeTime = Rules.Seconds(Plugin.ChargeSeconds.Value, 6f, 3f, 15f);
        CooldownTime = Rules.Seconds(Plugin.CooldownSeconds.Value, 45f, 10f, 300f);
    }

    /// <summary>
    /// True only on the host, and only when every connected client id has passed the protocol
    /// hello; a single mismatched or silent client makes it false.
    /// </summary>
    bool AllClientsReady()
    {
        if (network == null || !network.IsServer) return false;
        foreach (var id in network.ConnectedClientsIds) if (!compatible.Contains(id)) return false;
        return true;
    }

    /// <summary>
    /// Unbinds first, so the previous manager loses its handlers and disconnect callback before
    /// this one gets them.
    /// </summary>
    void Bind(NetworkManager value)
    {
        Unbind();
        network = value;
        value.CustomMessagingManager.RegisterNamedMessageHandler(RequestName, ReceiveRequest);
        value.CustomMessagingManager.RegisterNamedMessageHandler(StateName, ReceiveState);
        value.CustomMessagingManager.RegisterNamedMessageHandler(EventName, ReceiveEvent);
        value.CustomMessagingManager.RegisterNamedMessageHandler(ReplyName, ReceiveReply);
        value.OnClientDisconnectCallback += Disconnected;
    }

    void Unbind()
    {
        if (network == null) return;
        network.OnClientDisconnectCallback -= Disconnected;
        // Unregistering is skipped when the messaging manager is already gone.
        if (network.CustomMessagingManager != null)
            foreach (var name in new[] { RequestName, StateName, EventName, ReplyName })
                network.CustomMessagingManager.UnregisterNamedMessageHandler(name);
    }

    /// <summary>
    /// Also clears the static flags, so terminal commands see the relay as unavailable until the
    /// next session loads or receives state; sequence is kept, so ticket ids keep rising.
    /// </summary>
    void ResetSession()
    {
        HasState = RelayOwned = CrewReady = initialized = remoteBusy = false;
        ticket = null;
        extractionPad = null;
        terminal = null;
        session = null;
        compatible.Clear();
        requestIds.Clear();
        lastOrder.Clear();
        nextHello = nextDiscovery = nextBroadcast = 0f;
        lastCommit = -1;
        teleporters = [];
        TransitEffects.Reset();
    }

    /// <summary>
    /// Cancel acts only on the host with a live ticket, and here it refunds the reserved credits.
    /// </summary>
    void OnDestroy()
    {
        Cancel("Session ended.", true);
        Unbind();
        TransitEffects.CancelPriority();
    }

    /// <summary>
    /// Drops per-client tracking; if the target leaves, the extraction ends with a refund, while a
    /// departed buyer leaves the ticket running and Reply then drops that buyer's messages.
    /// </summary>
    void Disconnected(ulong id)
    {
        compatible.Remove(id);
        requestIds.Remove(id);
        lastOrder.Remove(id);
        if (network != null && network.IsServer && ticket?.Target == id)
            Cancel("The target disconnected.", true);
    }

    /// <summary>
    /// Returns the first active, spawned teleporter whose inverse flag matches: the relay order
    /// checks for the inverse one, while extraction and arrival use the regular one.
    /// </summary>
    internal ShipTeleporter FindTeleporter(bool inverse)
    {
        foreach (var candidate in teleporters)
            if (candidate != null
                && candidate.isActiveAndEnabled
                && candidate.isInverseTeleporter == inverse
                && candidate.NetworkObject != null
                && candidate.NetworkObject.IsSpawned) return candidate;

        return null;
    }

    /// <summary>
    /// Matches by actualClientId and only among controlled players, so a slot with no controlling
    /// player returns null.
    /// </summary>
    internal static PlayerControllerB Player(ulong id)
    {
        if (StartOfRound.Instance == null) return null;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
            if (player != null && player.actualClientId == id && player.isPlayerControlled) return player;
        return null;
    }

    /// <summary>
    /// Extraction needs the ship landed on a moon and not leaving or changing level.
    /// </summary>
    bool Landed => session != null
        && session.shipHasLanded
        && !session.inShipPhase
        && !session.shipIsLeaving
        && !session.travellingToNewLevel
        && !session.beganLoadingNewLevel;

    /// <summary>
    /// The target must be controlled, alive, not redirected to an enemy and outside the ship and
    /// elevator.
    /// </summary>
    static bool ValidTarget(PlayerControllerB target) => target != null
        && target.isPlayerControlled
        && !target.isPlayerDead
        && target.redirectToEnemy == null
        && !target.isInHangarShipRoom
        && !target.isInElevator;

    /// <summary>
    /// The buyer must be alive, in the ship room and under 6 units from the terminal; a missing
    /// terminal fails the check.
    /// </summary>
    bool AtTerminal(PlayerControllerB buyer) => buyer != null
        && !buyer.isPlayerDead
        && buyer.isInHangarShipRoom
        && terminal != null
        && Vector3.Distance(buyer.transform.position, terminal.transform.position) < 6f;

    /// <summary>
    /// Action 1 buys the relay and 2 orders an extraction; quote is sent unchanged to the host's
    /// Rules checks.
    /// </summary>
    internal void Request(byte action, int quote, ulong target)
    {
        if (network == null || !network.IsListening || !HasState)
        {
            TerminalCommands.Report("Waiting for the host.");
            return;
        }

        // Ids rise on each machine, which is what the host's replay check in Order expects.
        int id = ++requestId;
        if (network.IsServer)
        {
            // The host skips the network and orders under its own client id.
            Order(network.LocalClientId, id, action, quote, target);
            return;
        }

        // Order layout is kind 1, id, action, quote and target, 18 bytes.
        using var writer = new FastBufferWriter(32, Allocator.Temp);
        const byte kind = 1;
        writer.WriteValueSafe(kind);
        writer.WriteValueSafe(id);
        writer.WriteValueSafe(action);
        writer.WriteValueSafe(quote);
        writer.WriteValueSafe(target);
        network.CustomMessagingManager.SendNamedMessage(RequestName, NetworkManager.ServerClientId, writer);
    }

    void ReceiveRequest(ulong sender, FastBufferReader reader)
    {
        // Only the host handles requests, only from connected clients and only up to 256 bytes; a
        // short or malformed payload throws in ReadValueSafe and is logged below.
        if (network == null || !network.IsServer || reader.Length > 256 || !network.ConnectedClients.ContainsKey(sender)) return;
        try
        {
            reader.ReadValueSafe(out byte kind);
            // Hellos are accepted from any connected client; a matching one marks the sender
            // compatible and, once the host is initialized, answers with a snapshot at once.
            if (kind == 0)
            {
                reader.ReadValueSafe(out int version);
                if (version == Rules.Protocol)
                {
                    compatible.Add(sender);
                    if (initialized) SendState(sender);
                }
                return;
            }

            // Orders and commits from clients that never sent a matching hello are dropped
            // silently.
            if (!compatible.Contains(sender)) return;
            if (kind == 1)
            {
                reader.ReadValueSafe(out int id);
                reader.ReadValueSafe(out byte action);
                reader.ReadValueSafe(out int quote);
                reader.ReadValueSafe(out ulong target);
                Order(sender, id, action, quote, target);
            }
            else if (kind == 2)
            {
                // Kind 2 is the target's answer to a prepare event, carrying its held item id and
                // drop pose for Commit.
                reader.ReadValueSafe(out int id);
                reader.ReadValueSafe(out ulong keptId);
                var pose = ReadPose(ref reader);
                Commit(sender, id, keptId, pose);
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Ignored invalid teleporter request: {exception.Message}");
        }
    }

    /// <summary>
    /// Host-side checking and fulfilment of an order; every rejection answers the sender through
    /// Reply, except the silent drops for unknown actions, replayed ids and the rate limit.
    /// </summary>
    void Order(ulong sender, int id, byte action, int quote, ulong targetId)
    {
        if (network == null || !network.IsServer || (action != 1 && action != 2)) return;
        // The id is recorded before the rate-limit check, so a request dropped for arriving too
        // soon still uses up its id.
        if (id <= 0 || requestIds.TryGetValue(sender, out int seen) && id <= seen) return;
        requestIds[sender] = id;
        // Example: an order at 10.0 s then another at 10.3 s gives 0.3 < 0.4, so the second is
        // dropped.
        if (lastOrder.TryGetValue(sender, out double last) && Now - last < 0.4) return;
        lastOrder[sender] = Now;
        // Config and readiness are refreshed here because an order can arrive before Update's next
        // host pass.
        ReadHostConfig();
        CrewReady = AllClientsReady();

        var buyer = Player(sender);
        var target = Player(targetId);
        var teleporter = FindTeleporter(action == 1);
        // Without a terminal, credits count as 0 in the checks.
        int credits = terminal == null ? 0 : terminal.groupCredits;
        // Rules returns an empty string when the order may go ahead, otherwise the message to
        // show; extraction also needs a landed ship, a free pad with no cooldown, and the target
        // selected on the ship's map screen.
        string error = action == 1
            ? Rules.PurchaseError(
                initialized && CrewReady,
                RelayAllowed,
                AtTerminal(buyer),
                teleporter != null,
                RelayOwned,
                quote,
                RelayPrice,
                credits)
            : Rules.ExtractionError(
                initialized && CrewReady,
                ExtractionAllowed,
                AtTerminal(buyer),
                teleporter != null,
                Landed,
                Busy,
                teleporter != null && TeleporterPatches.Cooldown(teleporter) > 0f,
                ValidTarget(target),
                session != null && session.mapScreen.targetedPlayer == target,
                quote,
                ExtractPrice,
                credits);
        if (error.Length != 0)
        {
            Reply(sender, error);
            return;
        }

        // Extraction is also refused when the target's held item cannot be kept.
        if (action == 2 && target != null)
        {
            error = InventoryTransit.RetentionError(InventoryTransit.Held(target));
            if (error.Length != 0)
            {
                Reply(sender, error);
                return;
            }
        }

        if (terminal == null) return;
        if (action == 1)
        {
            try
            {
                // Ownership and the reduced credit total are written to the save before anything
                // changes in memory, so a failed write leaves credits and ownership untouched;
                // challenge files skip the write.
                if (session != null && !session.isChallengeFile)
                {
                    var save = new ES3File(GameNetworkManager.Instance.currentSaveFileName);
                    save.Save(SaveKey, true);
                    save.Save("GroupCredits", terminal.groupCredits - RelayPrice);
                    save.Sync();
                }
            }
            catch (Exception exception)
            {
                Reply(sender, "Could not save the upgrade. No credits spent.");
                Plugin.Log.LogError(exception);
                return;
            }

            RelayOwned = true;
            // ChangeCredits also syncs the new total to clients through the terminal RPC.
            ChangeCredits(-RelayPrice);
            Reply(sender, "INVERSE FLASHLIGHT RELAY INSTALLED\n" +
                          "One standard/pro flashlight can now pass through the inverse teleporter. Permanent for this save.");
            SendState();
            return;
        }

        // The pad is remembered so UpdateExtraction and Commit can check that it stays usable.
        extractionPad = teleporter;
        ticket = new ExtractionTicket(++sequence, sender, targetId, ExtractPrice, Now, ChargeTime, CooldownTime);
        // The price is taken now and held in the ticket; a later Cancel gives back the amount
        // active.Cancel() returns.
        ChangeCredits(-ticket.Paid);
        Reply(sender, "PRIORITY EXTRACTION AUTHORIZED\nTarget: " + target.playerUsername +
                      "\n$" + ticket.Paid + " reserved. Keep the desired item in your hands. Target lock is charging.");
        // Starts the charge effects on the host; clients start theirs from the snapshot sent next.
        StartPriority(ticket.Id, targetId, ticket.Started, ticket.ChargeSeconds);
        SendState();
        Plugin.Log.LogInfo($"Priority extraction {ticket.Id} charging for player {targetId}; reserved {ticket.Paid} credits.");
    }

    /// <summary>
    /// Adds through long and clamps to 0..1,000,000,000 so the int cannot wrap; for example 300
    /// credits with -500 gives 0, and 999,999,900 with +500 gives 1,000,000,000.
    /// </summary>
    void ChangeCredits(int amount)
    {
        if (terminal == null) return;
        terminal.groupCredits = (int)Math.Max(0, Math.Min(1000000000L, (long)terminal.groupCredits + amount));
        terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
    }

    /// <summary>
    /// Host, every frame: cancels with a refund if the landing, pad, target or crew readiness fails
    /// or the ticket times out, and otherwise sends the prepare step when the ticket allows it.
    /// </summary>
    void UpdateExtraction()
    {
        var active = ticket;
        if (active == null) return;
        if (!Landed || extractionPad == null || !extractionPad.isActiveAndEnabled || !ValidTarget(Player(active.Target)) || !CrewReady)
        {
            Cancel("Target or teleporter unavailable before extraction.", true);
            return;
        }

        if (active.TimedOut(Now))
        {
            Cancel("The target did not acknowledge extraction in time.", true);
            return;
        }

        // Nothing is sent on frames where Prepare returns false.
        if (!active.Prepare(Now)) return;

        // When the host is the target, prepare runs locally instead of messaging itself.
        if (active.Target == network.LocalClientId)
        {
            PrepareLocal(active.Id, active.Target);
            return;
        }

        // The prepare event goes to the target only: kind 1, ticket id and target id.
        using var writer = new FastBufferWriter(16, Allocator.Temp);
        const byte kind = 1;
        writer.WriteValueSafe(kind);
        writer.WriteValueSafe(active.Id);
        writer.WriteValueSafe(active.Target);
        network.CustomMessagingManager.SendNamedMessage(EventName, active.Target, writer);
    }

    /// <summary>
    /// Runs on the target's machine: records what the player holds and where items should drop,
    /// then hands that to the host; a target id that is not this machine's is ignored.
    /// </summary>
    void PrepareLocal(int id, ulong targetId)
    {
        if (network == null || network.LocalClientId != targetId) return;
        var player = Player(targetId);
        if (!ValidTarget(player)) return;
        ulong keptId = InventoryTransit.Id(InventoryTransit.Held(player));
        var pose = DropPose.Capture(player);
        if (network.IsServer)
        {
            Commit(targetId, id, keptId, pose);
            return;
        }

        // Commit layout is kind 2, ticket id, kept object id, then five vectors, 73 bytes.
        using var writer = new FastBufferWriter(128, Allocator.Temp);
        const byte kind = 2;
        writer.WriteValueSafe(kind);
        writer.WriteValueSafe(id);
        writer.WriteValueSafe(keptId);
        WritePose(writer, pose);
        network.CustomMessagingManager.SendNamedMessage(RequestName, NetworkManager.ServerClientId, writer);
    }

    /// <summary>
    /// The host accepts only the answer for the current ticket, from its target, while the ticket
    /// awaits that answer, then checks everything again because the world may have changed since
    /// the order.
    /// </summary>
    void Commit(ulong sender, int id, ulong keptId, DropPose pose)
    {
        var active = ticket;
        if (network == null
            || !network.IsServer
            || active == null
            || active.Id != id
            || active.Target != sender
            || active.Phase != ExtractionPhase.AwaitingOwner)
            return;
        var target = Player(sender);
        // The reported pose must lie near the target's real position and the held item must still
        // be the one reported; otherwise the reserved credits are refunded.
        if (!Landed
            || !AllClientsReady()
            || !ValidTarget(target)
            || extractionPad == null
            || !extractionPad.isActiveAndEnabled
            || !pose.ValidNear(target.transform.position)
            || InventoryTransit.Id(InventoryTransit.Held(target)) != keptId)
        {
            Cancel("The target or held item changed during the final lock. Try again.", true);
            return;
        }

        string retention = InventoryTransit.RetentionError(InventoryTransit.Held(target));
        if (retention.Length != 0)
        {
            Cancel(retention, true);
            return;
        }

        // Complete also checks timing, and a late answer is refunded.
        if (!active.Complete(id, sender, Now))
        {
            Cancel("The extraction acknowledgement arrived too late.", true);
            return;
        }

        var destination = extractionPad.teleporterPosition.position;
        // The ticket is cleared before broadcasting, so Busy and the next snapshot show the pad as
        // free.
        ticket = null;
        TeleporterPatches.SetCooldown(extractionPad, active.CooldownSeconds);
        // Execute event layout is kind 2, id, target, kept id, pose, destination and cooldown, 97
        // bytes, under the 256 byte limit clients accept.
        using (var writer = new FastBufferWriter(160, Allocator.Temp))
        {
            const byte kind = 2;
            writer.WriteValueSafe(kind);
            writer.WriteValueSafe(id);
            writer.WriteValueSafe(sender);
            writer.WriteValueSafe(keptId);
            WritePose(writer, pose);
            writer.WriteValueSafe(destination);
            writer.WriteValueSafe(active.CooldownSeconds);
            network.CustomMessagingManager.SendNamedMessageToAll(EventName, writer);
        }

        // The host runs the same Execute locally; lastCommit keeps it from running twice on one
        // machine.
        Execute(id, sender, keptId, pose, destination, active.CooldownSeconds);
        Reply(active.Buyer, $"EXTRACTION COMPLETE\n${active.Paid} spent. Only the actively held item was retained.");
        SendState();
    }

    /// <summary>
    /// Runs on the host and on clients: drops every item but the kept one at the captured pose,
    /// moves the player to the pad position and starts the arrival effects.
    /// </summary>
    void Execute(int id, ulong targetId, ulong keptId, DropPose pose, Vector3 destination, float cooldown)
    {
        // Ids at or below lastCommit have already run here, so duplicate or stale events do
        // nothing.
        if (id <= lastCommit) return;
        lastCommit = id;
        remoteBusy = false;
        var target = Player(targetId);
        if (target == null || target.isPlayerDead)
        {
            TransitEffects.CancelPriority();
            return;
        }

        GrabbableObject keep = null;
        // The kept item must exist as a spawned object and still be in the target's inventory;
        // otherwise every item is dropped.
        if (keptId != Rules.NoItem
            && network != null
            && network.SpawnManager.SpawnedObjects.TryGetValue(keptId, out var keepObject))
        {
            keep = keepObject.GetComponent<GrabbableObject>();
            if (keep != null && !InventoryTransit.Contains(target, keep)) keep = null;
        }

        try
        {
            InventoryTransit.DropExcept(target, keep, pose);
            // The target is marked as in the ship and outside the facility, with teleporter id and
            // velocity cleared, before TeleportPlayer is called.
            target.isInElevator = true;
            target.isInHangarShipRoom = true;
            target.isInsideFactory = false;
            target.shipTeleporterId = -1;
            target.averageVelocity = 0f;
            target.velocityLastFrame = Vector3.zero;
            var presets = FindObjectOfType<AudioReverbPresets>();
            // Reverb preset 3 is applied only when the array is long enough to hold it.
            if (presets != null && presets.audioPresets.Length > 3)
                presets.audioPresets[3].ChangeAudioReverbForPlayer(target);
            target.TeleportPlayer(destination, true, 160f, false, true);
            InventoryTransit.MoveRetainedItem(target, keep, true);
            // Lighting changes only on the machine that owns the target player.
            if (target.IsOwner && TimeOfDay.Instance != null)
                TimeOfDay.Instance.SetInsideLightingDimness(false, true);

            var arrival = FindTeleporter(false);
            // The regular teleporter gets the ticket's cooldown on each machine that runs Execute.
            if (arrival != null) TeleporterPatches.SetCooldown(arrival, cooldown);
            TransitEffects.Arrive(target, arrival);
            Plugin.Log.LogInfo($"Priority extraction {id} completed for player {targetId}; retained object {keptId}.");
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"Extraction execution failed: {exception}");
            TransitEffects.CancelPriority();
        }
    }

    /// <summary>
    /// Shows the charge with the time already passed since the host started it, floored at zero;
    /// for example, started at 100.0 and now 102.5 puts the effect 2.5 seconds into a 6 second
    /// charge.
    /// </summary>
    void StartPriority(int id, ulong targetId, double started, double duration)
    {
        remoteBusy = true;
        TransitEffects.Priority(
            id,
            Player(targetId),
            FindTeleporter(false),
            Math.Max(0.0, Now - started),
            duration);
    }

    /// <summary>
    /// Host only: clears the ticket first, returns the reserved credits when refund is set, sends
    /// every client event kind 3 and tells the buyer why.
    /// </summary>
    void Cancel(string reason, bool refund)
    {
        var active = ticket;
        if (active == null || network == null || !network.IsServer) return;
        ticket = null;
        int refunded = active.Cancel();
        if (refund) ChangeCredits(refunded);
        TransitEffects.CancelPriority();
        remoteBusy = false;
        using (var writer = new FastBufferWriter(8, Allocator.Temp))
        {
            const byte kind = 3;
            writer.WriteValueSafe(kind);
            writer.WriteValueSafe(active.Id);
            network.CustomMessagingManager.SendNamedMessageToAll(EventName, writer);
        }
        Reply(active.Buyer, reason + (refund ? "\nRefunded $" + refunded + "." : "\nOrder cancelled."));
        SendState();
    }

    /// <summary>
    /// The host's own messages go straight to its terminal; clients get theirs over the reply
    /// channel while still connected, in a buffer sized to the 4096 byte limit ReceiveReply
    /// accepts.
    /// </summary>
    void Reply(ulong buyer, string message)
    {
        if (network == null) return;
        if (buyer == network.LocalClientId)
        {
            TerminalCommands.Report(message);
            return;
        }
        if (!network.ConnectedClients.ContainsKey(buyer)) return;
        using var writer = new FastBufferWriter(4096, Allocator.Temp);
        writer.WriteValueSafe(message);
        network.CustomMessagingManager.SendNamedMessage(ReplyName, buyer, writer);
    }

    void ReceiveReply(ulong sender, FastBufferReader reader)
    {
        // Replies are accepted only from the host.
        if (network == null || network.IsServer || sender != NetworkManager.ServerClientId || reader.Length > 4096) return;
        try
        {
            reader.ReadValueSafe(out string message);
            TerminalCommands.Report(message);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning(exception.Message);
        }
    }

    /// <summary>
    /// Snapshot of host state, sent to one client after its hello or to all each second; field
    /// order must match ReceiveState exactly, and its 53 bytes fit the 128 byte buffer and the
    /// receiver's limit.
    /// </summary>
    void SendState(ulong? destination = null)
    {
        if (network == null || !network.IsServer || !initialized) return;
        using var writer = new FastBufferWriter(128, Allocator.Temp);
        writer.WriteValueSafe(Rules.Protocol);
        writer.WriteValueSafe(RelayOwned);
        writer.WriteValueSafe(RelayAllowed);
        writer.WriteValueSafe(ExtractionAllowed);
        writer.WriteValueSafe(CrewReady);
        writer.WriteValueSafe(RelayPrice);
        writer.WriteValueSafe(ExtractPrice);
        writer.WriteValueSafe(ChargeTime);
        writer.WriteValueSafe(CooldownTime);
        writer.WriteValueSafe(ticket != null);
        // Without a ticket, the placeholders -1, ulong.MaxValue and zeros are sent.
        writer.WriteValueSafe(ticket?.Id ?? -1);
        writer.WriteValueSafe(ticket?.Target ?? ulong.MaxValue);
        writer.WriteValueSafe(ticket?.Started ?? 0.0);
        writer.WriteValueSafe(ticket?.ChargeSeconds ?? 0.0);
        if (destination.HasValue)
        {
            network.CustomMessagingManager.SendNamedMessage(StateName, destination.Value, writer);
            return;
        }
        network.CustomMessagingManager.SendNamedMessageToAll(StateName, writer);
    }

    /// <summary>
    /// Client side: writes the host's values straight into the static fields, so terminal commands
    /// read the host's prices and flags.
    /// </summary>
    void ReceiveState(ulong sender, FastBufferReader reader)
    {
        if (network == null || network.IsServer || sender != NetworkManager.ServerClientId || reader.Length > 128) return;
        try
        {
            reader.ReadValueSafe(out int version);
            // A protocol mismatch leaves every field unchanged.
            if (version != Rules.Protocol) return;
            reader.ReadValueSafe(out RelayOwned);
            reader.ReadValueSafe(out RelayAllowed);
            reader.ReadValueSafe(out ExtractionAllowed);
            reader.ReadValueSafe(out CrewReady);
            reader.ReadValueSafe(out RelayPrice);
            reader.ReadValueSafe(out ExtractPrice);
            reader.ReadValueSafe(out ChargeTime);
            reader.ReadValueSafe(out CooldownTime);
            reader.ReadValueSafe(out bool pending);
            reader.ReadValueSafe(out int currentExtraction);
            reader.ReadValueSafe(out ulong extractTarget);
            reader.ReadValueSafe(out double extractStarted);
            reader.ReadValueSafe(out double extractCharge);
            HasState = true;
            remoteBusy = pending;
            // Charge effects start only for extraction ids above the last one executed here, so a
            // snapshot after an execute cannot restart them; while a ticket is pending, each
            // snapshot calls StartPriority again for it.
            if (pending && currentExtraction > lastCommit) StartPriority(currentExtraction, extractTarget, extractStarted, extractCharge);
            else if (!pending) TransitEffects.CancelPriority();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Invalid host upgrade state: {exception.Message}");
        }
    }

    /// <summary>
    /// Client side of the host's events: 1 asks this machine to prepare, 2 runs a completed
    /// extraction, and 3 ends the charge effects after a cancel.
    /// </summary>
    void ReceiveEvent(ulong sender, FastBufferReader reader)
    {
        if (network == null || network.IsServer || sender != NetworkManager.ServerClientId || reader.Length > 256) return;
        try
        {
            reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out int id);
            if (kind == 1)
            {
                reader.ReadValueSafe(out ulong target);
                PrepareLocal(id, target);
            }
            else if (kind == 2)
            {
                reader.ReadValueSafe(out ulong targetId);
                reader.ReadValueSafe(out ulong keptId);
                var pose = ReadPose(ref reader);
                reader.ReadValueSafe(out Vector3 destination);
                reader.ReadValueSafe(out float cooldown);
                Execute(id, targetId, keptId, pose, destination, cooldown);
            }
            else if (kind == 3)
            {
                remoteBusy = false;
                TransitEffects.CancelPriority();
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"Teleporter event failed: {exception}");
        }
    }

    /// <summary>
    /// Writes the five pose vectors in the order ReadPose reads them back; both the commit and
    /// execute layouts rely on this.
    /// </summary>
    static void WritePose(FastBufferWriter writer, DropPose pose)
    {
        writer.WriteValueSafe(pose.Player);
        writer.WriteValueSafe(pose.Hand);
        writer.WriteValueSafe(pose.HandRotation);
        writer.WriteValueSafe(pose.Eye);
        writer.WriteValueSafe(pose.EyeRotation);
    }

    static DropPose ReadPose(ref FastBufferReader reader)
    {
        reader.ReadValueSafe(out Vector3 player);
        reader.ReadValueSafe(out Vector3 hand);
        reader.ReadValueSafe(out Vector3 handRotation);
        reader.ReadValueSafe(out Vector3 eye);
        reader.ReadValueSafe(out Vector3 eyeRotation);
        return new(player, hand, handRotation, eye, eyeRotation);
    }

    /// <summary>
    /// Host, once per session: a challenge file never owns the relay, and a read error counts as
    /// not owned.
    /// </summary>
    void LoadOwnership()
    {
        if (session != null && session.isChallengeFile) { RelayOwned = false; return; }
        try { RelayOwned = ES3.Load(SaveKey, GameNetworkManager.Instance.currentSaveFileName, false); }
        catch (Exception exception) { RelayOwned = false; Plugin.Log.LogWarning($"Could not load relay ownership: {exception.Message}"); }
    }

    static void SaveOwnership(bool value)
    {
        if (StartOfRound.Instance != null && !StartOfRound.Instance.isChallengeFile)
            ES3.Save(SaveKey, value, GameNetworkManager.Instance.currentSaveFileName);
    }

    /// <summary>
    /// Before the game saves, a running extraction is cancelled with a refund so the saved credits
    /// include the reserved amount; ownership is written after that.
    /// </summary>
    internal void BeforeSave()
    {
        if (network == null || !network.IsServer || !initialized) return;
        Cancel("Session is being saved.", true);
        try { SaveOwnership(RelayOwned); }
        catch (Exception exception) { Plugin.Log.LogWarning(exception.Message); }
    }

    /// <summary>
    /// A campaign reset cancels without refund, clears ownership in memory and in the save, and
    /// pushes the change to clients.
    /// </summary>
    internal void ResetCampaign()
    {
        if (network == null || !network.IsServer) return;
        Cancel("The company reset this ship.", false);
        RelayOwned = false;
        try { SaveOwnership(false); }
        catch (Exception exception) { Plugin.Log.LogWarning(exception.Message); }
        SendState();
    }
}
