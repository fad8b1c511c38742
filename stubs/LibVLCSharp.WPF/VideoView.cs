// Stand-in for the VideoView of the LibVLCSharp.WPF package, which is not served here.
// Only what the app calls: a ContentControl holding the MediaPlayer that the callers set and
// clear. The renderer is not rebuilt: without a window handle given to it, libvlc shows the
// picture in a window of its own.
using System.Windows.Controls;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public LibVLCSharp.Shared.MediaPlayer? MediaPlayer { get; set; }
}
