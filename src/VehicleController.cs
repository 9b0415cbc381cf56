using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Synthwave arcade racing controller. Four raycast suspension points, custom drive/steer/grip
/// forces, no WheelColliders.
///
/// Top speed is flat (no auto-boost) but scales with how many neon rings the player has passed:
/// base 20 m/s at 0 rings up to 60 m/s at max rings. Turn authority and lateral grip
/// ease down as the car gets faster so corners stay readable and the car slides naturally through
/// fast ones rather than tracking a magnetic line.
///
/// <see cref="SetInputLocked"/> suppresses drive input while locked.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class VehicleController : MonoBehaviour
{
    [Header("Wheel Transforms")]
    [SerializeField] private Transform wheelFL;
    [SerializeField] private Transform wheelFR;
    [SerializeField] private Transform wheelRL;
    [SerializeField] private Transform wheelRR;
    [SerializeField] private float wheelRadius = 0.368f;

    [Header("Suspension")]
    [Tooltip("Distance from wheel origin to expected ground contact at rest.")]
    [SerializeField] private float suspensionRestLength = 0.37f;
    [SerializeField] private float suspensionStrength = 40000f;
    [SerializeField] private float suspensionDamping = 3500f;
    [SerializeField] private LayerMask groundMask = ~0;

    [Header("Drive")]
    [Tooltip("Top forward speed in m/s at zero rings.")]
    [SerializeField] private float topSpeedBase = 20f;
    [Tooltip("Top forward speed in m/s at max rings (30).")]
    [SerializeField] private float topSpeedMax = 60f;
    [SerializeField] private float motorForce = 40000f;
    [SerializeField] private float reverseForce = 10000f;
    [SerializeField] private float brakeForce = 32000f;
    [Tooltip("Passive resistance when no throttle is held.")]
    [SerializeField] private float engineBraking = 4000f;

    [Header("Steering")]
    [Tooltip("Maximum yaw rate in degrees/sec at low speed.")]
    [SerializeField] private float turnRateMax = 85f;
    [Tooltip("Fraction of turnRateMax kept at top speed. 1 = no reduction, 0.5 = halved.")]
    [SerializeField, Range(0f, 1f)] private float turnRateAtTopSpeed = 0.7f;
    [Tooltip("How quickly the yaw rate reaches its target. Lower = more gradual turn-in.")]
    [SerializeField] private float yawAcceleration = 7f;

    [Header("Grip")]
    [Tooltip("Fraction of lateral velocity cancelled per second. Higher = more planted.")]
    [SerializeField] private float lateralGrip = 14f;
    [Tooltip("Grip multiplier at top speed. Lower = natural slide through fast corners.")]
    [SerializeField, Range(0f, 1f)] private float gripAtTopSpeed = 0.55f;

    [Header("Downforce")]
    [Tooltip("Extra downward force scaling with speed (N per m/s). Keeps the car planted at high speed.")]
    [SerializeField] private float downforcePerSpeed = 30f;

    [Header("Ground Alignment")]
    [Tooltip("How strongly the car's up axis follows road surface normals on slopes.")]
    [SerializeField] private float alignmentStrength = 8f;

    [Header("Collision")]
    [SerializeField] private float collisionDamping = 0.45f;

    [Header("Input")]
    [SerializeField] private Key accelerateKey = Key.W;
    [SerializeField] private Key brakeKey = Key.S;
    [SerializeField] private Key steerLeftKey = Key.A;
    [SerializeField] private Key steerRightKey = Key.D;

    public bool IsInputLocked => inputLocked;
    public bool IsGrounded => groundedCount >= 2;
    public bool IsFullyGrounded => groundedCount == 4;

    /// <summary>Effective top speed for this frame — callers (HUD) can read it for display.</summary>
    public float TopSpeed => topSpeed;

    private Rigidbody rb;
    private Vector2 moveInput;
    private bool inputLocked;
    private int groundedCount;
    private float currentYawRate;
    private Vector3 averageGroundNormal;
    private float visualSteerAngle;
    private float wheelRollAngle;
    private Collider[] selfColliders;
    private float topSpeed;

    // When enabled the vehicle consumes whatever Vector2 is pushed here via SetExternalInput
    // instead of reading the keyboard.
    private bool useExternalInput;
    private Vector2 externalInput;

    private const float MinSpeedToSteer = 6f;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        rb.maxAngularVelocity = 20f;
        averageGroundNormal = Vector3.up;
        selfColliders = GetComponentsInChildren<Collider>(true);
        topSpeed = topSpeedBase;
    }

    /// <summary>Scale top speed by how many rings the player has banked this run.</summary>
    public void SetSpeedScale(float ringFraction)
    {
        // The fraction is clamped to 0..1. For example, 0.5 gives 40 m/s with the defaults.
        topSpeed = Mathf.Lerp(topSpeedBase, topSpeedMax, Mathf.Clamp01(ringFraction));
    }

    /// <summary>
    /// When locked the vehicle ignores player input and glides to a stop under its
    /// own suspension/grip. Drive forces still run (so the car coasts
    /// naturally rather than instant-stopping) but moveInput is held at zero.
    /// </summary>
    public void SetInputLocked(bool locked)
    {
        inputLocked = locked;
        // Yaw rate is also zeroed so the car stops turning immediately rather than easing out.
        if (locked) { moveInput = Vector2.zero; currentYawRate = 0f; }
    }

    /// <summary>Switches input over to values supplied through SetExternalInput.</summary>
    public void EnableExternalInput() => useExternalInput = true;

    public void SetExternalInput(Vector2 input) => externalInput = input;

    private void Update()
    {
        // While locked, moveInput stays at the zero set by SetInputLocked.
        if (inputLocked) return;

        if (useExternalInput)
        {
            moveInput = externalInput;
            return;
        }

        var keyboard = Keyboard.current;
        // With no keyboard present, the last moveInput is kept.
        if (keyboard == null) return;

        float steer = 0f;
        float throttle = 0f;
        if (keyboard[accelerateKey].isPressed) throttle += 1f;
        if (keyboard[brakeKey].isPressed) throttle -= 1f;
        if (keyboard[steerRightKey].isPressed) steer += 1f;
        if (keyboard[steerLeftKey].isPressed) steer -= 1f;
        moveInput = new Vector2(steer, throttle);
    }

    private void FixedUpdate()
    {
        ProcessSuspension();
        ApplyDownforce();
        // Drive, steering, grip and alignment need at least two wheels touching. In the air, only
        // suspension, downforce and the clamp run.
        if (IsGrounded)
        {
            ApplyDrive();
            ApplySteering();
            ApplyLateralGrip();
            AlignToGround();
        }
        else
        {
            // In the air, pitch and roll spin decay toward zero, while yaw is left untouched.
            Vector3 av = rb.angularVelocity;
            av.x = Mathf.Lerp(av.x, 0f, 5f * Time.fixedDeltaTime);
            av.z = Mathf.Lerp(av.z, 0f, 5f * Time.fixedDeltaTime);
            rb.angularVelocity = av;
        }
        // Runs after every force so that no push this step can leave forward speed above topSpeed.
        // Only the forward component is trimmed.
        ClampForwardSpeed();
        UpdateWheelVisuals();
    }

    private void ProcessSuspension()
    {
        // CastSuspension adds to both fields, so they must be reset before the four casts.
        groundedCount = 0;
        averageGroundNormal = Vector3.zero;

        CastSuspension(wheelFL);
        CastSuspension(wheelFR);
        CastSuspension(wheelRL);
        CastSuspension(wheelRR);

        // Normals are summed and then normalized. With no wheel touching, the sum is zero, so
        // world up is used instead.
        averageGroundNormal = groundedCount > 0
            ? averageGroundNormal.normalized
            : Vector3.up;
    }

    private void CastSuspension(Transform wheel)
    {
        if (wheel == null) return;

        // The ray starts 0.05 above the wheel and the reach adds the same 0.05, so the extra lift
        // cancels out. Compression is zero at full reach. With the defaults the reach is 0.37 +
        // 0.368 + 0.05 = 0.788. A hit at 0.6 gives 0.188 compression, about 7520 N before damping.
        Vector3 origin = wheel.position + transform.up * 0.05f;
        float maxDist = suspensionRestLength + wheelRadius + 0.05f;

        if (!Physics.Raycast(origin, -transform.up, out RaycastHit hit, maxDist, groundMask,
                             QueryTriggerInteraction.Ignore))
            return;

        // The ray can strike the car's own colliders. Those hits are discarded and do not count as
        // ground.
        foreach (var col in selfColliders)
            if (hit.collider == col) return;

        groundedCount++;
        averageGroundNormal += hit.normal;

        float compression = maxDist - hit.distance;
        Vector3 pointVel = rb.GetPointVelocity(wheel.position);
        float relVelocity = Vector3.Dot(pointVel, transform.up);
        // Clamped at zero so the spring only pushes and never pulls the body toward the ground.
        float force = Mathf.Max(0f, compression * suspensionStrength - relVelocity * suspensionDamping);
        rb.AddForceAtPosition(transform.up * force, wheel.position);
    }

    private void ApplyDrive()
    {
        float fwdSpeed = Vector3.Dot(rb.linearVelocity, transform.forward);

        if (moveInput.y > 0.05f)
        {
            if (fwdSpeed < topSpeed)
            {
                // Motor force tapers with the square of the speed ratio. At half of topSpeed the
                // ratio term is 0.25, giving a factor of 0.8125, which is 32500 N with the default
                // motorForce.
                float speedRatio = Mathf.Clamp01(fwdSpeed / topSpeed);
                float powerCurve = Mathf.Lerp(1f, 0.25f, speedRatio * speedRatio);
                rb.AddForce(transform.forward * (moveInput.y * motorForce * powerCurve));
            }
        }
        else if (moveInput.y < -0.05f)
        {
            // Holding back above 0.5 m/s forward brakes the car. At or below that it drives in
            // reverse with the weaker reverseForce.
            if (fwdSpeed > 0.5f)
                rb.AddForce(-transform.forward * (Mathf.Abs(moveInput.y) * brakeForce));
            else
                rb.AddForce(transform.forward * (moveInput.y * reverseForce));
        }
        else
        {
            // Opposes the current forward or backward motion while the throttle sits in the ±0.05
            // dead zone, never more than stops the car within the step.
            float engineBrakeForce = Mathf.Clamp(fwdSpeed * rb.mass / Time.fixedDeltaTime, -engineBraking, engineBraking);
            rb.AddForce(-transform.forward * engineBrakeForce);
        }
    }

    private void ApplySteering()
    {
        float fwdSpeed = Vector3.Dot(rb.linearVelocity, transform.forward);

        // Below 6 m/s in either direction the car cannot start a turn, and any existing yaw winds
        // down at yawAcceleration.
        if (Mathf.Abs(fwdSpeed) < MinSpeedToSteer)
        {
            currentYawRate = Mathf.MoveTowards(currentYawRate, 0f, yawAcceleration * Time.fixedDeltaTime);
            Vector3 av = rb.angularVelocity;
            av.y = currentYawRate;
            rb.angularVelocity = av;
            return;
        }

        // At top speed the turn rate scales to turnRateAtTopSpeed. With the defaults that is 85 ×
        // 0.7 = 59.5 deg/s, about 1.04 rad/s.
        float speedRatio = Mathf.Clamp01(Mathf.Abs(fwdSpeed) / topSpeed);
        float turnScale = Mathf.Lerp(1f, turnRateAtTopSpeed, speedRatio);
        float allowedTurnRad = (turnRateMax * turnScale) * Mathf.Deg2Rad;
        // Signed by forward speed so reversing with a steer input turns the car the right way.
        float targetYawRate = moveInput.x * allowedTurnRad;
        if (fwdSpeed < 0f) targetYawRate = -targetYawRate;

        // Yaw rate is written straight into angular velocity rather than applied as torque. It
        // ramps toward the target by at most yawAcceleration rad/s per second.
        currentYawRate = Mathf.MoveTowards(currentYawRate, targetYawRate, yawAcceleration * Time.fixedDeltaTime);

        Vector3 angVel = rb.angularVelocity;
        angVel.y = currentYawRate;
        rb.angularVelocity = angVel;
    }

    private void ApplyLateralGrip()
    {
        Vector3 vel = rb.linearVelocity;
        float lateralSpeed = Vector3.Dot(vel, transform.right);
        float speedRatio = Mathf.Clamp01(rb.linearVelocity.magnitude / topSpeed);
        float effectiveGrip = lateralGrip * Mathf.Lerp(1f, gripAtTopSpeed, speedRatio);
        // The Clamp01 keeps the correction from exceeding the sideways speed itself. At 50 Hz with
        // grip 14, 28% of the slip is removed per step at rest, and 15.4% at top speed, where grip
        // is 14 × 0.55.
        float correction = -lateralSpeed * Mathf.Clamp01(effectiveGrip * Time.fixedDeltaTime);
        rb.AddForce(transform.right * correction, ForceMode.VelocityChange);
    }

    private void ApplyDownforce()
    {
        // Scales with total speed, not forward speed. It also applies in the air.
        rb.AddForce(-transform.up * (downforcePerSpeed * rb.linearVelocity.magnitude));
    }

    private void AlignToGround()
    {
        // The cross product of the current up and the ground normal gives an axis that tilts up
        // toward the normal. It is zero once the two are aligned.
        Vector3 alignTorque = Vector3.Cross(transform.up, averageGroundNormal);
        rb.AddTorque(alignTorque * alignmentStrength, ForceMode.Acceleration);
    }

    private void ClampForwardSpeed()
    {
        float fwdSpeed = Vector3.Dot(rb.linearVelocity, transform.forward);
        if (fwdSpeed > topSpeed)
            rb.linearVelocity -= transform.forward * (fwdSpeed - topSpeed);
    }

    private void UpdateWheelVisuals()
    {
        float fwdSpeed = Vector3.Dot(rb.linearVelocity, transform.forward);
        // Roll angle comes from forward distance over the radius. At 20 m/s and 50 Hz that is 0.4
        // / 0.368 rad, about 62 degrees per step.
        float rollDelta = fwdSpeed / wheelRadius * Mathf.Rad2Deg * Time.fixedDeltaTime;
        wheelRollAngle = (wheelRollAngle + rollDelta) % 360f;
        // Front wheel angle follows the yaw rate rather than the input. 1 rad/s gives about 6.9
        // degrees.
        float targetSteer = currentYawRate * Mathf.Rad2Deg * 0.12f;
        visualSteerAngle = Mathf.MoveTowards(visualSteerAngle, targetSteer, 180f * Time.fixedDeltaTime);

        SpinWheel(wheelFL, wheelRollAngle, visualSteerAngle);
        SpinWheel(wheelFR, wheelRollAngle, visualSteerAngle);
        SpinWheel(wheelRL, wheelRollAngle, 0f);
        SpinWheel(wheelRR, wheelRollAngle, 0f);
    }

    private void SpinWheel(Transform wheel, float rollAngle, float steerDeg)
    {
        if (wheel == null) return;
        // Spin is accumulated in wheelRollAngle and written with the steer angle as one rotation,
        // so reading back eulers past 90 degrees of roll cannot flip the wheel.
        wheel.localEulerAngles = new Vector3(rollAngle, steerDeg, 0f);
    }

    private void OnCollisionEnter(Collision collision)
    {
        foreach (var contact in collision.contacts)
        {
            // Contacts with a normal flatter than 0.4 up count as walls. The damping is applied
            // once per collision, on the first qualifying contact only.
            bool wallHit = contact.normal.y < 0.4f;
            if (!wallHit) continue;

            float impactSpeed = collision.relativeVelocity.magnitude;
            if (impactSpeed > 5f)
            {
                rb.linearVelocity *= collisionDamping;
                rb.angularVelocity *= collisionDamping;
                return;
            }
        }
    }
}
