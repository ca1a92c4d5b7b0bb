// Stand-in for the AvalonEdit text editor package, which the package registry does not serve.
// Only the members the App calls are here: TextEditor is a plain WPF text box that keeps the
// highlighting definition it is given, and the loader reads a definition's name from its XSHD
// document. There is no highlighting engine; the text shows in one colour.
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : TextBox
    {
        public TextEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.NoWrap;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public IHighlightingDefinition? SyntaxHighlighting { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public sealed class HighlightingManager
    {
        public static HighlightingManager Instance { get; } = new();
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager resolver)
            => new Definition((string?)XDocument.Load(reader).Root?.Attribute("name") ?? "");

        private sealed record Definition(string Name) : IHighlightingDefinition;
    }
}
