/*
 * Acts as a trigger volume that reports its index to the LapTracker on whatever Rigidbody enters
 * it.
 */
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class Checkpoint : MonoBehaviour
{
    [Tooltip("Order index along the track. 0 = first checkpoint after the finish line.")]
    public int CheckpointIndex;

    [Tooltip("Where to respawn the vehicle when this is the last reached checkpoint.")]
    public Transform RespawnPoint;

    void Awake()
    {
        // Forced to a trigger at Awake so that vehicles pass through it and OnTriggerEnter fires.
        GetComponent<Collider>().isTrigger = true;
    }

    void OnTriggerEnter(Collider other)
    {
        Rigidbody rb = other.attachedRigidbody;
        // Colliders without a Rigidbody are ignored. The tracker is looked up on the Rigidbody's
        // object, not on the collider.
        if (rb == null) return;

        LapTracker tracker = rb.GetComponent<LapTracker>();
        tracker?.OnCheckpointReached(CheckpointIndex);
    }
}
