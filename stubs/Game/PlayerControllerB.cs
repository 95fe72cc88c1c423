/*
 * Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB): the fields the
 * plugin reads, dying with a body from the ragdoll prefabs, and the view's pitch in the private
 * cameraUp field. Methods the plugin patches keep the game's parameter names.
 */
using System.Runtime.CompilerServices;
using StandIn;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId, playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerControlled, isPlayerDead;
        public bool isInsideFactory, isInElevator, isInHangarShipRoom;
        public bool isClimbingLadder, inTerminalMenu, inSpecialInteractAnimation, inVehicleAnimation, jetpackControls, isUnderwater, isTypingChat;
        public bool disableMoveInput, disableLookInput, disableInteract;
        public EnemyAI inAnimationWithEnemy;
        public Camera gameplayCamera;
        public Transform thisPlayerBody;
        public Transform physicsParent;
        public DeadBodyInfo deadBody;
        /// <summary>The view's pitch, in degrees; positive looks down.</summary>
        float cameraUp;

        /// <summary>Nobody dies while the ship is in orbit.</summary>
        public bool AllowPlayerDeath() => StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            Die(bodyVelocity, spawnBody, causeOfDeath, deathAnimation);
            GameSync.SendDeath(this, bodyVelocity, spawnBody, causeOfDeath, deathAnimation);
        }

        /// <summary>This machine's part of a death, wherever it was decided.</summary>
        internal void Die(Vector3 bodyVelocity, bool spawnBody, CauseOfDeath causeOfDeath, int deathAnimation)
        {
            isPlayerDead = true;
            isPlayerControlled = false;
            Engine.Log($"[Game] {playerUsername} died ({causeOfDeath}).");
            if (spawnBody) SpawnDeadBody((int)playerClientId, bodyVelocity, (int)causeOfDeath, this, deathAnimation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController,
            int deathAnimation = 0, Transform overridePosition = null, Vector3 positionOffset = default)
        {
            GameObject prefab = StartOfRound.Instance.playerRagdolls[deathAnimation];
            // The ragdoll's root is its hips, a little under a metre above the feet.
            GameObject go = Object.Instantiate(prefab, transform.position + Vector3.up * 0.95f + positionOffset, transform.rotation);
            deadBody = go.GetComponent<DeadBodyInfo>();
            deadBody.playerScript = deadPlayerController;
            deadBody.playerObjectId = playerId;
            deadBody.causeOfDeath = (CauseOfDeath)causeOfDeath;
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) rb.velocity = bodyVelocity;
            Engine.Log($"[Game] The body of {playerUsername} ({prefab.name}) lies at {go.transform.position}.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdatePlayerRotationServerRpc(short newRot, short newYRot)
        {
            Engine.Log($"[Game] {playerUsername}'s view sent to the others (pitch {newRot}, yaw {newYRot}).");
            GameSync.SendPose(this);
        }

        /// <summary>The stand-in's way to turn the player: the body's yaw and the view's pitch.</summary>
        public void Look(float yaw, float pitch)
        {
            thisPlayerBody.rotation = Quaternion.Euler(0f, yaw, 0f);
            cameraUp = pitch;
            gameplayCamera.transform.localEulerAngles = new Vector3(pitch, 0f, 0f);
        }
    }
}
