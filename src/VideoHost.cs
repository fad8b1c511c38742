using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace MideTro;

/// <summary>
/// Lecteur vidéo basé sur LibVLC.
/// </summary>
public sealed class VideoHost : ContentControl, IDisposable
{
    public readonly LibVLCSharp.Shared.MediaPlayer Player;
    /// <summary>
    /// Alpha 1 keeps the overlay hit-testable for mouse input while staying practically invisible.
    /// </summary>
    public readonly Grid Overlay = new() { Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) };

    private readonly VideoView _view = new();
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };

    public event Action Ended;
    public event Action Failed;
    public event Action Started;
    public event Action<double> Tick;
    public event Action<float> Buffering;

    /// <summary>
    /// Le plein écran affiche la vidéo dans une autre VideoView : on y rebranche le même
    /// lecteur plutôt que d'en créer un second.
    /// </summary>
    public void MoveTo(VideoView target)
    {
        // Detach first so only one view renders the player at a time.
        _view.MediaPlayer = null;
        target.MediaPlayer = Player;
    }

    public void MoveBack() => _view.MediaPlayer = Player;

    /// <summary>
    /// LibVLC is created once per process on the thread pool; Lib blocks on Result until it is
    /// ready.
    /// </summary>
    public static readonly Task<LibVLC> Ready = Task.Run(() =>
    {
        // Résout libvlc et ses plugins à côté de l'exécutable.
        Core.Initialize(null);
        return new LibVLC("--no-video-title-show", "--no-osd", "--quiet");
    });

    public VideoHost()
    {
        _view.MediaPlayer = Player = new LibVLCSharp.Shared.MediaPlayer(Lib);
        _view.Content = Overlay;
        Content = _view;
        Background = Brushes.Black;

        Player.EndReached += (_, _) => Ui(() => Ended?.Invoke());
        Player.EncounteredError += (_, _) => Ui(() => Failed?.Invoke());
        Player.Playing += (_, _) => Ui(() => Started?.Invoke());
        Player.Buffering += (_, e) => Ui(() => Buffering?.Invoke(e.Cache));
        // Reports seconds, from milliseconds, only while playing.
        _clock.Tick += (_, _) => { if (Player.IsPlaying) Tick?.Invoke(Player.Time / 1000.0); };
        _clock.Start();
    }

    private static LibVLC Lib => Ready.Result;

    public void Play(string url, string referer, double startAt = 0)
    {
        // La vue doit être chargée avant de lancer la lecture.
        if (!_view.IsLoaded)
        {
            // The handler removes itself so it runs once, then retries Play at Background priority
            // after loading finishes.
            RoutedEventHandler attach = null;
            attach = (_, _) =>
            {
                _view.Loaded -= attach;
                Dispatcher.BeginInvoke(new Action(() => Play(url, referer, startAt)), DispatcherPriority.Background);
            };
            _view.Loaded += attach;
            return;
        }
        var media = new Media(Lib, new Uri(url));
        // Les options sont par media avec LibVLC.
        media.AddOption($":http-referrer={referer}");
        media.AddOption($":http-user-agent={Site.UserAgent}");
        media.AddOption(":network-caching=2500");
        // Only start points past 5 s apply, cut to whole seconds.
        if (startAt > 5) media.AddOption($":start-time={(int)startAt}");
        Player.Play(media);
        // The player keeps its own reference, so the local media can be released.
        media.Dispose();
    }

    /// <summary>
    /// L'arrêt de VLC peut prendre du temps : on le lance hors du thread de l'UI.
    /// </summary>
    public Task Stop() => Task.Run(() => { try { Player.Stop(); } catch { } });

    public void Dispose()
    {
        _clock.Stop();
        _view.MediaPlayer = null;
        // Stopping and releasing run off the UI thread; errors are ignored because the control is
        // going away.
        _ = Task.Run(() => { try { Player.Stop(); Player.Dispose(); } catch { } });
    }

    /// <summary>
    /// LibVLC raises events on its own threads, so handlers are posted to the dispatcher.
    /// </summary>
    private void Ui(Action a) => Dispatcher.BeginInvoke(a);
}
