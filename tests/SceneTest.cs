using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The engine stand-in is one process-wide world: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the example's scenes as the example does, holds keys and runs frames.</summary>
public abstract class SceneTest
{
    protected static RaceScene LoadRace()
    {
        Scenes.Register();
        EngineHost.Start(Scenes.Race);
        EngineHost.AttachKeyboard();
        return RaceScene.Current;
    }

    /// <summary>The race scene run to green, when the cars unlock.</summary>
    protected static RaceScene RaceAtGreen()
    {
        RaceScene s = LoadRace();
        RunUntil(() => s.Manager.IsRacing, 13f);
        return s;
    }

    protected static void Run(float seconds) => EngineHost.Run(seconds);

    /// <summary>Runs frames until the condition holds, failing past the limit; returns the seconds taken.</summary>
    protected static float RunUntil(Func<bool> condition, float limit)
    {
        float start = Time.time;
        while (!condition())
        {
            Assert.True(Time.time - start < limit, $"not reached within {limit} s");
            EngineHost.Frame();
        }
        return Time.time - start;
    }

    protected static void Hold(float seconds, params Key[] keys)
    {
        foreach (Key k in keys) EngineHost.Press(k);
        Run(seconds);
        foreach (Key k in keys) EngineHost.Release(k);
    }

    protected static float Speed(Component car) => Vector3.Dot(car.GetComponent<Rigidbody>().linearVelocity, car.transform.forward);

    /// <summary>Puts a car at rest on the road at (x, z), heading yaw degrees from north.</summary>
    protected static void Place(Component car, float x, float z, float yaw = 0f, float speed = 0f)
    {
        car.transform.position = new Vector3(x, 1.05f, z);
        car.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        var rb = car.GetComponent<Rigidbody>();
        rb.linearVelocity = car.transform.forward * speed;
        rb.angularVelocity = Vector3.zero;
    }

    protected static GameObject[] ScatterRings() =>
        GameObject.FindGameObjectsWithTag("Untagged").Where(o => o.name == "Ring(Clone)" && o.GetComponent<Rigidbody>() != null).ToArray();
}
