using UnityEngine;

/// <summary>
/// Attach to each player vehicle. Tracks which checkpoint index the player
/// must pass next. A lap is only valid if this reaches TotalCheckpoints
/// before crossing the finish line.
/// </summary>
public class LapTracker : MonoBehaviour
{
    public int TotalCheckpoints { get; private set; }
    private int nextCheckpointIndex = 0;

    /// <summary>
    /// Whether every checkpoint has been passed this lap. Always true when
    /// the scene has no checkpoints.
    /// </summary>
    public bool LapIsComplete => TotalCheckpoints == 0 || nextCheckpointIndex >= TotalCheckpoints;

    public int NextCheckpointIndex => nextCheckpointIndex;

    void Start()
    {
        // Counted once at Start; checkpoints added or removed later do not change the total.
        TotalCheckpoints = FindObjectsByType<Checkpoint>(FindObjectsSortMode.None).Length;
    }

    public void OnCheckpointReached(int index)
    {
        // Checkpoints must be passed as 0,1,2... in order; a skipped index blocks every later one
        // until the correct one is hit.
        if (index != nextCheckpointIndex) return; // out of order or already hit
        // Can step past TotalCheckpoints only if a checkpoint reports such an index; LapIsComplete
        // uses >= for that case.
        nextCheckpointIndex++;
    }

    public void ResetForNewLap()
    {
        nextCheckpointIndex = 0;
    }
}
