using UnityEngine;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// Ring shield for a single vehicle. Rings accumulate up to max 30. A hit
/// while holding rings costs 5 rings and locks input for 0.6 seconds, followed
/// by a 1-second invincibility window during which the car flashes red. When
/// rings are at 0, a hit causes a 3-second spin-out stall (input locked) with
/// a slower grey flash instead.
/// </summary>
public class PlayerRingShield : MonoBehaviour
{
    private const int MaxRings = 30;
    private const string OBSTACLE_TAG = "Obstacle";
    // Collisions with the other player's car also knock rings off.
    private const string PLAYER_TAG = "Player";

    [Header("Rings")]
    [SerializeField] private int startingRings = 0;
    [SerializeField] private Text ringCountText;

    [Header("Hit Settings")]
    [SerializeField] private int ringsLostOnHit = 5;
    [Tooltip("How long input is locked when hit WITH rings. Keep well under 1 s.")]
    [SerializeField] private float spinOutWithRings = 0.6f;
    [Tooltip("How long input is locked when hit with NO rings.")]
    [SerializeField] private float spinOutWithoutRings = 3f;

    [Header("Invincibility Flash — With Rings")]
    [Tooltip("Total invincibility window after a ring-shielded hit.")]
    [SerializeField] private float invincibilityWithRings = 1f;
    [SerializeField] private float flashIntervalWithRings = 0.08f;
    [SerializeField] private Color flashColorWithRings = new Color(1f, 0.2f, 0.2f, 1f);

    [Header("Invincibility Flash — No Rings")]
    [Tooltip("Total invincibility window after a bare hit (should match or exceed spinOutWithoutRings).")]
    [SerializeField] private float invincibilityNoRings = 3f;
    [SerializeField] private float flashIntervalNoRings = 0.25f;
    [SerializeField] private Color flashColorNoRings = new Color(0.35f, 0.35f, 0.35f, 1f);

    public int RingCount { get; private set; }
    public bool IsInvincible { get; private set; }

    private VehicleController vehicleController;
    private RingBurstEffect burstEffect;
    private bool ringCollectionEnabled = true;   // disabled briefly after each respawn
    private Renderer[] vehicleRenderers;
    private Color[] originalColors;
    private Coroutine invincibilityCoroutine;

    #region Lifecycle

    void Awake()
    {
        vehicleController = GetComponent<VehicleController>();
        burstEffect = GetComponentInChildren<RingBurstEffect>();
        RingCount = startingRings;

        vehicleRenderers = GetComponentsInChildren<Renderer>();
        originalColors = new Color[vehicleRenderers.Length];
        for (int i = 0; i < vehicleRenderers.Length; i++)
        {
            Material mat = vehicleRenderers[i].material;
            // Caches the starting colour per renderer; reading material instantiates a
            // per-renderer copy, which the flash then edits.
            originalColors[i] = mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor") : mat.color;
        }
    }

    void Start() => UpdateUI();

    #endregion

    #region Ring Management

    // Collect rings — hard cap of MaxRings (30)
    public void CollectRing(int amount = 1)
    {
        if (!ringCollectionEnabled) return;  // just respawned; ignore pickups

        // Rings only clamp at the top; a negative amount is not clamped at zero here.
        RingCount = Mathf.Min(RingCount + amount, MaxRings);
        ApplySpeedScale();
        UpdateUI();
    }

    // Respawn penalty: costs up to 10 rings, with no invincibility flash or
    // spin-out.
    public void TakeRespawnPenalty()
    {
        if (RingCount <= 0) return;

        int lost = Mathf.Min(RingCount, 10);
        // Example: 7 rings gives lost 7 and 0 left; 25 rings gives lost 10 and 15 left.
        RingCount = Mathf.Max(0, RingCount - 10);

        ApplySpeedScale();
        UpdateUI();
        burstEffect?.TriggerBurst(lost);
    }

    // Called after a respawn so the car doesn't immediately collect rings it
    // happens to spawn on top of.
    public void NotifyRespawned()
    {
        // Each call starts a separate cooldown; overlapping calls can re-enable collection when
        // the earlier one finishes.
        StartCoroutine(RespawnCollectionCooldown());
    }

    private IEnumerator RespawnCollectionCooldown()
    {
        ringCollectionEnabled = false;
        yield return new WaitForSeconds(0.5f);
        ringCollectionEnabled = true;
    }

    #endregion

    #region Hit Response

    void OnCollisionEnter(Collision collision)
    {
        if (IsInvincible) return;

        // Obstacles and the other player always count as a hit. AI vehicles
        // count only on a real impact (impulse ≥ 5 N·s), so a glancing bump
        // doesn't trigger it.
        if (collision.gameObject.CompareTag(OBSTACLE_TAG)
            || collision.gameObject.CompareTag(PLAYER_TAG))
        {
            // No return here: a tagged object that is also an AI rigidbody reaches the second
            // check, which the invincibility guard in TakeHit stops.
            TakeHit();
        }

        Rigidbody other = collision.rigidbody;
        if (other != null && other.GetComponent<AIVehicleController>() != null)
        {
            // Impulse is the total for the contact, in N·s; 5 is the threshold.
            if (collision.impulse.magnitude >= 5f)
                TakeHit();
        }
    }

    #endregion

    #region Hit Routine

    private void TakeHit()
    {
        // Defensive guard; callers already early-out while invincible, but the
        // method must not depend on that to avoid nesting routines if used elsewhere.
        if (IsInvincible) return;

        // Sampled before deduction, so a hit that drains the last rings still counts as a
        // ring-shielded hit.
        bool hadRings = RingCount > 0;

        if (hadRings)
        {
            int lost = Mathf.Min(RingCount, ringsLostOnHit);
            RingCount = Mathf.Max(0, RingCount - ringsLostOnHit);
            ApplySpeedScale();
            UpdateUI();
            burstEffect?.TriggerBurst(lost);
        }

        float stallDuration = hadRings ? spinOutWithRings : spinOutWithoutRings;

        // Spin-outs are not cancelled; invincibility normally prevents overlapping ones.
        StartCoroutine(SpinOutRoutine(stallDuration));

        // Restarting the routine without stopping the old one would let the old routine clear
        // IsInvincible early.
        if (invincibilityCoroutine != null)
            StopCoroutine(invincibilityCoroutine);
        invincibilityCoroutine = StartCoroutine(InvincibilityRoutine(hadRings));
    }

    private IEnumerator SpinOutRoutine(float duration)
    {
        // Locks vehicle input for the stall duration.
        vehicleController.SetInputLocked(true);
        yield return new WaitForSeconds(duration);
        // Re-enable only if the race is still active.
        if (RaceManager.Instance != null && RaceManager.Instance.IsRacing)
            vehicleController.SetInputLocked(false);
    }

    // Runs for the full invincibility window. Both paths flash; the duration,
    // cadence, and color differ between a hit with rings and one without.
    private IEnumerator InvincibilityRoutine(bool hadRings)
    {
        IsInvincible = true;

        float duration = hadRings ? invincibilityWithRings : invincibilityNoRings;
        float interval = hadRings ? flashIntervalWithRings : flashIntervalNoRings;
        Color flashColor = hadRings ? flashColorWithRings : flashColorNoRings;

        float elapsed = 0f;
        bool showHit = true;

        // Time advances by whole intervals, so the window can overrun: 1 s at 0.08 s runs 13
        // steps, about 1.04 s.
        while (elapsed < duration)
        {
            ApplyFlashColor(showHit ? flashColor : (Color?)null);
            showHit = !showHit;
            yield return new WaitForSeconds(interval);
            elapsed += interval;
        }

        // Restores cached colours and lifts invincibility together, once the flash ends.
        ApplyFlashColor(null);
        IsInvincible = false;
    }

    #endregion

    #region Helpers

    private void ApplyFlashColor(Color? color)
    {
        for (int i = 0; i < vehicleRenderers.Length; i++)
        {
            // Destroyed renderers are skipped; index alignment with originalColors is kept.
            if (vehicleRenderers[i] == null) continue;

            Material mat = vehicleRenderers[i].material;
            Color target = color ?? originalColors[i];

            if (mat.HasProperty("_BaseColor"))
                mat.SetColor("_BaseColor", target);
            else
                mat.color = target;
        }
    }

    private void UpdateUI()
    {
        if (ringCountText != null)
            ringCountText.text = RingCount.ToString();
    }

    private void ApplySpeedScale()
    {
        // Speed scales linearly with rings: 15 of 30 gives 0.5, and 0 rings gives 0.
        vehicleController.SetSpeedScale(RingCount / (float)MaxRings);
    }

    #endregion
}
