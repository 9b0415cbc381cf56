using UnityEngine;

public class PlayerControllerX : MonoBehaviour
{
    public float speed = 0f;
    public float rotationSpeed = 0f;
    public float verticalInput;

    // Start is called before the first frame update
    void Start()
    {

    }

    void FixedUpdate()
    {
        //vertical input will be 1 for "W", -1 for "S" and 0 for "nothing"
        verticalInput = Input.GetAxis("Vertical");

        // move the plane forward at a constant rate
        transform.Translate(Vector3.forward * speed * Time.deltaTime);
        // Runs in FixedUpdate, so Time.deltaTime here is the fixed step; pitch follows the
        // Vertical axis sign.
        transform.Rotate(Vector3.right * rotationSpeed * Time.deltaTime * verticalInput);
    }
}
