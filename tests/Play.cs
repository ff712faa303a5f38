using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Yarn.Unity;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One run of the game as the example starts it, in a data folder of its own, driven by the example's
/// typed commands; what the game logs is kept in Log.
/// </summary>
public sealed class Play : IDisposable
{
    public readonly string DataPath = Path.Combine(Path.GetTempPath(), "storygame-tests", Guid.NewGuid().ToString("N"));
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;

    public Play()
    {
        Console.SetOut(log);
        Start();
    }

    public string Log => log.ToString();

    public DialogueRunner Runner => UnityEngine.Object.FindFirstObjectByType<DialogueRunner>(FindObjectsInactive.Include);

    public string Line => Find("Text").GetComponent<TMPro.TextMeshProUGUI>().text;

    /// <summary>
    /// Starts the game as the example does; a second call is the next start, after a quit.
    /// </summary>
    public void Start()
    {
        GameScene.Boot(Path.Combine(AppContext.BaseDirectory, "story.yarn"), DataPath);
    }

    public bool Run(params string[] commands)
    {
        return commands.All(c => Commands.Run(c, log));
    }

    /// <summary>
    /// Starts a node of the story and runs frames until its first line or wait.
    /// </summary>
    public void Node(string node)
    {
        Run("button NewGame", "frames 30");
        Runner.StartDialogue(node);
        Run("frames 2");
    }

    /// <summary>
    /// Clicks the screen where the camera shows this world point.
    /// </summary>
    public void ClickAt(Vector3 world)
    {
        Vector3 screen = Camera.main.WorldToScreenPoint(world);
        Run(FormattableString.Invariant($"click {screen.x} {screen.y}"));
    }

    public static GameObject Find(string name)
    {
        return Resources.FindObjectsOfTypeAll<GameObject>().First(g => g.name == name);
    }

    public static T Find<T>(string name)
    {
        return Find(name).GetComponent<T>();
    }

    public void Dispose()
    {
        Console.SetOut(console);
        Directory.Delete(DataPath, true);
    }
}
