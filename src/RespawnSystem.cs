/*
 * Watches a rigidbody vehicle and moves it back to its last recorded safe pose when it stays
 * airborne or lies flipped and still for too long, or when ForceRespawn is called. A coroutine
 * saves a safe pose every recordInterval while the vehicle is grounded, upright and driving
 * forward. A respawn locks input, makes the body kinematic, flickers the renderers out, places the
 * vehicle above the saved point facing the saved yaw, then flickers them back in. While the
 * isRespawning flag is set, detection and recording are both paused.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Respawns the vehicle to the last safe road position after sustained airborne time or being stuck flipped.
/// Flickers the vehicle renderers during respawn transition.
///
/// SETUP:
///   1. Attach to the same GameObject as VehicleController + Rigidbody.
///   2. (Optional) assign a DefaultSpawn transform in case no safe position has been recorded yet.
///   3. Ramps read as intentional launch points rather than accidents, as long as
///      airborneTriggerTime is set high enough to let a vehicle clear a gap.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class RespawnSystem : MonoBehaviour
{
    [Header("Trigger Conditions")]
    [Tooltip("Seconds with no wheels grounded before respawning. Raise this to allow ramp launches.")]
    [SerializeField] private float airborneTriggerTime = 5f;
    [Tooltip("Seconds flipped AND nearly still before respawning.")]
    [SerializeField] private float stuckTriggerTime = 2f;
    [SerializeField] private float stuckSpeedThreshold = 0.3f;
    [SerializeField] private float uprightAngleLimit = 60f;

    [Header("Safe Position Recording")]
    [SerializeField] private float recordInterval = 0.2f;
    [Tooltip("Minimum forward speed (m/s) required to record a safe position. Prevents recording while stuck on a guard rail.")]
    [SerializeField] private float recordMinForwardSpeed = 1f;

    [Header("Respawn")]
    [SerializeField] private Transform defaultSpawn;
    [SerializeField] private float respawnDelay = 2f;
    [SerializeField] private float respawnHeightOffset = 1.2f;

    [Header("Flicker FX")]
    [Tooltip("Slow blink interval at the start of fade-out / end of fade-in.")]
    [SerializeField] private float flickerSlowInterval = 0.15f;
    [Tooltip("Fast blink interval at the end of fade-out / start of fade-in.")]
    [SerializeField] private float flickerFastInterval = 0.05f;

    private Rigidbody rb;
    private VehicleController vehicleController;
    private PlayerRingShield ringShield;
    private Renderer[] vehicleRenderers;

    /// <summary>
    /// Starts as the pose from Awake, so a respawn before any recording returns the vehicle to
    /// where it began.
    /// </summary>
    private Vector3? lastSafePosition;
    private Quaternion lastSafeRotation;

    private bool isRespawning;
    private float airborneTimer;
    private float stuckTimer;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        vehicleController = GetComponent<VehicleController>();
        ringShield = GetComponent<PlayerRingShield>();
        vehicleRenderers = GetComponentsInChildren<Renderer>(true);

        lastSafePosition = transform.position;
        lastSafeRotation = transform.rotation;
    }

    private void Start()
    {
        StartCoroutine(RecordSafePositionRoutine());
    }

    private void Update()
    {
        if (isRespawning) return;

        bool grounded = vehicleController.IsGrounded;
        // Upright means the vehicle's up axis is within uprightAngleLimit degrees of world up;
        // with 60, steep banking still counts as upright, but lying on a side does not.
        bool upright  = Vector3.Angle(transform.up, Vector3.up) < uprightAngleLimit;
        bool moving   = rb.linearVelocity.magnitude > stuckSpeedThreshold;

        // While race-locked, don't count time — freshly re-enabling player physics
        // mid air already started the airborne timer.
        if (vehicleController.IsInputLocked)
        {
            airborneTimer = 0f;
            stuckTimer = 0f;
            return;
        }

        // A vehicle rising faster than 3 m/s, such as one leaving a ramp, gains no airborne time;
        // the clock runs only while it is off the ground and not climbing quickly.
        bool physicsAirborne = !grounded && rb.linearVelocity.y > 3f;

        airborneTimer = (grounded || physicsAirborne) ? 0f : airborneTimer + Time.deltaTime;
        // The stuck clock runs only while the vehicle is both tipped past the limit and slower
        // than stuckSpeedThreshold; righting itself or moving resets it.
        stuckTimer    = (upright || moving)           ? 0f : stuckTimer + Time.deltaTime;

        if (airborneTimer >= airborneTriggerTime || stuckTimer >= stuckTriggerTime)
        {
            airborneTimer = 0f;
            stuckTimer = 0f;
            StartCoroutine(RespawnRoutine());
        }
    }

    private IEnumerator RecordSafePositionRoutine()
    {
        while (true)
        {
            yield return new WaitForSeconds(recordInterval);
            TryRecordSafePosition();
        }
    }

    private void TryRecordSafePosition()
    {
        if (isRespawning || vehicleController.IsInputLocked) return;
        if (!vehicleController.IsGrounded) return;
        // Forward speed is the velocity projected on the vehicle's facing, so reversing or
        // scraping sideways along a rail does not count.
        if (Vector3.Dot(rb.linearVelocity, transform.forward) < recordMinForwardSpeed) return;
        if (Vector3.Angle(transform.up, Vector3.up) >= uprightAngleLimit) return;

        lastSafePosition = transform.position;
        lastSafeRotation = transform.rotation;
    }

    /// <summary>
    /// Trigger a respawn from outside (e.g. an AI that ended up stuck against a wall).
    /// Ignores the airborne/stuck trigger conditions.
    /// </summary>
    public void ForceRespawn()
    {
        // Ignored while a respawn is running, so repeated calls cannot stack respawn coroutines.
        if (isRespawning) return;
        airborneTimer = 0f;
        stuckTimer = 0f;
        StartCoroutine(RespawnRoutine());
    }

    private IEnumerator RespawnRoutine()
    {
        isRespawning = true;
        vehicleController.SetInputLocked(true);
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
        // Velocities are cleared before the body turns kinematic, and it stays kinematic through
        // the fade-out so physics does not move it during the delay.
        rb.isKinematic = true;
        ringShield?.TakeRespawnPenalty();

        yield return StartCoroutine(FlickerRoutine(respawnDelay, flickerSlowInterval, flickerFastInterval, endVisible: false));

        Vector3 targetPosition;
        float yaw;
        if (lastSafePosition.HasValue)
        {
            targetPosition = lastSafePosition.Value;
            yaw = lastSafeRotation.eulerAngles.y;
        }
        else if (defaultSpawn != null)
        {
            targetPosition = defaultSpawn.position;
            yaw = defaultSpawn.rotation.eulerAngles.y;
        }
        else
        {
            targetPosition = transform.position;
            yaw = transform.rotation.eulerAngles.y;
        }

        // Lifted by respawnHeightOffset above the saved point to give clearance before physics
        // resumes.
        transform.position = targetPosition + Vector3.up * respawnHeightOffset;
        // Only yaw is kept, so the vehicle always reappears level even if the saved rotation was
        // tilted.
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);

        rb.isKinematic = false;
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;

        yield return new WaitForSeconds(0.15f);

        yield return StartCoroutine(FlickerRoutine(0.8f, flickerFastInterval, flickerSlowInterval, endVisible: true));

        // Cleared only after the fade-in, so the timers cannot start a second respawn while the
        // vehicle reappears.
        isRespawning = false;
        ringShield?.NotifyRespawned();

        AIVehicleController ai = GetComponent<AIVehicleController>();
        ai?.NotifyRespawned();

        // Input is handed back only while the race runs, so a vehicle that respawns during the
        // countdown or after the finish stays locked.
        if (RaceManager.Instance != null && RaceManager.Instance.IsRacing)
            vehicleController.SetInputLocked(false);
    }

    /// <summary>
    /// Toggles visibility once per wait. Each wait is interpolated from startInterval to
    /// endInterval by the fraction of duration elapsed, so with 2, 0.15 and 0.05 the waits shrink
    /// from 0.15 toward 0.05 and the blinking speeds up. Elapsed is the sum of the waits, so the
    /// loop can run past duration by up to one wait before endVisible is applied.
    /// </summary>
    private IEnumerator FlickerRoutine(float duration, float startInterval, float endInterval, bool endVisible)
    {
        float elapsed = 0f;
        bool visible = true;
        while (elapsed < duration)
        {
            float t = elapsed / duration;
            float interval = Mathf.Lerp(startInterval, endInterval, t);
            SetRenderersVisible(visible);
            visible = !visible;
            yield return new WaitForSeconds(interval);
            elapsed += interval;
        }
        SetRenderersVisible(endVisible);
    }

    private void SetRenderersVisible(bool visible)
    {
        foreach (Renderer r in vehicleRenderers)
        {
            // Renderers cached in Awake may have been destroyed since, so null entries are
            // skipped.
            if (r != null) r.enabled = visible;
        }
    }
}
