/*
 * Detects when every player stands on the level exit and then ends the level once. Start caches
 * all PlayerMovement objects and, when an object named Altar exists, routes the ending through an
 * altar stage: FixedUpdate stops the players, raises the altar and, two seconds later,
 * GoToNextLevel sets the nextLevel flag. The nextLevel stage records progress for tutorial or
 * numbered level scenes through LevelSelectManager and SwitchManager, picks a scene to fade to and
 * hands it to the TransitionManager on CanvasFade. Each stage clears its own flag, so each runs
 * once.
 */
using UnityEngine;

[AddComponentMenu("Goroons/Exit Manager")]
public class ExitManager : MonoBehaviour
{
    /// <summary>
    /// Filled once in Start; players created later are not in this array.
    /// </summary>
    private PlayerMovement[] allPlayers;
    private bool waitAltar;
    /// <summary>
    /// nextLevel starts true for scenes without an altar; with an altar, waitAltar runs first and
    /// GoToNextLevel sets nextLevel later.
    /// </summary>
    private bool nextLevel = true;

    void Start()
    {
        allPlayers = FindObjectsOfType<PlayerMovement>();
        if (GameObject.Find("Altar"))
        {
            nextLevel = false;
            waitAltar = true;
        }
    }

    /// <summary>
    /// True only if every cached player is on the exit; with no players it returns true.
    /// </summary>
    public bool AllPlayersOnExit()
    {
        foreach (PlayerMovement pM in allPlayers)
        {
            if (!pM.AtLevelExit) { return false; }
        }
        return true;
    }

    void FixedUpdate()
    {
        foreach (PlayerMovement pM in allPlayers)
        {
            // Any player off the exit ends this tick, so both stages wait until all players are
            // there at once.
            if (!pM.AtLevelExit) { return; }
        }
        // Check for altar and delay opening exit
        if (waitAltar)
        {
            // Stop moving
            foreach (PlayerMovement pM in allPlayers)
            {
                pM.StopMoving = true;
            }
            SFX.PlayAudio("DoorVictory");
            waitAltar = false;
            GameObject.Find("AltarBola").GetComponent<Animator>().SetBool("Rise", true);
            // GoToNextLevel runs by name after 2 s; the nextLevel stage then runs on the next tick
            // with all players still on the exit.
            Invoke("GoToNextLevel", 2f);
        }
        if (nextLevel)
        {
            // Stop moving
            foreach (PlayerMovement pM in allPlayers)
            {
                pM.StopMoving = true;
            }
            // Play victory music
            if (!GameObject.Find("Altar"))
            {
                SFX.PlayAudio("DoorVictory");
            }
            nextLevel = false;
            // Build index of the active scene; on the last scene there is no next index, so only
            // the players are stopped.
            int level = UnityEngine.SceneManagement.SceneUtility.GetBuildIndexByScenePath(UnityEngine.SceneManagement.SceneManager.GetActiveScene().path);
            if ((level + 1) < UnityEngine.SceneManagement.SceneManager.sceneCountInBuildSettings)
            {
                int nextLevelNum = (level + 1);
                // Stays null unless a branch below names a scene; FadeOut receives it along with
                // nextLevelNum.
                string transitionLevel = null;
                // Splitting "Tutorial 01 Jump" on "Tutorial " gives "" and "01 Jump", so
                // getLevel[1] is the part after the prefix.
                string[] getLevel = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name.Split(new[] { "Tutorial " }, System.StringSplitOptions.None);
                if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name.Contains("Tutorial"))
                {
                    // Stores the number of the following tutorial; names not listed leave
                    // tutorialLevel unchanged.
                    switch (getLevel[1])
                    {
                        case "01 Jump":
                            LevelSelectManager.tutorialLevel = 2;
                            break;
                        case "02 Bridge":
                            LevelSelectManager.tutorialLevel = 3;
                            break;
                        case "03 Push":
                            LevelSelectManager.tutorialLevel = 4;
                            break;
                        case "04 Heavy":
                            LevelSelectManager.tutorialLevel = 5;
                            break;
                    }
                    // Store data
                    Camera.main.GetComponent<SwitchManager>().StoreTutorialData(LevelSelectManager.tutorialLevel);
                    // Go to level select screen
                    if (LevelSelectManager.tutorialLevel == 5)
                    {
                        // After the tutorial that sets 5, the level select screen loads instead of
                        // the next scene.
                        LevelSelectManager.levelGroup = "view-4";
                        transitionLevel = "LevelSelector";
                        if (GameObject.Find("Jukebox")) { GameObject.Find("Jukebox").GetComponent<SongTransition>().TransitionEffect("Song01", 1f); }
                    }
                }
                else if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name.Contains("Level"))
                {
                    getLevel = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name.Split(new[] { "Level " }, System.StringSplitOptions.None);
                    // int.Parse throws if the text after "Level " is not a whole number.
                    int getLevelNum = int.Parse(getLevel[1]);
                    // Level 20 without premium goes to the Hero scene and shows the premium offer,
                    // recording no progress.
                    if (getLevelNum == 20 && !Camera.main.GetComponent<SwitchManager>().HasPremium)
                    {
                        transitionLevel = "Hero";
                        Camera.main.GetComponent<SwitchManager>().SetPlayersView("view-3");
                        Camera.main.GetComponent<SwitchManager>().ShowPremium();
                        if (GameObject.Find("Jukebox")) { GameObject.Find("Jukebox").GetComponent<SongTransition>().TransitionEffect("Song01", 1f); }
                    }
                    else
                    {
                        Camera.main.GetComponent<SwitchManager>().ShowAd();
                        // Levels 10 and 20 return to level select; Level 10, for example, picks
                        // LevelSelector and records 11.
                        if (getLevelNum % 10 == 0 && getLevelNum < 30)
                        {
                            transitionLevel = "LevelSelector";
                            if (GameObject.Find("Jukebox")) { GameObject.Find("Jukebox").GetComponent<SongTransition>().TransitionEffect("Song01", 1f); }
                        }
                        // Store data
                        getLevelNum++;
                        LevelSelectManager.currentLevel = getLevelNum;
                        // Groups by the level now reached: 11 to 20 give view-5, above 20 view-6,
                        // anything lower view-4.
                        if (getLevelNum > 20)
                        {
                            LevelSelectManager.levelGroup = "view-6";
                        }
                        else if(getLevelNum > 10)
                        {
                            LevelSelectManager.levelGroup = "view-5";
                        }
                        else
                        {
                            LevelSelectManager.levelGroup = "view-4";
                        }

                        Camera.main.GetComponent<SwitchManager>().StoreData(getLevelNum);
                    }
                }
                GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(transitionLevel, nextLevelNum, 1.5f);
            }
        }
    }

    private void GoToNextLevel()
    {
        nextLevel = true;
    }
}
