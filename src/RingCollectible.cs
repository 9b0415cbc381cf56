/*
 * Animates a placed ring and gives its value to the first player or AI racer whose collider enters
 * its trigger, then hides the ring. Collection happens once: the ring stays in the scene but stops
 * animating and ignores further triggers.
 */
using UnityEngine;

/// <summary>
/// Attached to every placed ring. Handles passive pickup by players and AI racers
/// and the spin/bob animation.
/// </summary>
public class RingCollectible : MonoBehaviour
{
    public bool IsCollected => collected;

    [Header("Animation")]
    [SerializeField] private float spinSpeed = 180f;
    [SerializeField] private float bobAmplitude = 0.3f;
    [SerializeField] private float bobSpeed = 2f;

    [Header("Value")]
    [SerializeField] private int ringValue = 1;

    private Renderer[] renderers;
    private Collider triggerCollider;

    private Vector3 startPosition;
    private bool collected;

    private void Awake()
    {
        renderers = GetComponentsInChildren<Renderer>(true);
        triggerCollider = GetComponent<Collider>();
        // Bobbing is anchored to the height this object had at Awake; x and z keep whatever the
        // transform holds.
        startPosition = transform.position;
    }

    private void Update()
    {
        if (collected) return;
        transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.World);
        float bobOffset = Mathf.Sin(Time.time * bobSpeed) * bobAmplitude;
        transform.position = new Vector3(transform.position.x, startPosition.y + bobOffset, transform.position.z);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (collected) return;

        // Players are matched by a PlayerRingShield on the touching collider's own object, and AI
        // racers through the collider's attached rigidbody, so an AI collider on a child object
        // still counts.
        PlayerRingShield player = other.GetComponent<PlayerRingShield>();
        if (player != null)
        {
            player.CollectRing(ringValue);
            Collect();
            return;
        }

        Rigidbody rb = other.attachedRigidbody;
        if (rb != null)
        {
            AIVehicleController ai = rb.GetComponent<AIVehicleController>();
            if (ai != null)
            {
                ai.CollectRing(ringValue);
                Collect();
            }
        }
    }

    private void Collect()
    {
        collected = true;
        foreach (Renderer r in renderers)
            if (r != null) r.enabled = false;
        if (triggerCollider != null) triggerCollider.enabled = false;
    }
}
