// Stand-in for the video surface of LibVLCSharp.WPF: it holds the player and the content laid over
// the video, and draws no video itself.
using System;
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl, IDisposable
{
    public MediaPlayer? MediaPlayer { get; set; }

    public void Dispose() => MediaPlayer = null;
}
