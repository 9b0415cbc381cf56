using UnityEngine;

/// <summary>
/// Spawns physics-simulated loose-ring bursts that fly off a vehicle and land in the
/// scenery / on the track. The vehicle's own shield ring is independent — this effect
/// is visual only, and its rings do not re-collect on landing.
///
/// SETUP:
///   1. Create an empty child GameObject named "RingBurstEffect" on each vehicle/player.
///   2. Attach this script. Assign the shared Ring prefab (the same one RingPlacer uses).
///   3. The orchestrator calls TriggerBurst(n) to fire n simultaneous loose rings.
/// </summary>
public class RingBurstEffect : MonoBehaviour
{
    [Header("Burst Settings")]
    [SerializeField] private GameObject ringPrefab;
    [SerializeField] private int burstCount = 8;
    [SerializeField] private float minLaunchSpeed = 6f;
    [SerializeField] private float maxLaunchSpeed = 14f;
    [SerializeField] private float upwardBias = 4f;
    [SerializeField] private float ringLifetime = 2.5f;

    public void TriggerBurst(int count)
    {
        if (ringPrefab == null) return;

        // count is capped by burstCount, so losing 30 rings fires at most 8 scatter rings with the
        // default.
        int spawnCount = Mathf.Min(count, burstCount);
        for (int i = 0; i < spawnCount; i++)
        {
            SpawnScatterRing();
        }
    }

    private void SpawnScatterRing()
    {
        // Random horizontal heading plus an upward component of 0.3 to upwardBias, normalized so
        // speed alone sets the launch magnitude.
        Vector3 direction = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
                          * Vector3.forward
                          + Vector3.up * Random.Range(0.3f, upwardBias);
        direction.Normalize();

        float speed = Random.Range(minLaunchSpeed, maxLaunchSpeed);

        GameObject ring = Instantiate(
            ringPrefab,
            transform.position + Vector3.up * 0.8f,
            Random.rotation
        );

        RingCollectible collectible = ring.GetComponentInChildren<RingCollectible>();
        // The pickup script is removed and colliders disabled so scattered rings cannot be
        // collected or hit vehicles.
        if (collectible != null) Destroy(collectible);

        foreach (Collider col in ring.GetComponentsInChildren<Collider>()) col.enabled = false;

        Rigidbody rb = ring.GetComponent<Rigidbody>();
        if (rb == null) rb = ring.AddComponent<Rigidbody>();
        rb.useGravity = true;
        rb.linearVelocity = direction * speed;
        rb.angularVelocity = Random.insideUnitSphere * 8f;

        // The engine destroys the ring after its lifetime, even if this vehicle is disabled or
        // destroyed before then.
        Destroy(ring, ringLifetime);
    }
}
