/*
 * Reads movement and action input for one character, from an AirConsole controller or the local
 * keyboard, and shows which input owns the character by outlining its renderers. SetControl and
 * ClearControl assign or drop the owner, and each refreshes the outline and notifies the scene's
 * DoorSlotManager. Controller messages pass through OnMessage and apply only when the input id is
 * Keyboard and the sender matches ACID, while Update reads the keyboard only when no active
 * AirConsole instance is present. HAxis exposes the resulting -1, 0 or 1 direction, and morph and
 * switch presses go to an "Action" message and SwitchManager.Switch.
 */
using UnityEngine;
using NDream.AirConsole;
using Newtonsoft.Json.Linq;

[AddComponentMenu("Goroons/Player Input")]
public class PlayerInput : MonoBehaviour
{
    /// <summary>
    /// None means no owner; of the handlers shown, only Keyboard triggers any input reading.
    /// </summary>
    public enum InputID
    {
        None,
        Keyboard,
        AC01,
        AC02,
        AC03,
        AC04
    }

    SwitchManager sManager;
    int hAxis;
    InputID inputID = InputID.None;
    /// <summary>
    /// Index into colors choosing the outline colour; 0 hides the outline, so with five colours the
    /// usable range is 0 to 4.
    /// </summary>
    int indicator = 0;

    // reference to outline script that holds material colours
    public cakeslice.Outline[] outlines = new cakeslice.Outline[4];
    public Material[] textures = new Material[2];
    /// <summary>
    /// Sized for four here, but Awake rebuilds it to match outlines.
    /// </summary>
    Renderer[] renderers = new Renderer[4];
    public Color[] colors = new Color[5];

    public float outlineSize = 7f;

    /// <summary>
    /// Device id of the owning controller, -1 when none. IsControlled tests this rather than
    /// inputID, so SetControl with acID -1 leaves NoControl false while IsControlled is also false.
    /// </summary>
    int ACID = -1;

    public int HAxis
    {
        get { return hAxis; }
    }

    // Use this for initialization
    void Start()
    {
        sManager = Camera.main.GetComponent<SwitchManager>();
    }

    public bool NoControl()
    {
        return inputID == InputID.None;
    }

    public InputID GetInputID()
    {
        return inputID;
    }

    public int GetACID()
    {
        return ACID;
    }

    public bool IsControlled
    {
        get { return ACID >= 0; }
    }

    public int GetIndicator()
    {
        return indicator;
    }

    public void ClearControl()
    {
        ACID = -1;
        hAxis = 0;
        inputID = InputID.None;
        indicator = 0;

        SetOutlineState(indicator);
    }

    /// <summary>
    /// The id picks the outline colour; leaving it at the default 0 keeps the outline hidden even
    /// while the character is controlled.
    /// </summary>
    public void SetControl(InputID input, int acID, int id = 0)
    {
        ACID = acID;
        inputID = input;
        indicator = id;
        SetOutlineState(indicator);
    }

    // switches material to show control changes
    private void SetOutlineState(int index)
    {
        // Requires a DoorSlotManager in the scene; without one this call throws a
        // NullReferenceException before the outline is updated.
        FindObjectOfType<DoorSlotManager>().Switching(this);

        foreach (Renderer renderer in renderers)
        {
            // Reading materials gives each renderer its own material copies, so the change affects
            // only this character. Index 0 sets width 0, any other index uses outlineSize, and the
            // colour is always colors[index], so index must stay below colors.Length.
            if (index == 0)
            {
                renderer.materials[1].SetFloat("_Outline", 0f);
            }
            else
            {
                renderer.materials[1].SetFloat("_Outline", outlineSize);
            }
            renderer.materials[1].SetColor("_OutlineColor", colors[index]);
        }
    }

    void Awake()
    {
        if (AirConsole.instance != null)
        {
            AirConsole.instance.onMessage += OnMessage;
        }


        // renderers gets one entry per outline object. Each outline object needs
        // a SkinnedMeshRenderer with a second material that has an _Outline property.
        renderers = new Renderer[outlines.Length];
        for (int i = 0; i < outlines.Length; i++)
        {
            renderers[i] = outlines[i].GetComponent<SkinnedMeshRenderer>();
            renderers[i].materials[1].SetFloat("_Outline", 0f);
        }
    }

    void OnDestroy()
    {
        if (AirConsole.instance != null)
        {
            AirConsole.instance.onMessage -= OnMessage;
        }
    }

    /// <summary>
    /// The handler can run after the component is destroyed; Unity's overloaded comparison makes
    /// this null then, so it unsubscribes itself and the check below skips the work.
    /// </summary>
    private void OnMessage(int from, JToken data)
    {
        if(this == null)
        {
            AirConsole.instance.onMessage -= OnMessage;
        }

        if (this != null && inputID == InputID.Keyboard && from == ACID)
        {
            // A left or right press sets hAxis to -1 or 1, and a release of either button sets it
            // back to 0.
            if ((string)data["element"] == "btnLeft")
            {
                if ((bool)data["data"]["pressed"])
                {
                    hAxis = -1;
                }
                else
                {
                    hAxis = 0;
                }
            }
            else if ((string)data["element"] == "btnRight")
            {
                if ((bool)data["data"]["pressed"])
                {
                    hAxis = 1;
                }
                else
                {
                    hAxis = 0;
                }
            }

            if ((string)data["element"] == "btnMorph")
            {
                // SendMessage calls Action on each component of this GameObject and, with the
                // default options, expects at least one receiver.
                SendMessage("Action");
            }

            if ((string)data["element"] == "btnSwitch")
            {
                StartCoroutine(sManager.Switch(this));
            }

            // Returns to the level selector: shows an ad, sends view-7, picks the level group,
            // fades out and changes the song.
            if ((string)data["element"] == "miniMenu1")
            {
                Camera.main.GetComponent<SwitchManager>().ShowAd();
                string nextView = "view-7";
                Camera.main.GetComponent<SwitchManager>().SetPlayersView(nextView);

                // Scene names are expected to look like "Level N"; the number after "Level " picks
                // the level-select page, and a tutorial scene takes the saved progress instead. Any
                // other scene without that pattern makes Split or Parse throw.
                string[] substring = new[] { "Level " };
                string currentLevel = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

                if (currentLevel.Contains("Tutorial") && LevelSelectManager.tutorialLevel < 5)
                {
                    LevelSelectManager.levelGroup = "view-15";
                }
                else
                {
                    // Example: in a scene named "Level 14", levelID is 14, giving view-5 unless
                    // the current level is 1 or the tutorial value is below 5.
                    int levelID = currentLevel.Contains("Tutorial") ? LevelSelectManager.currentLevel : int.Parse(currentLevel.Split(substring, System.StringSplitOptions.None)[1]);
                    if (LevelSelectManager.currentLevel == 1 || LevelSelectManager.tutorialLevel < 5)
                        LevelSelectManager.levelGroup = "view-15";
                    else if (levelID > 20)
                        LevelSelectManager.levelGroup = "view-6";
                    else if (levelID > 10)
                        LevelSelectManager.levelGroup = "view-5";
                    else
                        LevelSelectManager.levelGroup = "view-4";
                }

                string sceneName = "LevelSelector";
                GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(sceneName);

                // The song change happens only if a Jukebox object exists in the scene.
                if(GameObject.Find("Jukebox"))
                    GameObject.Find("Jukebox").GetComponent<SongTransition>().TransitionEffect("Song01", 1f);
            }
        }
    }

    void Update()
    {
        // Period loads the next scene by build index, Comma the previous one, and R reloads the
        // current one; these keys work whoever controls the character.
        if (Input.GetKeyDown(KeyCode.Period))
        {
            int curLevel = UnityEngine.SceneManagement.SceneUtility.GetBuildIndexByScenePath(UnityEngine.SceneManagement.SceneManager.GetActiveScene().path);
            int newLevel = curLevel + 1;
            GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(null, newLevel);

        }
        else if (Input.GetKeyDown(KeyCode.Comma))
        {
            int curLevel = UnityEngine.SceneManagement.SceneUtility.GetBuildIndexByScenePath(UnityEngine.SceneManagement.SceneManager.GetActiveScene().path);
            int newLevel = curLevel - 1;
            GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(null, newLevel);
        }

        if (Input.GetKeyDown("escape"))
        {
            Application.Quit();
        }

        if (Input.GetKeyDown("r"))
        {
            int curLevel = UnityEngine.SceneManagement.SceneUtility.GetBuildIndexByScenePath(UnityEngine.SceneManagement.SceneManager.GetActiveScene().path);
            GameObject.Find("CanvasFade").GetComponent<TransitionManager>().FadeOut(null, curLevel);
        }

        if (inputID == InputID.Keyboard)
        {
            // With an active AirConsole instance, keyboard input is ignored and only controller
            // messages move the character.
            if (AirConsole.instance != null && AirConsole.instance.isActiveAndEnabled)
            {
                return;
            }

            // GetAxisRaw gives a value between -1 and 1; rounding maps it to -1, 0 or 1.
            hAxis = Mathf.RoundToInt(Input.GetAxisRaw("Horizontal"));

            if (Input.GetButtonDown("Morph"))
            {
                SendMessage("Action");
            }

            if (Input.GetButtonDown("Switch"))
            {
                // Switch runs as a coroutine on this component, so it stops if this object is
                // disabled.
                StartCoroutine(sManager.Switch(this));
            }
        }
    }
}
