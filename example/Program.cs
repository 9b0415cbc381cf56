/*
 * Parses a scene name, a run length in seconds and timed key holds, loads that scene through
 * EngineHost and steps it one frame of EngineHost.Step at a time, setting every held key before
 * each frame. For the race scene it prints the state and the two HUD texts whenever their joined
 * string differs from the previous frame's. Every 50th frame it prints a status line for the race
 * or prototype scene. Bad arguments print the usage to standard error and return 2; a full run
 * returns 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Usage: dotnet run --project example -- SCENE SECONDS [KEY@FROM-TO ...]
/// Loads the race (0) or prototype (1) scene, holds each key from second FROM to second TO, and
/// prints the Debug.Log lines, each change of the race state and texts, and one line a second.
/// </summary>
public static class Program
{
    const string Usage = "usage: dotnet run --project example -- race|prototype SECONDS [KEY@FROM-TO ...]   e.g. W@7-40 UpArrow@7-40 Q@20-20.1";

    public static int Main(string[] args)
    {
        var holds = new List<(Key key, float from, float to)>();
        // Array.IndexOf maps "race" to 0 and "prototype" to 1, the values of Scenes.Race and
        // Scenes.Prototype; any other name, or no argument at all, gives -1 and fails the check
        // below.
        int scene = args.Length > 0 ? Array.IndexOf(new[] { "race", "prototype" }, args[0]) : -1;
        float seconds = 0f;
        // The && chain parses the seconds only when the scene is known and a second argument
        // exists. The invariant culture makes "7.5" parse whatever the machine's locale, and a
        // zero or negative length is refused.
        bool ok = scene >= 0 && args.Length >= 2 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds > 0f;
        foreach (string arg in args.Skip(2))
        {
            // Splitting on both separators turns "Q@20-20.1" into "Q", "20" and "20.1"; a negative
            // time adds a fourth part, so it is refused.
            string[] parts = arg.Split('@', '-');
            // Enum.TryParse is case-sensitive here, so "w" fails. A bad hold clears ok but the
            // loop goes on, and the usage is printed once below.
            if (parts.Length == 3 && Enum.TryParse(parts[0], out Key key) && key != Key.None
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float from)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float to) && from <= to)
                holds.Add((key, from, to));
            else ok = false;
        }
        if (!ok)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        Scenes.Register();
        EngineHost.Start(scene);
        EngineHost.AttachKeyboard();
        string last = null;
        // A 60-second run at a 0.02 s step gives 3000 frames.
        int frames = Mathf.RoundToInt(seconds / EngineHost.Step);
        for (int f = 1; f <= frames; f++)
        {
            float t = f * EngineHost.Step;
            foreach (Key key in holds.Select(h => h.key).Distinct())
            {
                // A key is down while t lies in [from, to), with both ends pulled back by 1e-4 to
                // absorb the float error in f * Step; any one hold of that key is enough.
                // Q@20-20.1 covers t = 20.00 to 20.08, which is five frames. W@7-40 is down from
                // frame 350 through t = 39.98.
                if (holds.Any(h => h.key == key && t >= h.from - 1e-4f && t < h.to - 1e-4f)) EngineHost.Press(key);
                else EngineHost.Release(key);
            }
            EngineHost.Frame();
            if (scene == Scenes.Race)
            {
                string changes = RaceChanges();
                // last starts null, so the first frame always prints.
                if (changes != last) Console.WriteLine($"[{t:F2}s] {changes}");
                last = changes;
            }
            // 50 frames of 0.02 s make one second, so these lines fall on whole seconds.
            if (f % 50 == 0) Console.WriteLine(scene == Scenes.Race ? RaceLine(t) : PrototypeLine(t));
        }
        return 0;
    }

    static string RaceChanges()
    {
        RaceScene s = RaceScene.Current;
        return $"state {s.Manager.CurrentState}, winner \"{s.WinnerText.text}\", restart \"{s.RestartText.text}\"";
    }

    static string RaceLine(float t)
    {
        RaceScene s = RaceScene.Current;
        // Each LED gives its letter from "RAG" when its renderer holds the very Material instance
        // in Lit (a reference comparison), and '-' otherwise. Red and amber lit together read
        // "RA-".
        string lights = string.Concat(Enumerable.Range(0, 3).Select(i => s.Leds[i].sharedMaterial == s.Lit[i] ? "RAG"[i] : '-'));
        var line = new List<string>
        {
            $"t={t:F0}s {s.Manager.CurrentState} race={s.Manager.RaceElapsedTime:F1}s lights={lights}",
            $"intro={(s.IntroCamera.enabled ? "on" : "off")} fov={s.IntroCamera.fieldOfView:F1}",
            PlayerCamera("P1", s.CameraP1, s.CameraControllerP1),
            PlayerCamera("P2", s.CameraP2, s.CameraControllerP2),
        };
        foreach (VehicleController car in new[] { s.Player1, s.Player2 }.Concat(s.AI.Select(a => a.GetComponent<VehicleController>())))
        {
            var rb = car.GetComponent<Rigidbody>();
            var shield = car.GetComponent<PlayerRingShield>();
            // The players carry PlayerRingShield; the AI cars are built without it, so their count
            // comes from AIVehicleController.
            int rings = shield != null ? shield.RingCount : car.GetComponent<AIVehicleController>().RingCount;
            // isRespawning is read by reflection, so a renamed field throws MissingFieldException
            // here.
            bool respawning = EngineHost.Get<bool>(car.GetComponent<RespawnSystem>(), "isRespawning");
            // v is the velocity along the car's own forward axis, so it turns negative when the
            // car rolls backwards.
            line.Add($"{car.name} {car.transform.position} v={Vector3.Dot(rb.linearVelocity, car.transform.forward):F1} top={car.TopSpeed:F0} "
                + $"rings={rings} next={car.GetComponent<LapTracker>().NextCheckpointIndex}"
                + (car.IsInputLocked ? " locked" : "") + (respawning ? " respawning" : ""));
        }
        line.Add($"spectator at {s.SpectatorCamera.transform.position}");
        line.Add($"winner=\"{s.WinnerText.text}\" restart=\"{s.RestartText.text}\"");
        return string.Join(" | ", line);
    }

    /// <summary>
    /// "on" follows the camera object's own active flag, not its parents'. currentMode is a
    /// non-public field read by reflection.
    /// </summary>
    static string PlayerCamera(string label, Camera camera, PlayerCameraController controller) =>
        $"{label} cam {(camera.gameObject.activeSelf ? "on" : "off")} {camera.rect} "
        + $"{EngineHost.Get<PlayerCameraController.CameraMode>(controller, "currentMode")} at {camera.transform.position}";

    static string Pose(Transform t) => $"{t.position} rot {t.eulerAngles}";

    static string PrototypeLine(float t)
    {
        PrototypeScene s = PrototypeScene.Current;
        return $"t={t:F0}s car {Pose(s.Car.transform)} camera {Pose(s.CarCamera)} | plane {Pose(s.Plane.transform)} "
            + $"camera {Pose(s.PlaneCamera)} propeller={s.Propeller.localEulerAngles.z:F0}";
    }
}
