/*
 * Builds WPF controls in code and holds small helpers for relative times, error text and logging,
 * plus a self-updater and a data holder for one ad. The Ui builders style their controls from
 * Application.Current.Resources, so they need a running Application that defines those keys.
 * Avatar loads pictures through a cache shared by URL. Updater works in a fixed order: Check
 * starts a single background Run, which downloads and verifies an installer and only then
 * publishes its path in Ready. Apply later hands that path to cmd.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MideTro
{
    public static class Ui
    {
        /// <summary>
        /// Decoded avatar pictures keyed by absolute URI; entries are never removed, so every
        /// avatar with the same URL shares one BitmapImage for the life of the process.
        /// </summary>
        static readonly Dictionary<string, BitmapImage> Images = new();
        /// <summary>
        /// French culture used by Ago to format dates older than a day.
        /// </summary>
        public static readonly CultureInfo Fr = new("fr-FR");

        public static Brush Res(string key) => (Brush)Application.Current.Resources[key];

        public static Brush Hex(string hex)
        {
            // An unparsable colour string makes the converter throw, and the catch returns the
            // Cyan resource brush instead.
            try { return (Brush)new BrushConverter().ConvertFromString(hex)!; }
            catch { return Res("Cyan"); }
        }

        public static TextBlock Text(string text, double size = 14, string color = "", bool bold = false, Thickness margin = default)
        {
            var block = new Emoji.Wpf.TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = margin };
            // An empty color keeps the foreground the block inherits; any other value is taken as
            // a resource key, not a colour string.
            if (color != "") block.Foreground = Res(color);
            if (bold) block.FontWeight = FontWeights.Bold;
            return block;
        }

        public static Button Btn(string label, Action click, string style = "Btn", Thickness margin = default)
        {
            var button = new Button { Content = new Emoji.Wpf.TextBlock { Text = label } };
            // The style is looked up by resource key, so the default "Btn" must be defined in the
            // application resources.
            button.Style = (Style)Application.Current.Resources[style];
            button.Margin = margin;
            button.Click += (_, _) => click();
            return button;
        }

        public static Border Card(UIElement child, Thickness margin = default)
        {
            return new Border
            {
                Child = child,
                Background = Res("Card"),
                BorderBrush = Res("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16, 13, 16, 13),
                Margin = margin,
            };
        }

        public static Border Hover(Border card, Action click)
        {
            // Background is captured once, when the card is wrapped, and MouseLeave restores that
            // captured brush.
            var normal = card.Background;
            card.Cursor = Cursors.Hand;
            // Centre origin makes the zoom grow the card evenly on all sides instead of from its
            // top-left corner.
            card.RenderTransformOrigin = new Point(0.5, 0.5);
            var zoom = new ScaleTransform();
            card.RenderTransform = zoom;

            void Zoom(double to)
            {
                // Each BeginAnimation replaces the running one and starts from the current scale,
                // so a quick enter and leave reverses smoothly without jumping.
                var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(130)) { EasingFunction = new QuadraticEase() };
                zoom.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                zoom.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
            }

            card.MouseEnter += (_, _) => { card.Background = Res("Card2"); Zoom(1.01); };
            card.MouseLeave += (_, _) => { card.Background = normal; Zoom(1); };
            card.MouseLeftButtonUp += (_, _) => click();
            return card;
        }

        public static StackPanel Stack(params UIElement[] items)
        {
            var panel = new StackPanel();
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        public static WrapPanel Row(params UIElement[] items)
        {
            var panel = new WrapPanel();
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        public static ScrollViewer Scroll(UIElement child)
        {
            var sv = new ScrollViewer { Content = child, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly };
            // Target is the offset the smooth scroll is heading to; it is shared by the wheel
            // handler and the timer tick.
            double target = 0;
            var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(12) };
            timer.Tick += (_, _) =>
            {
                double delta = target - sv.VerticalOffset;
                // Each 12 ms tick moves 22% of the distance still left, and the timer stops once
                // under 0.6 px remain. For a 108 px step the first tick moves about 23.8 px,
                // leaving about 84.2 px.
                if (Math.Abs(delta) < 0.6)
                {
                    sv.ScrollToVerticalOffset(target);
                    timer.Stop();
                    return;
                }
                sv.ScrollToVerticalOffset(sv.VerticalOffset + delta * 0.22);
            };
            sv.PreviewMouseWheel += (_, e) =>
            {
                // When no scroll is running, the target is reset to the real offset so that a
                // scrollbar drag made since the last wheel turn is not undone.
                if (!timer.IsEnabled) target = sv.VerticalOffset;
                // A standard wheel notch has Delta 120, which gives a 108 px step; a positive
                // delta scrolls up. The clamp keeps the target between the top and
                // ScrollableHeight.
                target = Math.Clamp(target - e.Delta * 0.9, 0, sv.ScrollableHeight);
                timer.Start();
                // Marking the event handled stops the ScrollViewer's own instant wheel scroll from
                // fighting the animation.
                e.Handled = true;
            };
            return sv;
        }

        public static FrameworkElement Skeleton(int count)
        {
            var panel = new StackPanel();
            for (int i = 0; i < count; i++)
                panel.Children.Add(new Border { Height = 72, CornerRadius = new CornerRadius(16), Background = Hex("#14FFFFFF"), Margin = new Thickness(0, 0, 0, 8) });
            var pulse = new DoubleAnimation(0.45, 1, TimeSpan.FromSeconds(0.7))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            // The opacity animation runs on the panel, so all placeholder rows pulse together,
            // between 0.45 and 1, forever.
            panel.BeginAnimation(UIElement.OpacityProperty, pulse);
            return panel;
        }

        static BitmapImage Picture(Uri uri)
        {
            if (Images.TryGetValue(uri.AbsoluteUri, out var cached)) return cached;
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            // Decoding at 96 px width keeps small avatars cheap in memory whatever size the source
            // image is.
            image.DecodePixelWidth = 96;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.EndInit();
            // The image is cached only after EndInit returns, so a URI that throws during setup is
            // not stored.
            return Images[uri.AbsoluteUri] = image;
        }

        public static FrameworkElement Avatar(string url, string name, double size = 36)
        {
            var border = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                Background = Res("Card2"),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            string abs = Site.Abs(url);
            // Site.Abs returning an empty string, or a string that is not an absolute URI, means
            // no picture, and the initial letter is shown instead.
            if (abs != "" && Uri.TryCreate(abs, UriKind.Absolute, out var uri))
            {
                try
                {
                    border.Background = new ImageBrush(Picture(uri)) { Stretch = Stretch.UniformToFill };
                    return border;
                }
                catch { }
            }
            border.Child = new TextBlock
            {
                Text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?",
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            return border;
        }

        public static void OpenBrowser(string url)
        {
            // Only http and https addresses are opened; any other scheme is ignored without error.
            // Shell execute lets Windows pick the default browser.
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public static string Ago(long ts)
        {
            // Worked example: 150 seconds gives "2 min", 7200 gives "2 h", and 90000 or more gives
            // a day number with a French short month name in local time. A timestamp in the future
            // gives a negative age and falls into "à l'instant".
            long seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts;
            if (seconds < 60) return "à l'instant";
            if (seconds < 3600) return $"{seconds / 60} min";
            if (seconds < 86400) return $"{seconds / 3600} h";
            return DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().ToString("d MMM", Fr);
        }

        public static string Err(Exception e)
        {
            // Any exception that is not an ApiError is treated as a connection problem.
            if (e is not ApiError api) return "Vérifie ta connexion, puis réessaie.";
            // The server's own text is preferred, trying the keys message, then msg, then error,
            // and falling back to a generic retry prompt when all three are empty.
            string message = JsonExt.S(api.Data, "message");
            if (!string.IsNullOrEmpty(message)) return message;
            string msg = JsonExt.S(api.Data, "msg");
            if (!string.IsNullOrEmpty(msg)) return msg;
            string error = JsonExt.S(api.Data, "error");
            if (!string.IsNullOrEmpty(error)) return error;
            return "Réessaie dans un instant.";
        }

        public static void Log(string text)
        {
            // Each line gets a sortable local timestamp; write failures are swallowed, so logging
            // never throws into the caller.
            try { File.AppendAllText(Path.Combine(Site.DataDir, "journal.txt"), $"{DateTime.Now:s} {text}\n"); }
            catch { }
        }
    }

    // -------------------------------- in-app updater ------------------
    // Pulls the signed feed, verifies the RSA signature + SHA-256 of the
    // installer, then applies the update silently.
    public static class Updater
    {
        /// <summary>
        /// The MIDETRO_UPDATES environment variable overrides the default feed address.
        /// </summary>
        static readonly string Feed = Environment.GetEnvironmentVariable("MIDETRO_UPDATES") ?? "https://updates.example/app/win/latest.json";
        const string PublicKey = "<RSAKeyValue><Modulus>o/BLABmV/FytrkOo+4Kv4NYTD2qGDSMBDAVqbhopjGOApIeSpVJWIU0a8F4Ly9ESiwCh4rljb43ClEDr7OlYgBGK9gCX/WRHCGSVKF0yNo7Qs460dwA1e7oSeKubFIRp3ZbuKGJRFbKr3Fw9o8650796k2U/hHOXHWhwTB+137Y8GVKodQ2rG8AOyHAsSU0FLMI5rNeWPeszio4ZqoaxlwxQPah9JNA7PgqYDAZre8sODrThmHq+48dJMvIBnzhBCSHK7lHaWOf3HEjvu4uKFMKzI6rHp5tsTRqTlE/Vz6h9xb3hatxgtH5SNWUngkR0tWoenm/F4iysv9KWYzek+bMemjbIh3xFlHZ7R5/kd198H2OiAdgeDOBj7J2wKMazBZHTWhxDCMW3WJLWEC5LhkRa+k/D8cZN+W6rQNbNlyMcXgegbrNo/4Ndgdzq1bJ0dgLwbX950USjoA63TUZuUTir8LZfgfufOrqP+DI9m7ZV5meRsg9oQn1KjCEvBqA9</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        static readonly string Folder = Path.Combine(Site.DataDir, "maj");
        static readonly string InstalledApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MideTro.live", "MideTro.live.exe");
        /// <summary>
        /// The single update run of this process; Check creates it on first call.
        /// </summary>
        static Task? _run;

        /// <summary>
        /// Path of a downloaded installer that passed both checks, or null; Apply clears it after
        /// launching.
        /// </summary>
        public static string? Ready { get; private set; }
        public static string ReadyVersion { get; private set; } = "";

        /// <summary>
        /// Later calls return the same task, so a finished or failed run is not repeated.
        /// </summary>
        public static Task Check() => _run ??= Run();

        static async Task Run()
        {
            // Base is the feed address up to and including its last slash, so a feed at
            // a/b/latest.json downloads its installer from a/b/.
            string baseUrl = Feed.Substring(0, Feed.LastIndexOf('/') + 1);
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
                var json = JsonNode.Parse(await http.GetStringAsync(Feed));
                string version = JsonExt.S(json, "version");
                string file = JsonExt.S(json, "file");
                string sha = JsonExt.S(json, "sha256").ToLowerInvariant();
                // Versions are compared numerically, so 1.10.0 counts as newer than 1.9.3. A feed
                // version that is missing, unparsable or not newer ends the run quietly.
                if (!Version.TryParse(version, out var parsed) || parsed <= Version.Parse(Site.Version)) return;
                // The signature covers version, file name and the lower-cased hash joined with
                // '|', so the signer must sign the hash in lowercase hex.
                if (!Valid(version, file, sha, JsonExt.S(json, "signature")))
                {
                    Ui.Log("maj refusée : signature invalide");
                    return;
                }
                // Only a bare file name ending in .exe is accepted, which rejects names carrying
                // folder parts.
                if (file != Path.GetFileName(file) || !file.EndsWith(".exe", StringComparison.Ordinal)) return;

                Directory.CreateDirectory(Folder);
                // Earlier downloads are deleted first, so the folder holds at most this one
                // installer.
                foreach (var old in Directory.GetFiles(Folder)) File.Delete(old);
                string path = Path.Combine(Folder, file);

                await using (var source = await http.GetStreamAsync(baseUrl + Uri.EscapeDataString(file)))
                await using (var target = File.Create(path))
                    await source.CopyToAsync(target);

                await using (var check = File.OpenRead(path))
                {
                    // The SHA-256 of the saved file must match the signed hash before anything is
                    // published.
                    if (Convert.ToHexStringLower(await SHA256.HashDataAsync(check)) != sha)
                    {
                        // The handle is closed before deleting because Windows refuses to delete a
                        // file that is still open.
                        check.Close();
                        File.Delete(path);
                        Ui.Log("maj refusée : fichier altéré");
                        return;
                    }
                }

                // ReadyVersion is set before Ready, so anyone who sees Ready non-null also sees
                // its version.
                ReadyVersion = version;
                Ready = path;
                Ui.Log("maj prête : " + version);
            }
            catch (Exception e)
            {
                // Network, parse and file errors all end here; Ready stays null.
                Ui.Log("maj: " + e.Message);
            }
        }

        static bool Valid(string version, string file, string sha, string signature)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.FromXmlString(PublicKey);
                // Verifies a PKCS#1 v1.5 signature over SHA-256; a bad base64 signature or key
                // makes the call throw, and the catch returns false.
                return rsa.VerifyData(Encoding.UTF8.GetBytes($"{version}|{file}|{sha}"), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                return false;
            }
        }

        public static void Apply(bool relaunch)
        {
            if (Ready == null) return;
            // Three pings to the loopback address delay the chain by about two seconds. start
            // /wait then blocks until the installer, run with /S, exits, so any relaunch comes
            // after installation.
            string command = "ping -n 3 127.0.0.1 >nul & start \"\" /wait \"" + Ready + "\" /S";
            // The relaunch starts the executable at the fixed per-user install path, not the file
            // that was downloaded.
            if (relaunch) command += " & start \"\" \"" + InstalledApp + "\"";
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + command + "\"") { CreateNoWindow = true, UseShellExecute = false });
            // Clearing Ready makes a second Apply do nothing.
            Ready = null;
        }
    }

    public sealed class VastAd
    {
        /// <summary>
        /// Nullable, so an ad with no skip offset can be told apart from one with a zero offset.
        /// </summary>
        public double? SkipOffset;
        public string MediaUrl = "";
        /// <summary>
        /// Defaults to 30 seconds when nothing sets it.
        /// </summary>
        public double Duration = 30;
        public string ClickThrough = "";
        public List<string> Impressions = new();
        public List<string> Errors = new();
        public List<string> ClickTracking = new();
        public Dictionary<string, List<string>> Tracking = new();
    }
}
