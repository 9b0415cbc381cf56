/*
 * Drives a VehicleController through external input by following a waypoint path, blending several
 * steering sources and picking throttle from a table of per-waypoint speed caps. Start snaps to
 * the nearest waypoint and builds that cap table from corner angles and leg slopes. Each Update
 * advances the waypoint index, runs stuck detection, and then does one of two things: while
 * recovering it reverses with mirrored waypoint steering; otherwise it computes throttle first and
 * passes it to steering, which allows ring seeking only at full throttle. Collected rings raise
 * the vehicle's speed scale. Repeated failed reversals force a respawn, after which
 * NotifyRespawned clears the recovery state.
 */
using UnityEngine;

[RequireComponent(typeof(VehicleController))]
public class AIVehicleController : MonoBehaviour
{
    [Header("Waypoints")]
    [SerializeField] WaypointPath waypointPath;
    [Tooltip("XZ distance at which the AI advances to the next waypoint.")]
    [SerializeField] float waypointReachDistance = 12f;
    [Tooltip(
        "Maximum vertical delta allowed when checking waypoint reach. " +
        "Prevents advancing through waypoints on an upper level after falling off.")]
    [SerializeField] float waypointVerticalTolerance = 6f;
    [Tooltip(
        "Optional forward-offset child used as the steering origin probe.")]
    [SerializeField] Transform frontAngle;

    [Tooltip(
        "Base lookahead distance along the path used for steering at referenceSpeed.")]
    [SerializeField] float baseLookaheadDistance = 18f;

    [Tooltip(
        "Speed (m/s) at which baseLookaheadDistance is applied exactly. " +
        "Lookahead scales proportionally above and below this value.")]
    [SerializeField] float referenceSpeed = 20f;

    [Header("Ring Seeking")]
    [Tooltip("Radius within which the AI actively hunts rings.")]
    [SerializeField] float ringSeekRadius = 40f;

    [Tooltip(
        "Weight applied to ring steering when on a clear straight. " +
        "Suppressed automatically during braking.")]
    [Range(0f, 0.6f), SerializeField] float ringSeekWeight = 0.45f;
    [Tooltip(
        "Forward-cone dot for ring consideration. " +
        "0 = full hemisphere, 0.5 = 60° cone in front.")]
    [Range(-1f, 1f), SerializeField] float ringSeekFovDot = -0.2f;

    /// <summary>
    /// RingCount never exceeds this. The speed scale is RingCount / MaxRings, so 15 rings give 0.5.
    /// </summary>
    const int MaxRings = 30;
    public int RingCount { get; private set; }

    [Header("Path Deviation")]
    [Tooltip(
        "Lateral offset in metres from waypoint centre. " +
        "Spread AI vehicles to prevent clustering.")]
    [SerializeField] float lateralOffset;

    [Header("Opponent Avoidance")]
    [Tooltip("Radius in which nearby vehicles are detected for avoidance.")]
    [SerializeField] float avoidRadius = 10f;

    [Tooltip(
        "How strongly the AI steers away from a vehicle directly ahead. " +
        "Keep low so avoidance doesn't fight the racing line.")]
    [Range(0f, 0.5f), SerializeField] float avoidWeight = 0.35f;

    [Tooltip(
        "Dot product threshold: only avoid vehicles within this forward cone. " +
        "0.5 = 60° cone, 0.7 = 45° cone.")]
    [Range(0f, 1f), SerializeField] float avoidFovDot = 0.6f;

    [Header("Guard Avoidance")]
    [Tooltip("How far ahead the whisker rays reach. Scales up with speed.")]
    [SerializeField] float guardRayLength = 12f;

    [Tooltip(
        "Angle (degrees) of the outer whisker rays from the vehicle's forward axis.")]
    [SerializeField] float guardRayAngle = 30f;

    [Tooltip(
        "How strongly a guard hit steers the AI away. " +
        "High enough to override ring-seeking, but lower than the waypoint line.")]
    [Range(0f, 1f), SerializeField] float guardAvoidWeight = 0.7f;
    const string GuardLayerName = "Guard";
    /// <summary>
    /// Shared by all instances and resolved in the first Awake. It stays -1 while the layer name
    /// does not exist, which disables guard avoidance.
    /// </summary>
    static int guardLayer = -1;

    [Header("Corner Braking")]
    [Tooltip(
        "How many waypoints ahead to scan for upcoming corners and slopes.")]
    [SerializeField] int brakeLookaheadCount = 12;

    [Tooltip(
        "Horizontal dot product below which a corner triggers speed reduction. " +
        "cos(25°)=0.906, cos(30°)=0.866, cos(45°)=0.707.")]
    [SerializeField] float sharpTurnDot = 0.75f;
    [Tooltip(
        "Maximum speed (m/s) to carry into a gentle bend.")]
    [SerializeField] float maxCornerSpeed = 18f;
    [Tooltip(
        "Minimum speed (m/s) to carry into the tightest hairpin.")]
    [SerializeField] float minCornerSpeed = 6f;

    [Tooltip(
        "Assumed deceleration (m/s²) when braking. Lower = starts braking earlier. " +
        "Set this below the vehicle's real peak decel so the AI always has margin.")]
    [SerializeField] float brakingDecel = 10f;

    [Tooltip(
        "Slope ratio (rise/run) above which uphill braking activates.")]
    [SerializeField] float slopeThreshold = 0.12f;
    [Tooltip(
        "Speed cap (m/s) for sustained uphill segments.")]
    [SerializeField] float maxSlopeSpeed = 14f;

    [Tooltip(
        "Slope ratio (rise/run) for DOWNHILL segments. Lower than slopeThreshold " +
        "so declines trigger earlier — gravity helps the vehicle accelerate.")]
    [SerializeField] float downhillThreshold = 0.08f;
    [Tooltip(
        "Speed cap (m/s) for downhill segments. Must be lower than maxSlopeSpeed.")]
    [SerializeField] float maxDownhillSpeed = 11f;

    [Tooltip(
        "Speed cap (m/s) at hill crests — where an uphill segment is immediately " +
        "followed by a flat or downhill segment. Vehicles launch airborne here if " +
        "this is not well below the uphill cap.")]
    [SerializeField] float maxCrestSpeed = 8f;

    [Tooltip(
        "Slope ratio considered 'flat' when checking the segment after an uphill. " +
        "Segments shallower than this trigger the crest speed cap.")]
    [SerializeField] float crestFlatThreshold = 0.06f;

    [Header("Stuck Recovery")]
    [SerializeField] float stuckSpeedThreshold = 2f;
    [SerializeField] float stuckTimeThreshold = 1.5f;
    [SerializeField] float recoveryDuration = 1.8f;

    [Header("Race Start")]
    [Tooltip("Seconds of collision suppression between AI vehicles at race start.")]
    [SerializeField] float startInvincibilityTime = 5f;

    VehicleController vehicle;
    Rigidbody rb;

    int currentWaypointIndex;
    float stuckTimer;
    bool isRecovering;
    float recoveryTimer;
    int recoveryAttempts;
    /// <summary>
    /// Counts reversals since the last reached waypoint or respawn. Reaching this count forces a
    /// respawn.
    /// </summary>
    const int MaxRecoveryAttempts = 3;

    RespawnSystem respawnSystem;
    /// <summary>
    /// True while collisions with other AI vehicles are suppressed. Update checks it so that
    /// restoring collisions happens only once.
    /// </summary>
    bool aiCollisionsIgnored;

    // ---------------------------------------------------------------
    // Precomputed per-waypoint speed caps, built in Start.
    // ---------------------------------------------------------------
    struct DangerPoint
    {
        // Speed cap for this waypoint.
        public float safeSpeed;

        // True when the top-speed multiplier should also be applied on top of
        // the structural cap (i.e. this is a corner, not a slope).
        public bool ringScaled;
    }

    /// <summary>
    /// Indexed by waypoint index. A safeSpeed of float.MaxValue means no cap. The array stays null
    /// when there is no path, and ComputeThrottle then skips the scan.
    /// </summary>
    DangerPoint[] pathDanger;

    void Awake()
    {
        vehicle = GetComponent<VehicleController>();
        rb      = GetComponent<Rigidbody>();
        respawnSystem = GetComponent<RespawnSystem>();
        // Switches the vehicle to external input before Update starts sending steer and throttle
        // pairs.
        vehicle.EnableExternalInput();
        if (guardLayer == -1)
            guardLayer = LayerMask.NameToLayer(GuardLayerName);
    }

    void Start()
    {
        SnapToNearestWaypoint();
        // Snapping first gives Update a valid starting index. The cap table depends only on
        // waypoint positions and settings.
        PrecomputePathDanger();

        // Ignore collisions with all other AI vehicles at start; Update restores them once
        // startInvincibilityTime seconds of racing have passed.
        SetAICollisionsIgnored(true);
    }

    /// <summary>
    /// Toggles collision between this object's Collider and the Collider of every other AI
    /// controller found in the scene. The ignore state applies per pair, so one call covers both
    /// directions.
    /// </summary>
    void SetAICollisionsIgnored(bool ignore)
    {
        aiCollisionsIgnored = ignore;
        var myCol = GetComponent<Collider>();
        if (myCol != null)
        {
            var others = FindObjectsByType<AIVehicleController>(FindObjectsSortMode.None);
            foreach (var other in others)
            {
                if (other == this) continue;
                var otherCol = other.GetComponent<Collider>();
                if (otherCol != null)
                    Physics.IgnoreCollision(myCol, otherCol, ignore);
            }
        }
    }

    void PrecomputePathDanger()
    {
        // With no waypoints, pathDanger stays null and throttle falls back to full.
        if (waypointPath == null || waypointPath.Waypoints.Length == 0) return;

        int count = waypointPath.Waypoints.Length;
        pathDanger = new DangerPoint[count];

        // Default: no cap.
        for (int i = 0; i < count; i++)
            pathDanger[i] = new DangerPoint { safeSpeed = float.MaxValue, ringScaled = false };

        for (int i = 0; i < count; i++)
        {
            // The previous index wraps with modulo, so waypoint 0 compares against the last
            // waypoint. Following indices come from NextIndex.
            int prev = (i - 1 + count) % count;
            int next = waypointPath.NextIndex(i);
            int next2 = waypointPath.NextIndex(next);

            Vector3 pPrev   = waypointPath.Waypoints[prev].position;
            Vector3 pHere   = waypointPath.Waypoints[i].position;
            Vector3 pNext   = waypointPath.Waypoints[next].position;
            Vector3 pNext2  = waypointPath.Waypoints[next2].position;

            //Corner 
            Vector3 dirIn  = new Vector3(pHere.x  - pPrev.x, 0f, pHere.z  - pPrev.z).normalized;
            Vector3 dirOut = new Vector3(pNext.x  - pHere.x, 0f, pNext.z  - pHere.z).normalized;

            // Legs with no horizontal length, such as stacked or duplicate points, give zero
            // vectors and skip the corner test.
            if (dirIn.sqrMagnitude > 0.001f && dirOut.sqrMagnitude > 0.001f)
            {
                float dot = Vector3.Dot(dirIn, dirOut);
                if (dot < sharpTurnDot)
                {
                    // For a 90° turn the dot is 0, so t = InverseLerp(0.75, -1, 0) = 0.75 / 1.75 ≈
                    // 0.43. The cap is then Lerp(18, 6, 0.43) ≈ 12.9 m/s. A full reversal (dot -1)
                    // gives 6 m/s.
                    float t        = Mathf.InverseLerp(sharpTurnDot, -1f, dot);
                    float cornerSpd = Mathf.Lerp(maxCornerSpeed, minCornerSpeed, t);
                    // Each write only lowers a cap, so the final cap is the minimum over all
                    // rules. The flag follows whichever rule set that minimum.
                    if (cornerSpd < pathDanger[i].safeSpeed)
                        pathDanger[i] = new DangerPoint { safeSpeed = cornerSpd, ringScaled = true };
                }
            }

            // Slope of the outgoing leg 
            float hDist = new Vector2(pNext.x - pHere.x, pNext.z - pHere.z).magnitude;
            if (hDist > 0.1f)
            {
                float rise  = pNext.y - pHere.y;
                float ratio = Mathf.Abs(rise) / hDist;

                // Example: a 3 m drop over 20 m gives 0.15, which is above 0.08, so the waypoint
                // at the bottom of that leg is capped at maxDownhillSpeed.
                if (rise < 0f && ratio > downhillThreshold)
                {
                    // Downhill — cap on next. 
                    if (maxDownhillSpeed < pathDanger[next].safeSpeed)
                        pathDanger[next] = new DangerPoint { safeSpeed = maxDownhillSpeed, ringScaled = false };
                }
                else if (rise > 0f && ratio > slopeThreshold)
                {
                    // Uphill — crest check 
                    float hDist2 = new Vector2(pNext2.x - pNext.x, pNext2.z - pNext.z).magnitude;
                    // A following leg with a slope below crestFlatThreshold counts as a crest, and
                    // any downhill leg qualifies because its slope is negative. A 0.1 m minimum
                    // run keeps short legs out.
                    bool isCrest = hDist2 > 0.1f
                        && (pNext2.y - pNext.y) / hDist2 < crestFlatThreshold;

                    if (isCrest)
                    {
                        // Crest: cap the flat waypoint after the hill.
                        if (maxCrestSpeed < pathDanger[next].safeSpeed)
                            pathDanger[next] = new DangerPoint { safeSpeed = maxCrestSpeed, ringScaled = false };
                    }
                    else
                    {
                        // Normal uphill cap
                        if (maxSlopeSpeed < pathDanger[i].safeSpeed)
                            pathDanger[i] = new DangerPoint { safeSpeed = maxSlopeSpeed, ringScaled = false };
                    }
                }
            }
        }
    }

    // --- Called by RespawnSystem after teleport -------------------------------
    public void NotifyRespawned()
    {
        // After a teleport, the old timers and index no longer match the vehicle's position.
        // Clearing them stops a stale reversal, and snapping picks the waypoint nearest the new
        // spot.
        isRecovering     = false;
        recoveryTimer    = 0f;
        recoveryAttempts = 0;
        stuckTimer       = 0f;
        SnapToNearestWaypoint();
    }

    // ---------------------------------------------------------------
    // External control interface (called by RaceManager)
    // ---------------------------------------------------------------
    public void SetInputLocked(bool locked)
    {
        // While locked, Update returns before producing input or checking the start-collision
        // timer.
        vehicle.SetInputLocked(locked);
    }

    public void CollectRing(int value)
    {
        // Adds value and clamps to MaxRings, so 28 + 5 becomes 30. The vehicle's speed scale is
        // then updated immediately.
        RingCount = Mathf.Min(RingCount + value, MaxRings);
        ApplySpeedScale();
    }

    // ---------------------------------------------------------------
    // Per-frame control
    // ---------------------------------------------------------------
    void Update()
    {
        if (vehicle.IsInputLocked || waypointPath == null || waypointPath.Waypoints.Length == 0) return;

        // Collisions come back on once race time passes startInvincibilityTime. Without a
        // RaceManager they stay ignored.
        if (aiCollisionsIgnored && RaceManager.Instance != null
            && RaceManager.Instance.RaceElapsedTime >= startInvincibilityTime)
            SetAICollisionsIgnored(false);

        AdvanceWaypoint();
        UpdateStuckRecovery();

        float steer, throttle;

        if (isRecovering)
        {
            // While reversing, the same wheel angle turns the car the other way, so the waypoint
            // steer is negated. Throttle -1 drives backward.
            steer    = -ComputeWaypointSteer();
            throttle = -1f;
        }
        else
        {
            // Throttle is computed first because ComputeSteer allows ring seeking only when
            // throttle is exactly full.
            throttle = ComputeThrottle();
            steer    = ComputeSteer(throttle);
        }

        vehicle.SetExternalInput(new Vector2(steer, throttle));
    }

    // ---------------------------------------------------------------
    // Waypoint advancement — XZ distance with a vertical tolerance so a fall on the level above must not advance through waypoints on a future lap.
    // ---------------------------------------------------------------
    void AdvanceWaypoint()
    {
        Vector3 delta = waypointPath.Waypoints[currentWaypointIndex].position - transform.position;
        float xzDist  = new Vector2(delta.x, delta.z).magnitude;
        float yDist   = Mathf.Abs(delta.y);
        // Advances at most one waypoint per frame. Both the horizontal and vertical conditions
        // must hold.
        if (xzDist < waypointReachDistance && yDist < waypointVerticalTolerance)
        {
            currentWaypointIndex = waypointPath.NextIndex(currentWaypointIndex);
            // Reaching a waypoint is progress, so earlier reversals stop counting toward a respawn.
            recoveryAttempts = 0;
        }
    }

    /// <summary>
    /// Uses full 3D distance. On ties the lowest index wins because the comparison is strict.
    /// </summary>
    void SnapToNearestWaypoint()
    {
        if (waypointPath == null || waypointPath.Waypoints.Length == 0) return;
        int nearest = 0;
        float nearestDist = float.MaxValue;
        for (int i = 0; i < waypointPath.Waypoints.Length; i++)
        {
            float d = Vector3.Distance(transform.position, waypointPath.Waypoints[i].position);
            if (d < nearestDist) { nearestDist = d; nearest = i; }
        }
        currentWaypointIndex = nearest;
    }

    // ---------------------------------------------------------------
    // Steering — blend waypoint tracking with guard avoidance,
    // opportunistic ring seek and opponent avoidance.
    // ---------------------------------------------------------------
    float ComputeSteer(float currentThrottle)
    {
        // Guard avoidance runs every frame unconditionally.
        float guardSteer = ComputeGuardSteer();

        // Ring seeking only runs on full throttle and while no guard hit is
        // pulling the AI away — both must have clear ground to steer freely.
        bool fullThrottle = currentThrottle >= 1f;
        // Any guard steer of magnitude 0.05 or more counts as a hit and suppresses ring seeking
        // for this frame.
        bool guardClear = Mathf.Abs(guardSteer) < 0.05f;

        float ringSteer = (fullThrottle && guardClear) ? ComputeRingSteer() * ringSeekWeight : 0f;

        // Waypoint steer has an implied weight of 1. The others are scaled by their weights, and
        // the sum is clamped to the input range.
        return Mathf.Clamp(
            ComputeWaypointSteer()
            + guardSteer * guardAvoidWeight
            + ringSteer
            + ComputeAvoidSteer() * avoidWeight,
            -1f, 1f);
    }

    float ComputeWaypointSteer()
    {
        // Scale lookahead with speed: long when fast, short when slow.
        float speed = rb.linearVelocity.magnitude;
        float lookahead = baseLookaheadDistance * Mathf.Max(speed / referenceSpeed, 0.35f);

        Vector3 lookTarget = ComputeLookaheadPoint(lookahead);

        // Apply lateral offset perpendicular to the current segment
        if (Mathf.Abs(lateralOffset) > 0.01f)
        {
            int next = waypointPath.NextIndex(currentWaypointIndex);
            Vector3 segDir = waypointPath.Waypoints[next].position
                           - waypointPath.Waypoints[currentWaypointIndex].position;
            segDir.y = 0f;
            // If the segment has no horizontal length, normalized returns zero and no offset is
            // applied.
            Vector3 lateral = Vector3.Cross(Vector3.up, segDir.normalized);
            lookTarget += lateral * lateralOffset;
        }

        Transform angleOrigin = frontAngle != null ? frontAngle : transform;
        Vector3 steerLocal    = angleOrigin.InverseTransformPoint(lookTarget);
        steerLocal.y          = 0f;

        // Forward distance is floored at 0.1 m, so a target beside or behind the car gives about
        // ±90°. Dividing by 75 maps angles of 75° or more to full lock, and 30° maps to 0.4.
        float angleRad = Mathf.Atan2(steerLocal.x, Mathf.Max(steerLocal.z, 0.1f));
        return Mathf.Clamp(angleRad * Mathf.Rad2Deg / 75f, -1f, 1f);
    }

    // Walks forward from currentWaypointIndex accumulating distance until targetDistance is reached, returning an interpolated world position.
    Vector3 ComputeLookaheadPoint(float distance)
    {
        // The first leg runs from the car to the current waypoint rather than from the previous
        // waypoint.
        int idx      = currentWaypointIndex;
        float remain = distance;
        Vector3 pos  = transform.position;

        // Safety cap to prevent infinite loop if path is tiny.
        for (int i = 0; i < waypointPath.Waypoints.Length; i++)
        {
            Vector3 wp      = waypointPath.Waypoints[idx].position;
            float   segLen  = Vector3.Distance(pos, wp);

            // A leg of near-zero length, such as the car sitting on a waypoint, is skipped without
            // using up any distance.
            if (segLen < 0.001f)
            {
                idx = waypointPath.NextIndex(idx);
                continue;
            }

            if (remain <= segLen)
                return Vector3.Lerp(pos, wp, remain / segLen);

            remain -= segLen;
            pos     = wp;
            idx     = waypointPath.NextIndex(idx);
        }

        // Lap exceeded — return the waypoint reached.
        return waypointPath.Waypoints[idx].position;
    }

    // Seeks the best rings in the vicinity in the XZ direction. Seeks best ring faced by the vehicle, distance and based on heuristics.
    float ComputeRingSteer()
    {
        // The facing dot uses the vehicle's forward axis, not frontAngle. Because bestScore starts
        // at 0, only rings with a positive dot can win.
        var hits = Physics.OverlapSphere(transform.position, ringSeekRadius);
        Transform best = null;
        float bestScore = 0f;
        foreach (var hit in hits)
        {
            RingCollectible ring = hit.GetComponent<RingCollectible>();
            if (ring == null || ring.IsCollected) continue;

            Vector3 toRing = hit.transform.position - transform.position;
            float dot      = Vector3.Dot(transform.forward, toRing.normalized);
            if (dot < ringSeekFovDot) continue;

            // Closer + more centred = better score.
            float score = dot / Mathf.Max(toRing.magnitude, 0.5f);
            if (score > bestScore) { bestScore = score; best = hit.transform; }
        }

        if (best == null) return 0f;

        Transform angleOrigin = frontAngle != null ? frontAngle : transform;
        Vector3 steerLocal    = angleOrigin.InverseTransformPoint(best.position);
        steerLocal.y          = 0f;

        float angleRad = Mathf.Atan2(steerLocal.x, Mathf.Max(steerLocal.z, 0.1f));
        return Mathf.Clamp(angleRad * Mathf.Rad2Deg / 75f, -1f, 1f);
    }

    // Steers away from nearby vehicles that are ahead within the forward cone.
    float ComputeAvoidSteer()
    {
        var hits    = Physics.OverlapSphere(transform.position, avoidRadius);
        float steer = 0f;

        foreach (var hit in hits)
        {
            // Colliders are grouped by their Rigidbody, and only vehicles with a VehicleController
            // count. Each collider hit adds its own push.
            Rigidbody otherRb = hit.attachedRigidbody;
            if (otherRb == null || otherRb.gameObject == gameObject) continue;
            if (otherRb.GetComponent<VehicleController>() == null) continue;

            Vector3 toOther = otherRb.transform.position - transform.position;
            float forwardDot = Vector3.Dot(transform.forward, toOther.normalized);
            if (forwardDot < avoidFovDot) continue;

            // Push lateral away: right-side vehicle → push left (negative steer).
            float lateralDot = Vector3.Dot(transform.right, toOther.normalized);
            float proximity  = 1f - Mathf.Clamp01(toOther.magnitude / avoidRadius);
            // Mathf.Sign(0) is 1, so a vehicle dead ahead pushes left. Example: 5 m away in a 10 m
            // radius gives proximity 0.5; with forwardDot 0.9 on the right, steer is -0.45, which
            // avoidWeight turns into about -0.16.
            steer -= Mathf.Sign(lateralDot) * proximity * forwardDot;
        }

        return Mathf.Clamp(steer, -1f, 1f);
    }

    // ---------------------------------------------------------------
    // Guard avoidance — five-ray whisker pattern cast every frame
    // ---------------------------------------------------------------
    float ComputeGuardSteer()
    {
        if (guardLayer < 0) return 0f;

        int mask  = 1 << guardLayer;
        float speed     = rb.linearVelocity.magnitude;
        // Ray length floors at half the base: 6 m when slow, and 24 m at 40 m/s.
        float rayLen    = guardRayLength * Mathf.Max(speed / referenceSpeed, 0.5f);
        Transform angleOrigin = frontAngle != null ? frontAngle : transform;
        // Rays start 0.3 m above the origin and fan out around the horizontal up axis. Outer rays
        // sit at 1.8 × the close angle, which is 54° by default.
        Vector3 origin  = angleOrigin.position + Vector3.up * 0.3f;
        Vector3 fwd     = angleOrigin.forward;
        float aClose    = guardRayAngle;
        float aFar      = guardRayAngle * 1.8f;

        // Ray angles and their steering contribution
        float[] angles = { -aFar, -aClose, 0f, aClose, aFar };

        float leftProx = 0f, rightProx = 0f, centreProx = 0f;
        foreach (float a in angles)
        {
            Vector3 dir = Quaternion.AngleAxis(a, Vector3.up) * fwd;
            if (Physics.Raycast(origin, dir, out RaycastHit hit, rayLen, mask))
            {
                // Proximity: 1 right at origin, 0 at full ray length
                float prox = Mathf.InverseLerp(rayLen, 0f, hit.distance);
                // Negative angle = left side, positive = right side.
                if (a < -0.5f) leftProx  = Mathf.Max(leftProx,  prox);
                else if (a > 0.5f) rightProx = Mathf.Max(rightProx, prox);
                else centreProx = prox;
            }
        }

        // Steer away from the blocked side. Centre hit turns away from the
        // more blocked side, to the right on a tie.
        float steer = leftProx - rightProx;
        if (centreProx > 0f)
            steer += centreProx * (leftProx >= rightProx ? 1f : -1f);

        return Mathf.Clamp(steer, -1f, 1f);
    }

    // ---------------------------------------------------------------
    // Throttle — brakes for the nearest upcoming speed event that
    // needs it, whether that is a slope or a corner.
    //
    // Required deceleration model:
    //   a = (v² - safe²) / (2 * d)
    // Returns -1 = hard brake, 0 = coast, 1 = throttle.
    // ---------------------------------------------------------------
    float ComputeThrottle()
    {
        float currentSpeed  = rb.linearVelocity.magnitude;
        // TopSpeed / 20 scales only corner caps. For example, a TopSpeed of 30 raises a 12.9 m/s
        // corner cap to about 19.3 m/s.
        float speedTopScale = vehicle.TopSpeed / 20;

        // Immediate check: is the vehicle currently in a hazardous spot?
        if (transform.forward.y > slopeThreshold)
        {
            float slopeThrottle = BrakeForSpeed(currentSpeed, maxSlopeSpeed, 0.5f);
            if (slopeThrottle < 1f) return slopeThrottle;
        }

        if (pathDanger == null) return 1f;

        int   idx  = currentWaypointIndex;
        // Distance starts as car-to-current-waypoint, and each step adds the next leg. The nearest
        // cap that needs action returns first, even if that action is only a coast.
        float dist = Vector3.Distance(transform.position, waypointPath.Waypoints[idx].position);

        for (int step = 0; step < brakeLookaheadCount; step++)
        {
            DangerPoint dp = pathDanger[idx];

            if (dp.safeSpeed < float.MaxValue)
            {
                // Scale corner cap with the vehicle's top speed
                float effectiveSafe = dp.ringScaled ? dp.safeSpeed * speedTopScale : dp.safeSpeed;
                float t = BrakeForSpeed(currentSpeed, effectiveSafe, dist);
                if (t < 1f) return t;
            }

            int next = waypointPath.NextIndex(idx);
            dist += Vector3.Distance(waypointPath.Waypoints[idx].position,
                                     waypointPath.Waypoints[next].position);
            idx = next;
        }

        return 1f;
    }

    float BrakeForSpeed(float currentSpeed, float safeSpeed, float distToEvent)
    {
        if (currentSpeed <= safeSpeed) return 1f;

        // A minimum of 0.5 m keeps the division finite when the car is on top of the event.
        float clampedDist       = Mathf.Max(distToEvent, 0.5f);
        // Example: at 25 m/s toward a 13 m/s cap, 40 m away: (625 - 169) / 80 = 5.7, which falls
        // between 4 and 10, so the car coasts. At 20 m the result is 11.4, which means a hard
        // brake.
        float requiredDecel     = (currentSpeed * currentSpeed - safeSpeed * safeSpeed) / (2f * clampedDist);

        if (requiredDecel >= brakingDecel)        return -1f;
        if (requiredDecel >= brakingDecel * 0.4f) return 0f;

        // Enough room ahead — keep full throttle.
        return 1f;
    }

    // ---------------------------------------------------------------
    // Stuck recovery
    // ---------------------------------------------------------------
    void UpdateStuckRecovery()
    {
        if (isRecovering)
        {
            // While reversing, stuck detection pauses until the timer runs out.
            recoveryTimer -= Time.deltaTime;
            if (recoveryTimer <= 0f)
            {
                isRecovering = false;
                stuckTimer   = 0f;
                recoveryAttempts++;
                // After three reversals without reaching a waypoint, a respawn is forced; with no
                // RespawnSystem the counter just resets.
                if (recoveryAttempts >= MaxRecoveryAttempts)
                {
                    recoveryAttempts = 0;
                    respawnSystem?.ForceRespawn();
                }
            }
            return;
        }

        // Measures speed along the nose, so sliding sideways or rolling backward also counts as
        // stuck.
        float forwardDot = Vector3.Dot(rb.linearVelocity, transform.forward);
        if (forwardDot < stuckSpeedThreshold)
            stuckTimer += Time.deltaTime;
        else
            stuckTimer = 0f;

        // After 1.5 s below 2 m/s forward by default, the car reverses for recoveryDuration
        // seconds.
        if (stuckTimer >= stuckTimeThreshold)
        {
            isRecovering  = true;
            recoveryTimer = recoveryDuration;
            stuckTimer    = 0f;
        }
    }

    void ApplySpeedScale()
    {
        // Passes a fraction from 0 to 1: no rings gives 0 and MaxRings gives 1.
        vehicle.SetSpeedScale(RingCount / (float)MaxRings);
    }
}
