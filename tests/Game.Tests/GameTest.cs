using System;
using UnityEngine;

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

    public void Dispose() { Engine.Reset(); }
}
