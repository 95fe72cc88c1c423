/*
 * Holds one player at a time in static fields. Lock disables their movement, look and interaction
 * and records a deadline. Release restores all three, forgets the player and stops the camera
 * shake. Tick, called from elsewhere, releases once the deadline has passed.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace TootForTat.Haunting;

/// <summary>
/// Holds the player in place for the beat between the trumpet appearing and the
/// sound of it, so that what they saw stays where they saw it. Released when the
/// blast or the kill comes, and on a timer so nothing can leave a player standing
/// still.
/// </summary>
internal static class VictimLock
{
    static PlayerControllerB _player;
    static float _until;

    public static bool Active => _player != null;

    public static void Lock(PlayerControllerB p, float maxSeconds)
    {
        _player = p;
        _until = Time.time + maxSeconds;
        p.disableMoveInput = true;
        p.disableLookInput = true;
        p.disableInteract = true;
    }

    public static void Release()
    {
        // Nothing locked means nothing to do, so repeated calls are harmless and the camera shake
        // is not stopped twice.
        if (_player == null) return;
        _player.disableMoveInput = false;
        _player.disableLookInput = false;
        _player.disableInteract = false;
        _player = null;

        if (HUDManager.Instance != null) HUDManager.Instance.StopShakingCamera();
    }

    public static void Tick()
    {
        if (_player != null && Time.time > _until) Release();
    }
}
