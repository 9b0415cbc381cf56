/*
 * Places ring prefabs along the track once at start. Each mesh collider whose object is named Road
 * or Road_2 is reduced to an ordered centerline, and the centerlines are chained end to end into
 * one path. That path is walked at fixed spacing, and a ring is dropped wherever a downward
 * raycast lands on a road piece. A coarse grid stops two rings from landing in the same spot where
 * pieces overlap.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A negative execution order runs this Start ahead of scripts at the default order, so the rings
/// are placed before those scripts start.
/// </summary>
[DefaultExecutionOrder(-20)]
public class RingPlacer : MonoBehaviour
{
    [Header("Prefab")]
    [SerializeField] private GameObject ringPrefab;

    [Header("Placement")]
    [Tooltip("World-unit distance between rings along the track. Higher = rarer.")]
    [SerializeField] private float ringSpacing = 55f;
    [Tooltip("Height above the road surface each ring floats.")]
    [SerializeField] private float hoverHeight = 2.5f;

    [Header("Raycast")]
    [Tooltip("Raycast origin height above the estimated centerline point.")]
    [SerializeField] private float rayOriginOffset = 25f;
    [SerializeField] private LayerMask roadMask = ~0;

    private void Start()
    {
        if (ringPrefab == null) { Debug.LogError("[RingPlacer] Ring prefab not assigned."); return; }
        PlaceRings();
    }

    private void PlaceRings()
    {
        MeshCollider[] allColliders = Object.FindObjectsByType<MeshCollider>(
            FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        List<List<Vector3>> centerlines = new List<List<Vector3>>();
        foreach (MeshCollider col in allColliders)
        {
            string n = col.gameObject.name;
            if (n != "Road" && n != "Road_2") continue;
            List<Vector3> cl = BuildCenterline(col);
            if (cl != null && cl.Count >= 2) centerlines.Add(cl);
        }

        if (centerlines.Count == 0)
        {
            Debug.LogWarning("[RingPlacer] No road segments found. Check mesh names and Read/Write settings.");
            return;
        }
        List<Vector3> stitched = StitchCenterlines(centerlines);
        int placed = WalkAndPlace(stitched);
        Debug.Log($"[RingPlacer] Placed {placed} rings across {centerlines.Count} road segments ({stitched.Count} centerline points).");
    }

    /// <summary>
    /// Recovers the road's center line from a mesh collider: the vertices closest to the
    /// start along the travel direction form the first point, then the nearest unused
    /// row of vertices is repeatedly averaged into the next point.
    /// </summary>
    private List<Vector3> BuildCenterline(MeshCollider col)
    {
        Mesh m = col.sharedMesh;
        // Reading vertices needs a readable mesh; a missing or empty mesh yields null and the
        // segment is skipped.
        if (m == null || m.vertexCount == 0) return null;
        Transform t = col.transform;
        Vector3[] raw = m.vertices;
        int n = raw.Length;
        Vector3[] world = new Vector3[n];
        for (int i = 0; i < n; i++) world[i] = t.TransformPoint(raw[i]);

        Bounds b = col.bounds;
        // Takes 60% of the larger horizontal bound, clamped to 3..10. A 40 by 5 collider gives 24,
        // clamped to 10, so a row gathers vertices within 10 units and the next row may be up to
        // 40 away.
        float roadWidth = Mathf.Clamp(Mathf.Max(b.size.x, b.size.z) * 0.6f, 3f, 10f);
        float wReject2 = roadWidth * roadWidth;
        float rowReject2 = (roadWidth * 4f) * (roadWidth * 4f);

        // The travel axis is the parent's forward when there is a parent, otherwise the collider's
        // own forward.
        Vector3 travel = (t.parent != null ? t.parent : t).forward;
        float minTravel = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            float s = Vector3.Dot(world[i], travel);
            if (s < minTravel) minTravel = s;
        }

        bool[] used = new bool[n];
        Vector3 seed = Vector3.zero;
        int seedCount = 0;
        for (int i = 0; i < n; i++)
        {
            // The first center point averages every vertex within roadWidth of the rearmost vertex
            // along the travel axis.
            if (Vector3.Dot(world[i], travel) - minTravel > roadWidth) continue;
            seed += world[i];
            seedCount++;
            used[i] = true;
        }
        if (seedCount == 0) return null;
        Vector3 cursor = seed / seedCount;

        List<Vector3> result = new List<Vector3> { cursor };
        // Each pass uses up at least the nearest vertex itself, so the loop ends within n passes;
        // it also stops when the nearest unused vertex is farther than four road widths.
        for (int step = 0; step < n + 20; step++)
        {
            float best = float.MaxValue;
            int bestIdx = -1;
            for (int i = 0; i < n; i++)
            {
                if (used[i]) continue;
                float d = (world[i] - cursor).sqrMagnitude;
                if (d < best) { best = d; bestIdx = i; }
            }
            if (bestIdx < 0 || best > rowReject2) break;

            Vector3 seedV = world[bestIdx];
            Vector3 rowSum = Vector3.zero;
            int rowCount = 0;
            for (int i = 0; i < n; i++)
            {
                if (used[i]) continue;
                if ((world[i] - seedV).sqrMagnitude > wReject2) continue;
                rowSum += world[i];
                rowCount++;
                used[i] = true;
            }
            if (rowCount == 0) break;

            Vector3 c = rowSum / rowCount;
            // Rows whose average sits within 0.25 of the previous point are used up but not added,
            // which keeps near-duplicate points out of the line.
            if (Vector3.Distance(c, cursor) > 0.25f)
            {
                result.Add(c);
                cursor = c;
            }
        }
        return result;
    }

    private List<Vector3> StitchCenterlines(List<List<Vector3>> segments)
    {
        List<List<Vector3>> remaining = new List<List<Vector3>>(segments);
        // Chaining starts from the first segment found; each step appends the remaining segment
        // with an endpoint nearest the current tail, reversed when its last point is the nearer
        // one.
        List<Vector3> ordered = new List<Vector3>(remaining[0]);
        remaining.RemoveAt(0);

        while (remaining.Count > 0)
        {
            Vector3 endPt = ordered[ordered.Count - 1];
            int bestIdx = -1;
            float bestDist = float.MaxValue;
            bool bestReverse = false;
            for (int i = 0; i < remaining.Count; i++)
            {
                float dStart = Vector3.Distance(remaining[i][0], endPt);
                float dEnd = Vector3.Distance(remaining[i][remaining[i].Count - 1], endPt);
                if (dStart < bestDist) { bestDist = dStart; bestIdx = i; bestReverse = false; }
                if (dEnd < bestDist) { bestDist = dEnd; bestIdx = i; bestReverse = true; }
            }
            // Segments more than 25 units from the tail are left out, and chaining stops there.
            if (bestIdx < 0 || bestDist > 25f) break;

            List<Vector3> next = remaining[bestIdx];
            remaining.RemoveAt(bestIdx);
            if (bestReverse) next.Reverse();

            // A joining point within 2 units of the tail is dropped so the seam has no doubled
            // point.
            int startIdx = (next.Count > 0 && Vector3.Distance(next[0], endPt) < 2f) ? 1 : 0;
            for (int i = startIdx; i < next.Count; i++) ordered.Add(next[i]);
        }

        return ordered;
    }

    /// <summary>
    /// Walks the stitched centerline, dropping a ring every ringSpacing metres.
    /// Deduplicates on a coarse grid so overlapping pieces don't double-place.
    /// Only raycast hits on road pieces receive a ring.
    /// </summary>
    private int WalkAndPlace(List<Vector3> pts)
    {
        int count = 0;
        // The first ring lands at half a spacing, then one every ringSpacing; with 55 that is
        // 27.5, 82.5, 137.5 along the path.
        float nextTarget = ringSpacing * 0.5f;
        float walked = 0f;

        HashSet<long> occupied = new HashSet<long>();
        int cellSize = Mathf.Max(1, Mathf.RoundToInt(ringSpacing * 0.4f));

        for (int i = 1; i < pts.Count; i++)
        {
            float segLen = Vector3.Distance(pts[i], pts[i - 1]);
            if (segLen < 0.001f) continue;

            // A long segment may hold several targets, so this loops until the next target lies
            // past the segment's end.
            while (nextTarget <= walked + segLen)
            {
                float frac = (nextTarget - walked) / segLen;
                Vector3 xz = Vector3.Lerp(pts[i - 1], pts[i], frac);

                Vector3 rayStart = xz + Vector3.up * rayOriginOffset;
                // The ray starts rayOriginOffset above the path point and reaches 10 units below
                // it, so road up to 10 units under the centerline is still found.
                if (Physics.Raycast(rayStart, Vector3.down, out RaycastHit hit,
                        rayOriginOffset + 10f, roadMask))
                {
                    string hitName = hit.collider.gameObject.name;
                    if (hitName == "Road" || hitName == "Road_2")
                    {
                        Vector3 spawnPos = hit.point + Vector3.up * hoverHeight;

                        // Cells are 40% of the spacing, which is 22 units at the default 55.
                        long key = GridKey(spawnPos, cellSize);
                        if (!occupied.Contains(key))
                        {
                            occupied.Add(key);
                            Instantiate(ringPrefab, spawnPos, Quaternion.identity, transform);
                            count++;
                        }
                    }
                }
                // Advances even when the ray misses or the cell is taken, so a gap stays a gap
                // instead of shifting the later rings.
                nextTarget += ringSpacing;
            }
            walked += segLen;
        }
        return count;
    }

    private static long GridKey(Vector3 pos, int cellSize)
    {
        int x = Mathf.RoundToInt(pos.x / cellSize);
        int z = Mathf.RoundToInt(pos.z / cellSize);
        // Packs the cell into one long by offsetting both indices by 100000; position (50, y, -30)
        // with cell 22 gives x 2, z -1 and key 100002099999.
        return (x + 100000L) * 1000000L + (z + 100000L);
    }
}
