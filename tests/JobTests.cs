/*
 * Drives the example race and prototype scenes end to end. Each test loads a scene, holds keys
 * through EngineHost, and advances simulated time with Run, RunUntil and Hold, then checks
 * positions, speeds, texts, materials and private fields. Most race tests start from RaceAtGreen.
 * The driving and race-flow tests begin from LoadRace so that the intro and countdown are observed
 * too. A key set with Press stays down until its Release, across any Hold calls in between, so the
 * order of these calls decides what the car does.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>One test a job, each through the example's own scene with keys held and frames run.</summary>
public class JobTests : SceneTest
{
    [Fact]
    public void Driving_NothingMovesBeforeGreen_WReachesTopSpeed_SteersAboveSixMetresASecond_SBrakesThenReverses()
    {
        RaceScene s = LoadRace();
        // W and A are held from load, so any movement before green would show as the car leaving
        // its grid spot between z 31 and 32.5, or as a speed away from zero.
        EngineHost.Press(Key.W);
        EngineHost.Press(Key.A);
        RunUntil(() => s.Manager.IsRacing, 13f);
        Assert.InRange(s.Player1.transform.position.z, 31f, 32.5f);
        Assert.InRange(Speed(s.Player1), -0.2f, 0.2f);

        // A is released before the four seconds of driving so the heading stays straight, which
        // the forward.x check of ±0.01 relies on.
        EngineHost.Release(Key.A);
        Run(4f);
        Assert.True(s.Player1.IsGrounded);
        Assert.InRange(s.Player1.transform.position.y, 0.9f, 1.1f);
        Assert.InRange(s.Player1.transform.forward.x, -0.01f, 0.01f);
        Assert.InRange(Speed(s.Player1), s.Player1.TopSpeed - 0.5f, s.Player1.TopSpeed + 0.01f);
        // The front-left wheel is read by name. Over ten frames its right axis must stay aligned
        // with the car's (dot product above 0.99) while its forward vector changes, so it rolls
        // about the axle only.
        Transform wheel = EngineHost.Get<Transform>(s.Player1, "wheelFL");
        Vector3 rolled = wheel.forward;
        for (int i = 0; i < 10; i++)
        {
            EngineHost.Frame();
            Assert.True(Vector3.Dot(wheel.right, s.Player1.transform.right) > 0.99f);
        }
        Assert.NotEqual(rolled, wheel.forward);

        // Half a second of A, with W still down, must turn the nose left to a forward.x below
        // -0.05.
        Hold(0.5f, Key.A);
        Assert.True(s.Player1.transform.forward.x < -0.05f);
        EngineHost.Release(Key.W);

        // After W is released, half a second of S must cut at least 8 from the speed but leave it
        // at 0.5 or more, so S brakes first. Three seconds of S in all must take the speed below
        // -1, into reverse.
        float before = Speed(s.Player1);
        Hold(0.5f, Key.S);
        Assert.InRange(Speed(s.Player1), 0.5f, before - 8f);
        Hold(2.5f, Key.S);
        Assert.True(Speed(s.Player1) < -1f);
    }

    [Fact]
    public void AIRacers_LapAlongTheWaypoints_SlowForCorners_PickUpRings_AndWin()
    {
        RaceScene s = RaceAtGreen();
        AIVehicleController nova = s.AI[0];
        var straight = new List<float>();
        var corner = new List<float>();
        // Each frame files Nova's speed by position: beyond Length + 10 as corner, between z 60
        // and Length - 30 as straight, and anywhere else into a throwaway list, so the ends of the
        // straight count as neither.
        RunUntil(() =>
        {
            Vector3 p = nova.transform.position;
            (p.z > RaceScene.Length + 10f ? corner : p.z > 60f && p.z < RaceScene.Length - 30f ? straight : new List<float>()).Add(Speed(nova));
            return s.Manager.CurrentState == RaceManager.RaceState.Finished;
        }, 45f);

        // No player keys are held, so only an AI can win. The slowest corner sample must be at
        // least 3 below the fastest straight sample, and the AI together must hold at least one
        // ring.
        Assert.Contains(s.WinnerText.text, new[] { "NOVA Wins!", "BLAZE Wins!" });
        Assert.True(corner.Min() < straight.Max() - 3f);
        Assert.True(s.AI.Sum(ai => ai.RingCount) > 0);
    }

    [Fact]
    public void RaceFlow_IntroPhases_SplitScreen_LightsRedAmberGreen_Winner_RestartCountdown_AndReload()
    {
        RaceScene s = LoadRace();
        Run(1f);
        // One second in, the intro camera shows at field of view 55 and the player 1 camera is
        // inactive.
        Assert.Equal(RaceManager.RaceState.Intro, s.Manager.CurrentState);
        Assert.True(s.IntroCamera.enabled);
        Assert.Equal(55f, s.IntroCamera.fieldOfView);
        Assert.False(s.CameraP1.gameObject.activeSelf);

        // Once its view narrows to 45, the intro camera sits exactly on TrafficLightCamAnchor,
        // which is found by name among every Transform.
        RunUntil(() => s.IntroCamera.fieldOfView == 45f, 1.5f);
        Transform anchor = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "TrafficLightCamAnchor");
        Assert.Equal(anchor.position, s.IntroCamera.transform.position);
        // The switch to Countdown comes 3 to 4 later. The intro camera is then off with its view
        // set to 72, and the player cameras split the screen into left and right halves.
        float countdown = RunUntil(() => s.Manager.CurrentState == RaceManager.RaceState.Countdown, 4f);
        Assert.InRange(countdown, 3f, 4f);
        Assert.False(s.IntroCamera.enabled);
        Assert.Equal(72f, s.IntroCamera.fieldOfView);
        Assert.Equal(new Rect(0f, 0f, 0.5f, 1f), s.CameraP1.rect);
        Assert.Equal(new Rect(0.5f, 0f, 0.5f, 1f), s.CameraP2.rect);
        Assert.True(s.CameraP1.gameObject.activeSelf && s.CameraP2.gameObject.activeSelf);

        // Lit builds one character per LED: R, A or G when that LED's sharedMaterial is its own
        // lit material, a dash otherwise, so "R--" means only red is on.
        string Lit() => string.Concat(Enumerable.Range(0, 3).Select(i => s.Leds[i].sharedMaterial == s.Lit[i] ? "RAG"[i] : '-'));
        Assert.Equal("---", Lit());
        // Each light is awaited in turn and each wait returns between 1.9 and 2.1. Input stays
        // locked until green turns the state to Racing.
        Assert.InRange(RunUntil(() => Lit() == "R--", 3f), 1.9f, 2.1f);
        Assert.InRange(RunUntil(() => Lit() == "RA-", 3f), 1.9f, 2.1f);
        Assert.True(s.Player1.IsInputLocked);
        Assert.InRange(RunUntil(() => Lit() == "RAG", 3f), 1.9f, 2.1f);
        Assert.Equal(RaceManager.RaceState.Racing, s.Manager.CurrentState);
        Assert.False(s.Player1.IsInputLocked);

        // With no keys held, the race ends when an AI finishes. The winner text then ends in "
        // Wins!", input locks again, and the restart text counts down from 5 by one each second.
        RunUntil(() => s.Manager.CurrentState == RaceManager.RaceState.Finished, 45f);
        Assert.EndsWith(" Wins!", s.WinnerText.text);
        Assert.True(s.Player1.IsInputLocked);
        Assert.Equal("Restarting in 5...", s.RestartText.text);
        Run(1f);
        Assert.Equal("Restarting in 4...", s.RestartText.text);
        // The reload replaces RaceScene.Current. The old manager then reads as null, and the new
        // one is back in Intro, registered as RaceManager.Instance, with an empty winner text.
        RunUntil(() => RaceScene.Current != s, 4.5f);
        Assert.True(s.Manager == null);
        Assert.Equal(RaceManager.RaceState.Intro, RaceScene.Current.Manager.CurrentState);
        Assert.Same(RaceScene.Current.Manager, RaceManager.Instance);
        Assert.Equal("", RaceScene.Current.WinnerText.text);
    }

    [Fact]
    public void Laps_CrossingWithoutTheCheckpointsIsNotCredited_WithThemInOrderWins()
    {
        RaceScene s = RaceAtGreen();
        // Two seconds of W carry the car across FinishZ before any checkpoint. The race must go
        // on, because that crossing is not credited.
        Hold(2f, Key.W);
        Assert.True(s.Player1.transform.position.z > RaceScene.FinishZ);
        Assert.Equal(RaceManager.RaceState.Racing, s.Manager.CurrentState);

        // The car is placed on each checkpoint in index order, with that checkpoint's heading, and
        // a tenth of a second is run each time so the checkpoint registers. Afterwards the tracker
        // expects index 3, one past the last of the three.
        var checkpoints = Object.FindObjectsByType<Checkpoint>(FindObjectsSortMode.None);
        foreach (Checkpoint c in checkpoints.OrderBy(c => c.CheckpointIndex))
        {
            Place(s.Player1, c.transform.position.x, c.transform.position.z, c.transform.eulerAngles.y);
            Run(0.1f);
        }
        Assert.Equal(3, s.Player1.GetComponent<LapTracker>().NextCheckpointIndex);
        // At x = 2 × Radius the car passes the FinishZ value away from the finish line, so the
        // race continues even with every checkpoint taken. Only the run from x = -1.5 crosses the
        // line and wins.
        Place(s.Player1, 2 * RaceScene.Radius, RaceScene.FinishZ - 10f);
        Hold(1.5f, Key.W);
        Assert.True(s.Player1.transform.position.z > RaceScene.FinishZ);
        Assert.Equal(RaceManager.RaceState.Racing, s.Manager.CurrentState);
        Place(s.Player1, -1.5f, RaceScene.FinishZ - 10f);
        Hold(1.5f, Key.W);
        Assert.Equal("Player 1 Wins!", s.WinnerText.text);
    }

    [Fact]
    public void Rings_PlacedOnTheRoad_PickedUpRaisingTopSpeed_LostOnAHitWithASpinOutFlashAndBurst()
    {
        RaceScene s = RaceAtGreen();
        RingCollectible[] rings = Object.FindObjectsByType<RingCollectible>(FindObjectsSortMode.None);
        Assert.Equal(14, rings.Length);
        Assert.All(rings, r => Assert.InRange(r.transform.position.y, 2.1f, 2.9f));

        Hold(4f, Key.W);
        var shield = s.Player1.GetComponent<PlayerRingShield>();
        Assert.True(shield.RingCount > 0);
        // Top speed grows linearly from 20 with no rings to 60 at thirty: with 15 rings it is 20 +
        // 40 × 15 / 30 = 40.
        Assert.Equal(20f + 40f * shield.RingCount / 30f, s.Player1.TopSpeed, 3);
        Assert.Contains(rings, r => r.IsCollected);

        // Ten extra rings leave enough for the hit to take five. For example, with 12 held it
        // leaves 7, which the PlayerRingCount text must also show.
        shield.CollectRing(10);
        int before = shield.RingCount;
        // Placed at x 7.5, z 90 with the values 0 and 10, the car runs into the obstacle that
        // HitObstacle in RuleTests sets it against at z 97.6.
        Place(s.Player1, 7.5f, 90f, 0f, 10f);
        RunUntil(() => shield.IsInvincible, 1.5f);
        Assert.Equal(before - 5, shield.RingCount);
        Assert.Equal((before - 5).ToString(), Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None).Single(t => t.name == "PlayerRingCount").text);
        Assert.True(s.Player1.IsInputLocked);
        // The flash colour is compared through ToString, so float differences below the printed
        // digits do not fail the check.
        Assert.Equal(new Color(1f, 0.2f, 0.2f, 1f).ToString(), s.Player1.GetComponent<Renderer>().material.color.ToString());
        // One tenth of a second after the hit, five scattered rings exist, one per ring lost.
        // Input unlocks within 0.7 of the hit, and by 2.7 the scattered rings and the
        // invincibility are both gone.
        Run(0.1f);
        Assert.Equal(5, ScatterRings().Length);
        Run(0.6f);
        Assert.False(s.Player1.IsInputLocked);
        Run(2f);
        Assert.Empty(ScatterRings());
        Assert.False(shield.IsInvincible);
    }

    [Fact]
    public void Respawn_ACarDrivenOffTheRoadIsPutBackOnItsLastSafeSpot_TenRingsPoorer()
    {
        RaceScene s = RaceAtGreen();
        var shield = s.Player1.GetComponent<PlayerRingShield>();
        Hold(2f, Key.W);
        // Twenty-five rings added after the first two seconds make the ten-ring penalty visible,
        // whatever was picked up before.
        shield.CollectRing(25);
        int rings = shield.RingCount;
        // Holding A with W steers the car off the left edge, past -HalfWidth, after which it falls
        // below y -5.
        Hold(1.5f, Key.W, Key.A);
        Assert.True(s.Player1.transform.position.x < -RaceScene.HalfWidth);
        RunUntil(() => s.Player1.transform.position.y < -5f, 3f);
        // lastSafePosition is read by name and must lie on the left half of the road, between
        // -HalfWidth and 0.
        var safe = EngineHost.Get<Vector3?>(s.Player1.GetComponent<RespawnSystem>(), "lastSafePosition").Value;
        Assert.InRange(safe.x, -RaceScene.HalfWidth, 0f);
        var renderer = s.Player1.GetComponent<Renderer>();
        // The renderer goes dark during the respawn, by which time ten rings are gone. The car
        // reappears 1.2 above the safe spot and shows again once input unlocks.
        RunUntil(() => !renderer.enabled, 6f);
        Assert.Equal(rings - 10, shield.RingCount);
        RunUntil(() => s.Player1.transform.position.y > -5f, 3f);
        Assert.True(Vector3.Distance(safe + Vector3.up * 1.2f, s.Player1.transform.position) < 0.1f);
        RunUntil(() => !s.Player1.IsInputLocked, 2f);
        Assert.True(renderer.enabled);
    }

    [Fact]
    public void Cameras_FollowTheirPlayers_QCyclesThirdFirstBackwards_CameraFollowTrailsItsCar()
    {
        RaceScene s = RaceAtGreen();
        Hold(3f, Key.W);
        Transform car = s.Player1.transform, camera = s.CameraP1.transform;
        // After three seconds of W, the player 1 camera trails within 3 of the point 5 up and 10
        // back in the car's own frame.
        Assert.InRange(Vector3.Distance(camera.position, car.TransformPoint(new Vector3(0f, 5f, -10f))), 0f, 3f);

        // Each short Q tap advances the mode. The first tap moves the camera to the point 1.2 up
        // and 0.5 ahead. The second gives a view more than 5 ahead of the car, looking back at it.
        // The third puts the camera behind the car again, by more than 5.
        Hold(0.02f, Key.Q);
        Run(0.02f);
        Assert.True(Vector3.Distance(camera.position, car.TransformPoint(new Vector3(0f, 1.2f, 0.5f))) < 0.01f);
        Hold(0.02f, Key.Q);
        Run(1f);
        Assert.InRange(camera.InverseTransformPoint(car.position).z, 5f, 15f);
        Assert.True(car.InverseTransformPoint(camera.position).z > 5f);
        Hold(0.02f, Key.Q);
        Run(1f);
        Assert.True(car.InverseTransformPoint(camera.position).z < -5f);
        // Player 2 never moved, so its camera sits within 0.5 of the same offset. The spectator
        // camera follows Nova the same way, with Nova more than 5 ahead of it.
        Assert.InRange(Vector3.Distance(s.CameraP2.transform.position, s.Player2.transform.TransformPoint(new Vector3(0f, 5f, -10f))), 0f, 0.5f);

        Transform nova = s.AI[0].transform;
        Assert.InRange(Vector3.Distance(s.SpectatorCamera.transform.position, nova.TransformPoint(new Vector3(0f, 5f, -10f))), 0f, 4f);
        Assert.True(s.SpectatorCamera.transform.InverseTransformPoint(nova.position).z > 5f);
    }

    [Fact]
    public void Prototypes_WDrivesAndDTurnsTheCar_CameraKeepsItsOffset_ThePlaneFliesOnPitchingWithW()
    {
        // The prototype scene is started directly rather than through LoadRace, with the keyboard
        // attached by hand.
        Scenes.Register();
        EngineHost.Start(Scenes.Prototype);
        EngineHost.AttachKeyboard();
        PrototypeScene s = PrototypeScene.Current;
        // One second of W moves the car 20 along z while its camera keeps the offset 0, 5, -7. One
        // second of D then yaws the car to 40, with the plane's pitch reading 45.
        Hold(1f, Key.W);
        Assert.Equal(20f, s.Car.transform.position.z, 1);
        Assert.Equal(s.Car.transform.position + new Vector3(0f, 5f, -7f), s.CarCamera.position);
        Hold(1f, Key.D);
        Assert.Equal(40f, s.Car.transform.eulerAngles.y, 1);
        Assert.Equal(45f, s.Plane.transform.eulerAngles.x, 1);
        // Half a second of S moves the car back 10 along its 40° heading: z = 20 - 10 cos 40° ≈
        // 12.34 and x = -10 sin 40° ≈ -6.43. The plane's pitch halves to 22.5.
        Hold(0.5f, Key.S);
        Assert.Equal(20f - 10f * (float)System.Math.Cos(40 * System.Math.PI / 180), s.Car.transform.position.z, 1);
        Assert.Equal(-10f * (float)System.Math.Sin(40 * System.Math.PI / 180), s.Car.transform.position.x, 1);
        Assert.Equal(22.5f, s.Plane.transform.eulerAngles.x, 1);

        // The plane has flown past z 40, its camera sits exactly 30 along x from it, and the
        // propeller has turned.
        Vector3 plane = s.Plane.transform.position;
        Assert.True(plane.z > 40f);
        Assert.Equal(plane + new Vector3(30f, 0f, 0f), s.PlaneCamera.position);
        Assert.NotEqual(0f, s.Propeller.localEulerAngles.z);
    }
}
