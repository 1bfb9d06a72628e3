/*
 * Adds two paid upgrades to the ship teleporters, configured through BepInEx and applied as
 * Harmony patches. Awake binds the host and local settings, applies the patch classes and attaches
 * an OverdriveRuntime component. The terminal patches turn typed commands into a quote and then a
 * confirm step, and the confirmed order goes to OverdriveRuntime.Request. During an inverse
 * teleport, the teleporter patches keep one flashlight and drop the rest of the inventory. Rules
 * holds the price clamps and the ordered checks for each purchase. ExtractionTicket tracks one
 * paid extraction from Pending through AwaitingOwner to Completed, or to Cancelled with a refund.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TeleporterOverdrive;

/// <summary>
/// LethalConfig and ReservedItemSlotCore are soft dependencies, so the plugin still loads without
/// them.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("FlipMods.ReservedItemSlotCore", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Guid is also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches
    /// made under this id.
    /// </summary>
    public const string Guid = "torvilix.teleporteroverdrive";
    public const string Name = "Teleporter Overdrive";
    public const string Version = "1.0.0";

    /// <summary>
    /// These statics are assigned in Awake. The null! initializers mean that any read before Awake
    /// runs finds null.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log = null!;
    internal static BepInEx.Configuration.ConfigEntry<int> RelayCost = null!,
        ExtractionCost = null!;
    internal static BepInEx.Configuration.ConfigEntry<float> ChargeSeconds = null!,
        CooldownSeconds = null!,
        EffectsVolume = null!;
    internal static BepInEx.Configuration.ConfigEntry<bool> RelayEnabled = null!,
        ExtractionEnabled = null!,
        SoundEnabled = null!,
        VisualsEnabled = null!,
        CameraShake = null!;
    private Harmony? harmony;

    private void Awake()
    {
        Log = Logger;
        // The 0–100000 range matches the clamp in Rules.Cost, which ExtractionTicket applies again
        // to the price that was paid.
        RelayCost = Config.Bind("Host prices", "InverseFlashlightUpgradeCost", 650,
            new BepInEx.Configuration.ConfigDescription(
                "One-time price for this save. Requires an installed inverse teleporter. Host setting.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 100000)));
        ExtractionCost = Config.Bind("Host prices", "PriorityExtractionCost", 500,
            new BepInEx.Configuration.ConfigDescription(
                "Credits per confirmed extraction. Requires a regular teleporter. Refunded if cancelled before commitment. Host setting.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 100000)));
        RelayEnabled = Config.Bind("Host rules", "InverseFlashlightUpgradeEnabled", true,
            "Enable the purchasable flashlight relay. Disabling suspends its benefit without deleting ownership.");
        ExtractionEnabled = Config.Bind("Host rules", "PriorityExtractionEnabled", true,
            "Enable paid priority extraction through the terminal.");
        // The 3–15 second range sits inside the 1–15 second clamp that Soundscape.Charge applies
        // to the sound length.
        ChargeSeconds = Config.Bind("Host rules", "ExtractionChargeSeconds", 6f,
            new BepInEx.Configuration.ConfigDescription(
                "Target-lock buildup before extracting. The target remains vulnerable. Host setting.",
                new BepInEx.Configuration.AcceptableValueRange<float>(3f, 15f)));
        CooldownSeconds = Config.Bind("Host rules", "ExtractionCooldownSeconds", 45f,
            new BepInEx.Configuration.ConfigDescription(
                "Regular teleporter cooldown after priority extraction. Host setting.",
                new BepInEx.Configuration.AcceptableValueRange<float>(10f, 300f)));
        // The local effect settings are read each time a TransitField is created, so a change
        // affects only effects made after it.
        EffectsVolume = Config.Bind("Local effects", "Volume", 0.65f,
            new BepInEx.Configuration.ConfigDescription(
                "Local volume of original capacitor, warning, and arrival sounds.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
        SoundEnabled = Config.Bind("Local effects", "SoundEffects", true,
            "Play the additional upgrade effects.");
        VisualsEnabled = Config.Bind("Local effects", "VisualEffects", true,
            "Show smooth charging rings and the arrival light burst.");
        CameraShake = Config.Bind("Local effects", "CameraShake", true,
            "Brief camera shake near the ship pad and for the extracted player.");
        // Runs before any Harmony patch is applied.
        InventoryTransit.ValidateHooks();
        harmony = new(Guid);
        // Each PatchAll call applies only the annotated methods of the class it is given.
        harmony.PatchAll(typeof(TeleporterPatches));
        harmony.PatchAll(typeof(TerminalCommands));
        harmony.PatchAll(typeof(CampaignLifecycle));
        // The runtime component lives on the plugin's own GameObject.
        gameObject.AddComponent<OverdriveRuntime>();
        // The menu is registered only when LethalConfig is loaded. Any exception is logged as a
        // warning, so the rest of Awake still completes.
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("ainavt.lc.lethalconfig"))
            try { ConfigMenu.Register(); }
            catch (Exception error) { Log.LogWarning("Optional config menu unavailable: " + error.Message); }
        Log.LogInfo("Teleporter Overdrive loaded. Terminal: TELEPORTER UPGRADES, FLASHLIGHT RELAY, PRIORITY EXTRACT. All players need this mod.");
    }

    private void OnDestroy() => harmony?.UnpatchSelf();
}

/// <summary>
/// Passes the game's save and reset calls on to the runtime. The prefix lets BeforeSave run before
/// SaveGameValues writes, and the postfix runs ResetCampaign after the game's own reset.
/// </summary>
[HarmonyPatch]
internal static class CampaignLifecycle
{
    [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
    [HarmonyPrefix]
    private static void Save()
    {
        if (OverdriveRuntime.Instance != null) OverdriveRuntime.Instance.BeforeSave();
    }

    [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues")]
    [HarmonyPostfix]
    private static void Reset()
    {
        if (OverdriveRuntime.Instance != null) OverdriveRuntime.Instance.ResetCampaign();
    }
}

[HarmonyPatch]
internal static class TeleporterPatches
{
    /// <summary>
    /// Holds the scope of the inverse teleport now in progress, and is null outside one. Each call
    /// keeps the previous value in __state and its finalizer puts it back, so nested calls do not
    /// leak a scope.
    /// </summary>
    [ThreadStatic] private static InverseScope? inverse;
    /// <summary>
    /// Reflection handle to the teleporter's private cooldownTime field, used by both Cooldown and
    /// SetCooldown.
    /// </summary>
    private static readonly FieldInfo CooldownField = AccessTools.Field(typeof(ShipTeleporter), "cooldownTime");

    internal static float Cooldown(ShipTeleporter teleporter) => (float)CooldownField.GetValue(teleporter);
    /// <summary>
    /// Setting a cooldown also turns off the button trigger.
    /// </summary>
    internal static void SetCooldown(ShipTeleporter teleporter, float seconds)
    {
        CooldownField.SetValue(teleporter, seconds);
        teleporter.buttonTrigger.interactable = false;
    }

    /// <summary>
    /// A scope is created only while the relay is active and only for a valid, living player index.
    /// For example, playerObj = -1 leaves inverse null, so SelectiveInverseDrop lets the game's own
    /// drop run.
    /// </summary>
    [HarmonyPatch(typeof(ShipTeleporter), "TeleportPlayerOutWithInverseTeleporter")]
    [HarmonyPrefix]
    private static void InverseBegin(int playerObj, out InverseScope? __state)
    {
        __state = inverse;
        inverse = null;
        if (!OverdriveRuntime.RelayActive || StartOfRound.Instance == null) return;
        var players = StartOfRound.Instance.allPlayerScripts;
        if (playerObj < 0 || playerObj >= players.Length || players[playerObj] == null || players[playerObj].isPlayerDead) return;
        inverse = new(players[playerObj]);
    }

    /// <summary>
    /// A postfix does not run if the original method throws, so the kept item is moved only after a
    /// teleport that completes.
    /// </summary>
    [HarmonyPatch(typeof(ShipTeleporter), "TeleportPlayerOutWithInverseTeleporter")]
    [HarmonyPostfix]
    private static void InverseFinished()
    {
        if (inverse != null) InventoryTransit.MoveRetainedItem(inverse.Player, inverse.Kept, false);
    }

    /// <summary>
    /// The finalizer runs even when the original method throws. It restores the outer scope and
    /// returns the exception unchanged, so the exception still propagates.
    /// </summary>
    [HarmonyPatch(typeof(ShipTeleporter), "TeleportPlayerOutWithInverseTeleporter")]
    [HarmonyFinalizer]
    private static Exception? InverseEnd(Exception? __exception, InverseScope? __state)
    {
        inverse = __state;
        return __exception;
    }

    /// <summary>
    /// Priority.First puts this prefix ahead of other prefixes. The skip happens only for the
    /// scope's own player, when items fall, the player is alive and not disconnecting. In every
    /// other case it returns true and the game drops everything as usual.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DropAllHeldItems))]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool SelectiveInverseDrop(PlayerControllerB __instance, bool itemsFall, bool disconnecting)
    {
        if (inverse?.Player != __instance || disconnecting || !itemsFall || __instance.isPlayerDead) return true;
        // The drop pose is captured before any item leaves the inventory.
        InventoryTransit.DropExcept(__instance, inverse.Kept, DropPose.Capture(__instance));
        return false;
    }

    /// <summary>
    /// While an extraction is Busy, only the regular teleporter's button RPC is refused. The
    /// inverse teleporter is never blocked.
    /// </summary>
    [HarmonyPatch(typeof(ShipTeleporter), "PressTeleportButtonServerRpc")]
    [HarmonyPrefix]
    private static bool PreventConcurrentUse(ShipTeleporter __instance)
    {
        return __instance.isInverseTeleporter || OverdriveRuntime.Instance == null || !OverdriveRuntime.Instance.Busy;
    }

    /// <summary>
    /// Runs after every Update while an extraction is Busy. It keeps the cooldown at 0.2 seconds or
    /// more, so the button stays disabled. A cooldown of 0 becomes 0.2, while 30 stays 30.
    /// </summary>
    [HarmonyPatch(typeof(ShipTeleporter), "Update")]
    [HarmonyPostfix]
    private static void ChargingButton(ShipTeleporter __instance)
    {
        if (__instance.isInverseTeleporter || OverdriveRuntime.Instance == null || !OverdriveRuntime.Instance.Busy) return;
        SetCooldown(__instance, Math.Max(.2f, Cooldown(__instance)));
        __instance.buttonTrigger.disabledHoverTip = "[Priority extraction charging]";
    }

    /// <summary>
    /// The inverse warning effect plays only with the relay active, the ship landed and the dungeon
    /// finished generating, on a level that spawns enemies and scrap.
    /// </summary>
    [HarmonyPatch(typeof(ShipTeleporter), "PressButtonEffects")]
    [HarmonyPostfix]
    private static void EnhancedInverse(ShipTeleporter __instance)
    {
        if (!__instance.isInverseTeleporter || !OverdriveRuntime.RelayActive || StartOfRound.Instance == null ||
            StartOfRound.Instance.inShipPhase || RoundManager.Instance == null ||
            RoundManager.Instance.dungeonIsGenerating || !StartOfRound.Instance.currentLevel.spawnEnemiesAndScrap) return;
        TransitEffects.Inverse(__instance);
    }

    /// <summary>
    /// Records the teleported player and the flashlight chosen for them when the teleport begins.
    /// Kept may be null, and it is passed on as it is.
    /// </summary>
    internal sealed class InverseScope
    {
        internal readonly PlayerControllerB Player;
        internal readonly GrabbableObject? Kept;
        internal InverseScope(PlayerControllerB player) { Player = player; Kept = InventoryTransit.Flashlight(player); }
    }
}

/// <summary>
/// Keeps the quote state between the two terminal entries. Parse stores action, price and target
/// when it builds a quote, and Events sends those same values once CONFIRM runs the OrderEvent
/// node.
/// </summary>
[HarmonyPatch]
internal static class TerminalCommands
{
    /// <summary>
    /// Events compares each node's terminalEvent against this exact string to recognise a confirmed
    /// order.
    /// </summary>
    private const string OrderEvent = "TeleporterOverdrive.Order";
    private static Terminal? terminal;
    private static TerminalNode? quoteNode;
    /// <summary>
    /// The action is 1 for the relay and 2 for extraction. The target is ulong.MaxValue when the
    /// radar has no player selected.
    /// </summary>
    private static byte action;
    private static int quotedPrice;
    private static ulong target;
    /// <summary>
    /// Only the latest unflushed result is kept. A second Report before Flush replaces the first.
    /// </summary>
    private static string? reply;

    /// <summary>
    /// Trims, lowercases and collapses whitespace, so "  Priority   EXTRACT " becomes "priority
    /// extract".
    /// </summary>
    internal static string Normalize(string value) => System.Text.RegularExpressions.Regex.Replace(
        value.Trim().ToLowerInvariant(), @"\s+", " ");

    internal static byte ParseAction(string value) => value switch
    {
        "flashlight relay" or "buy flashlight relay" or "inverse upgrade" => 1,
        "priority extract" or "extract" or "priority extraction" => 2,
        _ => 0
    };

    /// <summary>
    /// The "TeleporterOverdrive." name prefix is what Flush checks to tell whether the terminal
    /// still shows one of these nodes.
    /// </summary>
    private static TerminalNode Node(string title, string text, string terminalEvent = "")
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = "TeleporterOverdrive." + title;
        node.displayText = text + "\n\n";
        node.clearPreviousText = true;
        node.maxCharactersToType = 60;
        node.terminalEvent = terminalEvent;
        return node;
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.Awake))]
    [HarmonyPostfix]
    private static void Awake(Terminal __instance) { terminal = __instance; quoteNode = null; reply = null; }

    /// <summary>
    /// Runs as a prefix, so the listing is added before the original TextPostProcess handles the
    /// text. It is added only to text that contains the store-list token.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
    [HarmonyPrefix]
    private static void Store(ref string modifiedDisplayText)
    {
        if (!modifiedDisplayText.Contains("[buyableItemsList]")) return;
        modifiedDisplayText += "\nTELEPORTER OVERDRIVE\n" +
            "* Inverse Flashlight Relay // " + (OverdriveRuntime.RelayOwned ? "INSTALLED" : "$" + OverdriveRuntime.RelayPrice + " permanent upgrade") + "\n" +
            "  Type FLASHLIGHT RELAY\n" +
            "* Priority Extraction // $" + OverdriveRuntime.ExtractPrice + " per use\n" +
            "  Type PRIORITY EXTRACT\n";
    }

    /// <summary>
    /// Handles only this mod's commands and returns true for everything else, so the game parses
    /// that input normally.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
    [HarmonyPrefix]
    private static bool Parse(Terminal __instance, ref TerminalNode __result)
    {
        terminal = __instance;
        string text = __instance.screenText.text;
        // The typed input is the last textAdded characters of the screen text. The clamp keeps the
        // slice inside the text, so 16 added characters in a 50-character screen take the last 16.
        int added = Math.Max(0, Math.Min(__instance.textAdded, text.Length));
        string input = Normalize(text[^added..]);
        // CONFIRM and DENY count only while the quote node is on screen. Clearing quoteNode means
        // a second CONFIRM cannot raise the order twice.
        if (quoteNode != null && __instance.currentNode == quoteNode)
        {
            if (input is "confirm" or "c") { quoteNode = null; __result = Node("Pending", "Contacting teleporter control...", OrderEvent); return false; }
            if (input is "deny" or "d" or "cancel") { quoteNode = null; __result = Node("Cancelled", "Order cancelled. No credits spent."); return false; }
        }
        if (input is "teleporter upgrades" or "overdrive" or "teleporter overdrive")
        {
            __result = Node("Help", "TELEPORTER OVERDRIVE\n\n" +
                "FLASHLIGHT RELAY: $" + OverdriveRuntime.RelayPrice +
                " once per save. Requires an inverse teleporter. Keep one standard/pro flashlight, including from a reserved slot. Every other item stays behind.\n\n" +
                "PRIORITY EXTRACT: $" + OverdriveRuntime.ExtractPrice +
                " each time. Requires a regular teleporter. Select a living crew member on the radar, then confirm the order. Only their actively held item at extraction is saved. Pocketed items stay behind.\n\n" +
                "The target remains vulnerable while charging. Interrupted orders refund before extraction commits.");
            return false;
        }
        byte requested = ParseAction(input);
        if (requested == 0) return true;
        // No quote is made until the host's state has arrived.
        if (!OverdriveRuntime.HasState) { __result = Node("Syncing", "Waiting for the host's upgrade settings."); return false; }
        action = requested;
        // The quoted price is kept so the host can reject the order with "price changed" if its
        // own price differs by the time of confirmation.
        quotedPrice = action == 1 ? OverdriveRuntime.RelayPrice : OverdriveRuntime.ExtractPrice;
        var tracked = StartOfRound.Instance?.mapScreen?.targetedPlayer;
        // The radar target is captured even for a relay quote. It is only used by extraction
        // orders.
        target = tracked == null ? ulong.MaxValue : tracked.actualClientId;
        string terms = action == 1
            ? "INVERSE FLASHLIGHT RELAY\n\nPermanent for this save: $" + quotedPrice +
              "\nRequires an installed Inverse Teleporter.\nPreserves ONE standard or pro flashlight. All other inventory is dropped.\n"
            : "PRIORITY EXTRACTION\n\nTarget: " + (tracked == null ? "NO CREW TARGET" : tracked.playerUsername) +
              "\nOne extraction: $" + quotedPrice + "\nCharge: " + OverdriveRuntime.ChargeTime.ToString("0.0") +
              " seconds\nKeep: ONLY the item in their hands when extraction commits. All pocketed items stay behind.\n\nThe target is locked when confirmed. They remain vulnerable while charging.\n";
        // The quote node is stored so that the next entry can be matched against it as a
        // confirmation.
        quoteNode = Node("Confirm", terms + "\nSpend group credits? CONFIRM or DENY.");
        __result = quoteNode;
        return false;
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.RunTerminalEvents))]
    [HarmonyPostfix]
    private static void Events(TerminalNode node)
    {
        // Sends the action, price and target of the most recent quote.
        if (node.terminalEvent == OrderEvent) OverdriveRuntime.Instance!.Request(action, quotedPrice, target);
    }

    internal static void Report(string message) => reply = message;

    /// <summary>
    /// The reply is cleared before it is shown, so each message appears once. It goes to the
    /// terminal if a mod node is still displayed, and to a HUD tip otherwise.
    /// </summary>
    internal static void Flush()
    {
        if (reply == null) return;
        string message = reply;
        reply = null;
        if (terminal != null && terminal.currentNode != null && terminal.currentNode.name.StartsWith("TeleporterOverdrive.", StringComparison.Ordinal))
            terminal.LoadNewNode(Node("Result", message));
        else if (HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip("Teleporter Overdrive", message, false, false, "LC_Tip1");
    }
}

internal static class Rules
{
    internal const ulong NoItem = ulong.MaxValue;
    internal const int Protocol = 1;
    internal const double ReplyTimeout = 8;

    /// <summary>
    /// Clamps into 0–100000: -5 becomes 0, and 250000 becomes 100000.
    /// </summary>
    internal static int Cost(int value) => Math.Max(0, Math.Min(100000, value));
    /// <summary>
    /// NaN or an infinite value gives the fallback, and any other value is clamped. For example,
    /// 400 with a 10–300 range gives 300.
    /// </summary>
    internal static float Seconds(float value, float fallback, float minimum, float maximum)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
        return Math.Max(minimum, Math.Min(maximum, value));
    }

    /// <summary>
    /// The held slot wins if it holds any light kind. Otherwise the first pro flashlight wins, then
    /// the first standard one, and -1 means none. For held 2 with [Flashlight, ProFlashlight,
    /// None], the result is 1.
    /// </summary>
    internal static int FlashlightSlot(LightKind[] inventory, int held)
    {
        if (held >= 0 && held < inventory.Length && inventory[held] != LightKind.None) return held;
        for (int slot = 0; slot < inventory.Length; slot++) if (inventory[slot] == LightKind.ProFlashlight) return slot;
        for (int slot = 0; slot < inventory.Length; slot++) if (inventory[slot] == LightKind.Flashlight) return slot;
        return -1;
    }

    /// <summary>
    /// The checks run in a fixed order, and the first failure is the message returned. An empty
    /// string means the purchase may go ahead.
    /// </summary>
    internal static string PurchaseError(bool ready, bool enabled, bool buyerAtTerminal,
        bool inverseInstalled, bool purchased, int quote, int price, int credits)
    {
        if (!ready) return "Waiting for compatible Teleporter Overdrive installations on every player.";
        if (!enabled) return "The host disabled the inverse flashlight upgrade.";
        if (!buyerAtTerminal) return "A living crew member must use the ship terminal.";
        if (!inverseInstalled) return "Install an Inverse Teleporter before purchasing the flashlight relay.";
        if (purchased) return "The Inverse Flashlight Relay is already installed for this save.";
        if (quote != price) return "The host changed the price. Request a new quote.";
        if (credits < price) return "Not enough group credits.";
        return "";
    }

    /// <summary>
    /// Same pattern as PurchaseError. The target checks come after the landed, busy and cooldown
    /// checks, so "radar target changed" is reported only when the teleporter is free.
    /// </summary>
    internal static string ExtractionError(bool ready, bool enabled, bool buyerAtTerminal,
        bool teleporterInstalled, bool landed, bool busy, bool coolingDown, bool validTarget,
        bool sameTarget, int quote, int price, int credits)
    {
        if (!ready) return "Waiting for compatible Teleporter Overdrive installations on every player.";
        if (!enabled) return "The host disabled priority extraction.";
        if (!buyerAtTerminal) return "A living crew member must use the ship terminal.";
        if (!teleporterInstalled) return "Install a regular Teleporter before ordering priority extraction.";
        if (!landed) return "Priority extraction is only available while the ship is landed.";
        if (busy) return "A priority extraction is already charging.";
        if (coolingDown) return "The teleporter is recharging. Try again when its cooldown ends.";
        if (!validTarget) return "Select a living crew member outside the ship on the radar monitor.";
        if (!sameTarget) return "The radar target changed. Request a new quote.";
        if (quote != price) return "The host changed the price. Request a new quote.";
        if (credits < price) return "Not enough group credits.";
        return "";
    }
}

/// <summary>
/// A single extraction order. Phase only moves forward, from Pending to AwaitingOwner to Completed,
/// or to Cancelled from any phase before Completed.
/// </summary>
internal sealed class ExtractionTicket
{
    internal readonly int Id;
    internal readonly ulong Buyer, Target;
    internal readonly int Paid;
    internal readonly double Started, ChargeSeconds;
    internal readonly float CooldownSeconds;
    internal ExtractionPhase Phase { get; private set; } = ExtractionPhase.Pending;

    internal ExtractionTicket(int id, ulong buyer, ulong target, int paid, double started,
        double charge, float cooldown)
    {
        // The amount paid is clamped again, so a refund can never leave the 0–100000 range.
        Id = id; Buyer = buyer; Target = target; Paid = Rules.Cost(paid);
        Started = started; ChargeSeconds = charge; CooldownSeconds = cooldown;
    }

    /// <summary>
    /// Returns true only once, at the first call after the charge ends. With Started = 100 and a 6
    /// second charge, a call at 105.9 gives false and one at 106 gives true.
    /// </summary>
    internal bool Prepare(double now)
    {
        if (Phase != ExtractionPhase.Pending || now < Started + ChargeSeconds) return false;
        Phase = ExtractionPhase.AwaitingOwner;
        return true;
    }

    /// <summary>
    /// The owner's reply is due within ReplyTimeout seconds after the charge. With the same
    /// numbers, the ticket times out after 114.
    /// </summary>
    internal bool TimedOut(double now)
    {
        return Phase == ExtractionPhase.AwaitingOwner &&
            now > Started + ChargeSeconds + Rules.ReplyTimeout;
    }

    /// <summary>
    /// Accepted only from the target client, for this ticket id, before the timeout.
    /// </summary>
    internal bool Complete(int id, ulong sender, double now)
    {
        if (Phase != ExtractionPhase.AwaitingOwner || id != Id || sender != Target || TimedOut(now)) return false;
        Phase = ExtractionPhase.Completed;
        return true;
    }

    /// <summary>
    /// Returns the paid amount the first time a Pending or AwaitingOwner ticket is cancelled. Later
    /// calls, and calls after completion, return 0, so a refund is never paid twice.
    /// </summary>
    internal int Cancel()
    {
        if (Phase == ExtractionPhase.Completed || Phase == ExtractionPhase.Cancelled) return 0;
        Phase = ExtractionPhase.Cancelled;
        return Paid;
    }
}

internal enum ExtractionPhase { Pending, AwaitingOwner, Completed, Cancelled }
