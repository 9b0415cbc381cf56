using UnityEngine;

/// <summary>
/// Place this on a GameObject whose children are the waypoint cubes.
/// </summary>
public class WaypointPath : MonoBehaviour
{
    public Transform[] Waypoints { get; private set; }

    [Tooltip("If true the path loops — the last waypoint connects back to the first.")]
    public bool loop = true;

    private void Awake()
    {
        RefreshWaypoints();
    }

    /// <summary>Refresh if children are added or removed at runtime.</summary>
    public void RefreshWaypoints()
    {
        // Order follows child order in the hierarchy and is rebuilt from scratch on each refresh.
        Waypoints = new Transform[transform.childCount];
        for (int i = 0; i < transform.childCount; i++)
            Waypoints[i] = transform.GetChild(i);
    }

    /// <summary>Returns the next waypoint index, wrapping if loop is true.</summary>
    public int NextIndex(int current)
    {
        // When looping, the index after the last wraps to 0; with five points, 4 goes to 0.
        // Otherwise it stays on the last index.
        int next = current + 1;
        if (loop)
            next %= Waypoints.Length;
        else
            next = Mathf.Min(next, Waypoints.Length - 1);
        return next;
    }
}
