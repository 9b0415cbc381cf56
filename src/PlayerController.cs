using UnityEngine;

/// <summary>
/// Minimal translate/rotate movement for a vehicle driven by the legacy Input
/// Manager axes ("Horizontal"/"Vertical").
/// </summary>
public class PlayerController : MonoBehaviour
{
    public float speed = 20f;
    public float turnSpeed = 40f;
    public float horizontalInput;
    public float forwardInput;


    void Start()
    {
        
    }

    void Update()
    {
        // Reads legacy Input Manager axes, so both players driving through this script would share
        // the same keys.
        horizontalInput = Input.GetAxis("Horizontal");
        forwardInput = Input.GetAxis("Vertical");

        // Moves the transform directly each frame and does not use physics forces.
        transform.Translate(Vector3.forward * Time.deltaTime * speed * forwardInput);
        transform.Rotate(Vector3.up, turnSpeed * Time.deltaTime * horizontalInput);
    }
}
