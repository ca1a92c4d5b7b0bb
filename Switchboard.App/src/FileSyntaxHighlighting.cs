using System.IO;
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace Switchboard.App
{
    internal static class FileSyntaxHighlighting
    {
        public static IHighlightingDefinition Load(bool json)
        {
            // JSON keys and TOML keys get different colours; every other colour is shared by both
            // formats.
            var color = json ? "#9CDCFE" : "#99DACD";
            // JSON strings are a rule, not a span: a span starting at the same place would win over
            // any rule, so the key rule placed first colours a quoted name followed by a colon as a
            // key and not as a plain string. In TOML the triple-quoted spans must precede the
            // single-quote spans, or a triple quote would open an empty one-line string.
            var rules = json ? @"<Rule color=""Key"">""(?:\\.|[^""\\])*""(?=\s*:)</Rule>
<Rule color=""String"">""(?:\\.|[^""\\])*""</Rule>
<Rule color=""Literal"">\b(true|false|null)\b</Rule>
<Rule color=""Number"">-?\b\d+(\.\d+)?([eE][+-]?\d+)?\b</Rule>" : @"<Span color=""Comment"" begin=""#"" />
<Span color=""String"" multiline=""true"" begin=""&quot;&quot;&quot;"" end=""&quot;&quot;&quot;""><RuleSet><Span begin=""\\"" end=""."" /></RuleSet></Span>
<Span color=""String"" multiline=""true"" begin=""&apos;&apos;&apos;"" end=""&apos;&apos;&apos;"" />
<Span color=""String"" begin=""&quot;"" end=""&quot;""><RuleSet><Span begin=""\\"" end=""."" /></RuleSet></Span>
<Span color=""String"" begin=""&apos;"" end=""&apos;"" />
<Rule color=""Section"">^\s*\[.+\]</Rule>
<Rule color=""Key"">[\w.\-]+(?=\s*=)</Rule>
<Rule color=""Literal"">\b(true|false|inf|nan)\b</Rule>
<Rule color=""Number"">[+-]?\b\d[\w.:+\-]*\b</Rule>";
            var xshd = @"<SyntaxDefinition name=""SavedFile"" xmlns=""http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008"">
  <Color name=""Key"" foreground=""" + color + @""" />
  <Color name=""String"" foreground=""#CEDEB5"" />
  <Color name=""Number"" foreground=""#EAC58E"" />
  <Color name=""Literal"" foreground=""#CDB7F5"" />
  <Color name=""Comment"" foreground=""#9AABA0"" />
  <Color name=""Section"" foreground=""#EAC58E"" />
  <RuleSet>" + rules + "</RuleSet></SyntaxDefinition>";
            // The XSHD text is parsed on every call, so each call yields a new definition; the
            // result is not registered by name.
            using var reader = XmlReader.Create(new StringReader(xshd));
            return HighlightingLoader.Load(reader, HighlightingManager.Instance);
        }
    }
}
