using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Drives a single player's viewport camera: smooth third-person follow behind
/// the vehicle, a first-person framing, a "backwards" framing from in front of
/// the vehicle looking back at it, and a key that cycles between them.
///
/// One instance lives on each player, driving its own Camera. The split-screen
/// viewport rect is configured elsewhere, so this script doesn't need to know
/// about viewport geometry. Nothing is shared between instances: each keeps
/// its own mode, smoothing velocity, and camera reference.
/// </summary>
public class PlayerCameraController : MonoBehaviour
{
    public enum CameraMode { ThirdPerson, FirstPerson, Backwards }

    [Header("Target")]
    [SerializeField] private Transform target;

    [Header("Third Person Settings")]
    [SerializeField] private Vector3 thirdPersonOffset = new Vector3(0f, 5f, -10f);
    [SerializeField] private float thirdPersonFollowSpeed = 10f;
    [SerializeField] private float thirdPersonRotationSpeed = 5f;
    [SerializeField] private float lookAheadDistance = 5f;

    [Header("First Person Settings")]
    [SerializeField] private Vector3 firstPersonOffset = new Vector3(0f, 1.2f, 0.5f);

    [Header("Backwards Settings")]
    [Tooltip("Offset relative to the vehicle. Positive Z places the camera in front of the car, facing back toward it.")]
    [SerializeField] private Vector3 backwardsOffset = new Vector3(0f, 5f, 10f);
    [SerializeField] private float backwardsFollowSpeed = 10f;
    [SerializeField] private float backwardsRotationSpeed = 5f;

    [Header("Input")]
    [SerializeField] private Key cameraModeToggleKey = Key.Q;

    private CameraMode currentMode = CameraMode.ThirdPerson;
    private Vector3 smoothVelocity = Vector3.zero;

    /// <summary>
    /// Teleport to the exact framing the controller would settle on for the
    /// current mode, bypassing SmoothDamp/Slerp interpolation. Called by
    /// CinematicIntroController right before handing off from the intro
    /// camera.
    /// </summary>
    public void SnapToTarget()
    {
        // Without a target the camera keeps its current pose and the smoothing velocity is also
        // left as is.
        if (target == null) return;

        switch (currentMode)
        {
            case CameraMode.ThirdPerson:
                transform.position = target.position + target.TransformDirection(thirdPersonOffset);
                Vector3 lookTarget = target.position + target.forward * lookAheadDistance;
                // Faces a point ahead of the car, matching where UpdateThirdPerson's Slerp
                // converges.
                transform.rotation = Quaternion.LookRotation(lookTarget - transform.position);
                break;
            case CameraMode.FirstPerson:
                transform.position = target.TransformPoint(firstPersonOffset);
                transform.rotation = target.rotation;
                break;
            case CameraMode.Backwards:
                transform.position = target.position + target.TransformDirection(backwardsOffset);
                Vector3 toCar = target.position - transform.position;
                // Skips rotation when the offset is near zero, which would make LookRotation
                // degenerate.
                if (toCar.sqrMagnitude > 0.001f)
                    transform.rotation = Quaternion.LookRotation(toCar);
                break;
        }

        // Clears leftover SmoothDamp velocity so the next LateUpdate does not carry motion from
        // before the snap.
        smoothVelocity = Vector3.zero;
    }

    /// <summary>
    /// Runs in LateUpdate so the camera follows the vehicle's pose after it has moved this frame.
    /// </summary>
    void LateUpdate()
    {
        if (target == null) return;

        HandleInput();

        switch (currentMode)
        {
            case CameraMode.ThirdPerson:
                UpdateThirdPerson();
                break;
            case CameraMode.FirstPerson:
                UpdateFirstPerson();
                break;
            case CameraMode.Backwards:
                UpdateBackwards();
                break;
        }
    }

    private void HandleInput()
    {
        Keyboard keyboard = Keyboard.current;
        // No keyboard means no mode switching, but following continues.
        if (keyboard == null) return;

        if (keyboard[cameraModeToggleKey].wasPressedThisFrame)
            CycleMode();
    }

    private void CycleMode()
    {
        // Cycle order: ThirdPerson, FirstPerson, Backwards, then back.
        currentMode = currentMode switch
        {
            CameraMode.ThirdPerson => CameraMode.FirstPerson,
            CameraMode.FirstPerson => CameraMode.Backwards,
            CameraMode.Backwards => CameraMode.ThirdPerson,
            _ => CameraMode.ThirdPerson
        };
    }

    #region Camera Behavior

    private void UpdateThirdPerson()
    {
        // Follow
        Vector3 desiredPosition = target.position + target.TransformDirection(thirdPersonOffset);
        // Smooth time is the inverse of follow speed: speed 10 gives about 0.1 s lag; a speed of
        // zero would divide by zero.
        transform.position = Vector3.SmoothDamp(transform.position, desiredPosition, ref smoothVelocity, 1f / thirdPersonFollowSpeed);

        // Look slightly ahead of vehicle
        Vector3 lookTarget = target.position + target.forward * lookAheadDistance;
        Quaternion desiredRotation = Quaternion.LookRotation(lookTarget - transform.position);
        // Framerate-dependent Slerp factor; at 5 and 60 fps it moves about 8% of the way each
        // frame, and above 1 it snaps.
        transform.rotation = Quaternion.Slerp(transform.rotation, desiredRotation, thirdPersonRotationSpeed * Time.deltaTime);
    }

    private void UpdateFirstPerson()
    {
        // Direct snap to car pos (no smoothing)
        transform.position = target.TransformPoint(firstPersonOffset);
        transform.rotation = target.rotation;
    }

    // Smoothed follow from in front of the vehicle.
    private void UpdateBackwards()
    {
        Vector3 desiredPosition = target.position + target.TransformDirection(backwardsOffset);
        // Shares smoothVelocity with third person, so switching modes carries the current velocity
        // over.
        transform.position = Vector3.SmoothDamp(transform.position, desiredPosition, ref smoothVelocity, 1f / backwardsFollowSpeed);

        // Look back at the vehicle.
        Vector3 toTarget = target.position - transform.position;
        if (toTarget.sqrMagnitude > 0.001f)
        {
            Quaternion desiredRotation = Quaternion.LookRotation(toTarget);
            transform.rotation = Quaternion.Slerp(transform.rotation, desiredRotation, backwardsRotationSpeed * Time.deltaTime);
        }
    }

    #endregion
}
