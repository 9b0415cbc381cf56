/*
 * Runs one race from start to scene reload. Start locks every vehicle and launches an intro
 * coroutine, which plays the optional cinematic, waits on the traffic-light countdown, then
 * unlocks all racers and enters Racing. The first finish report while Racing switches the state to
 * Finished, locks everyone again, shows the winner and reloads the active scene after a countdown
 * that ticks once per second. Other scripts reach the manager through the static Instance and read
 * IsRacing.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class RaceManager : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Camera introCamera;
    [SerializeField] private Camera cameraP1;
    [SerializeField] private Camera cameraP2;
    [SerializeField] private TrafficLightController trafficLight;
    [SerializeField] private VehicleController player1;
    [SerializeField] private VehicleController player2;
    /// <summary>
    /// Optional: every loop over it checks for null first, while player1 and player2 are used
    /// without a check and must be assigned.
    /// </summary>
    [SerializeField] private AIVehicleController[] aiRacers;

    [Header("Intro Camera")]
    [SerializeField] private CinematicIntroController cinematicIntro;

    [Header("UI")]
    [SerializeField] private Text winnerText;
    [SerializeField] private Text restartCountdownText;
    [SerializeField] private GameObject winnerPanel;
    [SerializeField] private Image splitLine;

    [Header("Settings")]
    [SerializeField] private float restartDelay = 5f;

    public static RaceManager Instance { get; private set; }
    public RaceState CurrentState { get; private set; } = RaceState.Intro;
    public bool IsRacing => CurrentState == RaceState.Racing;
    /// <summary>
    /// Grows only in the Racing state, so intro and countdown time are left out and the value stops
    /// at the finish.
    /// </summary>
    public float RaceElapsedTime { get; private set; }

    public enum RaceState { Intro, Countdown, Racing, Finished }

    private void Update()
    {
        if (IsRacing) RaceElapsedTime += Time.deltaTime;
    }

    private void Awake()
    {
        // A second manager destroys its whole GameObject and leaves the first one as Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    private void Start()
    {
        if (winnerPanel != null) winnerPanel.SetActive(false);

        player1.SetInputLocked(true);
        player2.SetInputLocked(true);
        if (aiRacers != null)
            foreach (AIVehicleController ai in aiRacers) ai.SetInputLocked(true);

        StartCoroutine(RunIntroSequence());
    }

    private IEnumerator RunIntroSequence()
    {
        CurrentState = RaceState.Intro;

        if (cinematicIntro != null)
            yield return StartCoroutine(cinematicIntro.RunCinematicIntro());

        CurrentState = RaceState.Countdown;
        yield return StartCoroutine(trafficLight.RunCountdown());

        CurrentState = RaceState.Racing;

        player1.SetInputLocked(false);
        player2.SetInputLocked(false);
        if (aiRacers != null)
            foreach (AIVehicleController ai in aiRacers) ai.SetInputLocked(false);
    }

    public void AnyFinished(string winnerName)
    {
        // Only the first report counts; finishes during the intro, the countdown or after a winner
        // are ignored.
        if (CurrentState != RaceState.Racing) return;

        CurrentState = RaceState.Finished;

        player1.SetInputLocked(true);
        player2.SetInputLocked(true);
        if (aiRacers != null)
            foreach (AIVehicleController ai in aiRacers) ai.SetInputLocked(true);

        if (winnerPanel != null) winnerPanel.SetActive(true);
        if (winnerText != null) winnerText.text = $"{winnerName} Wins!";

        StartCoroutine(RestartCountdownRoutine());
    }

    public void PlayerFinished(int playerNumber)
    {
        AnyFinished($"Player {playerNumber}");
    }

    private IEnumerator RestartCountdownRoutine()
    {
        // Ticks once per second; with restartDelay 5 the text shows 5, 4, 3, 2, 1 and the scene
        // reloads after five seconds.
        for (float remaining = restartDelay; remaining > 0f; remaining--)
        {
            if (restartCountdownText != null)
                restartCountdownText.text = $"Restarting in {Mathf.CeilToInt(remaining)}...";
            yield return new WaitForSeconds(1f);
        }
        if (restartCountdownText != null) restartCountdownText.text = string.Empty;
        // Reloading the active scene creates the scene's objects again, so the state starts at
        // Intro and elapsed time at zero.
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }
}
