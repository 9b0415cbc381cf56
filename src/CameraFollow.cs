/*
 * Moves the camera toward a point offset in the target's local space and eases its rotation to
 * look ahead of the target. This runs in LateUpdate, after the frame's movement, and does nothing
 * without a target.
 */
using UnityEngine;

public class CameraFollow : MonoBehaviour
{
    [Header("Target Settings")]
    [SerializeField] Transform target;
    [Header("Camera Settings")]
    [SerializeField] Vector3 offset = new Vector3(0, 5, -10);
    [SerializeField] float followSpeed = 10f;
    [SerializeField] float rotationSpeed = 5f;
    [SerializeField] float lookAheadDistance = 5f;

    Vector3 currentVelocity;

    void LateUpdate()
    {
        if (target == null) return;
        FollowTarget();
    }

    void FollowTarget()
    {
        Vector3 targetPosition = target.position + target.TransformDirection(offset);
        
        // Smooth time is 1/followSpeed, so the default of 10 gives 0.1 s.
        transform.position = Vector3.SmoothDamp(transform.position, targetPosition, ref currentVelocity, 1f / followSpeed);

        Quaternion lookRotation = Quaternion.LookRotation(
            target.position + target.forward * lookAheadDistance - transform.position
        );

        // Eases a fraction of rotationSpeed × deltaTime toward the look rotation each frame.
        transform.rotation = Quaternion.Slerp(transform.rotation, lookRotation, rotationSpeed * Time.deltaTime);
    }
}
