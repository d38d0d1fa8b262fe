using System;
using System.Linq;
using NDream.AirConsole;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test starts from a clean engine and the scripts' own statics as a fresh launch has them.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected GameTest()
    {
        Engine.Reset();
        MainMenu.playerOne = MainMenu.playerTwo = MainMenu.playerThree = MainMenu.playerFour = -1;
        LevelSelectManager.currentLevel = 1;
        LevelSelectManager.tutorialLevel = 1;
        LevelSelectManager.levelGroup = "view-15";
        AudioCheck.VolumeMusic = 1;
        AudioCheck.VolumeSound = 1;
        SwitchManager.setView = null;
    }

    /// <summary>A test fails when a script threw during it (no test here expects a throw).</summary>
    public void Dispose()
    {
        var thrown = Engine.Thrown.ToList();
        Engine.Reset();
        Assert.Empty(thrown);
    }

    /// <summary>Phone presses (or lets go of) a controller element.</summary>
    protected static void Press(int phone, string element, bool pressed = true)
    {
        AirConsole.instance.Deliver(phone, new JObject { ["element"] = element, ["data"] = new JObject { ["pressed"] = pressed } });
    }

    /// <summary>A spike trap: tag Trap on the Spike layer.</summary>
    protected static void Spike(float x, float y)
    {
        var spike = new GameObject("Spike") { tag = "Trap", layer = LayerMask.NameToLayer("Spike") };
        spike.transform.position = new Vector3(x, y, 0);
        spike.AddComponent<BoxCollider2D>();
    }
}
