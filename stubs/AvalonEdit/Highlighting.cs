// Stand-in for the AvalonEdit package's highlighting definitions, which the registry does not
// serve: a definition keeps the name that its .xshd file gives; the colours are not used.
using System.Xml;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public class HighlightingManager
    {
        public static HighlightingManager Instance { get; } = new HighlightingManager();
    }

    internal class HighlightingDefinition : IHighlightingDefinition
    {
        public string Name { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager resolver)
        {
            reader.MoveToContent();
            return new HighlightingDefinition { Name = reader.GetAttribute("name") };
        }
    }
}
