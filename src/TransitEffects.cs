/*
 * Plays the visual, sound and shake effects for priority extraction, the inverse warning and
 * arrival. TransitEffects decides when each effect starts and records the charge fields for the
 * extraction in progress, so they can be removed on arrival or cancellation. Each effect is a
 * TransitField created on its anchor's scene. It follows the anchor, updates its rings and light
 * every frame, and destroys itself when its time runs out. A failure while building an effect is
 * logged and does not interrupt the teleport.
 */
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
    /// Holds only the extraction charge fields. Inverse and arrival fields are not recorded and end
    /// on their own.
    /// </summary>
    private static readonly List<TransitField> priority = new();
    /// <summary>
    /// The id of the extraction whose effects were started, or -1. CancelPriority leaves it
    /// unchanged, so a repeat call with that id stays ignored until Reset.
    /// </summary>
    private static int playingId = -1;

    /// <summary>
    /// A repeat call with the same id does nothing. The elapsed time lets a field created late
    /// start partway through the charge, in step with the others.
    /// </summary>
    internal static void Priority(int id, PlayerControllerB target, ShipTeleporter? pad, double elapsed, double duration)
    {
        if (playingId == id) return;
        CancelPriority();
        playingId = id;
        if (pad != null) Spawn(pad.teleporterPosition, false, false, duration, elapsed, 1.1f);
        if (target != null)
        {
            Spawn(target.transform, false, false, duration, elapsed, .65f);
            Tip(target, "PRIORITY EXTRACTION", "Keep the desired item in your hands. The ship is locking onto you.");
        }
    }

    internal static void CancelPriority()
    {
        // The null check skips fields that have already destroyed themselves.
        foreach (var field in priority) if (field != null) UnityEngine.Object.Destroy(field.gameObject);
        priority.Clear();
    }

    internal static void Reset()
    {
        CancelPriority();
        playingId = -1;
    }

    /// <summary>
    /// A fixed 5 second warning at the inverse teleporter's exit point.
    /// </summary>
    internal static void Inverse(ShipTeleporter pad) =>
        Spawn(pad.teleportOutPosition, true, false, 5, 0, 1.1f);

    internal static void Arrive(PlayerControllerB target, ShipTeleporter? pad)
    {
        CancelPriority();
        // The 1.8 second duration matches the length of Soundscape.Arrival. The pad is the anchor
        // when there is one, and the target otherwise.
        Spawn(pad != null ? pad.teleporterPosition : target.transform, false, true, 1.8, 0, 1.1f);
        Tip(target, "EXTRACTION COMPLETE", "Held item secured. Welcome aboard.");
    }

    private static void Spawn(Transform anchor, bool inverse, bool arrival, double duration,
        double elapsed, float radius = 1.1f)
    {
        try
        {
            var field = TransitField.Create(anchor, inverse, arrival, duration, elapsed, radius);
            // Only charge fields are recorded, so CancelPriority can reach them.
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
            // Only the client that owns the target sees the tip.
            if (target.IsOwner && HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip(title, message, false, false, "LC_Tip1");
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning("Teleporter notification unavailable: " + error.Message);
        }
    }
}

/// <summary>
/// One teleporter effect on an anchor, which it follows: charging rings, the arrival light burst,
/// the sound and a camera shake, each made only when its local setting is on as the field is made.
/// The field removes itself once duration − elapsed has passed.
/// </summary>
internal sealed class TransitField : MonoBehaviour
{
    /// <summary>
    /// Three rings of 32 points each.
    /// </summary>
    private const int Rings = 3, Points = 32;
    private readonly List<LineRenderer> rings = new();
    private Transform anchor = null!;
    private Light? burst;
    /// <summary>
    /// Born is the unscaled real time at creation. Together with elapsed, it sets the progress.
    /// </summary>
    private double duration, elapsed, born;
    private float radius, spin;

    internal static TransitField Create(Transform anchor, bool inverse, bool arrival, double duration,
        double elapsed, float radius)
    {
        var host = new GameObject(Plugin.Name + (arrival ? " arrival" : inverse ? " inverse warning" : " charge"));
        // The field unloads with the anchor's scene.
        SceneManager.MoveGameObjectToScene(host, anchor.gameObject.scene);
        var field = host.AddComponent<TransitField>();
        field.anchor = anchor;
        field.duration = duration;
        field.elapsed = elapsed;
        field.radius = radius;
        // Real time since startup, so progress does not follow the game's time scale.
        field.born = Time.realtimeSinceStartupAsDouble;
        field.spin = Random.Range(0f, 360f);
        if (Plugin.VisualsEnabled.Value)
        {
            for (int i = 0; i < Rings; i++)
            {
                // Each ring has its own GameObject, so OnDestroy has to remove the rings
                // separately.
                var ring = new GameObject(host.name + " ring").AddComponent<LineRenderer>();
                ring.loop = true;
                ring.positionCount = Points;
                ring.widthMultiplier = .04f;
                field.rings.Add(ring);
            }
            if (arrival)
            {
                field.burst = host.AddComponent<Light>();
                // The light's range is six times the radius: 1.1 gives 6.6.
                field.burst.range = radius * 6f;
            }
        }
        if (Plugin.SoundEnabled.Value)
        {
            float[] samples = arrival ? Soundscape.Arrival() : Soundscape.Charge(duration, inverse);
            var clip = AudioClip.Create(host.name, samples.Length, 1, Soundscape.SampleRate, false);
            clip.SetData(samples, 0);
            var source = host.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = Plugin.EffectsVolume.Value;
            // A field made partway through the charge starts its sound at the same point.
            source.time = (float)Math.Min(elapsed, clip.length);
            source.Play();
        }
        // The shake happens only when a locally owned, controlled player is within 8 units of the
        // anchor.
        if (Plugin.CameraShake.Value && HUDManager.Instance != null && LocalPlayerNear(anchor.position))
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
        // Runs Update at once, so the rings have positions on the first frame. A field whose time
        // has already passed is destroyed right away.
        field.Update();
        return field;
    }

    private static bool LocalPlayerNear(Vector3 position)
    {
        if (StartOfRound.Instance == null) return false;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
            if (player != null && player.IsOwner && player.isPlayerControlled && Vector3.Distance(player.transform.position, position) < 8f) return true;
        return false;
    }

    private void Update()
    {
        // With elapsed 2 s, duration 6 s and 1 s since creation, the progress is 0.5.
        double progress = (elapsed + Time.realtimeSinceStartupAsDouble - born) / duration;
        if (anchor == null || progress >= 1)
        {
            Destroy(gameObject);
            return;
        }
        transform.position = anchor.position;
        // The rings tighten, climb and turn faster as the charge builds.
        for (int i = 0; i < rings.Count; i++)
        {
            // With radius 1.1 at progress 0.5, ring 1 measures 1.1 × 0.825 × 1.15 ≈ 1.04.
            float size = radius * (1f - .35f * (float)progress) * (1f + .15f * i);
            float height = .2f + i * .6f * (float)progress;
            for (int point = 0; point < Points; point++)
            {
                double angle = (spin + 360 * progress * (i + 1)) * Math.PI / 180 + point * 2 * Math.PI / Points;
                rings[i].SetPosition(point, transform.position + new Vector3((float)Math.Cos(angle) * size, height, (float)Math.Sin(angle) * size));
            }
        }
        // The burst dims in a straight line from an intensity of 12 down to 0.
        if (burst != null) burst.intensity = 12f * (1f - (float)progress);
    }

    private void OnDestroy()
    {
        foreach (var ring in rings) if (ring != null) Destroy(ring.gameObject);
    }
}
