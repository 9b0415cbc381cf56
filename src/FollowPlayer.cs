using UnityEngine;

/// <summary>
/// Rigidly offsets a camera to a fixed position relative to its player, with
/// no smoothing, rotation, or collision logic. The offset is 5 up and 7 back.
/// </summary>
public class FollowPlayer : MonoBehaviour
{
    /// <summary>
    /// Must be assigned before play; Update dereferences it every frame without a check.
    /// </summary>
    public GameObject player;
    private Vector3 offset = new Vector3(0f, 5f, -7f);

    void Start()
    {
    }

    void Update()
    {
        // World-space offset, so the camera does not turn with the player.
        transform.position = player.transform.position + offset;
    }
}
