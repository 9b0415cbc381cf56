/*
 * Lights three LEDs in turn by swapping materials: all off, red after one delay, then amber and
 * green one delay apart. Run as a coroutine, RunCountdown finishes as soon as green is set and
 * leaves all three lit.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Drives three emissive LED renderers for the start-gate countdown.
/// </summary>
public class TrafficLightController : MonoBehaviour
{
    [Header("Light Renderers (a=red, b=amber, c=green)")]
    [SerializeField] private Renderer ledA;
    [SerializeField] private Renderer ledB;
    [SerializeField] private Renderer ledC;

    [Header("Materials")]
    [SerializeField] private Material litRedMaterial;
    [SerializeField] private Material litAmberMaterial;
    [SerializeField] private Material litGreenMaterial;
    [SerializeField] private Material unlitMaterial;

    [Header("Timing")]
    [SerializeField] private float delayBetweenLights = 2f;

    private void Start()
    {
        SetAllUnlit();
    }

    public IEnumerator RunCountdown(Action onFirstLightShown = null)
    {
        SetAllUnlit();
        yield return new WaitForSeconds(delayBetweenLights);
        SetLed(ledA, litRedMaterial);
        yield return new WaitForSeconds(0.6f);
        onFirstLightShown?.Invoke();
        // The red phase still lasts delayBetweenLights in total, with the optional callback fired
        // 0.6 seconds in; at the default 2 seconds, green appears 6 seconds after the call.
        yield return new WaitForSeconds(delayBetweenLights - 0.6f);

        SetLed(ledB, litAmberMaterial);
        yield return new WaitForSeconds(delayBetweenLights);

        SetLed(ledC, litGreenMaterial);
    }

    private void SetLed(Renderer led, Material mat)
    {
        if (led != null) led.material = mat;
    }

    private void SetAllUnlit()
    {
        SetLed(ledA, unlitMaterial);
        SetLed(ledB, unlitMaterial);
        SetLed(ledC, unlitMaterial);
    }
}
