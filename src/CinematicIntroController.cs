using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Manages the race-start cinematic: an overhead pan, a traffic-light close-up,
/// a zoom-out that glides to rest behind both players, then a fade that
/// splits the screen into the two player camera viewports.
///
/// The intro camera is disabled (not deactivated) at the moment of the split,
/// and each player camera is snapped to its target pose before the fade-in
/// reveals it.
/// </summary>
public class CinematicIntroController : MonoBehaviour
{
    [Header("Phase 1 — Overhead Pan")]
    [SerializeField] private Vector3 overheadStartPosition = new Vector3(-80f, 28f, 125f);
    [SerializeField] private Vector3 overheadStartRotation = new Vector3(70f, 0f, 0f);
    [SerializeField] private Vector3 overheadEndPosition = new Vector3(-60f, 24f, 142f);
    [SerializeField] private Vector3 overheadEndRotation = new Vector3(65f, 0f, 0f);
    [SerializeField] private float overheadDuration = 2f;
    [SerializeField] private float overheadFov = 55f;

    [Header("Phase 2 — Traffic Light Camera")]
    [Tooltip("Transform whose position/rotation defines the traffic-light close-up view.")]
    [SerializeField] private Transform trafficLightCamTransform;
    [SerializeField] private float trafficLightFov = 45f;
    [Tooltip("How long to hold on the traffic-light view before the zoom-out begins.")]
    [SerializeField] private float trafficLightHoldDuration = 0.8f;

    [Header("Phase 3 — Zoom-Out Behind Players")]
    [Tooltip("The vehicle Camera P1 follows.")]
    [SerializeField] private Transform player1Transform;
    [Tooltip("The vehicle Camera P2 follows.")]
    [SerializeField] private Transform player2Transform;
    [SerializeField] private float zoomOutBehindDistance = 16f;
    [SerializeField] private float zoomOutHeight = 8f;
    [SerializeField] private float zoomOutEndFov = 72f;
    [SerializeField] private float zoomOutDuration = 2.5f;

    [Header("Phase 4 — Fade Split")]
    [Tooltip("Full-screen black CanvasGroup sitting at the top of the HUD canvas.")]
    [SerializeField] private CanvasGroup fadeOverlay;
    [Tooltip("The divider Image between the two camera viewports.")]
    [SerializeField] private Image splitLine;
    [SerializeField] private float fadeToBlackDuration = 0.3f;
    [SerializeField] private float fadeFromBlackDuration = 0.3f;

    [Header("Cameras")]
    [SerializeField] private Camera introCamera;
    [SerializeField] private Camera cameraP1;
    [SerializeField] private Camera cameraP2;
    [SerializeField] private PlayerCameraController cameraControllerP1;
    [SerializeField] private PlayerCameraController cameraControllerP2;

    private static readonly Rect FullRect = new Rect(0f, 0f, 1f, 1f);
    private static readonly Rect LeftHalfRect = new Rect(0f, 0f, 0.5f, 1f);
    private static readonly Rect RightHalfRect = new Rect(0.5f, 0f, 0.5f, 1f);

    /// <summary>
    /// Runs the four phases strictly in order; each phase starts from the pose the previous one
    /// left, so reordering changes every later start point. Callers should yield on this to know
    /// when split-screen play can begin.
    /// </summary>
    public IEnumerator RunCinematicIntro()
    {
        // Intro camera takes over the full screen; the two player cameras and
        // the split line stay dark until PhaseFadeSplit switches over to them.
        introCamera.rect = FullRect;
        introCamera.enabled = true;
        // Player cameras are deactivated as whole GameObjects, while the intro camera is only
        // disabled later, so its transform stays usable for pose math.
        cameraP1.gameObject.SetActive(false);
        cameraP2.gameObject.SetActive(false);
        if (splitLine != null) splitLine.gameObject.SetActive(false);
        // The overlay starts hidden; Fade reactivates it on first use, so a null overlay simply
        // skips both fades.
        if (fadeOverlay != null) fadeOverlay.gameObject.SetActive(false);

        yield return StartCoroutine(PhaseOverheadPan());
        yield return StartCoroutine(PhaseTrafficLightHold());
        yield return StartCoroutine(PhaseZoomOut());
        yield return StartCoroutine(PhaseFadeSplit());
    }

    #region Cinematic Phases

    private IEnumerator PhaseOverheadPan()
    {
        Quaternion startRot = Quaternion.Euler(overheadStartRotation);
        Quaternion endRot = Quaternion.Euler(overheadEndRotation);
        introCamera.fieldOfView = overheadFov;

        float elapsed = 0f;
        // If overheadDuration is zero or negative the loop never runs and the camera keeps
        // whatever pose it had, with no snap to the end pose.
        while (elapsed < overheadDuration)
        {
            elapsed += Time.deltaTime;
            // Smoothstep (rather than Lerp) on the normalized time gives the
            // pan a gentle ease-in/out instead of a constant-velocity slide.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / overheadDuration));
            introCamera.transform.position = Vector3.Lerp(overheadStartPosition, overheadEndPosition, t);
            introCamera.transform.rotation = Quaternion.Slerp(startRot, endRot, t);
            yield return null;
        }
    }

    /// <summary>
    /// Holds for trafficLightHoldDuration seconds; without a close-up transform the camera stays at
    /// the pan's end pose and only the FOV changes.
    /// </summary>
    private IEnumerator PhaseTrafficLightHold()
    {
        if (trafficLightCamTransform != null)
        {
            introCamera.transform.position = trafficLightCamTransform.position;
            introCamera.transform.rotation = trafficLightCamTransform.rotation;
        }
        introCamera.fieldOfView = trafficLightFov;

        yield return new WaitForSeconds(trafficLightHoldDuration);
    }

    private IEnumerator PhaseZoomOut()
    {
        // Start values are read from the live camera, so the zoom-out begins wherever phase 2 left
        // it, anchor or not.
        Vector3 startPos = introCamera.transform.position;
        Quaternion startRot = introCamera.transform.rotation;
        float startFov = introCamera.fieldOfView;

        // Target is computed once from the players' positions at this moment; if cars move during
        // the glide, the end pose does not follow them.
        Vector3 endPos = ComputeBehindPlayersPosition();
        Quaternion endRot = ComputeBehindPlayersRotation(endPos);

        float elapsed = 0f;
        // Same eased curve as the pan, also applied to FOV, e.g. 45 to 72 reaches 58.5 at the
        // halfway mark.
        while (elapsed < zoomOutDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / zoomOutDuration));
            introCamera.transform.position = Vector3.Lerp(startPos, endPos, t);
            introCamera.transform.rotation = Quaternion.Slerp(startRot, endRot, t);
            introCamera.fieldOfView = Mathf.Lerp(startFov, zoomOutEndFov, t);
            yield return null;
        }

        // Snap the intro camera to the exact target pose before handing off,
        // so the player cameras' first frame can match it seamlessly.
        introCamera.transform.position = endPos;
        introCamera.transform.rotation = endRot;
        introCamera.fieldOfView = zoomOutEndFov;
    }

    private IEnumerator PhaseFadeSplit()
    {
        // Fade to black first, then cut to the split framing while still dark.
        yield return StartCoroutine(Fade(0f, 1f, fadeToBlackDuration));

        // Disabled only once the screen is fully black, so the cut to split viewports is hidden
        // behind the overlay.
        introCamera.enabled = false;

        // Viewports are assigned before activation so no frame renders with a stale full-screen
        // rect.
        cameraP1.rect = LeftHalfRect;
        cameraP2.rect = RightHalfRect;
        cameraP1.gameObject.SetActive(true);
        cameraP2.gameObject.SetActive(true);

        if (splitLine != null) splitLine.gameObject.SetActive(true);

        // Re-anchor each player camera immediately before the fade-in reveals
        // them, so even a tiny drift during the zoom-out doesn't show as a
        // visible jump in the first revealed frame.
        cameraControllerP1?.SnapToTarget();
        cameraControllerP2?.SnapToTarget();

        yield return StartCoroutine(Fade(1f, 0f, fadeFromBlackDuration));
    }

    #endregion

    #region Helpers

    private IEnumerator Fade(float from, float to, float duration)
    {
        // With no overlay the fade returns at once and the camera cut becomes an instant switch.
        if (fadeOverlay == null) yield break;

        fadeOverlay.gameObject.SetActive(true);
        fadeOverlay.alpha = from;

        float elapsed = 0f;
        // Alpha is clamped so a frame overshooting the duration cannot push past the target; the
        // final assignment guarantees the exact end value.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            fadeOverlay.alpha = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration));
            yield return null;
        }
        fadeOverlay.alpha = to;

        // Deactivate once fully transparent so the overlay stays zero-alpha
        // and non-blocking while the player is driving.
        if (to <= 0f) fadeOverlay.gameObject.SetActive(false);
    }

    /// <summary>
    /// Average of both players' positions, pulled back along the vehicles'
    /// (flattened) forward direction and raised into a gentle wide shot.
    /// </summary>
    private Vector3 ComputeBehindPlayersPosition()
    {
        // Defaults to world forward, used only if neither player exists, in which case the method
        // returns early anyway.
        Vector3 avgPos = Vector3.zero;
        Vector3 avgForward = Vector3.forward;
        int count = 0;

        // Player 1 sets rather than adds its forward, replacing the default; player 2 then adds,
        // giving the summed heading of both cars.
        if (player1Transform != null) { avgPos += player1Transform.position; avgForward = player1Transform.forward; count++; }
        if (player2Transform != null) { avgPos += player2Transform.position; avgForward += player2Transform.forward; count++; }

        if (count == 0) return introCamera.transform.position;

        avgPos /= count;
        // Flattening keeps the pull-back horizontal so height comes only from zoomOutHeight. If
        // the two forwards cancel out, normalized yields zero and the camera sits straight above
        // the midpoint.
        avgForward = new Vector3(avgForward.x, 0f, avgForward.z).normalized;

        // Example: midpoint (0,0,0) facing +Z with defaults 16 and 8 gives (0, 8, -16).
        return avgPos - avgForward * zoomOutBehindDistance + Vector3.up * zoomOutHeight;
    }

    private Quaternion ComputeBehindPlayersRotation(Vector3 camPos)
    {
        Vector3 avgPos = Vector3.zero;
        int count = 0;
        if (player1Transform != null) { avgPos += player1Transform.position; count++; }
        if (player2Transform != null) { avgPos += player2Transform.position; count++; }

        if (count == 0) return introCamera.transform.rotation;

        avgPos /= count;

        Vector3 dir = avgPos - camPos;
        // Guards LookRotation against a near-zero direction when the camera already sits on the
        // midpoint.
        if (dir.sqrMagnitude <= 0.001f) return introCamera.transform.rotation;

        return Quaternion.LookRotation(dir);
    }

    #endregion
}
