using System;
using System.Collections.Generic;
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace TeleporterOverdrive;

internal static class TransitEffects
{
    /// <summary>
    /// Only charging rings are tracked, so they can be cancelled. Inverse and arrival effects are
    /// not kept.
    /// </summary>
    private static readonly List<TransitField> priority = new();
    private static int playingId = -1;

    internal static void Priority(int id, PlayerControllerB target, ShipTeleporter? pad, double elapsed, double duration)
    {
        // A repeated call for the same ticket id is ignored, so the rings are not restarted.
        if (playingId == id) return;
        CancelPriority();
        playingId = id;
        // Passing elapsed lets the rings start partway through the charge.
        if (pad != null) Spawn(pad.teleporterPosition, false, false, duration, elapsed, 1.1f);
        if (target != null)
        {
            Spawn(target.transform, false, false, duration, elapsed, .65f);
            Tip(target, "PRIORITY EXTRACTION", "Keep the desired item in your hands. The ship is locking onto you.");
        }
    }

    internal static void CancelPriority()
    {
        foreach (var field in priority) if (field != null) UnityEngine.Object.Destroy(field.gameObject);
        priority.Clear();
    }

    internal static void Reset()
    {
        CancelPriority();
        // Clearing the id allows the same ticket id to play again after a reset.
        playingId = -1;
    }

    internal static void Inverse(ShipTeleporter pad) =>
        Spawn(pad.teleportOutPosition, true, false, 5, 0, 1.1f);

    internal static void Arrive(PlayerControllerB target, ShipTeleporter? pad)
    {
        // Charging rings are removed before the arrival burst spawns.
        CancelPriority();
        Spawn(pad != null ? pad.teleporterPosition : target.transform, false, true, 1.8, 0, 1.1f);
        Tip(target, "EXTRACTION COMPLETE", "Held item secured. Welcome aboard.");
    }

    private static void Spawn(Transform anchor, bool inverse, bool arrival, double duration,
        double elapsed, float radius = 1.1f)
    {
        // Effects are optional. A failure is logged and never interrupts the caller.
        try
        {
            var field = TransitField.Create(anchor, inverse, arrival, duration, elapsed, radius);
            if (!inverse && !arrival) priority.Add(field);
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning("Optional teleporter effect unavailable: " + error.Message);
        }
    }

    private static void Tip(PlayerControllerB target, string title, string message)
    {
        try
        {
            // Only the target's owning client sees the tip.
            if (target.IsOwner && HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip(title, message, false, false, "LC_Tip1");
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning("Teleporter notification unavailable: " + error.Message);
        }
    }
}
