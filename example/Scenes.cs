/*
 * Builds the race and prototype scenes in code. Register hands EngineHost one builder per build
 * index; each builder constructs a RaceScene or PrototypeScene and stores it in Current, where
 * Program reads its parts. Objects come from Make, and components from Add, which sets their
 * fields by name through EngineHost.Set, so every field name given here must match a field of the
 * script exactly. Each builder creates objects before the components that refer to them, so the
 * cinematic intro and race manager are wired near the end. EngineHost runs Awake only after a
 * builder returns, so fields set after Add are in place before any Awake.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// The two scenes, built in code from the real scripts as the scene files would hold them. Art is
/// blank: plain materials, and meshes only where colliders need them.
/// </summary>
public static class Scenes
{
    public const int Race = 0, Prototype = 1;

    public static void Register()
    {
        // The lambdas run only when EngineHost loads a scene, so Current is replaced at each load
        // and stays null until then.
        EngineHost.RegisterScene(Race, () => RaceScene.Current = new RaceScene());
        EngineHost.RegisterScene(Prototype, () => PrototypeScene.Current = new PrototypeScene());
    }

    public static GameObject Make(string name, Vector3 position, float yaw = 0f, Transform parent = null)
    {
        var go = new GameObject(name);
        // SetParent with false keeps the local values, which the next two lines then set relative
        // to the parent, or to the world when parent is null.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        // This is only a turn about the vertical axis: a yaw of 90 points the object's forward
        // along +x.
        go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        return go;
    }

    /// <summary>Adds a component and sets its fields by name, as a scene file would.</summary>
    public static T Add<T>(GameObject go, params (string field, object value)[] fields) where T : Component
    {
        T c = go.AddComponent<T>();
        // Fields are set in the order given. A name the component lacks throws
        // MissingFieldException, and a value of the wrong type makes FieldInfo.SetValue throw
        // ArgumentException.
        foreach (var (field, value) in fields) EngineHost.Set(c, field, value);
        return c;
    }

    /// <summary>
    /// Each call makes a new Material, so two calls with one name still give two distinct objects.
    /// </summary>
    public static Material Plain(string name) => new Material(Shader.Find("Standard")) { name = name };

    public static MeshRenderer Paint(GameObject go, string material)
    {
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = Plain(material);
        return renderer;
    }

    /// <summary>
    /// center defaults to zero, the object's own origin.
    /// </summary>
    public static BoxCollider Box(GameObject go, Vector3 size, bool trigger = false, Vector3 center = default) =>
        Add<BoxCollider>(go, ("size", size), ("isTrigger", trigger), ("center", center));
}

/// <summary>
/// A closed loop of flat road pieces, 19 m wide: the start straight runs north along x = 0 from
/// z = 0 to 200, a corner of three 60-degree chords turns it round to the straight running south
/// along x = 80, and a second corner brings it back. The cars start just behind the finish line
/// at z = 40.
/// </summary>
public class RaceScene
{
    /// <summary>
    /// Set by the builder that Register passes to EngineHost.
    /// </summary>
    public static RaceScene Current;

    /// <summary>
    /// HalfWidth 9.5 gives the 19 m road, and Radius 40 puts the far straight at x = 2 * Radius =
    /// 80.
    /// </summary>
    public const float HalfWidth = 9.5f, Length = 200f, Radius = 40f, FinishZ = 40f;

    public readonly VehicleController Player1, Player2;
    public readonly AIVehicleController[] AI;
    public readonly RaceManager Manager;
    public readonly TrafficLightController TrafficLight;
    public readonly Renderer[] Leds = new Renderer[3];
    public readonly Material[] Lit = new Material[3];
    public readonly Camera IntroCamera, CameraP1, CameraP2, SpectatorCamera;
    public readonly PlayerCameraController CameraControllerP1, CameraControllerP2;
    public readonly Text WinnerText, RestartText;
    public readonly WaypointPath Path;

    public RaceScene()
    {
        // The corners of the centre line, in the direction of travel.
        var corners = new System.Collections.Generic.List<Vector3>();
        // The first loop walks the half circle about (40, 0, 200) in 60-degree steps: (0, 0, 200),
        // (20, 0, 234.64), (60, 0, 234.64), (80, 0, 200). The second walks the half circle about
        // (40, 0, 0) from (80, 0, 0) through (60, 0, -34.64) and (20, 0, -34.64) to (0, 0, 0).
        // Each chord is 40 m long.
        for (int i = 0; i <= 3; i++) corners.Add(new Vector3(Radius - Radius * Cos(i), 0f, Length + Radius * Sin(i)));
        for (int i = 0; i <= 3; i++) corners.Add(new Vector3(Radius + Radius * Cos(i), 0f, -Radius * Sin(i)));

        // Path must exist before AICar is called below, because that method reads it.
        Path = Scenes.Add<WaypointPath>(Scenes.Make("WaypointPath", Vector3.zero));
        for (int i = 0; i < corners.Count; i++)
        {
            // The modulo closes the loop: segment 7 runs from corners[7] at the origin back to
            // corners[0], which forms the start straight.
            Vector3 a = corners[i], b = corners[(i + 1) % corners.Count];
            // Segments 3 and 7 join the two half circles and are the 200 m straights; the other
            // six are the 40 m chords.
            bool straight = i == 3 || i == 7;
            // Even segments are named "Road" and odd ones "Road_2", so both straights are
            // "Road_2".
            Road(i % 2 == 0 ? "Road" : "Road_2", a, b);
            int steps = straight ? 6 : 1;
            // k starts at 1, so each segment adds its end point but not its start, which the
            // previous segment already added. That gives six waypoints 33.3 m apart on each
            // straight and one per chord, 18 in all. The first is at (20, 0, 234.64) and the last
            // at (0, 0, 200).
            for (int k = 1; k <= steps; k++) Scenes.Make("Waypoint", Vector3.Lerp(a, b, k / (float)steps), 0f, Path.transform);
            // Guard rails along the outside of the corners, on the left of travel.
            Vector3 left = Vector3.Cross(b - a, Vector3.up).normalized;
            if (!straight)
                for (float d = 0f; d <= Vector3.Distance(a, b); d += 3f)
                    Rail(Vector3.Lerp(a, b, d / Vector3.Distance(a, b)) + left * (HalfWidth + 2f) + Vector3.up);
        }

        // x = 7.5 puts the obstacle on the right of the start straight, 2 m inside its 9.5 m edge,
        // halfway along it.
        GameObject obstacle = Scenes.Make("Obstacle", new Vector3(7.5f, 1f, 100f));
        obstacle.tag = "Obstacle";
        Scenes.Box(obstacle, new Vector3(1f, 2f, 2f));
        Scenes.Paint(obstacle, "Obstacle");

        // Checkpoint 0 sits at (40, 0, 234.64) in the middle of the top corner, facing east (yaw
        // 90). Checkpoint 1 sits at (80, 0, 100) on the south straight, facing south. Checkpoint 2
        // sits at (40, 0, -34.64), facing west. Each faces the direction of travel at its spot.
        Checkpoint(0, (corners[1] + corners[2]) * 0.5f, 90f);
        Checkpoint(1, new Vector3(2 * Radius, 0f, Length / 2), 180f);
        Checkpoint(2, (corners[5] + corners[6]) * 0.5f, 270f);

        // Yaw -90 turns the box's 19 m local z along world x, so the trigger spans the start
        // straight at z = 40 and is 2 m deep along travel.
        GameObject finish = Scenes.Make("FinishLine", new Vector3(0f, 0f, FinishZ), -90f);
        Scenes.Box(finish, new Vector3(2f, 4f, 2 * HalfWidth), true, new Vector3(0f, 2f, 0f));
        Scenes.Add<FinishLine>(finish);

        GameObject ring = Scenes.Make("Ring", Vector3.zero);
        Scenes.Box(ring, new Vector3(4f, 4f, 1f), true);
        Scenes.Paint(ring, "Ring");
        Scenes.Add<RingCollectible>(ring);
        // EngineHost.Prefab takes the ring out of the scene, so its RingCollectible gets no Awake
        // or updates. It serves only as the ringPrefab handed to RingPlacer and the burst effects.
        EngineHost.Prefab(ring);

        // The players stand 3 m apart, 8 m behind the finish line, at z = 32.
        GameObject p1 = Car("Player", new Vector3(-1.5f, 0f, FinishZ - 8f));
        GameObject p2 = Car("Player2", new Vector3(1.5f, 0f, FinishZ - 8f));
        Player1 = PlayerCar(p1, ring, Key.W, Key.S, Key.A, Key.D);
        Player2 = PlayerCar(p2, ring, Key.UpArrow, Key.DownArrow, Key.LeftArrow, Key.RightArrow);
        AI = new[] { AICar("Nova", -4.5f), AICar("Blaze", 4.5f) };

        // The light stands 1.5 m beyond the left edge of the start straight, level with the finish
        // line.
        GameObject light = Scenes.Make("TrafficLight", new Vector3(-11f, 0f, FinishZ));
        string[] colours = { "Red", "Amber", "Green" };
        for (int i = 0; i < 3; i++)
        {
            // The LEDs sit 6, 5 and 4 m up, named LedA to LedC, and all start with an "Unlit"
            // material. Lit keeps the three lit materials, which Program compares by reference to
            // tell which LEDs are on.
            Leds[i] = Scenes.Paint(Scenes.Make("Led" + "ABC"[i], new Vector3(0f, 6f - i, 0f), 0f, light.transform), "Unlit");
            Lit[i] = Scenes.Plain("Lit" + colours[i]);
        }
        // The "Unlit" material passed here is a separate instance from the ones painted on the
        // LEDs above.
        TrafficLight = Scenes.Add<TrafficLightController>(light,
            ("ledA", Leds[0]), ("ledB", Leds[1]), ("ledC", Leds[2]),
            ("litRedMaterial", Lit[0]), ("litAmberMaterial", Lit[1]), ("litGreenMaterial", Lit[2]),
            ("unlitMaterial", Scenes.Plain("Unlit")));

        IntroCamera = Scenes.Add<Camera>(Scenes.Make("IntroCamera", new Vector3(0f, 30f, -40f)));
        CameraP1 = Scenes.Add<Camera>(Scenes.Make("CameraP1", Vector3.zero));
        CameraP2 = Scenes.Add<Camera>(Scenes.Make("CameraP2", Vector3.zero));
        CameraControllerP1 = Scenes.Add<PlayerCameraController>(CameraP1.gameObject, ("target", p1.transform));
        // Only P2 gets RightShift as its mode key; P1 keeps whatever the script's field starts
        // with.
        CameraControllerP2 = Scenes.Add<PlayerCameraController>(CameraP2.gameObject,
            ("target", p2.transform), ("cameraModeToggleKey", Key.RightShift));
        SpectatorCamera = Scenes.Add<Camera>(Scenes.Make("SpectatorCamera", new Vector3(0f, 10f, -20f)));
        // The spectator camera follows the first AI car, Nova.
        Scenes.Add<CameraFollow>(SpectatorCamera.gameObject, ("target", AI[0].transform));

        GameObject hud = Scenes.Make("HUD", Vector3.zero);
        var fade = Scenes.Add<CanvasGroup>(Scenes.Make("FadeOverlay", Vector3.zero, 0f, hud.transform));
        var splitLine = Scenes.Add<Image>(Scenes.Make("SplitLine", Vector3.zero, 0f, hud.transform));
        GameObject winnerPanel = Scenes.Make("WinnerPanel", Vector3.zero, 0f, hud.transform);
        WinnerText = Scenes.Add<Text>(Scenes.Make("WinnerText", Vector3.zero, 0f, winnerPanel.transform));
        RestartText = Scenes.Add<Text>(Scenes.Make("RestartText", Vector3.zero, 0f, hud.transform));

        GameObject anchor = Scenes.Make("TrafficLightCamAnchor", new Vector3(-4f, 4f, FinishZ - 6f));
        // The anchor stands at (-4, 4, 34) and looks along (-7, 1, 6), at a point 5 m above the
        // traffic light's base.
        anchor.transform.rotation = Quaternion.LookRotation(light.transform.position + Vector3.up * 5f - anchor.transform.position);
        var cinematic = Scenes.Add<CinematicIntroController>(Scenes.Make("CinematicIntro", Vector3.zero),
            ("trafficLightCamTransform", anchor.transform), ("player1Transform", p1.transform), ("player2Transform", p2.transform),
            ("fadeOverlay", fade), ("splitLine", splitLine), ("introCamera", IntroCamera),
            ("cameraP1", CameraP1), ("cameraP2", CameraP2),
            ("cameraControllerP1", CameraControllerP1), ("cameraControllerP2", CameraControllerP2));

        // The manager is added after everything it refers to, since each reference passed here
        // must already exist.
        Manager = Scenes.Add<RaceManager>(Scenes.Make("RaceManager", Vector3.zero),
            ("introCamera", IntroCamera), ("cameraP1", CameraP1), ("cameraP2", CameraP2), ("trafficLight", TrafficLight),
            ("player1", Player1), ("player2", Player2), ("aiRacers", AI), ("cinematicIntro", cinematic),
            ("winnerText", WinnerText), ("restartCountdownText", RestartText), ("winnerPanel", winnerPanel), ("splitLine", splitLine));

        Scenes.Add<RingPlacer>(Scenes.Make("RingPlacer", Vector3.zero), ("ringPrefab", ring));
    }

    /// <summary>
    /// The angle goes in steps of 60 degrees: 1 gives cos 60 = 0.5, and 3 gives cos 180 = -1.
    /// </summary>
    static float Cos(int sixths) => (float)System.Math.Cos(sixths * System.Math.PI / 3);
    static float Sin(int sixths) => (float)System.Math.Sin(sixths * System.Math.PI / 3);

    /// <summary>
    /// A flat piece from a to b, 4 m longer at each end so that pieces overlap at the corners, its
    /// forward along the direction of travel: rows of three vertices (left, centre, right) about
    /// 11 m apart.
    /// </summary>
    static void Road(string name, Vector3 a, Vector3 b)
    {
        Vector3 direction = (b - a).normalized;
        float length = Vector3.Distance(a, b) + 8f;
        // A 40 m chord gives a length of 48 and 5 rows 12 m apart; a 200 m straight gives 208 and
        // 19 rows about 11.56 m apart.
        int rows = (int)(length / 11f) + 1;
        var vertices = new Vector3[rows * 3];
        // Each pair of neighbouring rows makes two quads, one each side of the centre line, with
        // two triangles each: 12 indices.
        var triangles = new int[(rows - 1) * 12];
        for (int r = 0; r < rows; r++)
        {
            float z = length * r / (rows - 1);
            // In local space, x is -9.5, 0 or 9.5 across the road, z runs along it, and y is 0, so
            // the road is flat.
            for (int c = 0; c < 3; c++) vertices[r * 3 + c] = new Vector3((c - 1) * HalfWidth, 0f, z);
            if (r == 0) continue;
            int t = (r - 1) * 12, p = (r - 1) * 3, q = r * 3;
            // p is the previous row's first vertex and q this row's. The first six indices cover
            // the left quad and the last six the right.
            int[] quad = { p, q, p + 1, p + 1, q, q + 1, p + 1, q + 1, p + 2, p + 2, q + 1, q + 2 };
            quad.CopyTo(triangles, t);
        }
        // The origin lies 4 m before a, and atan2(x, z) of the direction makes local +z point
        // along travel: north gives yaw 0, east gives 90.
        GameObject go = Scenes.Make(name, a - direction * 4f, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg);
        Scenes.Add<MeshCollider>(go, ("sharedMesh", new Mesh { vertices = vertices, triangles = triangles }));
        Scenes.Paint(go, "Road");
    }

    static void Rail(Vector3 position)
    {
        GameObject go = Scenes.Make("GuardRail", position);
        go.layer = LayerMask.NameToLayer("Guard");
        Scenes.Box(go, new Vector3(3f, 2f, 3f));
    }

    static void Checkpoint(int index, Vector3 position, float yaw)
    {
        GameObject go = Scenes.Make("Checkpoint" + index, position, yaw);
        // The trigger is 19 m across travel and 2 m along it, raised so that its 4 m height starts
        // at the road.
        Scenes.Box(go, new Vector3(2 * HalfWidth, 4f, 2f), true, new Vector3(0f, 2f, 0f));
        // The respawn point lies 10 m behind the checkpoint along travel and 1 m up. It is placed
        // in the checkpoint's own frame, so it turns with the yaw.
        Transform respawn = Scenes.Make("RespawnPoint", new Vector3(0f, 1f, -10f), 0f, go.transform).transform;
        Scenes.Add<Checkpoint>(go, ("CheckpointIndex", index), ("RespawnPoint", respawn));
    }

    /// <summary>The car body with its four wheels, resting on its suspension.</summary>
    static GameObject Car(string name, Vector3 position)
    {
        // Raised 1.05 m, the 0.8 m body box has its underside at 0.65 m. That is the same height
        // as the wheel points, which sit 0.4 m below the centre.
        GameObject car = Scenes.Make(name, position + Vector3.up * 1.05f);
        car.tag = "Player";
        Scenes.Add<Rigidbody>(car, ("mass", 1500f));
        Scenes.Box(car, new Vector3(2f, 0.8f, 4f));
        Scenes.Paint(car, name + "Paint");
        var wheels = new (string, object)[4];
        string[] names = { "wheelFL", "wheelFR", "wheelRL", "wheelRR" };
        for (int i = 0; i < 4; i++)
            wheels[i] = (names[i], Scenes.Make(names[i], new Vector3(i % 2 == 0 ? -0.9f : 0.9f, -0.4f, i < 2 ? 1.4f : -1.4f), 0f, car.transform).transform);
        // The four wheel transforms must exist before VehicleController is added, because they are
        // set as its fields.
        Scenes.Add<VehicleController>(car, wheels);
        return car;
    }

    static VehicleController PlayerCar(GameObject car, GameObject ring, Key accelerate, Key brake, Key left, Key right)
    {
        var vehicle = car.GetComponent<VehicleController>();
        // The keys are set after Add. Since Awake waits until the builder returns, the script
        // already sees them in its Awake.
        EngineHost.Set(vehicle, "accelerateKey", accelerate);
        EngineHost.Set(vehicle, "brakeKey", brake);
        EngineHost.Set(vehicle, "steerLeftKey", left);
        EngineHost.Set(vehicle, "steerRightKey", right);
        // The ring count text is a separate top-level object, not placed under the HUD.
        Text ringCount = Scenes.Add<Text>(Scenes.Make(car.name + "RingCount", Vector3.zero));
        Scenes.Add<PlayerRingShield>(car, ("ringCountText", ringCount));
        Scenes.Add<RespawnSystem>(car);
        Scenes.Add<LapTracker>(car);
        // The burst effect lives on a child of the car.
        Scenes.Add<RingBurstEffect>(Scenes.Make("RingBurstEffect", Vector3.zero, 0f, car.transform), ("ringPrefab", ring));
        return vehicle;
    }

    /// <summary>An AI racer on the second row, x metres right of the centre, keeping to its own lane.</summary>
    AIVehicleController AICar(string name, float x)
    {
        // The AI cars start 8 m behind the players, at z = 24.
        GameObject car = Car(name, new Vector3(x, 0f, FinishZ - 16f));
        // lateralOffset is three quarters of the starting x, so 4.5 gives 3.375.
        var ai = Scenes.Add<AIVehicleController>(car, ("waypointPath", Path), ("lateralOffset", x * 0.75f));
        Scenes.Add<RespawnSystem>(car);
        Scenes.Add<LapTracker>(car);
        return ai;
    }
}

/// <summary>The prototypes: a car driven by the legacy axes and a plane flying on, each with its camera.</summary>
public class PrototypeScene
{
    public static PrototypeScene Current;

    public readonly PlayerController Car;
    public readonly PlayerControllerX Plane;
    public readonly Transform Propeller, CarCamera, PlaneCamera;

    public PrototypeScene()
    {
        GameObject car = Scenes.Make("Vehicle", Vector3.zero);
        Car = Scenes.Add<PlayerController>(car);
        // The car's camera starts 5 m above and 7 m behind the car at the origin.
        CarCamera = Scenes.Make("MainCamera", new Vector3(0f, 5f, -7f)).transform;
        Scenes.Add<Camera>(CarCamera.gameObject);
        Scenes.Add<FollowPlayer>(CarCamera.gameObject, ("player", car));

        GameObject plane = Scenes.Make("Plane", new Vector3(0f, 100f, 0f));
        Plane = Scenes.Add<PlayerControllerX>(plane, ("speed", 20f), ("rotationSpeed", 45f));
        Propeller = Scenes.Make("Propeller", new Vector3(0f, 0f, 3f), 0f, plane.transform).transform;
        Scenes.Add<propellerSpin>(Propeller.gameObject);
        // The plane's camera starts 30 m to the side at the plane's height, which equals the
        // plane's position plus the offset given to FollowPlayerX.
        PlaneCamera = Scenes.Make("PlaneCamera", new Vector3(30f, 100f, 0f)).transform;
        Scenes.Add<Camera>(PlaneCamera.gameObject);
        Scenes.Add<FollowPlayerX>(PlaneCamera.gameObject, ("plane", plane), ("offset", new Vector3(30f, 0f, 0f)));
    }
}
