// Stand-in for the game the plug-in is loaded into (its players, items, ship teleporters, terminal,
// round, HUD and save code) and for Easy Save 3 (ES3, ES3File: keys and values in a plain text file).
// Called members only, with the plain behaviour the plug-in's jobs need; the HUD prints its tips.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public Transform localItemHolder, playerEye;
        public Animator playerBodyAnimator;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot, currentlyHeldObjectServer;
        public FlashlightItem pocketedFlashlight;
        /// <summary>50 stands for the only-slot.</summary>
        public int currentItemSlot, shipTeleporterId = -1;
        public bool isHoldingObject, twoHanded, twoHandedAnimation, activatingItem;
        public bool isInHangarShipRoom, isInElevator, isInsideFactory, isPlayerDead, isPlayerControlled;
        public float carryWeight = 1f, averageVelocity;
        public Vector3 velocityLastFrame;
        public ulong actualClientId;
        public string playerUsername;
        public EnemyAI redirectToEnemy;

        /// <summary>Drops every item where the player stands.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            foreach (var item in ItemSlots.Append(ItemOnlySlot).Where(item => item != null))
                DropHeldItem(item, itemsFall, disconnecting, transform.position, localItemHolder.position, localItemHolder.eulerAngles, playerEye.position, playerEye.eulerAngles, isInHangarShipRoom, isInElevator);
            Array.Clear(ItemSlots);
            ItemOnlySlot = currentlyHeldObjectServer = null;
            isHoldingObject = twoHanded = twoHandedAnimation = activatingItem = false;
            carryWeight = 1f;
        }

        /// <summary>Puts one item on the floor where the player stood.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DropHeldItem(GrabbableObject item, bool itemsFall, bool disconnecting, Vector3 playerPosition, Vector3 handPosition, Vector3 handRotation, Vector3 eyePosition, Vector3 eyeRotation, bool droppedInShip, bool droppedInElevator)
        {
            item.transform.SetParent(null);
            item.transform.position = playerPosition;
            item.isHeld = item.isPocketed = false;
            item.playerHeldBy = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem) => playerBodyAnimator.SetBool("Grab", setTrue);

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject) { }

        public void ChangeHelmetLight(int lightNumber, bool enable = true) { }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true) => transform.position = pos;
    }
}

public class EnemyAI : NetworkBehaviour { }

public class Item : ScriptableObject
{
    public string itemName;
    public float weight = 1f;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld, isPocketed, isBeingUsed, isInFactory;
    public PlayerControllerB playerHeldBy;
    public void SetControlTipsForItem() { }
}

public class FlashlightItem : GrabbableObject
{
    public int flashlightTypeID;
    public bool usingPlayerHelmetLight;
    public Light flashlightBulb, flashlightBulbGlow;

    public void SwitchFlashlight(bool on)
    {
        isBeingUsed = on;
        flashlightBulb.enabled = flashlightBulbGlow.enabled = on;
    }

    public void PocketFlashlightServerRpc(bool stillUsingFlashlight) { }
}

public class BeltBagItem : GrabbableObject
{
    public List<GrabbableObject> objectsInBag = new();
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string disabledHoverTip = "";
}

public class ShipTeleporter : NetworkBehaviour
{
    // Where the inverse teleporter sends a player: a spot inside the facility.
    private static readonly Vector3 Facility = new(0f, -120f, 40f);
    public bool isInverseTeleporter;
    /// <summary>The ship pad a regular teleport brings the player to; the inverse one's pad is teleportOutPosition.</summary>
    public Transform teleporterPosition, teleportOutPosition;
    public InteractTrigger buttonTrigger;
    public float cooldownAmount = 10f;
    private float cooldownTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (cooldownTime <= 0f) return;
        cooldownTime = Math.Max(0f, cooldownTime - Time.deltaTime);
        if (cooldownTime == 0f) buttonTrigger.interactable = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PressTeleportButtonServerRpc()
    {
        if (cooldownTime > 0f) return;
        PressButtonEffects();
        var players = StartOfRound.Instance.allPlayerScripts;
        if (!isInverseTeleporter)
        {
            var target = StartOfRound.Instance.mapScreen.targetedPlayer;
            if (target != null && !target.isPlayerDead)
            {
                target.DropAllHeldItems();
                target.isInHangarShipRoom = target.isInElevator = true;
                target.isInsideFactory = false;
                target.TeleportPlayer(teleporterPosition.position);
            }
        }
        else
        {
            for (int i = 0; i < players.Length; i++)
                if (players[i].isPlayerControlled && Vector3.Distance(players[i].transform.position, teleportOutPosition.position) < 1.5f)
                    TeleportPlayerOutWithInverseTeleporter(i, Facility);
        }
        cooldownTime = cooldownAmount;
        buttonTrigger.interactable = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PressButtonEffects() => Console.WriteLine($"[teleporter] {(isInverseTeleporter ? "inverse" : "regular")} button pressed");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TeleportPlayerOutWithInverseTeleporter(int playerObj, Vector3 teleportPos)
    {
        var player = StartOfRound.Instance.allPlayerScripts[playerObj];
        if (player.isPlayerDead) return;
        player.DropAllHeldItems();
        player.isInHangarShipRoom = player.isInElevator = false;
        player.isInsideFactory = true;
        player.TeleportPlayer(teleportPos);
    }
}

public class ManualCameraRenderer : MonoBehaviour
{
    public PlayerControllerB targetedPlayer;
}

public class SelectableLevel : ScriptableObject
{
    public bool spawnEnemiesAndScrap = true;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = [];
    public ManualCameraRenderer mapScreen;
    public SelectableLevel currentLevel;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, travellingToNewLevel, beganLoadingNewLevel, isChallengeFile;
    private void Awake() => Instance = this;
    public void SendChangedWeightEvent() { }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    public bool dungeonIsGenerating;
    private void Awake() => Instance = this;
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    private void Awake() => Instance = this;
    public void SetInsideLightingDimness(bool doNotLerp = false, bool setDimnessAtStart = false) { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public string currentSaveFileName = "LCSaveFile1";
    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, currentSaveFileName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues() => File.Delete(currentSaveFileName);
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public Image[] itemSlotIcons = [];
    public Image itemOnlySlotIcon, holdingTwoHandedItem;
    private void Awake() => Instance = this;
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") => Console.WriteLine($"[tip] {headerText}: {bodyText}");
    public void ClearControlTips() { }
    public void ShakeCamera(ScreenShakeType shakeType) => Console.WriteLine($"[camera] {shakeType} shake");
}

public enum ScreenShakeType { Big }

public class AudioReverbPresets : MonoBehaviour
{
    public AudioReverbTrigger[] audioPresets = [];
}

public class AudioReverbTrigger : MonoBehaviour
{
    public void ChangeAudioReverbForPlayer(PlayerControllerB pScript) { }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "", terminalEvent = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
}

public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText;
    public TerminalNode currentNode;
    public int textAdded, groupCredits, numberOfItemsInDropship;
    private TerminalNode storeNode, errorNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        storeNode = Page("Welcome to the Company store.\nOrder items by typing their name.\n\n[buyableItemsList]\n");
        errorNode = Page("There was no action supplied with the word.\n");
    }

    private static TerminalNode Page(string text)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = text;
        node.clearPreviousText = true;
        return node;
    }

    /// <summary>Stand-in for the keyboard: types a line and submits it.</summary>
    public void Type(string line)
    {
        screenText.text += line;
        textAdded = line.Length;
        LoadNewNode(ParsePlayerSentence());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text[^Math.Min(textAdded, screenText.text.Length)..].Trim().ToLowerInvariant();
        // Only the word store is recognised here and every other word gets the error page. The
        // game's terminal understands many more words.
        return typed == "store" ? storeNode : errorNode;
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        string text = TextPostProcess(node.displayText, node);
        screenText.text = node.clearPreviousText ? text : screenText.text + "\n" + text;
        textAdded = 0;
        RunTerminalEvents(node);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string TextPostProcess(string modifiedDisplayText, TerminalNode node) =>
        modifiedDisplayText.Replace("[buyableItemsList]", "* Walkie-talkie  //  Price: $12\n* Flashlight  //  Price: $15\n* Shovel  //  Price: $30\n* Pro-flashlight  //  Price: $25\n* Belt bag  //  Price: $45") + $"\nCredits: ${groupCredits}\n";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunTerminalEvents(TerminalNode node) { }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

/// <summary>Keys and values of one save, one "key=value" line each, in a file in the working folder.</summary>
public class ES3File
{
    private readonly string path;
    private readonly Dictionary<string, string> values = new();

    public ES3File(string filePath)
    {
        path = filePath;
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadAllLines(path))
        {
            int split = line.IndexOf('=');
            if (split > 0) values[line[..split]] = line[(split + 1)..];
        }
    }

    public void Save<T>(string key, T value) => values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
    public T Load<T>(string key, T defaultValue) => values.TryGetValue(key, out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
    public void Sync() => File.WriteAllLines(path, values.Select(pair => pair.Key + "=" + pair.Value));
}

public static class ES3
{
    public static T Load<T>(string key, string filePath, T defaultValue) => new ES3File(filePath).Load(key, defaultValue);

    public static void Save<T>(string key, T value, string filePath)
    {
        var file = new ES3File(filePath);
        file.Save(key, value);
        file.Sync();
    }
}
