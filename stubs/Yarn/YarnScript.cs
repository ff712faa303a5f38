// Stand-in for Yarn Spinner's compiler: reads the subset of .yarn text that the game's story uses, nodes
// (title:, ---, ===), lines (Name: text #line:id), <<commands>> and <<if>>/<<elseif>>/<<else>>/<<endif>> blocks.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Yarn.Unity
{
    internal abstract class Statement
    {
    }

    internal sealed class LineStatement : Statement
    {
        internal string id;
        internal string text;
    }

    internal sealed class CommandStatement : Statement
    {
        internal string text;
    }

    internal sealed class IfStatement : Statement
    {
        // A null condition is the <<else>> branch.
        internal readonly List<KeyValuePair<string, List<Statement>>> branches = new List<KeyValuePair<string, List<Statement>>>();
    }

    internal sealed class YarnScript
    {
        internal readonly Dictionary<string, List<Statement>> nodes = new Dictionary<string, List<Statement>>();

        internal static YarnScript Load(string path)
        {
            YarnScript script = new YarnScript();
            string[] lines = File.ReadAllLines(path);
            int i = 0;
            while (i < lines.Length)
            {
                string title = null;
                for (; i < lines.Length && lines[i].Trim() != "---"; i++)
                {
                    if (lines[i].Trim().StartsWith("title:"))
                    {
                        title = lines[i].Trim().Substring(6).Trim();
                    }
                }
                List<string> body = new List<string>();
                for (i++; i < lines.Length && lines[i].Trim() != "==="; i++)
                {
                    body.Add(lines[i].Trim());
                }
                i++;
                if (title != null)
                {
                    int pos = 0;
                    script.nodes[title] = ParseBlock(body, ref pos);
                }
            }
            return script;
        }

        /// <summary>
        /// Reads statements up to the end of the body or to an elseif, else or endif, which is left unread.
        /// </summary>
        private static List<Statement> ParseBlock(List<string> lines, ref int pos)
        {
            List<Statement> block = new List<Statement>();
            while (pos < lines.Count)
            {
                string line = lines[pos];
                if (line.Length == 0 || line.StartsWith("//"))
                {
                    pos++;
                    continue;
                }
                string inner = CommandText(line);
                if (inner == null)
                {
                    pos++;
                    Match id = Regex.Match(line, @"#line:(\S+)");
                    // Every other non-command line becomes a plain line, including an option
                    // starting with ->, which Yarn Spinner compiles into a choice.
                    block.Add(new LineStatement { id = id.Success ? id.Groups[1].Value : null, text = Regex.Replace(line, @"\s*#\S+", "").Trim() });
                    continue;
                }
                string keyword = inner.Split(' ')[0];
                if (keyword == "elseif" || keyword == "else" || keyword == "endif")
                {
                    return block;
                }
                pos++;
                if (keyword == "if")
                {
                    block.Add(ParseIf(inner.Substring(2).Trim(), lines, ref pos));
                }
                else
                {
                    block.Add(new CommandStatement { text = inner });
                }
            }
            return block;
        }

        private static IfStatement ParseIf(string condition, List<string> lines, ref int pos)
        {
            IfStatement statement = new IfStatement();
            while (true)
            {
                statement.branches.Add(new KeyValuePair<string, List<Statement>>(condition, ParseBlock(lines, ref pos)));
                // An if that reaches the end of the node body without <<endif>> simply ends there,
                // whereas Yarn Spinner rejects it as a compile error.
                if (pos >= lines.Count)
                {
                    return statement;
                }
                string inner = CommandText(lines[pos]);
                pos++;
                if (inner.StartsWith("elseif"))
                {
                    condition = inner.Substring(6).Trim();
                }
                else if (inner == "else")
                {
                    condition = null;
                }
                else
                {
                    return statement;
                }
            }
        }

        private static string CommandText(string line)
        {
            return line.StartsWith("<<") && line.EndsWith(">>") ? line.Substring(2, line.Length - 4).Trim() : null;
        }
    }
}
