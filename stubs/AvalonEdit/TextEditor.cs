// Stand-in for the AvalonEdit package's TextEditor, which the registry does not serve: a plain
// text box that edits text. Line numbers and colouring are a renderer and are not drawn.
using System.Windows.Controls;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : TextBox
    {
        public TextEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public bool ShowLineNumbers { get; set; }

        public IHighlightingDefinition SyntaxHighlighting { get; set; }
    }
}
