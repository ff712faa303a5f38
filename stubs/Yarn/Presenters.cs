// Stand-in for Yarn Spinner for Unity's variable storage, line presenter, line advancer and line provider.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using TMPro;
using UnityEngine;

namespace Yarn.Unity
{
    /// <summary>
    /// Holds the story's variables as strings, floats and bools.
    /// </summary>
    public class VariableStorageBehaviour
    {
        /// <summary>
        /// This stub is a plain class with its own dictionary, whereas in Yarn Spinner for Unity
        /// VariableStorageBehaviour is an abstract MonoBehaviour that concrete storages implement.
        /// </summary>
        private Dictionary<string, object> variables = new Dictionary<string, object>();

        public bool TryGetValue<T>(string variableName, out T result)
        {
            if (variables.TryGetValue(variableName, out object value) && value is T typed)
            {
                result = typed;
                return true;
            }
            result = default(T);
            return false;
        }

        public void SetValue(string variableName, string stringValue)
        {
            variables[variableName] = stringValue;
        }

        public void SetValue(string variableName, float floatValue)
        {
            variables[variableName] = floatValue;
        }

        public void SetValue(string variableName, bool boolValue)
        {
            variables[variableName] = boolValue;
        }

        internal object Get(string variableName)
        {
            return variables.TryGetValue(variableName, out object value) ? value : null;
        }

        internal void Set(string variableName, object value)
        {
            variables[variableName] = value;
        }

        internal string Format(object value)
        {
            if (value is bool b)
            {
                return b ? "true" : "false";
            }
            return value is float f ? f.ToString(CultureInfo.InvariantCulture) : value as string ?? "";
        }

        internal string ToJson()
        {
            return JsonSerializer.Serialize(variables);
        }

        internal void FromJson(string json)
        {
            variables = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json).ToDictionary(v => v.Key, v =>
                v.Value.ValueKind == JsonValueKind.String ? v.Value.GetString()
                : v.Value.ValueKind == JsonValueKind.Number ? v.Value.GetSingle()
                : (object)(v.Value.ValueKind == JsonValueKind.True));
        }
    }

    /// <summary>
    /// Writes each line into its lineText and empties it when the line or the dialogue ends.
    /// </summary>
    public class LinePresenter : MonoBehaviour
    {
        public TextMeshProUGUI lineText;

        /// <summary>
        /// The text is set at once, whereas Yarn Spinner's LinePresenter can fade the box and
        /// reveal text letter by letter.
        /// </summary>
        internal void RunLine(string text)
        {
            if (lineText != null)
            {
                lineText.text = text;
            }
        }

        internal void DismissLine()
        {
            if (lineText != null)
            {
                lineText.text = "";
            }
        }
    }

    /// <summary>
    /// Asks the runner for the next line on Space, Enter or a click; its Button and SendMessage call
    /// RequestNextLine too.
    /// </summary>
    public class LineAdvancer : MonoBehaviour
    {
        public DialogueRunner runner;

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetMouseButtonDown(0))
            {
                RequestNextLine();
            }
        }

        public void RequestNextLine()
        {
            if (runner != null)
            {
                runner.RequestNextLine();
            }
        }
    }

    /// <summary>
    /// Shows a line in the language of textLanguageCode when the story's table for that language,
    /// &lt;story&gt;-&lt;code&gt;.csv (id,text) beside the .yarn file, has the line's id.
    /// </summary>
    public class LineProviderBehaviour : MonoBehaviour
    {
        public string textLanguageCode = "";

        private readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();

        internal string Localize(string storyPath, string lineId, string text)
        {
            if (string.IsNullOrEmpty(textLanguageCode) || lineId == null)
            {
                return text;
            }
            string csv = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(storyPath)), Path.GetFileNameWithoutExtension(storyPath) + "-" + textLanguageCode + ".csv");
            if (!tables.TryGetValue(csv, out Dictionary<string, string> table))
            {
                table = new Dictionary<string, string>();
                if (File.Exists(csv))
                {
                    foreach (string row in File.ReadAllLines(csv).Skip(1).Where(r => r.Contains(',')))
                    {
                        string value = row.Substring(row.IndexOf(',') + 1).Trim();
                        if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
                        {
                            value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
                        }
                        table[row.Substring(0, row.IndexOf(',')).Trim()] = value;
                    }
                }
                tables[csv] = table;
            }
            return table.TryGetValue(lineId, out string translated) ? translated : text;
        }
    }
}
