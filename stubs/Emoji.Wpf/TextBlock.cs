// Stand-in for the TextBlock of the Emoji.Wpf package, which is not served here: a plain WPF
// TextBlock, where WPF draws the emoji through font fallback (monochrome) instead of in colour.
namespace Emoji.Wpf;

public class TextBlock : System.Windows.Controls.TextBlock
{
}
