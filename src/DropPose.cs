/*
 * Stores a snapshot of a player's body, item holder and eye positions and rotations, used later as
 * drop coordinates. Capture builds it from live transforms, and ValidNear decides whether the
 * stored snapshot is still usable near a given point.
 */
using UnityEngine;
using GameNetcodeStuff;

namespace TeleporterOverdrive;

internal readonly struct DropPose
{
    internal readonly Vector3 Player;
    internal readonly Vector3 Hand;
    internal readonly Vector3 HandRotation;
    internal readonly Vector3 Eye;
    internal readonly Vector3 EyeRotation;

    internal DropPose(Vector3 player, Vector3 hand, Vector3 handRotation, Vector3 eye, Vector3 eyeRotation)
    {
        Player = player;
        Hand = hand;
        HandRotation = handRotation;
        Eye = eye;
        EyeRotation = eyeRotation;
    }

    internal static DropPose Capture(PlayerControllerB player)
    {
        return new DropPose(player.transform.position, player.localItemHolder.position, player.localItemHolder.eulerAngles, player.playerEye.position, player.playerEye.eulerAngles);
    }

    internal bool ValidNear(Vector3 position)
    {
        // Every vector must be finite, the player must be within 12 units of the point, and the
        // hand and eye within 8 of the player; e.g. a pose at (0,0,0) passes against (10,0,0) but
        // fails against (13,0,0).
        return Finite(Player) && Finite(Hand) && Finite(Eye) && Finite(HandRotation) && Finite(EyeRotation) && Vector3.Distance(Player, position) < 12f && Vector3.Distance(Hand, Player) < 8f && Vector3.Distance(Eye, Player) < 8f;
    }

    private static bool Finite(Vector3 value)
    {
        // Each component is tested on its own, so one NaN or infinite coordinate rejects the whole
        // vector.
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }
}
