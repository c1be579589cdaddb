// Stand-in host (not part of the game): places the game's content (floors, valuables, C.A.R.T., enemies, players, doors, extraction points) in the loaded level.
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public static partial class GameHost
{
    /// <summary>Creates the level's RoundDirector and EnemyDirector when they are missing.</summary>
    public static void EnsureRound()
    {
        if (RoundDirector.instance == null) new GameObject("Round Director").AddComponent<RoundDirector>();
        if (EnemyDirector.instance == null) new GameObject("Enemy Director").AddComponent<EnemyDirector>();
    }

    /// <summary>A static floor: a box collider with no rigidbody.</summary>
    public static GameObject SpawnFloor(Vector3 center, Vector3 size)
    {
        GameObject go = new GameObject("Floor");
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>A 0.5 m valuable centred on position, worth value, with its hum, impact noise and room check.</summary>
    public static ValuableObject SpawnValuable(Vector3 position, float value)
    {
        EnsureRound();
        GameObject go = new GameObject("Valuable " + value);
        go.transform.position = position;
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>().mass = 2f;
        GameObject col = Child(go, "Collider", Vector3.zero);
        col.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
        col.AddComponent<PhysGrabObjectCollider>();
        Renderer(go, "Valuable", new Color(1f, 0.8f, 0.2f));
        go.AddComponent<PhysGrabObject>();
        ValuableObject valuable = go.AddComponent<ValuableObject>();
        valuable.dollarValueOriginal = valuable.dollarValueCurrent = value;
        valuable.loopSound.Source = Source(go, "Hum");
        go.AddComponent<RoomVolumeCheck>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        return valuable;
    }

    /// <summary>A C.A.R.T. standing on position: a 0.6 m high body and a trigger bed volume above it.</summary>
    public static PhysGrabCart SpawnCart(Vector3 position)
    {
        GameObject go = new GameObject("C.A.R.T.");
        go.transform.position = position;
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>().mass = 10f;
        GameObject body = Child(go, "Body", new Vector3(0f, 0.3f, 0f));
        body.AddComponent<BoxCollider>().size = new Vector3(1f, 0.6f, 1.4f);
        body.AddComponent<PhysGrabObjectCollider>();
        Renderer(go, "Cart", new Color(0.6f, 0.6f, 0.6f));
        go.AddComponent<PhysGrabObject>();
        PhysGrabCart cart = go.AddComponent<PhysGrabCart>();
        BoxCollider bed = Child(go, "In Cart", new Vector3(0f, 0.9f, 0f)).AddComponent<BoxCollider>();
        bed.size = new Vector3(0.9f, 0.6f, 1.3f);
        bed.isTrigger = true;
        cart.inCart = bed;
        return cart;
    }

    /// <summary>A spawned enemy standing on position; its grabbable body is the "Rigidbody" child 1 m up.</summary>
    public static EnemyParent SpawnEnemy(Vector3 position, int difficulty)
    {
        EnsureRound();
        GameObject root = new GameObject("Enemy");
        root.transform.position = position;
        GameObject enable = Child(root, "Enable", Vector3.zero);
        NavMeshAgent agent = enable.AddComponent<NavMeshAgent>();
        EnemyNavMeshAgent nav = enable.AddComponent<EnemyNavMeshAgent>();
        nav.Agent = agent;
        GameObject bodyGo = Child(enable, "Rigidbody", new Vector3(0f, 1f, 0f));
        bodyGo.AddComponent<PhotonView>();
        bodyGo.AddComponent<Rigidbody>().mass = 4f;
        GameObject col = Child(bodyGo, "Collider", Vector3.zero);
        CapsuleCollider capsule = col.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f; capsule.height = 2f;
        col.AddComponent<PhysGrabObjectCollider>();
        bodyGo.AddComponent<PhysGrabObject>();
        EnemyRigidbody body = bodyGo.AddComponent<EnemyRigidbody>();
        Enemy enemy = enable.AddComponent<Enemy>();
        enemy.NavMeshAgent = nav; body.enemy = enemy;
        enable.AddComponent<EnemyStalker>().enemy = enemy;
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.difficulty = (EnemyParent.Difficulty)Mathf.Clamp(difficulty, 0, 2);
        parent.Enemy = enemy;
        parent.Spawn();
        return parent;
    }

    /// <summary>A player whose feet are at position; local makes it the PlayerController's avatar.
    /// Its voice chat is a separate object listed in the RunManager.</summary>
    public static PlayerAvatar SpawnPlayer(Vector3 position, bool local = true)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = position;
        PhotonView view = go.AddComponent<PhotonView>();
        if (!local && PhotonNetwork.CurrentRoom != null)
            foreach (int actor in PhotonNetwork.CurrentRoom.Players.Keys)
                if (PhotonNetwork.LocalPlayer == null || actor != PhotonNetwork.LocalPlayer.ActorNumber) { view.TransferOwnership(actor); break; }
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f); capsule.radius = 0.35f; capsule.height = 1.8f;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        GameObject visuals = Child(go, "Visuals", Vector3.zero);
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        Renderer(visuals, "Player", new Color(0.3f, 0.5f, 0.9f));
        GameObject vision = Child(go, "Vision Target", new Vector3(0f, 1.6f, 0f));
        avatar.PlayerVisionTarget = vision.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = vision.transform;
        GameObject tumbleGo = Child(go, "Tumble", new Vector3(0f, 0.9f, 0f));
        Rigidbody tumbleBody = tumbleGo.AddComponent<Rigidbody>();
        tumbleBody.isKinematic = true; tumbleBody.mass = 3f;
        CapsuleCollider tumbleCapsule = tumbleGo.AddComponent<CapsuleCollider>();
        tumbleCapsule.radius = 0.3f; tumbleCapsule.height = 1.6f;
        avatar.tumble = tumbleGo.AddComponent<PlayerTumble>();
        avatar.tumble.playerAvatar = avatar;
        GameObject pusher = Child(go, "Phys Pusher", new Vector3(0f, 0.9f, 0f));
        pusher.AddComponent<SphereCollider>().radius = 0.4f;
        avatar.playerPhysPusher = pusher.AddComponent<PlayerPhysPusher>();
        Child(go, "Grounded", new Vector3(0f, 0.1f, 0f)).AddComponent<PlayerCollisionGrounded>().playerAvatar = avatar;
        if (local) go.AddComponent<PlayerController>().playerAvatarScript = avatar;
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Add(avatar);
        GameObject voiceGo = new GameObject("Voice Chat");
        PlayerVoiceChat voice = voiceGo.AddComponent<PlayerVoiceChat>();
        voice.playerAvatar = avatar;
        voice.audioSource = Source(Child(voiceGo, "Voice", Vector3.zero), "Voice");
        if (RunManager.instance != null) RunManager.instance.VoiceChatAdd(voice);
        return avatar;
    }

    /// <summary>A closed door: a 1 x 2 x 0.1 m panel centred on position, hinged at its local -x edge about its local up axis.</summary>
    public static PhysGrabHinge SpawnDoor(Vector3 position, Quaternion rotation)
    {
        GameObject go = new GameObject("Door");
        go.transform.position = position;
        go.transform.rotation = rotation;
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>().mass = 5f;
        HingeJoint joint = go.AddComponent<HingeJoint>();
        joint.anchor = new Vector3(-0.5f, 0f, 0f);
        joint.axis = Vector3.up;
        GameObject col = Child(go, "Collider", Vector3.zero);
        col.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 0.1f);
        col.AddComponent<PhysGrabObjectCollider>();
        go.AddComponent<PhysGrabObject>();
        return go.AddComponent<PhysGrabHinge>();
    }

    /// <summary>An extraction point on position with a 3 x 2.5 x 3 m trigger volume; current makes it the active one.</summary>
    public static ExtractionPoint SpawnExtractionPoint(Vector3 position, bool current)
    {
        EnsureRound();
        GameObject go = new GameObject("Extraction Point");
        go.transform.position = position;
        ExtractionPoint point = go.AddComponent<ExtractionPoint>();
        point.volume = go.AddComponent<BoxCollider>();
        point.volume.center = new Vector3(0f, 1.25f, 0f);
        point.volume.size = new Vector3(3f, 2.5f, 3f);
        point.volume.isTrigger = true;
        point.currentState = current ? ExtractionPoint.State.Active : ExtractionPoint.State.Idle;
        RoundDirector.instance.extractionPointList.Add(go);
        if (current) RoundDirector.instance.extractionPointCurrent = point;
        return point;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static void Renderer(GameObject parent, string name, Color color)
    {
        MeshRenderer renderer = Child(parent, "Mesh", Vector3.zero).AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(Shader.Find("Hidden/Internal-Colored")) { name = name, color = color };
    }

    /// <summary>A looping audio source with a one-second clip.</summary>
    private static AudioSource Source(GameObject go, string clip)
    {
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = AudioClip.Create(clip, 44100, 1, 44100, false);
        source.loop = true;
        return source;
    }
}
