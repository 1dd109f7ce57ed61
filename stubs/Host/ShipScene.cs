// Host example, the game's part: the ship scene that SimpleOrbit finds by name and type, and the
// game's frame around the plug-in. A stand-in for the game, not the game: boxes, not models.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public sealed class ShipScene
{
    public const string ShipSceneName = "SampleSceneRelay";
    public const int Players = 4;

    public StartOfRound Sor;
    public PlayerControllerB[] All;
    public PlayerControllerB Local;
    public HangarShipDoor Door;
    public Transform LeftLeaf, RightLeaf;
    public InteractTrigger StartButton, StopButton, Ladder;
    public StartMatchLever Lever;
    public Terminal Terminal;
    public HUDManager Hud;
    public JetpackItem Jetpack;
    public GrabbableObject Flashlight;
    public VehicleController Cruiser;
    public GameObject StarSphere, Planet;
    public NetworkManager Net;
    float _arriveAt = -1f;
    int _syncFrame;

    static GameObject Box(string name, Transform parent, Vector3 localPos, Vector3 size, int layer, bool trigger = false, bool renderer = true)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        var c = go.AddComponent<BoxCollider>();
        c.size = size; c.isTrigger = trigger;
        if (renderer)
        {
            var r = go.AddComponent<MeshRenderer>();
            r.LocalBounds = new Bounds(Vector3.zero, size);
            r.sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = name };
        }
        return go;
    }

    static Transform Node(string name, Transform parent, Vector3 localPos)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPos;
        return t;
    }

    static T Add<T>(string name, Transform parent, Vector3 localPos) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        return go.AddComponent<T>();
    }

    // What BepInEx does, then the game: the plug-in is loaded from the working folder's BepInEx
    // (its config in BepInEx/config), then the ship scene starts.
    public static ShipScene Start(string folder, int localIndex, bool server, params string[] otherMods)
    {
        BepInEx.Paths.GameRootPath = folder;
        foreach (var guid in otherMods) BepInEx.Bootstrap.Chainloader.List(guid);
        var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // Unity Netcode sets Singleton itself when a NetworkManager starts, and IsServer and
        // IsListening are read-only there; this scene assigns them directly.
        NetworkManager.Singleton = net;
        net.IsServer = server;
        net.IsListening = true;
        net.LocalClientId = (ulong)localIndex;
        if (server) net.Connect(0);
        BepInEx.Bootstrap.Chainloader.Load(typeof(SimpleOrbit.Plugin));
        return Build(net, localIndex);
    }

    // The ship in orbit, the players (localIndex plays), the levels; StartOfRound.Start runs
    // (patched by the plug-in to create its runner).
    public static ShipScene Build(NetworkManager net, int localIndex)
    {
        var s = new ShipScene { Net = net };
        while (SceneManager.sceneCount > 0) SceneManager.Unload(SceneManager.GetSceneAt(0).name);
        // Unity has no settable ActiveScene and loads scenes with LoadScene and SetActiveScene;
        // here Load returns the scene and it is assigned.
        SceneManager.ActiveScene = SceneManager.Load(ShipSceneName);

        var env = new GameObject("Environment");
        var ship = new GameObject("HangarShip").transform;
        // The room: x -8..8, y 0..5, z -4..4; the door in the +X wall.
        Box("Floor", ship, new Vector3(0, -0.25f, 0), new Vector3(16, 0.5f, 8), 8);
        Box("Ceiling", ship, new Vector3(0, 5.25f, 0), new Vector3(16, 0.5f, 8), 8);
        Box("WallBack", ship, new Vector3(-8.25f, 2.5f, 0), new Vector3(0.5f, 5, 8), 8);
        Box("WallLeft", ship, new Vector3(0, 2.5f, -4.25f), new Vector3(16, 5, 0.5f), 8);
        Box("WallRight", ship, new Vector3(0, 2.5f, 4.25f), new Vector3(16, 5, 0.5f), 8);
        var room = Box("ShipInnerRoomBounds", ship, new Vector3(0, 2.5f, 0), new Vector3(16, 5, 8), 11, trigger: true, renderer: false);

        // The door: two leaves that the animator's "Closed" moves apart by 1.5 m.
        var doorGo = new GameObject("HangarShipDoor");
        doorGo.transform.SetParent(ship, false);
        doorGo.transform.localPosition = new Vector3(8f, 0, 0);
        s.Door = doorGo.AddComponent<HangarShipDoor>();
        var anim = Add<Animator>("AnimatedShipDoor", doorGo.transform, Vector3.zero);
        s.Door.shipDoorsAnimator = anim;
        s.LeftLeaf = Box("HangarDoorLeft (1)", anim.transform, new Vector3(0, 1.5f, -1f), new Vector3(0.3f, 3, 2), 8).transform;
        s.RightLeaf = Box("HangarDoorRight (1)", anim.transform, new Vector3(0, 1.5f, 1f), new Vector3(0.3f, 3, 2), 8).transform;
        Box("WallFrontLeft", ship, new Vector3(8.25f, 2.5f, -3f), new Vector3(0.5f, 5, 2), 8);
        Box("WallFrontRight", ship, new Vector3(8.25f, 2.5f, 3f), new Vector3(0.5f, 5, 2), 8);
        anim.SetBool("Closed", true);
        anim.BoolSet += (n, closed) =>
        {
            if (n != "Closed") return;
            s.LeftLeaf.localPosition = new Vector3(0, 1.5f, closed ? -1f : -2.5f);
            s.RightLeaf.localPosition = new Vector3(0, 1.5f, closed ? 1f : 2.5f);
        };
        s.Door.triggerScript = Add<InteractTrigger>("DoorTrigger", doorGo.transform, new Vector3(-0.5f, 1.5f, 0));
        s.Door.triggerScript.hoverTip = "Use door : [E]";
        s.Door.outsideDoorPoint = new GameObject("OutsideDoorPoint").transform;
        s.Door.outsideDoorPoint.SetParent(doorGo.transform, false);
        s.Door.outsideDoorPoint.localPosition = new Vector3(1.5f, 0, 0);

        // The button panel beside the door; vanilla switches the buttons off in orbit.
        var panel = new GameObject("DoorButtonPanel").transform;
        panel.SetParent(ship, false);
        panel.localPosition = new Vector3(7.5f, 1.2f, -3.5f);
        s.StartButton = Add<InteractTrigger>("Cube", Node("StartButton", panel, new Vector3(0, 0.15f, 0)), Vector3.zero);
        s.StartButton.hoverTip = "Open door : [E]";
        s.StartButton.onInteract.AddPersistentCall(s.Door, "PlayDoorAnimation", false);
        s.StopButton = Add<InteractTrigger>("Cube", Node("StopButton", panel, new Vector3(0, -0.15f, 0)), Vector3.zero);
        s.StopButton.hoverTip = "Close door : [E]";
        s.StopButton.onInteract.AddPersistentCall(s.Door, "PlayDoorAnimation", true);
        s.StartButton.interactable = s.StopButton.interactable = false;

        // A ladder up the outside of the ship, off in orbit.
        s.Ladder = Box("LadderTrigger", ship, new Vector3(9f, 2.5f, -4.5f), new Vector3(0.5f, 5, 0.5f), 9, trigger: true).AddComponent<InteractTrigger>();
        s.Ladder.isLadder = true; s.Ladder.interactable = false;
        s.Ladder.topOfLadderPosition = Node("Top", s.Ladder.transform, new Vector3(0, 2.5f, 0));
        s.Ladder.bottomOfLadderPosition = Node("Bottom", s.Ladder.transform, new Vector3(0, -2.5f, 0));
        s.Ladder.ladderHorizontalPosition = Node("Horizontal", s.Ladder.transform, Vector3.zero);
        s.Ladder.ladderPlayerPositionNode = Node("PlayerNode", s.Ladder.transform, new Vector3(0.5f, 0, 0));
        s.Ladder.gameObject.SetActive(false);

        // Outside parts that vanilla hides in orbit.
        foreach (var (n, p) in new[] { ("OutsideShipRoom", new Vector3(0, 2.5f, 0)), ("ShipLightsPost", new Vector3(4, 6, 0)), ("ThrusterBackLeft", new Vector3(-9, 1, -3)) })
            Box(n, ship, p, new Vector3(2, 2, 2), 0).SetActive(false);

        s.Lever = Add<StartMatchLever>("StartGameLever", ship, new Vector3(-6, 1.2f, 3.5f));
        s.Terminal = Add<Terminal>("Terminal", ship, new Vector3(-7, 1, -3));
        s.Cruiser = Add<VehicleController>("CompanyCruiser", ship, new Vector3(-4, 0.5f, 0));
        var magnet = Add<AnimatedObjectTrigger>("MagnetLever", ship, new Vector3(6, 1.2f, 3.8f));
        var magnetTrigger = Add<InteractTrigger>("MagnetTrigger", magnet.transform, Vector3.zero);
        magnetTrigger.hoverTip = "Magnet : [E]";
        magnetTrigger.onInteract.AddListener(magnet.TriggerAnimation);

        // The sky: the star sphere, the sun and the planet of the current level.
        var stars = new GameObject("StarSphere"); stars.AddComponent<MeshRenderer>();
        s.StarSphere = stars;
        var sunContainer = new GameObject("SunAnimContainer");
        var sunTex = Add<MeshRenderer>("SunTexture", sunContainer.transform, new Vector3(0, 300, 800));
        var sunLight = Add<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>("SunLight", sunContainer.transform, Vector3.zero);
        sunLight.GetComponent<Light>().type = LightType.Directional;
        new GameObject("LocalFog").AddComponent<UnityEngine.Rendering.HighDefinition.LocalVolumetricFog>();
        var planets = new GameObject("PlanetContainer").transform;
        planets.position = new Vector3(0, -60, 200);

        // The round itself.
        var sorGo = new GameObject("StartOfRound");
        s.Sor = sorGo.AddComponent<StartOfRound>();
        var sor = s.Sor;
        sor.elevatorTransform = ship;
        sor.shipInnerRoomBounds = room.GetComponent<BoxCollider>();
        sor.planetContainer = planets;
        sor.starSphereObject = stars;
        sor.outerSpaceSunAnimator = sunContainer.AddComponent<Animator>();
        sor.shipDoorNode = Node("ShipDoorNode", ship, new Vector3(8.5f, 1, 0));
        sor.middleOfShipNode = Node("MiddleOfShip", ship, new Vector3(0, 1, 0));
        sor.magnetLever = magnet;
        sor.shipDepartSFX = AudioClip.Create("ShipDepart", 48000 * 4, 1, 48000, false);
        sor.shipArriveSFX = AudioClip.Create("ShipArrive", 48000 * 5, 1, 48000, false);
        sor.shipAmbianceAudio = sorGo.AddComponent<AudioSource>();
        sor.shipMotorAudio = Add<AudioSource>("ShipMotor", ship, Vector3.zero);
        sor.shipMotorAudio.clip = AudioClip.Create("ShipMotor", 48000, 1, 48000, false);
        sor.randomMapSeed = 12345;
        sor.levels = new[]
        {
            Level(0, "41-Experimentation", "Level1Experimentation", "A rocky world"),
            Level(1, "56-Vow", "Level3Vow", "A forested, flooded moon"),
            Level(2, "8-Titan", "Level8Titan", "An icy moon"),
            Level(3, "7-Aquatis", "Aquatis", "A modded ocean moon"),
        };
        sor.currentLevel = sor.levels[0];
        sor.inShipPhase = true;
        sor.hangarDoorsClosed = true;
        s.Planet = new GameObject("PlanetModel");
        s.Planet.transform.SetParent(planets, false);
        s.Planet.AddComponent<MeshRenderer>().LocalBounds = new Bounds(Vector3.zero, Vector3.one * 40);
        sor.currentPlanetPrefab = s.Planet;
        foreach (var l in sor.levels) l.planetPrefab = s.Planet;

        s.Hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        GameNetworkManager.Instance = gnm;

        // The players: index i is client i; localIndex is this process's player.
        s.All = new PlayerControllerB[Players];
        sor.playerSpawnPositions = new Transform[Players];
        for (int i = 0; i < Players; i++)
        {
            sor.playerSpawnPositions[i] = Node("Spawn" + i, ship, new Vector3(-2 + i, 0, 0));
            var p = Add<PlayerControllerB>("Player" + i, null, sor.playerSpawnPositions[i].position);
            p.playerClientId = p.actualClientId = p.OwnerClientId = (ulong)i;
            p.playerSteamId = 76561190000000000UL + (ulong)i;
            p.playerUsername = "Player" + i;
            p.thisPlayerBody = p.transform;
            p.thisController = p.gameObject.AddComponent<CharacterController>();
            // CharacterController.isGrounded is read-only in Unity and comes from Move; here it is
            // assigned and stays true.
            p.thisController.isGrounded = true;
            p.playerBodyAnimator = p.gameObject.AddComponent<Animator>();
            p.quickMenuManager = p.gameObject.AddComponent<QuickMenuManager>();
            p.gameplayCamera = Add<Camera>("Camera", p.transform, new Vector3(0, 1.6f, 0));
            p.gameplayCamera.gameObject.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            p.jetpackTurnCompass = Node("JetpackTurnCompass", p.transform, Vector3.zero);
            p.currentVoiceChatAudioSource = Add<AudioSource>("Voice", p.transform, new Vector3(0, 1.6f, 0));
            p.currentVoiceChatAudioSource.spatialBlend = 1f;
            p.currentVoiceChatAudioSource.gameObject.AddComponent<OccludeAudio>();
            p.currentVoiceChatAudioSource.gameObject.AddComponent<AudioHighPassFilter>().enabled = false;
            p.currentVoiceChatIngameSettings = p.currentVoiceChatAudioSource.gameObject.AddComponent<PlayerVoiceIngameSettings>();
            p.isPlayerControlled = i == localIndex;
            s.All[i] = p;
        }
        sor.allPlayerScripts = s.All;
        s.Local = s.All[localIndex];
        gnm.localPlayerController = s.Local;
        // Camera.main is read-only in Unity, which finds the camera tagged MainCamera; here it is
        // assigned.
        Camera.main = s.Local.gameplayCamera;
        sor.activeCamera = s.Local.gameplayCamera;
        sor.audioListener = s.Local.gameplayCamera.gameObject.AddComponent<AudioListener>();

        // Items on the floor: a jetpack and a flashlight.
        s.Jetpack = Item<JetpackItem>(s, "Jetpack", 1001, new Vector3(-5, 0.3f, -2));
        s.Flashlight = Item<GrabbableObject>(s, "Flashlight", 1002, new Vector3(-5, 0.3f, 2));

        // Unity calls Awake itself when a component is added to an active object, and Start before
        // the first Update; here both are called by hand, Awake first.
        sor.SendMessage("Awake");
        // Keyboard.current has no public setter in the Input System, which sets it from the
        // attached device.
        Keyboard.current = new Keyboard();
        Event.current = new Event { type = EventType.Repaint };
        sor.Start();
        return s;
    }

    static SelectableLevel Level(int id, string planet, string scene, string description)
    {
        var l = ScriptableObject.CreateInstance<SelectableLevel>();
        l.levelID = id; l.PlanetName = planet; l.sceneName = scene; l.LevelDescription = description; l.name = scene + "Level";
        return l;
    }

    static T Item<T>(ShipScene s, string name, ulong id, Vector3 at) where T : GrabbableObject
    {
        var item = Add<T>(name, null, at);
        item.gameObject.AddComponent<NetworkObject>().NetworkObjectId = id;
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.itemName = name;
        item.itemProperties.verticalOffset = 0.25f;
        s.Net.SpawnManager.SpawnedObjects[id] = item.NetworkObject;
        return item;
    }

    // ---- what a player does ----

    public void Hold(PlayerControllerB p, GrabbableObject item)
    {
        item.playerHeldBy = p; item.isHeld = true; item.OwnerClientId = p.playerClientId;
        item.transform.SetParent(p.transform, false);
        item.transform.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
        p.currentlyHeldObjectServer = item;
    }

    public void Use(PlayerControllerB p, bool on) => p.currentlyHeldObjectServer?.UseItemOnClient(on);

    public void Orbit()
    {
        foreach (var l in Sor.levels) SceneManager.Unload(l.sceneName);
        Sor.inShipPhase = true; Sor.shipHasLanded = false; Sor.shipIsLeaving = false; Sor.beganLoadingNewLevel = false;
        StartButton.interactable = StopButton.interactable = false;
        Ladder.gameObject.SetActive(false);
        if (Sor.currentPlanetPrefab != null) Sor.currentPlanetPrefab.SetActive(true);
    }

    // The lever pulled for landing: the level loads and the ship lands.
    public void Land()
    {
        Lever.PullLeverAnim(true);
        Sor.beganLoadingNewLevel = true;
        SceneManager.Load(Sor.currentLevel.sceneName);
        Sor.inShipPhase = false; Sor.shipHasLanded = true; Sor.beganLoadingNewLevel = false;
        Sor.hangarDoorsClosed = false;
        StartButton.interactable = StopButton.interactable = true;
    }

    // Routing to a moon at the terminal: the confirm screen (-2, its confirm option leading to the
    // level), the confirm, then the ship flies for timeToArrive seconds.
    public void Route(int levelId)
    {
        var confirm = ScriptableObject.CreateInstance<TerminalNode>();
        confirm.buyRerouteToMoon = levelId;
        var ask = ScriptableObject.CreateInstance<TerminalNode>();
        ask.buyRerouteToMoon = -2;
        ask.terminalOptions = new[] { new CompatibleNoun { result = confirm } };
        Terminal.LoadNewNode(ask);
        Terminal.LoadNewNode(confirm);
        Sor.ChangeLevelClientRpc(levelId, 0);
        Sor.currentPlanetPrefab = Sor.currentLevel.planetPrefab;
        _arriveAt = Time.time + Math.Max(Sor.currentLevel.timeToArrive, 3f);
    }

    // ---- the game's frame ----

    public void Frame(float dt = 1f / 60f)
    {
        // Unity's Time has no Advance method, because the engine moves time between frames; here
        // each Frame call moves it by dt.
        Time.Advance(dt);
        if (Net.IsServer || !Net.IsListening) Net.ServerTime = new NetworkTime(Time.time);
        else Net.ServerTime = new NetworkTime(Net.ServerTime.Time + dt);
        if (_arriveAt >= 0f && Time.time >= _arriveAt) { Sor.travellingToNewLevel = false; _arriveAt = -1f; }

        // Unity calls Update, LateUpdate and OnGUI on enabled behaviours itself; here Frame calls
        // them by hand in this fixed order.
        foreach (var p in All) p.Update();
        foreach (var j in UnityEngine.Object.FindObjectsOfType<JetpackItem>()) j.Update();
        Cruiser.Update();
        Sor.Update();
        if (Time.frameCount % 60 == 0) Sor.UpdatePlayerVoiceEffects();
        if (Sor.inShipPhase) Sor.TeleportPlayerInShipIfOutOfRoomBounds();
        // The game's own movement sync, ten times a second.
        if (++_syncFrame % 6 == 0 && Local.isPlayerControlled && !Local.isPlayerDead)
        {
            var t = Local.transform;
            Local.UpdatePlayerPositionRpc(t.position, Local.isInElevator, Local.isInHangarShipRoom, false, Local.thisController.isGrounded);
            Local.UpdatePlayerRotationServerRpc((short)Mathf.RoundToInt(Local.cameraUp), (short)Mathf.RoundToInt(t.eulerAngles.y));
        }

        var runner = SimpleOrbitRunner;
        runner?.SendMessage("LateUpdate");
        foreach (var p in All) p.currentVoiceChatIngameSettings?.LateUpdate();
        UnityEngine.GUI.Drawn.Clear();
        runner?.SendMessage("OnGUI");
        Keyboard.current.EndFrame();
    }

    public static MonoBehaviour SimpleOrbitRunner =>
        GameObject.Find("SimpleOrbit_Runner")?.GetComponents<MonoBehaviour>().FirstOrDefault();

    public void Run(int frames, float dt = 1f / 60f)
    {
        for (int i = 0; i < frames; i++) Frame(dt);
    }
}
