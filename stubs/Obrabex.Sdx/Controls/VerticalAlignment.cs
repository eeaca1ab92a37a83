// Stand-in for the maker's Obrabex.Sdx.Controls.VerticalAlignment: vertical placement of content.
namespace Obrabex.Sdx.Controls
{
    public enum VerticalAlignment
    {
        Top,
        Middle,
        Bottom
    }
}
