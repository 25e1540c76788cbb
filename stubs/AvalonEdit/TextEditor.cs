// Stand-in for the AvalonEdit package's TextEditor, which the registry does not serve: a plain
// text box that edits text. Line numbers and colouring are a renderer and are not drawn.
using System.Windows;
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

        // A text box refuses dragged files; letting them over lets the Drop event reach its
        // handlers.
        protected override void OnPreviewDragEnter(DragEventArgs e)
        {
            AcceptFiles(e);
        }

        protected override void OnPreviewDragOver(DragEventArgs e)
        {
            AcceptFiles(e);
        }

        private static void AcceptFiles(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }
    }
}
