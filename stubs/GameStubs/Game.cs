// Stand-in for the game's own classes (Assembly-CSharp), written from what SimpleOrbit reads,
// calls and patches: the round, the players, the ship door, triggers, lever, terminal, items,
// jetpack, cruiser, magnet and HUD. Each method the plug-in patches exists under the parameter
// names its patches bind. RPCs called by their owner are recorded in GameRpc.Sent (what the game
// would send); replayed ones (the RPC stage set to Execute) apply their effect. Not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public static class GameRpc
{
    // What the game sent over its own network, newest last: "<player>: <rpc>(<args>)".
    public static readonly List<string> Sent = new List<string>();
    public static event Action<NetworkBehaviour, string, object[]> OnSent;

    internal static void Record(NetworkBehaviour who, string rpc, params object[] args)
    {
        Sent.Add($"{who.name}: {rpc}({string.Join(", ", args)})");
        OnSent?.Invoke(who, rpc, args);
    }

    // A ServerRpc with one bool as it arrives at the server: its handler runs with the caller as
    // the sender.
    public static void Serve(Action<NetworkBehaviour, FastBufferReader, __RpcParams> handler, NetworkBehaviour target, bool value, ulong sender)
    {
        var w = new FastBufferWriter(1, Unity.Collections.Allocator.Temp);
        w.WriteValueSafe(in value);
        handler(target, new FastBufferReader(w.ToArray()), new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = sender } } });
    }
}

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped }

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class SelectableLevel : ScriptableObject
{
    public string sceneName = "";
    public string PlanetName = "";
    public string LevelDescription = "";
    public int levelID;
    public float timeToArrive = 2f;
    public GameObject planetPrefab;
    public bool levelIncludesSnowFootprints;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public float verticalOffset;
}

public class EnemyAI : NetworkBehaviour { }

public class PlayerPhysicsRegion : MonoBehaviour { }

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class OccludeAudio : MonoBehaviour
{
    public bool overridingLowPass;
    public float lowPassOverride = 20000f;
}

public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public bool set2D;

    /// <summary>
    /// The body is empty in this stub, unlike the game's, so a patch on it runs with nothing of the
    /// game's own voice handling around it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() { }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; set; }
    // Tips shown, newest last: "header: body".
    public readonly List<string> Tips = new List<string>();
    public int Shakes;

    void Awake() { Instance = this; }

    /// <summary>
    /// Only the header and body are recorded. isWarning, useSave and prefsKey are ignored, while
    /// the game shows the tip on its HUD, styles warnings, and with useSave keeps a flag under
    /// prefsKey.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Tips.Add(headerText + ": " + bodyText);

    /// <summary>
    /// This only counts calls. The shake type is ignored and no camera moves, unlike in the game.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) => Shakes++;
}

public class InteractTrigger : MonoBehaviour
{
    [Serializable] public class InteractEvent : UnityEvent<GameNetcodeStuff.PlayerControllerB> { }

    public string hoverTip = "";
    public bool interactable = true;
    public bool holdInteraction;
    public bool isLadder;
    public bool usingLadder;
    public Transform topOfLadderPosition, bottomOfLadderPosition, ladderHorizontalPosition, ladderPlayerPositionNode;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();

    // A player uses the trigger: nothing happens unless it is interactable.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Transform playerTransform)
    {
        if (!interactable || playerTransform == null) return;
        var p = playerTransform.GetComponent<GameNetcodeStuff.PlayerControllerB>();
        if (isLadder && p != null) { usingLadder = true; p.isClimbingLadder = true; p.currentTriggerInAnimationWith = this; }
        onInteractEarly.Invoke(p);
        onInteract.Invoke(p);
    }

    public void CancelLadderAnimation() => usingLadder = false;
}

public class HangarShipDoor : NetworkBehaviour
{
    public Animator shipDoorsAnimator;
    public InteractTrigger triggerScript;
    public bool buttonsEnabled = true;
    public Transform outsideDoorPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayDoorAnimation(bool closed)
    {
        if (shipDoorsAnimator != null) shipDoorsAnimator.SetBool("Closed", closed);
    }

    // The door buttons' persistent calls.
    public void SetDoorOpen() => StartOfRound.Instance?.SetDoorsClosedServerRpc(false);
    public void SetDoorClosed() => StartOfRound.Instance?.SetDoorsClosedServerRpc(true);
}

public class StartMatchLever : NetworkBehaviour
{
    public bool leverHasBeenPulled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PullLeverAnim(bool leverPulled) => leverHasBeenPulled = leverPulled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelStartGameClientRpc() => leverHasBeenPulled = false;
}

public class OutOfBoundsTrigger : MonoBehaviour
{
    // A player falling out of the level is put back at their spawn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
        var p = other != null ? other.GetComponent<GameNetcodeStuff.PlayerControllerB>() : null;
        if (p != null && p.IsOwner && StartOfRound.Instance != null)
            p.TeleportPlayer(StartOfRound.Instance.GetPlayerSpawnPosition((int)p.playerClientId));
    }
}

public class CompatibleNoun
{
    public TerminalNode result;
}

public class TerminalNode : ScriptableObject
{
    public int buyRerouteToMoon = -1;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class Terminal : MonoBehaviour
{
    public TerminalNode currentNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node) => currentNode = node;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public GameNetcodeStuff.PlayerControllerB playerHeldBy;
    public bool isBeingUsed;
    public bool isHeld;
    public PlayerPhysicsRegion PhysicsRegion;

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public PlayerPhysicsRegion GetPhysicsRegionOfDroppedObject(GameNetcodeStuff.PlayerControllerB playerDropping, out Vector3 hitPoint)
    {
        hitPoint = transform.position;
        return PhysicsRegion;
    }

    // The holder uses the item: it acts here at once, and the game tells everyone else.
    public void UseItemOnClient(bool buttonDown = true)
    {
        isBeingUsed = buttonDown;
        ItemActivate(buttonDown, buttonDown);
        ActivateItemRpc(buttonDown, buttonDown);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateItemRpc(bool onOff, bool buttonDown)
    {
        if (Sending && IsOwner) { GameRpc.Record(this, nameof(ActivateItemRpc), onOff, buttonDown); return; }
        isBeingUsed = onOff;
        ItemActivate(onOff, buttonDown);
    }
}

public class JetpackItem : GrabbableObject
{
    public bool jetpackActivated;
    public float jetpackPower;
    public Vector3 forces;
    public bool jetpackBroken;
    public bool streamlineJetpack;
    public float Thrust = 30f;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        jetpackActivated = buttonDown && !jetpackBroken;
        if (playerHeldBy != null && playerHeldBy.IsOwner) playerHeldBy.jetpackControls = jetpackActivated || playerHeldBy.jetpackControls;
    }

    public void DeactivateJetpack()
    {
        jetpackActivated = false;
        jetpackPower = 0f;
        if (playerHeldBy != null) playerHeldBy.jetpackControls = false;
    }

    // Thrust builds along the holder's up axis; a crash ray ahead kills when the push outruns
    // the distance to what it is heading into.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var p = playerHeldBy;
        if (p == null || !jetpackActivated) { forces = Vector3.zero; return; }
        jetpackPower = Mathf.Clamp(jetpackPower + Time.deltaTime * 10f, 0f, 500f);
        forces = Vector3.MoveTowards(forces, p.transform.up * Thrust, Time.deltaTime * 60f);
        p.externalForces += forces;
        if (Physics.Raycast(p.transform.position, forces, out RaycastHit hit, 25f, StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1, QueryTriggerInteraction.Ignore)
            && forces.magnitude - hit.distance > 50f)
        {
            p.KillPlayer(forces, true, CauseOfDeath.Gravity);
        }
    }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerAnimation(GameNetcodeStuff.PlayerControllerB playerWhoTriggered)
    {
        boolValue = !boolValue;
        UpdateAnimServerRpc(boolValue, false, (int)playerWhoTriggered.playerClientId);
    }

    // The lever asks the server: on the server its handler runs at once, a client's request goes
    // out (the host example carries it).
    public void UpdateAnimServerRpc(bool setBool, bool playSecondaryAudios, int playerWhoTriggered)
    {
        GameRpc.Record(this, nameof(UpdateAnimServerRpc), setBool);
        if (IsServer) GameRpc.Serve(__rpc_handler_1461767556, this, setBool, NetworkManager.LocalClientId);
    }

    public void UpdateAnimClientRpc(bool setBool, bool playSecondaryAudios = false, int playerWhoTriggered = -1)
    {
        boolValue = setBool;
        GameRpc.Record(this, nameof(UpdateAnimClientRpc), setBool);
    }

    // The server's handler of the lever's request: the requested state is applied.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void __rpc_handler_1461767556(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool setBool);
        ((AnimatedObjectTrigger)target).UpdateAnimClientRpc(setBool);
    }
}

public class VehicleController : NetworkBehaviour
{
    public float timeSinceSpringingDriverSeat = 10f;
    public GameNetcodeStuff.PlayerControllerB currentDriver;
    public float springForce = 12f;

    // The eject button: the driver's seat springs and throws the driver up and out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpringDriverSeatClientRpc()
    {
        timeSinceSpringingDriverSeat = 0f;
        if (currentDriver != null) currentDriver.externalForceAutoFade += transform.up * springForce;
    }

    public void Update() => timeSinceSpringingDriverSeat += Time.deltaTime;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool newGameIsLoading;
    public bool suckingPlayersOutOfShip;
    public bool firingPlayersCutsceneRunning;
    public bool suckingFurnitureOutOfShip;
    public bool beganLoadingNewLevel;
    public bool travellingToNewLevel;
    public bool hangarDoorsClosed = true;
    public bool magnetOn;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public int currentLevelID;
    public int randomMapSeed;
    public Collider shipInnerRoomBounds;
    public AudioClip shipDepartSFX, shipArriveSFX;
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts = new GameNetcodeStuff.PlayerControllerB[0];
    public Transform planetContainer, elevatorTransform, shipDoorNode, middleOfShipNode;
    public Transform[] playerSpawnPositions = new Transform[0];
    public Camera activeCamera;
    public GameObject currentPlanetPrefab, starSphereObject;
    public Animator outerSpaceSunAnimator;
    public AudioSource shipAmbianceAudio, shipMotorAudio;
    public AudioListener audioListener;
    public int collidersAndRoomMaskAndDefault = 2816 | 1;
    public AnimatedObjectTrigger magnetLever;

    void Awake() { Instance = this; }

    /// <summary>
    /// Start, Update and UpdatePlayerVoiceEffects are empty in this stub, so the round neither sets
    /// itself up nor advances by itself. The game does both in these methods.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerVoiceEffects() { }

    public Vector3 GetPlayerSpawnPosition(int playerNum, bool simpleTeleport = false)
    {
        if (playerNum >= 0 && playerNum < playerSpawnPositions.Length && playerSpawnPositions[playerNum] != null)
            return playerSpawnPositions[playerNum].position;
        return elevatorTransform != null ? elevatorTransform.position : Vector3.zero;
    }

    // The game's own check: in orbit, a local player found outside the ship room is put back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayerInShipIfOutOfRoomBounds()
    {
        var p = GameNetworkManager.Instance?.localPlayerController;
        if (p == null || p.isPlayerDead || !inShipPhase || shipInnerRoomBounds == null) return;
        if (!shipInnerRoomBounds.bounds.Contains(p.transform.position))
            p.TeleportPlayer(GetPlayerSpawnPosition((int)p.playerClientId));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForcePlayerIntoShip()
    {
        var p = GameNetworkManager.Instance?.localPlayerController;
        if (p != null && !p.isPlayerDead) p.TeleportPlayer(GetPlayerSpawnPosition((int)p.playerClientId));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDoorsClosedServerRpc(bool closed)
    {
        if (Sending) GameRpc.Record(this, nameof(SetDoorsClosedServerRpc), closed);
        hangarDoorsClosed = closed;
        foreach (var door in FindObjectsOfType<HangarShipDoor>()) door.PlayDoorAnimation(closed);
    }

    // Routing: the ship starts flying to levels[levelID].
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevelClientRpc(int levelID, int newGroupCreditsAmount)
    {
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        travellingToNewLevel = true;
    }

    public void SetMagnetOnClientRpc(bool on)
    {
        magnetOn = on;
        GameRpc.Record(this, nameof(SetMagnetOnClientRpc), on);
    }

    // The server's handler of a client's magnet switch: the requested state is applied.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void __rpc_handler_3212216718(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool on);
        ((StartOfRound)target).SetMagnetOnClientRpc(on);
    }
}

namespace Dissonance
{
    public class VoicePlayerState
    {
        public float Volume { get; set; } = 1f;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public ulong actualClientId;
        public ulong playerClientId;
        public ulong playerSteamId;
        public string playerUsername = "Player";
        public int health = 100;
        public Transform thisPlayerBody;
        public CharacterController thisController;
        public Camera gameplayCamera;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public float cameraUp;
        public Transform lastSyncedPhysicsParent;
        public bool updatePositionForNewlyJoinedClient;
        public float previousYRot;
        public float targetYRot;
        public List<int> previousAnimationStateHash = new List<int> { 0, 0, 0, 0, 0, 0 };
        public Animator playerBodyAnimator;
        public bool isWalking, isSprinting, isCrouching, isJumping, isFallingFromJump, isFallingNoJump;
        public bool inSpecialInteractAnimation, isClimbingLadder, performingEmote;
        public bool isTypingChat, inTerminalMenu, inSpecialMenu;
        public QuickMenuManager quickMenuManager;
        public float fallValue, fallValueUncapped;
        public bool takingFallDamage;
        public GrabbableObject currentlyHeldObjectServer;
        public bool jetpackControls, disablingJetpackControls;
        public Vector3 externalForces, externalForceAutoFade;
        public bool inVehicleAnimation;
        public EnemyAI inAnimationWithEnemy;
        public Transform jetpackTurnCompass;
        public Vector3 syncFullRotation;
        public int velocityAverageCount;
        public float averageVelocity;
        public float timeSinceTakingGravityDamage;
        public bool isGrabbingObjectAnimation;
        public InteractTrigger currentTriggerInAnimationWith;
        public bool speakingToWalkieTalkie, holdingWalkieTalkie;
        public AudioSource currentVoiceChatAudioSource;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public Dissonance.VoicePlayerState voicePlayerState = new Dissonance.VoicePlayerState();
        public bool voiceMuffledByEnemy;
        // The host's walking input for this frame (world space, m/s).
        public Vector3 Walk;

        // One frame of the local player's movement: walking, gravity unless grounded, and the
        // external forces, against the floors below; then the room flags.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            // The game moves the player through thisController's Move, with its own speeds,
            // jumping and slope handling. Here the position is set directly, and thisController
            // only receives the velocity and the grounded flag.
            if (!IsOwner || isPlayerDead || !isPlayerControlled) return;
            float dt = Time.deltaTime;
            Vector3 pos = transform.position;
            bool grounded = Physics.Raycast(pos + Vector3.up * 0.1f, Vector3.down, out RaycastHit floor, 0.2f, StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1, QueryTriggerInteraction.Ignore);
            if (grounded && fallValue <= 0f) { fallValue = 0f; fallValueUncapped = 0f; }
            // This frame falls at the speed reached so far; gravity adds to it for the next.
            Vector3 v = Walk + Vector3.up * fallValue + externalForces + externalForceAutoFade;
            if (!grounded || fallValue > 0f) { fallValue = Mathf.Clamp(fallValue - 38f * dt, -38f, 100f); fallValueUncapped -= 38f * dt; }
            Vector3 next = pos + v * dt;
            if (v.y < 0f && Physics.Raycast(pos + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 0.1f - v.y * dt, StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1, QueryTriggerInteraction.Ignore))
            {
                next.y = hit.point.y;
                if (fallValue < -20f) PlayerHitGroundEffects();
                fallValue = 0f;
            }
            if (thisController != null) { thisController.velocity = v; thisController.isGrounded = grounded; }
            transform.position = next;
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 2f * dt);
            externalForces = Vector3.zero;
            var sor = StartOfRound.Instance;
            if (sor != null && sor.shipInnerRoomBounds != null)
                isInHangarShipRoom = isInElevator = sor.shipInnerRoomBounds.bounds.Contains(transform.position);
        }

        // A hard landing hurts.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerHitGroundEffects()
        {
            if (fallValueUncapped < -39f) DamagePlayer(Mathf.RoundToInt(-fallValueUncapped) - 30, true, true, CauseOfDeath.Gravity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            // Only the position is set and fall speed and forces are cleared. withRotation, rot,
            // allowInteractTrigger and enableController are ignored here, though the game turns
            // the player when withRotation is set.
            transform.position = pos;
            fallValue = fallValueUncapped = 0f;
            externalForces = externalForceAutoFade = Vector3.zero;
        }

        public bool AllowPlayerDeath() => !isPlayerDead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            // This only marks the player dead and records the request. No body spawns, and
            // bodyVelocity, spawnBody, deathAnimation and positionOffset are ignored, unlike in
            // the game.
            if (isPlayerDead || !AllowPlayerDeath()) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            GameRpc.Record(this, "KillPlayerServerRpc", causeOfDeath);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // hasDamageSFX, callRPC, deathAnimation and fallDamage are ignored here, and no damage
            // is sent to others. force only reaches KillPlayer, which ignores it as well.
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health <= 0) KillPlayer(force, true, causeOfDeath);
        }

        // Drops the held item where the player is, or places it at placePosition.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            // parentObjectTo and matchRotationOfParent are ignored in this stub. The item is
            // always unparented, while the game can parent a placed item to parentObjectTo.
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            item.transform.SetParent(null, true);
            item.transform.position = placeObject ? placePosition : transform.position;
            item.playerHeldBy = null;
            item.isHeld = false;
            currentlyHeldObjectServer = null;
            if (Sending) GameRpc.Record(this, placeObject ? "PlaceObjectServerRpc" : "ThrowObjectServerRpc", item.name, item.transform.position, isInElevator, isInHangarShipRoom);
        }

        public void DisableJetpackControlsLocally() { jetpackControls = false; disablingJetpackControls = false; }
        public void DisableJetpackModeServerRpc() => GameRpc.Record(this, nameof(DisableJetpackModeServerRpc));
        public void ResetZAndXRotation()
        {
            var e = transform.localEulerAngles;
            transform.localEulerAngles = new Vector3(0f, e.y, 0f);
        }

        // ---- the game's own movement sync: sent by the owner, applied when replayed ----

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePlayerPositionRpc(Vector3 newPos, bool inElevator, bool isInShip, bool exhausted, bool isPlayerGrounded)
        {
            if (Sending && IsOwner) { GameRpc.Record(this, nameof(UpdatePlayerPositionRpc), newPos, inElevator, isInShip); return; }
            transform.position = newPos; isInElevator = inElevator; isInHangarShipRoom = isInShip;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePlayerRotationServerRpc(short newRot, short newYRot) => GameRpc.Record(this, nameof(UpdatePlayerRotationServerRpc), newRot, newYRot);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePlayerRotationFullServerRpc(Vector3 playerEulers, Vector3 cameraRotation, bool syncingCameraRotation) =>
            GameRpc.Record(this, nameof(UpdatePlayerRotationFullServerRpc), playerEulers, cameraRotation, syncingCameraRotation);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePlayerAnimationServerRpc(int animationState, float animationSpeed) =>
            GameRpc.Record(this, nameof(UpdatePlayerAnimationServerRpc), animationState, animationSpeed);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerJumpedServerRpc() => GameRpc.Record(this, nameof(PlayerJumpedServerRpc));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LandFromJumpRpc(bool hitHard, bool hitSoft)
        {
            if (Sending && IsOwner) GameRpc.Record(this, nameof(LandFromJumpRpc), hitHard, hitSoft);
            else isJumping = isFallingFromJump = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePlayerPhysicsParentServerRpc(Vector3 newPos, NetworkObjectReference setPhysicsParent, bool isOverride, bool inElevator, bool isInShip) =>
            GameRpc.Record(this, nameof(UpdatePlayerPhysicsParentServerRpc), newPos, inElevator, isInShip);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemovePlayerPhysicsParentServerRpc(Vector3 newPos, bool removeOverride, bool removeBoth, bool inElevator, bool isInShip) =>
            GameRpc.Record(this, nameof(RemovePlayerPhysicsParentServerRpc), newPos, inElevator, isInShip);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePlayerRotationClientRpc(short newRot, short newYRot)
        {
            cameraUp = newRot; targetYRot = newYRot;
            var e = transform.eulerAngles;
            transform.eulerAngles = new Vector3(e.x, newYRot, e.z);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePlayerAnimationClientRpc(int animationState, float animationSpeed)
        {
            // Only the speed reaches the animator. animationState is ignored, while the game
            // switches the body's animation layers to that state.
            if (playerBodyAnimator != null) playerBodyAnimator.SetFloat("animationSpeed", animationSpeed);
        }

        public void UpdatePlayerRotationFullWithCameraClientRpc(Vector3 playerEulers, Vector3 cameraRotation) { transform.eulerAngles = playerEulers; cameraUp = cameraRotation.x; }
        public void UpdatePlayerRotationFullClientRpc(Vector3 playerEulers) => transform.eulerAngles = playerEulers;
        public void IsInSpecialAnimationClientRpc(bool specialAnimation, float timed = 0f, bool climbingLadder = false) { inSpecialInteractAnimation = specialAnimation; isClimbingLadder = climbingLadder; }
        public void PlayerJumpedClientRpc() => isJumping = true;
        public void UpdatePlayerPhysicsParentClientRpc(Vector3 newPos, NetworkObjectReference setPhysicsParent, bool isOverride, bool inElevator, bool isInShip) { transform.position = newPos; isInElevator = inElevator; isInHangarShipRoom = isInShip; }
        public void RemovePlayerPhysicsParentClientRpc(Vector3 newPos, bool removeOverride, bool removeBoth, bool inElevator, bool isInShip) { transform.position = newPos; isInElevator = inElevator; isInHangarShipRoom = isInShip; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSpecialAnimationValue(bool specialAnimation, short yVal = 0, float timed = 0f, bool climbingLadder = false)
        {
            inSpecialInteractAnimation = specialAnimation; isClimbingLadder = climbingLadder;
            GameRpc.Record(this, "IsInSpecialAnimationServerRpc", specialAnimation, timed, climbingLadder);
        }
    }
}
