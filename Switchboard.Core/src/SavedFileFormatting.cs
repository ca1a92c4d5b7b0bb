/*
 * Normalizes the layout of a saved file's text before it is stored, choosing the formatter by file
 * name. The exact name auth.json goes through a JSON pretty-printer and every other name is
 * treated as TOML. Both paths first parse the text and throw InvalidDataException with a
 * user-facing message if it does not parse, so a formatter only ever sees syntactically valid
 * input. JSON is rebuilt from scratch with two-space indentation, while TOML is edited in place so
 * its comments and values are kept byte for byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Tomlyn;
using Tomlyn.Syntax;

namespace Switchboard.Core
{
    public static class SavedFileFormatting
    {
        public static string Format(string fileName, string content)
        {
            // The comparison is ordinal and case-sensitive, so "Auth.json" is formatted as TOML.
            if (fileName == "auth.json")
                return Json(content);

            return Configuration(content);
        }

        static string Json(string content)
        {
            try
            {
                // The parse only validates; the document is disposed at once and the output is
                // built from the raw text.
                using var ignored = JsonDocument.Parse(content);
            }
            catch (JsonException)
            {
                throw new InvalidDataException("JSON 格式无效，请检查括号、引号和逗号。");
            }
            var output = new StringBuilder();
            var depth = 0;
            // Starts a new line indented two spaces per open level, e.g. depth 2 gives four
            // spaces.
            Action NewLine = () =>
            {
                output.Append('\n');
                output.Append(' ', depth * 2);
            };
            for (var i = 0; i < content.Length; i++)
            {
                var c = content[i];
                if (Char.IsWhiteSpace(c))
                    continue;
                if (c == '"')
                {
                    output.Append(c);
                    // Copies the string literal verbatim; a backslash copies the following
                    // character too, so an escaped quote does not end the string.
                    while (++i < content.Length)
                    {
                        output.Append(content[i]);
                        if (content[i] == '\\') output.Append(content[++i]);
                        else if (content[i] == '"') break;
                    }
                    continue;
                }
                if (c == '[' || c == '{')
                {
                    output.Append(c);
                    var next = i + 1;
                    while (next < content.Length && Char.IsWhiteSpace(content[next]))
                        next++;
                    // Empty containers such as "{ }" or "[\n]" collapse to "{}" or "[]" without
                    // raising the depth.
                    if (content[next] == (c == '{' ? '}' : ']'))
                    {
                        output.Append(content[next]);
                        i = next;
                        continue;
                    }
                    depth++;
                    NewLine();
                    continue;
                }
                if (c == ']' || c == '}')
                {
                    depth--;
                    NewLine();
                    output.Append(c);
                    continue;
                }
                if (c == ',')
                {
                    output.Append(c);
                    NewLine();
                    continue;
                }
                if (c == ':') output.Append(": ");
                else output.Append(c);
            }
            // For example, {"a":[1,2]} becomes {, "a": [, 1, 2, ], } on separate lines with a
            // final newline.
            return output.Append('\n').ToString();
        }

        static string Configuration(string content)
        {
            var document = Toml.Parse(content);
            if (document.HasErrors)
                throw new InvalidDataException("TOML 格式无效，请检查配置项、引号和分节括号。");
            var changes = new System.Collections.Generic.List<(int Index, int Length, string Text)>();
            foreach (var item in document.Descendants().OfType<KeyValueSyntax>())
            {
                // Each '=' plus any spaces or tabs on either side is replaced by exactly " = ".
                var start = item.EqualToken.Span.Start.Offset;
                var after = start + 1;
                while (start > 0 && (content[start - 1] == ' ' || content[start - 1] == '\t'))
                    start--;
                while (after < content.Length && (content[after] == ' ' || content[after] == '\t'))
                    after++;
                changes.Add((start, after - start, " = "));
            }

            foreach (var item in document.Tables)
            {
                var headingStart = item.OpenBracket.Span.Start.Offset;
                while (headingStart > 0 && (content[headingStart - 1] == ' ' || content[headingStart - 1] == '\t'))
                    headingStart--;
                // Counts line breaks between the header and the previous non-blank text; fewer
                // than two means no blank line, so one break is inserted, using CRLF if the file
                // uses it anywhere.
                var previousEnd = content.Substring(0, headingStart).TrimEnd('\r', '\n', ' ', '\t').Length;
                if (previousEnd > 0 && content.Substring(previousEnd, headingStart - previousEnd).Count(c => c == '\n') < 2)
                    changes.Add((headingStart, 0, content.Contains("\r\n") ? "\r\n" : "\n"));
            }

            var formatted = new StringBuilder(content);
            // Applying edits from the highest offset down keeps the offsets of edits not yet
            // applied valid.
            foreach (var change in changes.OrderByDescending(item => item.Index))
                formatted.Remove(change.Index, change.Length).Insert(change.Index, change.Text);
            return formatted.ToString();
        }
    }
}
