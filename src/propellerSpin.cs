using UnityEngine;

public class propellerSpin : MonoBehaviour
{
    public float spinSpeed = 1000f;

    // Update is called once per frame
    void Update()
    {
        // Frame-rate independent: 1000 deg/s spins the same per second at any frame rate.
        transform.Rotate(Vector3.forward * spinSpeed * Time.deltaTime);
    }
}
