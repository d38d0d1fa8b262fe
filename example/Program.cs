/*
 * Drives the game from standard input in place of a player and phones. Once the scenes are
 * registered and the first is loaded, each line is echoed and becomes one of three things: an
 * AirConsole event, a key and button press followed by one frame, or a run of frames followed by a
 * report. The report prints the active scene, the audio volumes and time scale, each phone's
 * newest state and message, and each player's position, form, phone and condition, sorted by name.
 */
using System;
using System.Linq;
using NDream.AirConsole;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Plays the Unity player's part: loads the build's scenes, runs the frames and relays the phones,
/// reading one command a line from standard input:
///   ready | connect N | disconnect N | N {json} | key K | wait S | end
/// </summary>
public static class Program
{
    public static void Main()
    {
        Scenes.Register();
        Engine.LoadFirstScene();
        string line;
        // HasQuit is tested before each read, so once a script quits no further line is consumed.
        while (!Engine.HasQuit && (line = Console.ReadLine()) != null)
        {
            // The line splits into at most two parts, so a JSON payload keeps its spaces.
            string[] words = line.Trim().Split(' ', 2);
            if (words[0] == "" || words[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            var airConsole = AirConsole.instance;
            switch (words[0])
            {
                case "ready": airConsole.BecomeReady("ready"); break;
                case "connect": airConsole.Connect(int.Parse(words[1])); break;
                case "disconnect": airConsole.Disconnect(int.Parse(words[1])); break;
                case "end": airConsole.EndGame(); break;
                case "key":
                    Engine.PressKey(words[1]);
                    // Both are queued for the next frame, and Frame then makes them visible to
                    // Input for that one frame only.
                    Engine.PressButton(words[1]);
                    Engine.Frame();
                    break;
                case "wait":
                    // Rounded up to whole 1/60 s frames: wait 1 runs 60 frames, and wait 0.02 runs
                    // 2, since 1.2 frames rounds up.
                    Engine.Run(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
                    Report();
                    break;
                default: airConsole.Deliver(int.Parse(words[0]), JToken.Parse(words[1])); break;
            }
        }
    }

    static void Report()
    {
        Console.WriteLine("scene: " + SceneManager.GetActiveScene().name + ", music " + AudioCheck.VolumeMusic
            + ", sound " + AudioCheck.VolumeSound + ", time scale " + Time.timeScale);
        var airConsole = AirConsole.instance;
        foreach (int id in airConsole.GetControllerDeviceIds())
        {
            var state = airConsole.customDeviceStates.LastOrDefault(s =>
                new[] { "device_id", "device", "playerID" }.Any(k => (int?)s[k] == id));
            var message = airConsole.SentTo(id).LastOrDefault();
            Console.WriteLine("  phone " + id + ": state " + state?.ToString(Newtonsoft.Json.Formatting.None)
                + (message != null ? ", message " + message.ToString(Newtonsoft.Json.Formatting.None) : ""));
        }
        foreach (var player in UnityEngine.Object.FindObjectsOfType<PlayerMovement>().OrderBy(p => p.name))
        {
            Vector3 p = player.transform.position;
            Console.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "  {0} at ({1:0.##}, {2:0.##}) {3}, phone {4}{5}", player.name, p.x, p.y,
                player.GetComponent<Transformation>().MorphMode, player.GetComponent<PlayerInput>().GetACID(),
                player.AtLevelExit ? ", at the exit" : "") + (player.IsDead ? ", stopped" : ""));
        }
    }
}
