/*
 * Runs the game as a console program: Main reads the story path and the data folder from its
 * arguments, boots the scene through GameScene, then feeds each line typed on standard input to
 * Commands.Run. The loop ends at the end of input, at "quit", or once the game asks to quit, and
 * EngineHost is then shut down. Commands turns each line into frames, key presses, clicks, button
 * presses or slider moves. State prints the active hierarchy with the visible state of its
 * components.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using Yarn.Unity;

/// <summary>
/// The start: boots the game's scene and runs the frame loop on commands typed one a line.
/// Usage: Example [story.yarn] [--data DIR]
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string story = Path.Combine(AppContext.BaseDirectory, "story.yarn");
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StoryGame");
        for (int i = 0; i < args.Length; i++)
        {
            // A trailing "--data" with no value after it falls through and is taken as the story
            // path.
            if (args[i] == "--data" && i + 1 < args.Length)
            {
                data = args[++i];
            }
            else
            {
                // A story argument is used as given if it exists from the current directory,
                // otherwise it is looked up beside the executable; when several are given, the
                // last one wins.
                story = File.Exists(args[i]) ? args[i] : Path.Combine(AppContext.BaseDirectory, args[i]);
            }
        }

        GameScene.Boot(story, data);
        string line;
        // Stops at the end of input, where ReadLine gives null, or when Run returns false.
        while ((line = Console.ReadLine()) != null && Commands.Run(line, Console.Out))
        {
        }
        // The engine is shut down and 0 returned, however the loop ended.
        EngineHost.Shutdown();
        return 0;
    }
}

public static class Commands
{
    public const string Help = "commands: frames N | key NAME | hold NAME N | click X Y | button NAME | slider NAME VALUE | state | quit";

    /// <summary>
    /// Runs one typed command; false once the game should end (quit, or the game called Application.Quit).
    /// </summary>
    public static bool Run(string line, TextWriter output)
    {
        // Repeated spaces are collapsed; only spaces separate words.
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            // A blank line keeps the loop going without checking QuitRequested.
            return true;
        }
        try
        {
            switch (words[0])
            {
                case "frames":
                    EngineHost.Frames(int.Parse(words[1]));
                    break;
                case "key":
                    // Key names are parsed ignoring case, so "key escape" holds KeyCode.Escape for
                    // one frame.
                    EngineHost.Hold(Enum.Parse<KeyCode>(words[1], true), 1);
                    break;
                case "hold":
                    EngineHost.Hold(Enum.Parse<KeyCode>(words[1], true), int.Parse(words[2]));
                    break;
                case "click":
                    // Coordinates use the invariant culture, as in "click 640 360"; the
                    // coordinates that State prints can be pasted here.
                    EngineHost.Click(new Vector3(Number(words[1]), Number(words[2]), 0f));
                    break;
                case "button":
                    // All remaining words are joined with single spaces, so "button Line Advancer"
                    // finds the object with that two-word name.
                    Button button = FindActive<Button>(string.Join(" ", words.Skip(1)));
                    EngineHost.Press(button.onClick.Invoke);
                    break;
                case "slider":
                    Slider slider = FindActive<Slider>(words[1]);
                    float value = Number(words[2]);
                    // The slider is set through EngineHost.Press with the value parsed beforehand.
                    EngineHost.Press(() => slider.value = value);
                    break;
                case "state":
                    output.Write(State());
                    break;
                case "quit":
                    // Returns at once, without checking QuitRequested.
                    return false;
                default:
                    output.WriteLine(Help);
                    break;
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
        {
            output.WriteLine($"{e.Message}\n{Help}");
        }
        // A command that made the game call Application.Quit ends the loop here.
        return !EngineHost.QuitRequested;
    }

    private static float Number(string text)
    {
        // A dot is the decimal separator whatever the machine's locale.
        return float.Parse(text, CultureInfo.InvariantCulture);
    }

    private static T FindActive<T>(string name) where T : Component
    {
        GameObject go = GameObject.Find(name);
        T found = go != null ? go.GetComponent<T>() : null;
        // A missing object and an object without the component give the same ArgumentException,
        // which Run reports.
        if (found == null)
        {
            throw new ArgumentException($"no active {typeof(T).Name} named '{name}'");
        }
        return found;
    }

    /// <summary>
    /// What the screen would show: each active object with its position and the visible state of its
    /// components.
    /// </summary>
    public static string State()
    {
        StringBuilder text = new StringBuilder();
        // Inactive objects are included, so the header still reports the dialogue state while the
        // runner's object is hidden.
        DialogueRunner runner = UnityEngine.Object.FindFirstObjectByType<DialogueRunner>(FindObjectsInactive.Include);
        // For example: "time 1.50s, timeScale 1, paused False, dialogue not running".
        text.AppendLine(FormattableString.Invariant($"time {Time.time:0.00}s, timeScale {Time.timeScale}, paused {PauseManager.isPaused}, dialogue {(runner != null && runner.IsDialogueRunning ? runner.CurrentNodeName + " running" : "not running")}"));
        // Every root object, active or not, is passed on, and Describe drops the inactive ones.
        foreach (GameObject root in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null))
        {
            Describe(root, 0, text);
        }
        return text.ToString();
    }

    private static void Describe(GameObject go, int depth, StringBuilder text)
    {
        // An inactive object's children are inactive in the hierarchy too, so the whole subtree is
        // skipped.
        if (!go.activeInHierarchy)
        {
            return;
        }
        // Indented by two spaces for each level of depth.
        text.Append(' ', depth * 2).Append(go.name).Append(' ').Append(go.transform.position.ToString());
        foreach (Component c in go.GetComponents<Component>())
        {
            string state = Describe(c);
            if (state != null)
            {
                text.Append(" [").Append(state).Append(']');
            }
        }
        text.AppendLine();
        foreach (Transform child in go.transform)
        {
            Describe(child.gameObject, depth + 1, text);
        }
    }

    private static string Describe(Component c)
    {
        switch (c)
        {
            case TextMeshProUGUI label:
                // The text is cut to what the typewriter has revealed: "Hello" with
                // maxVisibleCharacters 2 shows "He", and an empty result is left out.
                string shown = label.text.Length > label.maxVisibleCharacters ? label.text.Substring(0, label.maxVisibleCharacters) : label.text;
                return shown.Length == 0 ? null : $"text \"{shown}\"";
            case Image image:
                // For example, "image - alpha 0.5 fill 0.25"; the fill part appears only while
                // fillAmount is below 1.
                return FormattableString.Invariant($"image {(image.sprite != null ? image.sprite.name : "-")} alpha {image.color.a:0.##}{(image.fillAmount < 1f ? $" fill {image.fillAmount:0.00}" : "")}");
            case CanvasGroup group:
                return FormattableString.Invariant($"alpha {group.alpha:0.##}");
            case Slider slider:
                return FormattableString.Invariant($"slider {slider.value:0.##}");
            case AudioSource audio:
                // A silent source with no clip is left out; a source playing with no clip is shown
                // as one-shot.
                return audio.clip == null && !audio.isPlaying ? null : FormattableString.Invariant($"audio {(audio.clip != null ? audio.clip.name : "one-shot")} {(audio.isPlaying ? "playing" : "stopped")} volume {audio.volume:0.###}{(AudioListener.pause ? " (listener paused)" : "")}");
            case VideoPlayer video:
                return FormattableString.Invariant($"video {(video.clip != null ? video.clip.name : "-")} {(video.isPlaying ? "playing" : "stopped")}{(video.isLooping ? " loop" : "")} at {video.time:0.0}s");
            case SpriteRenderer sprite:
                // flipX means facing left, as PlayerController sets it while walking left.
                return sprite.enabled ? (sprite.flipX ? "sprite facing left" : "sprite") : "sprite hidden";
            case Animator animator:
                // Only these two animator flags are read, and only the ones that are true are
                // listed.
                string parameters = string.Join(" ", new[] { "isWalking", "Fly" }.Where(animator.GetBool));
                return parameters.Length == 0 ? null : "animator " + parameters;
            case Collider2D collider:
                // Only enabled colliders that take clicks get screen coordinates from the camera
                // tagged MainCamera, ready for the click command.
                bool clickable = collider.GetComponent<IPointerClickHandler>() != null || collider.GetComponent<InteractiveEye>() != null;
                if (!collider.enabled || !clickable || Camera.main == null)
                {
                    return null;
                }
                Vector3 screen = Camera.main.WorldToScreenPoint(collider.transform.position);
                return FormattableString.Invariant($"click {screen.x:0} {screen.y:0}");
            // The first matching case wins, so the cases above catch labels, images and sliders
            // before this one. Any other disabled script from the game's own assembly is marked
            // off.
            case Behaviour script when !script.enabled && c.GetType().Assembly == typeof(SaveSystem).Assembly:
                return c.GetType().Name + " off";
            default:
                return null;
        }
    }
}
