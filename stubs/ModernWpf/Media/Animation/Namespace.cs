// Stand-in for the ModernWpfUI package (not served here), written for this project:
// PreviewItem.cs has `using ModernWpf.Media.Animation;` but uses nothing from it; this
// internal marker only makes the namespace exist.
namespace ModernWpf.Media.Animation
{
    internal static class NamespaceMarker
    {
    }
}
