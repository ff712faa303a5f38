// Stand-in for Yarn Spinner for Unity's DialogueRunner: runs the nodes of a .yarn story, line by line and
// command by command, with its variables, and saves and loads them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;

namespace Yarn.Unity
{
    public class DialogueRunner : MonoBehaviour, IActionRegistration
    {
        /// <summary>
        /// The runner reads a .yarn text file at runtime, whereas Yarn Spinner for Unity runs a
        /// compiled YarnProject asset.
        /// </summary>
        [Tooltip("The .yarn story to run")]
        public string yarnScriptPath = "";

        public LineProviderBehaviour lineProvider;

        public UnityEvent<string> onNodeStart = new UnityEvent<string>();

        private readonly Dictionary<string, KeyValuePair<MethodInfo, object>> commands = new Dictionary<string, KeyValuePair<MethodInfo, object>>();
        private YarnScript script;
        private Coroutine running;
        private string jumpTarget;
        private bool stopRequested;
        private bool waitingForLine;
        private bool advanceRequested;

        /// <summary>
        /// Here the storage is a plain object the runner creates itself, whereas in Yarn Spinner
        /// for Unity VariableStorage is a component that can be assigned to the runner.
        /// </summary>
        public VariableStorageBehaviour VariableStorage { get; } = new VariableStorageBehaviour();

        public bool IsDialogueRunning { get; private set; }

        public string CurrentNodeName { get; private set; } = "";

        private void Awake()
        {
            foreach (Action<IActionRegistration, RegistrationType> register in Actions.registrations)
            {
                register(this, RegistrationType.Runtime);
            }
        }

        public void AddCommandHandler(string commandName, Delegate handler)
        {
            commands[commandName] = new KeyValuePair<MethodInfo, object>(handler.Method, handler.Target);
        }

        public void AddCommandHandler(string commandName, MethodInfo methodInfo)
        {
            commands[commandName] = new KeyValuePair<MethodInfo, object>(methodInfo, null);
        }

        /// <summary>
        /// Stops a running dialogue first; onNodeStart fires for the node and for each node jumped to.
        /// </summary>
        public void StartDialogue(string startNode)
        {
            if (IsDialogueRunning)
            {
                Stop();
            }
            if (script == null)
            {
                script = YarnScript.Load(yarnScriptPath);
            }
            if (!script.nodes.ContainsKey(startNode))
            {
                Debug.LogError($"[Yarn] No node named '{startNode}'");
                return;
            }
            IsDialogueRunning = true;
            stopRequested = false;
            running = StartCoroutine(Run(startNode));
        }

        public void Stop()
        {
            if (running != null)
            {
                StopCoroutine(running);
                running = null;
            }
            Finish();
        }

        /// <summary>
        /// Moves on from the line on screen; a request while no line waits is dropped.
        /// </summary>
        public void RequestNextLine()
        {
            if (waitingForLine)
            {
                advanceRequested = true;
            }
        }

        public bool SaveStateToPersistentStorage(string saveFileName)
        {
            File.WriteAllText(Path.Combine(Application.persistentDataPath, saveFileName), VariableStorage.ToJson());
            return true;
        }

        public bool LoadStateFromPersistentStorage(string saveFileName)
        {
            string path = Path.Combine(Application.persistentDataPath, saveFileName);
            if (!File.Exists(path))
            {
                return false;
            }
            VariableStorage.FromJson(File.ReadAllText(path));
            return true;
        }

        private IEnumerator Run(string node)
        {
            while (node != null)
            {
                jumpTarget = null;
                CurrentNodeName = node;
                onNodeStart.Invoke(node);
                yield return RunBlock(script.nodes[node]);
                node = stopRequested ? null : jumpTarget;
                if (node != null && !script.nodes.ContainsKey(node))
                {
                    Debug.LogError($"[Yarn] No node named '{node}'");
                    node = null;
                }
            }
            running = null;
            Finish();
        }

        private void Finish()
        {
            IsDialogueRunning = false;
            waitingForLine = false;
            LinePresenter presenter = FindFirstObjectByType<LinePresenter>(FindObjectsInactive.Include);
            if (presenter != null)
            {
                presenter.DismissLine();
            }
        }

        private IEnumerator RunBlock(List<Statement> block)
        {
            foreach (Statement statement in block)
            {
                if (jumpTarget != null || stopRequested)
                {
                    yield break;
                }
                if (statement is LineStatement line)
                {
                    yield return RunLine(line);
                }
                else if (statement is IfStatement ifStatement)
                {
                    foreach (KeyValuePair<string, List<Statement>> branch in ifStatement.branches)
                    {
                        if (branch.Key == null || IsTrue(branch.Key))
                        {
                            yield return RunBlock(branch.Value);
                            break;
                        }
                    }
                }
                else
                {
                    yield return RunCommand(Interpolate(((CommandStatement)statement).text));
                }
            }
        }

        private IEnumerator RunLine(LineStatement line)
        {
            string text = lineProvider != null ? lineProvider.Localize(yarnScriptPath, line.id, line.text) : line.text;
            LinePresenter presenter = FindFirstObjectByType<LinePresenter>(FindObjectsInactive.Include);
            if (presenter != null)
            {
                presenter.RunLine(Interpolate(text));
            }
            waitingForLine = true;
            advanceRequested = false;
            while (!advanceRequested)
            {
                yield return null;
            }
            waitingForLine = false;
            if (presenter != null)
            {
                presenter.DismissLine();
            }
        }

        private IEnumerator RunCommand(string text)
        {
            List<string> words = Regex.Matches(text, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            string name = words[0];
            List<string> args = words.Skip(1).ToList();
            switch (name)
            {
                case "set":
                case "declare":
                    // set and declare take one value only, which may be a variable, a quoted
                    // string, true/false or a number, with no operators; Yarn Spinner evaluates
                    // full expressions here.
                    Match assignment = Regex.Match(text, @"^\w+\s+(\$\w+)\s*(?:=|to)\s*(.+)$");
                    if (name == "set" || VariableStorage.Get(assignment.Groups[1].Value) == null)
                    {
                        VariableStorage.Set(assignment.Groups[1].Value, Evaluate(assignment.Groups[2].Value));
                    }
                    yield break;
                case "jump":
                    jumpTarget = args[0];
                    yield break;
                case "stop":
                    stopRequested = true;
                    yield break;
                case "wait":
                    yield return new WaitForSeconds(float.Parse(args[0], CultureInfo.InvariantCulture));
                    yield break;
            }

            if (!commands.TryGetValue(name, out KeyValuePair<MethodInfo, object> handler))
            {
                Debug.LogError($"[Yarn] No command handler for <<{text}>>");
                yield break;
            }
            object result;
            try
            {
                result = Invoke(handler.Key, handler.Value, args);
            }
            catch (Exception e)
            {
                Debug.LogError($"[Yarn] <<{text}>> failed: {(e is TargetInvocationException ? e.InnerException : e)}");
                yield break;
            }
            if (result is IEnumerator routine)
            {
                yield return routine;
            }
            else if (result is Coroutine coroutine)
            {
                yield return coroutine;
            }
        }

        /// <summary>
        /// Converts the arguments to the parameter types; missing trailing ones take the method's defaults.
        /// </summary>
        private static object Invoke(MethodInfo method, object target, List<string> args)
        {
            if (target == null && !method.IsStatic)
            {
                GameObject holder = args.Count > 0 ? GameObject.Find(args[0]) : null;
                target = holder != null ? holder.GetComponent(method.DeclaringType) : null;
                if (target == null)
                {
                    throw new ArgumentException($"no {method.DeclaringType.Name} on a GameObject named '{args.FirstOrDefault()}'");
                }
                args = args.Skip(1).ToList();
            }
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i < args.Count)
                {
                    values[i] = Convert.ChangeType(args[i], parameters[i].ParameterType, CultureInfo.InvariantCulture);
                }
                else if (parameters[i].HasDefaultValue)
                {
                    values[i] = parameters[i].DefaultValue;
                }
                else
                {
                    throw new ArgumentException($"missing argument '{parameters[i].Name}'");
                }
            }
            return method.Invoke(target, values);
        }

        private string Interpolate(string text)
        {
            // Only a bare {$variable} is replaced, whereas Yarn Spinner accepts any expression
            // inside braces.
            return Regex.Replace(text, @"\{(\$\w+)\}", m => VariableStorage.Format(VariableStorage.Get(m.Groups[1].Value)));
        }

        /// <summary>
        /// A condition is a value, or two values compared with == or !=.
        /// </summary>
        private bool IsTrue(string condition)
        {
            // A condition may only be one value or a single == / != comparison, compared as
            // formatted text; Yarn Spinner also evaluates <, >, arithmetic and logical operators
            // such as and, or and not.
            Match comparison = Regex.Match(condition, @"^(.+?)\s*(==|!=)\s*(.+)$");
            if (!comparison.Success)
            {
                return VariableStorage.Format(Evaluate(condition)) == "true";
            }
            bool equal = VariableStorage.Format(Evaluate(comparison.Groups[1].Value)) == VariableStorage.Format(Evaluate(comparison.Groups[3].Value));
            return comparison.Groups[2].Value == "==" ? equal : !equal;
        }

        private object Evaluate(string value)
        {
            value = value.Trim();
            if (value.StartsWith("$"))
            {
                return VariableStorage.Get(value);
            }
            if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length >= 2)
            {
                return value.Substring(1, value.Length - 2);
            }
            if (value == "true" || value == "false")
            {
                return value == "true";
            }
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                return number;
            }
            return value;
        }
    }
}
