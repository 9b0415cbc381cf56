using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Detects Player or AI vehicles crossing the finish line and notifies
/// RaceManager.AnyFinished().
///
/// Crossings are detected with plane containment rather than OnTriggerEnter.
/// Each frame, every tracked vehicle's side of the plane through the trigger
/// (normal = the object's +X, the direction of travel) is compared against its
/// recorded side. Only a change onto the +X side within the trigger's bounds
/// is accepted as a crossing.
///
/// Credit requires real race progress: a car that has completed every
/// checkpoint this lap, or — when the scene has no checkpoints — a race that
/// has been running for at least minimumLapTime seconds.
/// </summary>
[RequireComponent(typeof(Collider))]
public class FinishLine : MonoBehaviour
{
    /// <summary>
    /// Only used when this car has no LapTracker or the scene has no checkpoints; measured from
    /// race start, not per lap.
    /// </summary>
    [Tooltip("Fallback guard when no Checkpoint objects are in the scene. Set to longer than any possible shortcut across the map.")]
    [SerializeField] private float minimumLapTime = 30f;

    private Plane finishPlane;
    /// <summary>
    /// Maps instance ID to the last side of the plane at which a crossing was accepted.
    /// </summary>
    private readonly Dictionary<int, bool> previousSide = new Dictionary<int, bool>();
    private GameObject[] trackedPlayers;

    void Awake()
    {
        // Trigger remains on for any external listeners; detection itself
        // is plane-based.
        GetComponent<Collider>().isTrigger = true;
    }

    void Start()
    {
        // Snapshot the player list once so Update doesn't run the allocating
        // FindGameObjectsWithTag search every frame.
        finishPlane = new Plane(transform.right, transform.position);
        // Only objects tagged "Player" at Start are tracked; anything spawned later or retagged is
        // never checked.
        trackedPlayers = GameObject.FindGameObjectsWithTag("Player");
        foreach (GameObject player in trackedPlayers)
            if (player != null)
                previousSide[player.GetInstanceID()] = finishPlane.GetSide(player.transform.position);
    }

    void Update()
    {
        // Plane sides are sampled every frame so nothing is missed by the
        // fixed-rate trigger physics loop.
        if (RaceManager.Instance == null || !RaceManager.Instance.IsRacing) return;

        foreach (GameObject playerObj in trackedPlayers)
        {
            if (playerObj == null) continue;

            int id = playerObj.GetInstanceID();
            bool side = finishPlane.GetSide(playerObj.transform.position);
            // Cars missing from the snapshot, or still on their recorded side, are skipped.
            if (!previousSide.TryGetValue(id, out bool before) || side == before) continue;
            previousSide[id] = side;
            // Backward crossings, and crossings of the plane beside the line, are not finishes.
            Vector3 onPlane = finishPlane.ClosestPointOnPlane(playerObj.transform.position);
            if (!side || !GetComponent<Collider>().bounds.Contains(onPlane)) continue;

            LapTracker lapTracker = playerObj.GetComponent<LapTracker>();

            // When the scene has no Checkpoint objects (TotalCheckpoints == 0)
            // there is no per-lap progress to read — the time-based guard
            // applies instead.
            bool lapIsValid;
            if (lapTracker != null && lapTracker.TotalCheckpoints > 0)
                lapIsValid = lapTracker.LapIsComplete;
            else
                lapIsValid = RaceManager.Instance.RaceElapsedTime >= minimumLapTime;

            // An invalid crossing is still recorded, so the car must cross the line again to count.
            if (lapIsValid)
            {
                // Only these names or AI cars are credited; any other tagged object returns null
                // and gets no credit.
                string racer = playerObj.name == "Player" ? "Player 1"
                             : playerObj.name == "Player2" ? "Player 2"
                             : playerObj.GetComponent<AIVehicleController>() != null ? playerObj.name.ToUpper()
                             : null;

                if (racer != null)
                {
                    lapTracker?.ResetForNewLap();
                    RaceManager.Instance.AnyFinished(racer);
                }
            }
        }
    }
}
