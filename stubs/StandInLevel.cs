// Stand-in for a PEAK level (global namespace): per segment a flat ground box with rocks, spawners and
// items spread over it and a campfire at its end; the local player with the main camera at its head;
// the GUI manager and map; a scroll Item prefab with a mesh and the Character_Scoutmaster prefab.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class StandInLevel
{
    public const int Segments = 3;
    public const float SegmentSpacing = 300f, SegmentRise = 40f;

    public static Vector3 SegmentOrigin(int segment) => new Vector3(0f, segment * SegmentRise, segment * SegmentSpacing);

    public static void Load(int seed = 7)
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene("StandIn_Mountain");
        Character.AllCharacters.Clear();
        Scoutmaster.AllScoutmasters.Clear();
        var rng = new System.Random(seed);

        var gui = new GameObject("GUIManager");
        gui.AddComponent<GUIManager>().drowsyFX = gui.AddComponent<ScreenVFX>();

        var segments = new List<MapSegment>();
        for (int s = 0; s < Segments; s++) segments.Add(BuildSegment(s, rng));
        new GameObject("MapHandler").AddComponent<MapHandler>().segments = segments.ToArray();

        Character player = AddCharacter("Player", PhotonNetwork.LocalPlayer.ActorNumber, SegmentOrigin(0) + new Vector3(0f, 0f, -50f));
        Character.localCharacter = player;
        var camera = new GameObject("MainCamera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.SetParent(player.transform, false);
        camera.transform.localPosition = Vector3.up * 1.6f;

        GameObject.BuildingPrefabs = true;
        try
        {
            var scroll = new GameObject("Scroll");
            scroll.AddComponent<Item>();
            scroll.AddComponent<ItemActionBase>();
            var mesh = new GameObject("ScrollMesh");
            mesh.transform.SetParent(scroll.transform, false);
            mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Scroll", bounds = new Bounds(Vector3.zero, new Vector3(0.1f, 0.1f, 0.4f)) };
            mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Scroll", color = new Color(0.9f, 0.85f, 0.7f) };

            GameObject scout = CharacterObject("Character_Scoutmaster", 0);
            scout.GetComponent<Character>().isScoutmaster = true;
            scout.AddComponent<Scoutmaster>().mat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Scoutmaster" };
            BoxCollider body = scout.AddComponent<BoxCollider>();
            body.center = Vector3.up;
            body.size = new Vector3(0.6f, 2f, 0.6f);
            var skin = new GameObject("Body");
            skin.transform.SetParent(scout.transform, false);
            skin.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = "Scoutmaster", bounds = new Bounds(Vector3.up, body.size) };
            PhotonNetwork.Prefabs["Character_Scoutmaster"] = scout;
        }
        finally { GameObject.BuildingPrefabs = false; }
    }

    static MapSegment BuildSegment(int s, System.Random rng)
    {
        Vector3 origin = SegmentOrigin(s);
        var root = new GameObject("Segment_" + s);
        root.transform.position = origin;
        Box(root, "Ground", new Vector3(0f, -1f, 0f), new Vector3(120f, 2f, 120f));

        // Anchors on a 16 m grid: spawn spots, single-item spawners and loose items.
        var spawners = new Spawner[3];
        for (int i = 0; i < spawners.Length; i++) spawners[i] = Child(root, "Spawner_" + i, Vector3.zero).AddComponent<Spawner>();
        int n = 0;
        for (int x = -40; x <= 40; x += 16)
            for (int z = -40; z <= 40; z += 16, n++)
            {
                var spot = new Vector3(x + (float)rng.NextDouble() * 4f - 2f, 0f, z + (float)rng.NextDouble() * 4f - 2f);
                if (n % 6 == 4) Child(root, "SingleItemSpawner_" + n, spot).AddComponent<SingleItemSpawner>();
                else if (n % 6 == 5) Child(root, n % 12 == 5 ? "Rope" : "Marshmallow", spot).AddComponent<Item>();
                else spawners[n % 3].spawnSpots.Add(Child(spawners[n % 3].gameObject, "SpawnSpot_" + n, spot + origin, true).transform);
                // A rock beside every second anchor.
                if (n % 2 == 0) Box(root, "Rock_" + n, spot + new Vector3(5f, 1f, 5f), Vector3.one * 2f);
            }

        GameObject campfire = Child(root, "Campfire", new Vector3(0f, 0f, 55f));
        campfire.AddComponent<Campfire>();
        return new MapSegment { segmentParent = root, segmentCampfire = campfire };
    }

    static GameObject Child(GameObject parent, string name, Vector3 position, bool world = false)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        if (world) go.transform.position = position;
        else go.transform.localPosition = position;
        return go;
    }

    static void Box(GameObject parent, string name, Vector3 center, Vector3 size)
    {
        GameObject go = Child(parent, name, center);
        go.transform.localScale = size;
        go.AddComponent<BoxCollider>();
    }

    static GameObject CharacterObject(string name, int actor)
    {
        var go = new GameObject(name);
        PhotonView view = go.AddComponent<PhotonView>();
        view.OwnerActorNr = actor;
        if (actor != 0)
        {
            view.ViewID = actor * 1000 + 1;
            PhotonView.views[view.ViewID] = view;
        }
        Character c = go.AddComponent<Character>();
        c.refs.afflictions = go.AddComponent<CharacterAfflictions>();
        c.refs.movement = go.AddComponent<CharacterMovement>();
        c.refs.climbing = go.AddComponent<CharacterClimbing>();
        return go;
    }

    // A player's character standing with its feet at the given point.
    public static Character AddCharacter(string name, int actor, Vector3 feet)
    {
        GameObject go = CharacterObject(name, actor);
        go.transform.position = feet;
        return go.GetComponent<Character>();
    }
}
