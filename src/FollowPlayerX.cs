using UnityEngine;

public class FollowPlayerX : MonoBehaviour
{

    public GameObject plane;
    public Vector3 offset;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        // Offset is in world space, so the camera keeps a fixed world displacement and does not
        // turn with the plane.
        transform.position = plane.transform.position + offset;
    }
}
