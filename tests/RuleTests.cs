/*
 * Checks single rules of the race scene: checkpoint order, finish-line crediting, waypoint
 * wrap-around, ring shield counts and timings, respawn triggers, AI stuck handling and speed caps,
 * ring placement, the race-manager singleton and countdown, traffic-light timing, camera framing,
 * and early AI collisions. Several tests call public methods directly. Others read or set private
 * fields, or invoke a private method, by name through EngineHost and reflection, so renaming those
 * members breaks these tests without a compile error.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on, in the example's race scene.</summary>
public class RuleTests : SceneTest
{
    /// <summary>
    /// Reads the private isRespawning flag of the car's RespawnSystem by name.
    /// </summary>
    static bool Respawning(Component car) => EngineHost.Get<bool>(car.GetComponent<RespawnSystem>(), "isRespawning");

    /// <summary>Puts the car clear of the obstacle, then against it, so that the next physics step is a hit.</summary>
    static void HitObstacle(Component car)
    {
        // The first placement and step leave the car clear of the obstacle at z 90. The second
        // moves it to 97.6, against the obstacle.
        Place(car, 7.5f, 90f);
        Run(0.02f);
        Place(car, 7.5f, 97.6f);
        Run(0.02f);
    }

    [Fact]
    public void LapTracker_CountsCheckpointsOnlyInOrder_AndResetsForANewLap()
    {
        RaceScene s = RaceAtGreen();
        // With three checkpoints, reaching 1 first is ignored. A repeated 0 counts once and 2 out
        // of turn is skipped, leaving 1 as next. Only 1 and then 2 complete the lap, and
        // ResetForNewLap starts again at 0.
        var tracker = s.Player1.GetComponent<LapTracker>();
        Assert.Equal(3, tracker.TotalCheckpoints);
        tracker.OnCheckpointReached(1);
        Assert.Equal(0, tracker.NextCheckpointIndex);
        tracker.OnCheckpointReached(0);
        tracker.OnCheckpointReached(0);
        tracker.OnCheckpointReached(2);
        Assert.Equal(1, tracker.NextCheckpointIndex);
        tracker.OnCheckpointReached(1);
        Assert.False(tracker.LapIsComplete);
        tracker.OnCheckpointReached(2);
        Assert.True(tracker.LapIsComplete);
        tracker.ResetForNewLap();
        Assert.Equal(0, tracker.NextCheckpointIndex);
        Assert.False(tracker.LapIsComplete);
    }

    [Fact]
    public void FinishLine_WithoutCheckpointsCreditsAForwardCrossingAfterMinimumLapTime_AndNeverAnObjectThatIsNoRacer()
    {
        RaceScene s = LoadRace();
        // Every checkpoint is switched off before the race, so the tracker counts zero and only
        // the finish-line rules decide. Marshal carries the Player tag without being a racer and
        // is later moved across the line, yet never wins.
        foreach (Checkpoint c in UnityEngine.Object.FindObjectsByType<Checkpoint>(FindObjectsSortMode.None)) c.gameObject.SetActive(false);
        var marshal = new GameObject("Marshal") { tag = "Player" };
        marshal.transform.position = new Vector3(-6f, 1f, RaceScene.FinishZ - 5f);
        RunUntil(() => s.Manager.IsRacing, 13f);
        Assert.Equal(0, s.Player1.GetComponent<LapTracker>().TotalCheckpoints);

        Hold(2f, Key.W);
        Assert.True(s.Player1.transform.position.z > RaceScene.FinishZ);
        // Waiting until 30.2 seconds of race time have passed rules out a minimum lap time as the
        // reason a crossing is refused.
        RunUntil(() => s.Manager.RaceElapsedTime >= 30.2f, 30f);
        marshal.transform.position = new Vector3(-6f, 1f, RaceScene.FinishZ + 5f);
        // The car is set just past FinishZ with the values 0 and -5 and ends behind the line. This
        // backward crossing leaves the race running, while the forward run from 10 before the line
        // wins.
        Place(s.Player1, -1.5f, RaceScene.FinishZ + 1f, 0f, -5f);
        Run(0.5f);
        Assert.True(s.Player1.transform.position.z < RaceScene.FinishZ);
        Assert.Equal(RaceManager.RaceState.Racing, s.Manager.CurrentState);

        Place(s.Player1, -1.5f, RaceScene.FinishZ - 10f);
        Hold(1.5f, Key.W);
        Assert.Equal("Player 1 Wins!", s.WinnerText.text);
    }

    [Fact]
    public void WaypointPath_LoopsBackToTheFirstOrStopsAtTheLast()
    {
        RaceScene s = LoadRace();
        // There are eighteen waypoints. With loop on, the last wraps to 0; with loop off, it
        // returns itself.
        int last = s.Path.Waypoints.Length - 1;
        Assert.Equal(18, s.Path.Waypoints.Length);
        Assert.Equal(1, s.Path.NextIndex(0));
        Assert.Equal(0, s.Path.NextIndex(last));
        s.Path.loop = false;
        Assert.Equal(last, s.Path.NextIndex(last));
    }

    [Fact]
    public void RingShield_CapsAtThirty_HitsWithAndWithoutRings_InvincibilityWindow_RespawnPenaltyAndCooldown()
    {
        RaceScene s = RaceAtGreen();
        var shield = s.Player1.GetComponent<PlayerRingShield>();
        // Forty rings cap at thirty, and thirty gives a top speed of 20 + 40 = 60.
        shield.CollectRing(40);
        Assert.Equal(30, shield.RingCount);
        Assert.Equal(60f, s.Player1.TopSpeed);

        // A hit takes 30 to 25. A second hit half a second later falls inside the invincibility
        // window and costs nothing. Input is still locked then and free 0.2 later. After
        // invincibility ends, a third hit takes 25 to 20.
        HitObstacle(s.Player1);
        Assert.Equal(25, shield.RingCount);
        Run(0.5f);
        HitObstacle(s.Player1);
        Assert.Equal(25, shield.RingCount);
        Assert.True(s.Player1.IsInputLocked);
        Run(0.2f);
        Assert.False(s.Player1.IsInputLocked);
        RunUntil(() => !shield.IsInvincible, 1f);
        HitObstacle(s.Player1);
        Assert.Equal(20, shield.RingCount);
        RunUntil(() => !shield.IsInvincible, 1.2f);

        // After three seconds the earlier scattered rings are gone, so the 8 counted next come
        // only from the respawn penalty. That penalty takes 20 to 10 without granting
        // invincibility.
        Run(3f);
        Assert.Empty(ScatterRings());
        shield.TakeRespawnPenalty();
        Assert.Equal(10, shield.RingCount);
        Assert.False(shield.IsInvincible);
        Run(0.02f);
        Assert.Equal(8, ScatterRings().Length);
        // After the count drops to 7, the next penalty floors at 0 rather than reaching -3, and a
        // penalty at 0 stays at 0.
        shield.CollectRing(-3);
        shield.TakeRespawnPenalty();
        Assert.Equal(0, shield.RingCount);
        shield.TakeRespawnPenalty();
        Assert.Equal(0, shield.RingCount);

        // After NotifyRespawned, the first pickup counts but one 0.5 later does not, leaving 1.
        shield.NotifyRespawned();
        shield.CollectRing(1);
        Run(0.5f);
        shield.CollectRing(1);
        Assert.Equal(1, shield.RingCount);

        // With no rings, a hit turns the car grey and locks input for about three seconds: still
        // locked at 2.9, free by 3.1.
        shield.CollectRing(-1);
        HitObstacle(s.Player1);
        Assert.Equal(0, shield.RingCount);
        Assert.Equal(new Color(0.35f, 0.35f, 0.35f, 1f).ToString(), s.Player1.GetComponent<Renderer>().material.color.ToString());
        Run(2.9f);
        Assert.True(s.Player1.IsInputLocked);
        Run(0.2f);
        Assert.False(s.Player1.IsInputLocked);
    }

    [Fact]
    public void RespawnSystem_RecordsOnlyGroundedUprightForwardSpots_AndRespawnsWhenAirborneOrStuckFlipped()
    {
        RaceScene s = RaceAtGreen();
        var respawn = s.Player1.GetComponent<RespawnSystem>();
        // Safe reads the private nullable lastSafePosition. Driving forward keeps it within 6
        // behind the car, while reversing below -1 leaves it unchanged.
        Vector3 Safe() => EngineHost.Get<Vector3?>(respawn, "lastSafePosition").Value;
        Hold(2f, Key.W);
        Assert.InRange(s.Player1.transform.position.z - Safe().z, 0f, 6f);
        Hold(4f, Key.S);
        Assert.True(Speed(s.Player1) < -1f);
        Vector3 stopped = Safe();
        Hold(1f, Key.S);
        Assert.Equal(stopped, Safe());

        // Off the road at x 40 the car respawns 4.9 to 5.1 later, and the safe spot does not move.
        // Rolled onto its roof, the car respawns after 2 to 3.
        Place(s.Player1, 40f, 100f);
        Assert.InRange(RunUntil(() => Respawning(s.Player1), 6f), 4.9f, 5.1f);
        Assert.Equal(stopped, Safe());
        RunUntil(() => !Respawning(s.Player1), 4f);

        s.Player1.transform.rotation = Quaternion.Euler(0f, 0f, 180f);
        Assert.InRange(RunUntil(() => Respawning(s.Player1), 5f), 2f, 3f);
    }

    [Fact]
    public void AI_StuckReversesAfterStuckTime_AndIsRespawnedAfterThreeTries()
    {
        RaceScene s = RaceAtGreen();
        AIVehicleController nova = s.AI[0];
        // A 3 by 2 by 1 box at z 94 blocks Nova. Nova must begin reversing within two seconds
        // without respawning, and then respawn within nine more.
        var wall = new GameObject("Wall");
        wall.transform.position = new Vector3(7.5f, 1f, 94f);
        Scenes.Box(wall, new Vector3(3f, 2f, 1f));
        Place(nova, 7.5f, 96.9f);
        RunUntil(() => Speed(nova) < -0.5f, 2f);
        Assert.False(Respawning(nova));
        RunUntil(() => Respawning(nova), 9f);
    }

    /// <summary>
    /// Reads the private pathDanger array and takes the public safeSpeed field of each element, one
    /// cap per waypoint, where float.MaxValue means uncapped.
    /// </summary>
    static float[] Caps(AIVehicleController ai) =>
        ((Array)EngineHost.Get<object>(ai, "pathDanger")).Cast<object>()
            .Select(d => (float)d.GetType().GetField("safeSpeed").GetValue(d)).ToArray();

    [Fact]
    public void AIThrottle_CornerDownhillCrestAndSlopeCaps_AndTheBrakingModel()
    {
        RaceScene s = LoadRace();
        // The test path runs along z to waypoint 2 and turns 90° onto x. It drops 10 by waypoint
        // 4, climbs back to 0 by waypoint 6, then rises 10 per step from 7 to 9. It replaces
        // AI[1]'s path with loop off.
        var path = new GameObject("TestPath");
        float[,] points = { { 0, 0, 0 }, { 0, 0, 50 }, { 0, 0, 100 }, { 50, 0, 100 }, { 100, -10, 100 }, { 150, -10, 100 },
                            { 200, 0, 100 }, { 250, 0, 100 }, { 300, 10, 100 }, { 350, 20, 100 } };
        for (int i = 0; i < points.GetLength(0); i++)
            Scenes.Make("Waypoint", new Vector3(points[i, 0], points[i, 1], points[i, 2]), 0f, path.transform);
        EngineHost.Set(s.AI[1], "waypointPath", Scenes.Add<WaypointPath>(path, ("loop", false)));
        Run(0.02f);

        // The right-angle turn at waypoint 2 is capped at 18 - 12 × 0.75 / 1.75 ≈ 12.86. Waypoint
        // 4, where the drop ends, gets 11; waypoint 6, top of the climb, gets 8; waypoints 7 and 8
        // get 14. Waypoints 1, 3 and 9 are uncapped.
        float[] caps = Caps(s.AI[1]);
        Assert.Equal(float.MaxValue, caps[1]);
        Assert.Equal(18f - 12f * 0.75f / 1.75f, caps[2], 3);
        Assert.Equal(float.MaxValue, caps[3]);
        Assert.Equal(11f, caps[4]);
        Assert.Equal(8f, caps[6]);
        Assert.Equal(14f, caps[7]);
        Assert.Equal(14f, caps[8]);
        Assert.Equal(float.MaxValue, caps[9]);
        // Every capped waypoint on the race path gets 18 - 12 × 0.25 / 1.75 ≈ 16.29, a looser cap
        // than the test path's right angle.
        Assert.All(Caps(s.AI[0]).Where(c => c < float.MaxValue), c => Assert.Equal(18f - 12f * 0.25f / 1.75f, c, 3));

        // BrakeForSpeed takes speed, safe speed and distance. Below the safe speed, or 100 away,
        // it gives 1. At 30 away it gives 0, and at 20 or at zero distance it gives -1.
        MethodInfo brake = typeof(AIVehicleController).GetMethod("BrakeForSpeed", BindingFlags.NonPublic | BindingFlags.Instance);
        float Brake(float speed, float safe, float distance) => (float)brake.Invoke(s.AI[0], new object[] { speed, safe, distance });
        Assert.Equal(1f, Brake(10f, 12f, 1f));
        Assert.Equal(1f, Brake(25f, 12f, 100f));
        Assert.Equal(0f, Brake(25f, 12f, 30f));
        Assert.Equal(-1f, Brake(25f, 12f, 20f));
        Assert.Equal(-1f, Brake(13f, 12f, 0f));
    }

    [Fact]
    public void RingPlacer_RingsOnTheCentreLineOfEveryStitchedPiece_OneRingSpacingApart()
    {
        // Console output is captured around the load so that the placer's log line can be checked,
        // and finally restores it even if loading throws.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { LoadRace(); Run(0.02f); }
        finally { Console.SetOut(console); }
        Assert.Contains("[RingPlacer] Placed 14 rings across 8 road segments", log.ToString());

        Vector3[] rings = UnityEngine.Object.FindObjectsByType<RingCollectible>(FindObjectsSortMode.None).Select(r => r.transform.position).ToArray();
        // The four rings on the x = 0 straight sit 55 apart. Others lie at x = 2 × Radius and on
        // the curves beyond Length + Radius / 2 and before -Radius / 2.
        float[] straight = rings.Where(p => p.x == 0f && p.z > 0f && p.z < RaceScene.Length).Select(p => p.z).OrderBy(z => z).ToArray();
        Assert.Equal(4, straight.Length);
        Assert.All(straight.Skip(1).Zip(straight, (next, ring) => next - ring), gap => Assert.Equal(55f, gap, 2));
        Assert.Contains(rings, p => Mathf.Abs(p.x - 2 * RaceScene.Radius) < 0.01f);
        Assert.Contains(rings, p => p.z > RaceScene.Length + RaceScene.Radius / 2);
        Assert.Contains(rings, p => p.z < -RaceScene.Radius / 2);
    }

    [Fact]
    public void RaceManager_ASecondInstanceDestroysItself_FinishCountsOnlyWhileRacing_CountdownRoundsUp()
    {
        RaceScene s = LoadRace();
        Run(0.02f);
        // A second RaceManager added after the first is gone one step later, leaving the first as
        // Instance.
        RaceManager second = new GameObject("SecondRaceManager").AddComponent<RaceManager>();
        Run(0.02f);
        Assert.True(second == null);
        Assert.Same(s.Manager, RaceManager.Instance);

        // A finish reported during the intro changes neither the state nor the winner text.
        s.Manager.AnyFinished("Player 1");
        Assert.Equal(RaceManager.RaceState.Intro, s.Manager.CurrentState);
        Assert.Equal("", s.WinnerText.text);

        RunUntil(() => s.Manager.IsRacing, 13f);
        // With restartDelay 2.5, the countdown text rounds up: 3 at 2.5 left, 2 at 1.5, 1 at 0.5,
        // and the reload comes after the third second. The NOVA finish after player 2's leaves the
        // winner unchanged.
        EngineHost.Set(s.Manager, "restartDelay", 2.5f);
        s.Manager.PlayerFinished(2);
        s.Manager.AnyFinished("NOVA");
        Assert.Equal("Player 2 Wins!", s.WinnerText.text);
        Assert.Equal("Restarting in 3...", s.RestartText.text);
        Run(1f);
        Assert.Equal("Restarting in 2...", s.RestartText.text);
        Run(1f);
        Assert.Equal("Restarting in 1...", s.RestartText.text);
        Assert.Same(s, RaceScene.Current);
        Run(1f);
        Assert.NotSame(s, RaceScene.Current);
    }

    [Fact]
    public void TrafficLight_FirstLightCallbackComesSixTenthsAfterRed()
    {
        RaceScene s = RaceAtGreen();
        float started = Time.time, shown = 0f;
        // The LEDs start unlit. At 2.6 in, the callback has fired at exactly that time, red is lit
        // and amber is not.
        s.TrafficLight.StartCoroutine(s.TrafficLight.RunCountdown(() => shown = Time.time));
        Assert.Equal("Unlit", s.Leds[0].sharedMaterial.name);
        Run(2.6f);
        Assert.Equal(2.6f, shown - started, 3);
        Assert.Same(s.Lit[0], s.Leds[0].sharedMaterial);
        Assert.NotSame(s.Lit[1], s.Leds[1].sharedMaterial);
    }

    [Fact]
    public void PlayerCamera_SnapToTargetFramesEachModeExactly()
    {
        RaceScene s = RaceAtGreen();
        Hold(1f, Key.W, Key.D);
        Transform car = s.Player1.transform, camera = s.CameraP1.transform;
        // SnapToTarget puts the camera exactly 5 up and 10 back, aimed at the point 5 ahead of the
        // car. After two Q taps it sits 5 up and 10 ahead, aimed at the car itself.
        s.CameraControllerP1.SnapToTarget();
        Assert.True(Vector3.Distance(car.TransformPoint(new Vector3(0f, 5f, -10f)), camera.position) < 1e-3f);
        Assert.True(Vector3.Angle(car.position + car.forward * 5f - camera.position, camera.forward) < 0.1f);

        Hold(0.02f, Key.Q);
        Hold(0.02f, Key.Q);
        s.CameraControllerP1.SnapToTarget();
        Assert.True(Vector3.Distance(car.TransformPoint(new Vector3(0f, 5f, 10f)), camera.position) < 1e-3f);
        Assert.True(Vector3.Angle(car.position - camera.position, camera.forward) < 0.1f);
    }

    [Fact]
    public void AIVehicles_PassThroughEachOtherUntilStartInvincibilityTime_ThenCollide()
    {
        RaceScene s = RaceAtGreen();
        AIVehicleController nova = s.AI[0], blaze = s.AI[1];
        // Gap measures only the sideways distance. Placed 1.7 apart early in the race, the cars
        // stay under 1.8 apart. After 5.02 seconds of race time the same placement ends at least
        // 1.99 apart.
        float Gap() => Mathf.Abs(blaze.transform.position.x - nova.transform.position.x);
        Place(nova, -3f, 60f, 0f, 10f);
        Place(blaze, -1.3f, 60f, 0f, 10f);
        Run(0.02f);
        Assert.True(Gap() < 1.8f);

        RunUntil(() => s.Manager.RaceElapsedTime >= 5.02f, 6f);
        Place(nova, -3f, 160f, 0f, 10f);
        Place(blaze, -1.3f, 160f, 0f, 10f);
        Run(0.02f);
        Assert.True(Gap() >= 1.99f);
    }
}
