/*
 * Maps function keys, with Shift and Ctrl as modifiers, to test actions on the local player. These
 * spawn horn items over the network, add annoyance or mark for death, place test and showcase
 * trumpets, and start hauntings or the kill through the host's director. Test trumpets are made
 * directly by the factory, so they have no message, no record and no events. Polling stops with no
 * keyboard or local player.
 */
using System.Linq;
using GameNetcodeStuff;
using TootForTat.Annoyance;
using TootForTat.Haunting;
using TootForTat.Trumpet;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TootForTat.DebugTools;

/// <summary>
/// Debug keys: the items to tune the sounds against, and a way to run the
/// whole behaviour by hand.
///
///   F5      Airhorn in front of you
///           Shift+F5 Clown horn instead (for comparing)
///   F6      +10 annoyance
///   F7      Mark yourself for death now
///   F8      A test trumpet: your scale, in front of you -- does it fit?
///           Shift+F8 a kill-scale one, 2.5 m away. Ctrl+F8 toggles a showcase
///           trumpet 3 m ahead that blasts on a loop until you turn it off again.
///   F9      A haunting now (Shift+F9 for the alternative)
///           Ctrl+F9 the kill now
///           Ctrl+Shift+F9 toggles the kill dummy
///   F10     Scores
///
/// Does not run while you are typing in the chat or the terminal, so nothing here
/// is typed into them.
/// </summary>
internal static class DebugKeys
{
    /// <summary>
    /// Each action fires once per press, because wasPressedThisFrame is true only in the frame the
    /// key goes down.
    /// </summary>
    public static void Poll(TootHost host)
    {
        var kb = Keyboard.current;
        var local = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController
            : null;
        if (kb == null || local == null) return;
        if (local.isTypingChat || local.inTerminalMenu) return;

        if (kb.f6Key.wasPressedThisFrame)
        {
            // A player already over the threshold gets no more points, and the log says so
            // instead.
            var r = host.Annoyance.Get(local);
            if (r.doomed)
                Plugin.Log.LogInfo("[Debug] Already over the kill threshold.");
            else
                host.Annoyance.AddScore(local, r, 10f, "got 10 debug points");
        }

        if (kb.f5Key.wasPressedThisFrame)
            SpawnItem(local, kb.shiftKey.isPressed ? "Clown horn" : "Airhorn");

        // Marks for death whatever the current score.
        if (kb.f7Key.wasPressedThisFrame)
            host.Annoyance.Mark(local, host.Annoyance.Get(local));

        if (kb.f8Key.wasPressedThisFrame)
        {
            if (kb.ctrlKey.isPressed) ToggleShowcase(local);
            else SpawnTestTrumpet(local, kb.shiftKey.isPressed);
        }
        if (kb.f9Key.wasPressedThisFrame)
        {
            // Without Ctrl, F9 runs a haunting, and Shift picks the alternative. With Ctrl it runs
            // the kill, or with Ctrl+Shift it toggles the dummy.
            if (!kb.ctrlKey.isPressed)
                host.Director.DebugHauntNow(local, kb.shiftKey.isPressed);
            else if (kb.shiftKey.isPressed)
                KillDummy.Toggle(local);
            else
                host.Director.DebugKillNow(local);
        }

        if (kb.f10Key.wasPressedThisFrame)
            Plugin.Log.LogInfo("[Debug] Annoyance records:\n" + host.Annoyance.Describe());
    }

    static void SpawnTestTrumpet(PlayerControllerB local, bool big)
    {
        var head = local.gameplayCamera.transform;
        float dist = big ? 2.5f : 4f;
        // Forward is flattened, so looking up or down still places it level with the eyes. Looking
        // straight up flattens to zero and puts it at the head. Kill-scale trumpets go at 2.5 m,
        // normal ones at 4 m.
        Vector3 pos = head.position + Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized * dist;
        float scale = big ? Plugin.Cfg.KillTrumpetScale.Value : Plugin.Cfg.TrumpetScale.Value;

        var tb = TrumpetFactory.Create(pos, Quaternion.LookRotation(head.position - pos), scale,
            parent: TrumpetFactory.MovingParentFor(local));
        if (tb == null) return;

        tb.FaceTarget = head;
        tb.ClearanceFrom = head;
        // Keep its offset from the player as they move.
        tb.FollowWithCurrentOffset(local.transform);
        tb.StartCoroutine(tb.BlastAndLinger(1.5f));

        Plugin.Log.LogInfo($"[Debug] Test trumpet at {dist} m, scale {scale}.");
    }

    // The showcase trumpet, while it is out.
    static TrumpetBehaviour _showcase;

    static void ToggleShowcase(PlayerControllerB local)
    {
        if (_showcase != null)
        {
            // Leave as gracefully as it comes: a silent wind-down rather than a
            // pop, so the toggle does not stand out.
            _showcase.StopAllCoroutines();
            // The loop coroutine is stopped first so it cannot blast during the shrink. The
            // reference is dropped at once, so the next press places a new one.
            _showcase.StartCoroutine(_showcase.ShrinkOut(0.3f, silent: true));
            _showcase = null;
            Plugin.Log.LogInfo("[Debug] Showcase trumpet removed.");
            return;
        }

        var head = local.gameplayCamera.transform;
        Vector3 forward = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
        // The cross product of up with the flattened forward gives a horizontal axis at right
        // angles to the view.
        Vector3 left = Vector3.Cross(Vector3.up, forward);
        float scale = Plugin.Cfg.TrumpetScale.Value;
        // Three metres ahead, shifted sideways by half its length.
        Vector3 pos = head.position + forward * 3f
            + left * (TrumpetFactory.ModelLength * scale * 0.5f);

        // The trumpet points along that sideways axis, so it lies across the line of sight rather
        // than facing the player.
        _showcase = TrumpetFactory.Create(pos, Quaternion.LookRotation(left, Vector3.up), scale,
            parent: TrumpetFactory.MovingParentFor(local));
        if (_showcase == null) return;

        _showcase.StartCoroutine(_showcase.LoopBlast(2f));
        Plugin.Log.LogInfo("[Debug] Showcase trumpet placed (Ctrl+F8 again to remove).");
    }

    static void SpawnItem(PlayerControllerB local, string itemName)
    {
        var round = StartOfRound.Instance;
        // Found by its display name in the round's item list; the first match wins.
        var item = round.allItemsList.itemsList.FirstOrDefault(i => i != null && i.itemName == itemName);
        if (item == null || item.spawnPrefab == null)
        {
            Plugin.Log.LogWarning($"[Debug] Item '{itemName}' not found.");
            return;
        }

        Vector3 pos = local.transform.position + local.transform.forward * 1.2f + Vector3.up * 0.6f;
        var go = Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity, round.propsContainer);

        var grab = go.GetComponent<GrabbableObject>();
        if (grab != null) grab.fallTime = 0f;

        // Spawned through Netcode so the item exists on every machine, not only this one.
        go.GetComponent<NetworkObject>().Spawn();
        Plugin.Log.LogInfo($"[Debug] Spawned {itemName}.");
    }
}
