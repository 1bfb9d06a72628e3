/*
 * Rearranges a player's inventory around a teleport: it finds the held item or a flashlight to
 * keep, drops everything else at a captured pose, and updates the kept item's ship and factory
 * flags. Two game methods are reached by reflection, so ValidateHooks should run before
 * DropExcept, which invokes them. DropExcept walks a copy of the regular slots and then the
 * item-only slot, drops each item that is not kept, clears its slot and icon, and then fixes hand
 * state and carry weight. MoveRetainedItem then relocates the kept item and refreshes flashlight
 * lighting.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TeleporterOverdrive;

internal static class InventoryTransit
{
    /// <summary>
    /// Looked up once by name; either field is null when the game has no such method.
    /// </summary>
    private static readonly MethodInfo DropOne = AccessTools.Method(typeof(PlayerControllerB), "DropHeldItem");
    private static readonly MethodInfo GrabAnimation = AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool");

    internal static void ValidateHooks()
    {
        // Drop passes ten arguments by position, so any other parameter count is refused here
        // instead of failing during a teleport.
        if (DropOne == null || DropOne.GetParameters().Length != 10 || GrabAnimation == null)
        {
            throw new NotSupportedException("This game version has an unsupported inventory API; no teleporter upgrade was enabled.");
        }
    }

    internal static ulong Id(GrabbableObject item)
    {
        // NoItem stands for an item without a spawned network object.
        return item != null && item.NetworkObject != null && item.NetworkObject.IsSpawned ? item.NetworkObjectId : Rules.NoItem;
    }

    internal static GrabbableObject Held(PlayerControllerB player)
    {
        GrabbableObject item = player.currentlyHeldObjectServer;
        // Every flag must agree: the player holds something, and the item is marked held, is not
        // pocketed and belongs to this player.
        if (!player.isHoldingObject || item == null || !item.isHeld || item.isPocketed || item.playerHeldBy != player)
        {
            return null;
        }
        // Slot 50 is matched against ItemOnlySlot, not used as an ItemSlots index.
        if (player.currentItemSlot == 50)
        {
            return player.ItemOnlySlot == item ? item : null;
        }
        // Otherwise the index must be in range and that slot must contain this very item, or the
        // result is null.
        return player.currentItemSlot >= 0 && player.currentItemSlot < player.ItemSlots.Length && player.ItemSlots[player.currentItemSlot] == item ? item : null;
    }

    internal static LightKind Kind(GrabbableObject item)
    {
        // Anything that is not a FlashlightItem with item properties, null included, is None.
        if (!(item is FlashlightItem) || item.itemProperties == null)
        {
            return LightKind.None;
        }
        // Hyphens and spaces are stripped and case lowered, so "Pro-flashlight" and "Pro
        // Flashlight" both become "proflashlight".
        string name = item.itemProperties.itemName.Replace("-", "").Replace(" ", "").ToLowerInvariant();
        return name == "proflashlight" ? LightKind.ProFlashlight : name == "flashlight" ? LightKind.Flashlight : LightKind.None;
    }

    internal static GrabbableObject Flashlight(PlayerControllerB player)
    {
        int regular = player.ItemSlots.Length;
        // One kind per regular slot plus a last entry for the item-only slot, so index
        // ItemSlots.Length stands for that slot.
        LightKind[] kinds = new LightKind[regular + 1];
        for (int index = 0; index < regular; index++) { kinds[index] = Kind(player.ItemSlots[index]); }
        kinds[regular] = Kind(player.ItemOnlySlot);
        // With 4 regular slots, holding from slot 50 gives 4, holding nothing valid gives -1, and
        // holding slot 2 gives 2.
        int held = Held(player) == null ? -1 : player.currentItemSlot == 50 ? regular : player.currentItemSlot;
        int selected = Rules.FlashlightSlot(kinds, held);
        if (selected < 0) { return null; }
        // A negative result means no flashlight was chosen.
        return selected == regular ? player.ItemOnlySlot : player.ItemSlots[selected];
    }

    internal static bool Contains(PlayerControllerB player, GrabbableObject item)
    {
        return Array.IndexOf(player.ItemSlots, item) >= 0 || player.ItemOnlySlot == item;
    }

    internal static string RetentionError(GrabbableObject item)
    {
        // Only a belt bag holding at least one object gets a message; any other item gets
        // string.Empty.
        return item is BeltBagItem bag && bag.objectsInBag.Count > 0 ? "Empty the held belt bag first, or hold a different item. Priority extraction preserves one item, not a bag of items." : string.Empty;
    }

    internal static void DropExcept(PlayerControllerB player, GrabbableObject keep, DropPose pose)
    {
        // Fails before any drop if the kept item is no longer in this player's inventory.
        if (keep != null && !Contains(player, keep)) { throw new InvalidOperationException("Retained item left this player's inventory."); }
        GrabbableObject held = Held(player);
        // True when the hand holds something other than the kept item; its grab animation is
        // cleared before it is dropped.
        bool separateHand = held != null && held != keep;
        if (separateHand) { GrabAnimation.Invoke(player, new object[] { false, held }); }
        // A copy is walked so the loop is unaffected if dropping changes ItemSlots; afterwards
        // every slot still pointing at the item is cleared, and its icon hidden on the owner.
        foreach (GrabbableObject item in (GrabbableObject[])player.ItemSlots.Clone())
        {
            if (item == null || item == keep) { continue; }
            Drop(player, item, pose);
            for (int slot = 0; slot < player.ItemSlots.Length; slot++)
            {
                if (player.ItemSlots[slot] != item) { continue; }
                player.ItemSlots[slot] = null;
                if (player.IsOwner && HUDManager.Instance != null && slot < HUDManager.Instance.itemSlotIcons.Length) { HUDManager.Instance.itemSlotIcons[slot].enabled = false; }
            }
        }
        if (player.ItemOnlySlot != null && player.ItemOnlySlot != keep)
        {
            Drop(player, player.ItemOnlySlot, pose);
            player.ItemOnlySlot = null;
            if (player.IsOwner && HUDManager.Instance != null) { HUDManager.Instance.itemOnlySlotIcon.enabled = false; }
        }
        // Hand state is reset when the held item was dropped or nothing valid was held; a kept
        // item in hand stays held.
        if (separateHand || held == null)
        {
            player.currentlyHeldObjectServer = null;
            player.isHoldingObject = false;
            player.twoHanded = false;
            player.twoHandedAnimation = false;
            player.activatingItem = false;
            player.playerBodyAnimator.SetBool("cancelHolding", true);
            if (player.IsOwner && HUDManager.Instance != null)
            {
                HUDManager.Instance.holdingTwoHandedItem.enabled = false;
                HUDManager.Instance.ClearControlTips();
            }
        }
        // Weight is 1 plus the kept item's extra weight clamped to 0..10: 1.25 gives 1.25, 15
        // gives 11, 0.8 gives 1.
        player.carryWeight = keep == null ? 1f : 1f + Mathf.Clamp(keep.itemProperties.weight - 1f, 0f, 10f);
        if (player.IsOwner)
        {
            StartOfRound.Instance.SendChangedWeightEvent();
            // These UI refreshes are best effort; a failure is logged and the drops stay done.
            try
            {
                if (keep != null && held == keep) { keep.SetControlTipsForItem(); }
                // The ReservedItemSlotCore HUD is refreshed only when that type is loaded.
                Type reservedSlot = AccessTools.TypeByName("ReservedItemSlotCore.Patches.HUDPatcher");
                if (reservedSlot != null) { AccessTools.Method(reservedSlot, "UpdateUI")?.Invoke(null, null); }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Inventory UI refresh unavailable: " + exception.Message);
            }
        }
    }

    private static void Drop(PlayerControllerB player, GrabbableObject item, DropPose pose)
    {
        // The drop uses the captured pose, not the player's current transforms, plus the player's
        // ship and elevator flags.
        DropOne.Invoke(player, new object[] { item, true, false, pose.Player, pose.Hand, pose.HandRotation, pose.Eye, pose.EyeRotation, player.isInHangarShipRoom, player.isInElevator });
    }

    internal static void MoveRetainedItem(PlayerControllerB player, GrabbableObject item, bool intoShip)
    {
        if (item == null) { return; }
        // The same flag sets both ship arguments, and isInFactory gets its opposite.
        player.SetItemInElevator(intoShip, intoShip, item);
        item.isInFactory = !intoShip;
        FlashlightItem flashlight = item as FlashlightItem;
        if (flashlight != null && Kind(flashlight) != LightKind.None)
        {
            try
            {
                // The helmet light takes the flashlight's type and is lit only if the flashlight
                // is on and either this client is not the owner or the flashlight is pocketed.
                player.ChangeHelmetLight(flashlight.flashlightTypeID, flashlight.isBeingUsed && (!player.IsOwner || flashlight.isPocketed));
                if (flashlight.isPocketed) { player.pocketedFlashlight = flashlight; }
                if (player.IsOwner)
                {
                    // On the owner, a pocketed flashlight lights the helmet only while on, its own
                    // bulb and glow are switched off, and the state is then sent to the server.
                    flashlight.usingPlayerHelmetLight = flashlight.isPocketed && flashlight.isBeingUsed;
                    flashlight.SwitchFlashlight(flashlight.isBeingUsed);
                    if (flashlight.isPocketed)
                    {
                        flashlight.flashlightBulb.enabled = false;
                        flashlight.flashlightBulbGlow.enabled = false;
                    }
                    flashlight.PocketFlashlightServerRpc(flashlight.isBeingUsed);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Retained flashlight light refresh unavailable: " + exception.Message);
            }
        }
    }
}

internal enum LightKind { None, Flashlight, ProFlashlight }
