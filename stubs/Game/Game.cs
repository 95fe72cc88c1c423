/*
 * Stand-ins for the game's own classes besides the player: StartOfRound, GameNetworkManager,
 * HUDManager, RoundManager, GrabbableObject, NoisemakerProp, Item, AllItemsList, DeadBodyInfo,
 * ScanNodeProperties, EnemyAI, CauseOfDeath and ScreenShakeType. They hold the fields the plugin
 * reads; the camera shake and the noise for enemies print a line each. Methods the plugin patches
 * keep the game's parameter names and are never inlined.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast }

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool shipHasLanded, inShipPhase = true, shipIsLeaving, hangarDoorsClosed = true;
    public Transform elevatorTransform;
    public Transform propsContainer;
    public int collidersAndRoomMaskAndDefault;
    public AllItemsList allItemsList;
    public List<GameObject> playerRagdolls = new List<GameObject>();

    void Awake() => Instance = this;

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => Engine.Log("[Game] The round object has started.");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft() => Engine.Log("[Game] The ship has left the moon.");
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        if (!isHostingGame) return;
        // Writes just one value; the game's SaveGameValues stores much more of the save, such as
        // the group credits.
        ES3.Save("StandIn.ShipInOrbit", StartOfRound.Instance.inShipPhase, currentSaveFileName);
        Engine.Log($"[Game] Saved the game to {currentSaveFileName}.");
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    void Awake() => Instance = this;

    /// <summary>
    /// This stub only prints the shake type; the game's HUDManager shakes the player's view.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) => Engine.Log($"[HUD] Camera shake: {shakeType}");

    /// <summary>A shake stops by itself in this stand-in.</summary>
    public void StopShakingCamera()
    {
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public GameObject mapPropsContainer;

    void Awake() => Instance = this;

    /// <summary>
    /// This stub only prints a line; the game's PlayAudibleNoise also passes the noise on to the
    /// enemies in range.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0) =>
        Engine.Log($"[Noise] Enemies hear a noise at {noisePosition}, range {noiseRange:0.#}, loudness {noiseLoudness:0.00}{(noiseIsInsideClosedShip ? ", inside the closed ship" : "")}");
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool syncUseFunction;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public float fallTime = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }
}

public class NoisemakerProp : GrabbableObject
{
    public AudioSource noiseAudio, noiseAudioFar;
    public AudioClip[] noiseSFX = new AudioClip[0], noiseSFXFar = new AudioClip[0];
    public float noiseRange = 60f, minLoudness = 0.6f, maxLoudness = 1f, minPitch = 0.9f, maxPitch = 1f;
    readonly System.Random _random = new System.Random();

    /// <summary>A honk: a random clip at a random loudness and pitch, which enemies hear too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        if (playerHeldBy != null) transform.position = playerHeldBy.transform.position + Vector3.up;
        float loudness = minLoudness + (float)_random.NextDouble() * (maxLoudness - minLoudness);
        noiseAudio.pitch = minPitch + (float)_random.NextDouble() * (maxPitch - minPitch);
        noiseAudio.PlayOneShot(noiseSFX[_random.Next(noiseSFX.Length)], loudness);
        bool closedShip = playerHeldBy != null && playerHeldBy.isInElevator && StartOfRound.Instance.hangarDoorsClosed;
        RoundManager.Instance?.PlayAudibleNoise(transform.position, noiseRange, loudness, 0, closedShip);
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public int playerObjectId;
    public CauseOfDeath causeOfDeath;
    public bool detachedHead;
    public Transform detachedHeadObject;
    public Vector3 detachedHeadVelocity;
    public AudioClip playAudioOnDeath;
    /// <summary>Who carries the body; null while it lies.</summary>
    public Transform attachedTo;
    public bool overrideSpawnPosition;
    public bool bodyBleedingHeavily;
    bool serverSyncedPositionWithClients;

    /// <summary>A carried body goes where its carrier goes.</summary>
    void Update()
    {
        if (attachedTo != null) transform.position = attachedTo.position + Vector3.up;
    }

    /// <summary>A detached head flies off with the body's head velocity.</summary>
    void Start()
    {
        if (!detachedHead || detachedHeadObject == null) return;
        detachedHeadObject.SetParent(null, true);
        detachedHeadObject.GetComponent<Rigidbody>()?.AddForce(detachedHeadVelocity * 350f, ForceMode.Impulse);
        Engine.Log($"[Game] The head of {name} comes off with velocity {detachedHeadVelocity}.");
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
}

/// <summary>
/// Empty in this stub; the game's EnemyAI is the base class of its enemies and holds their
/// behaviour and state.
/// </summary>
public class EnemyAI : NetworkBehaviour
{
}
