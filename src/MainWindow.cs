using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MideTro;

/// <summary>Fenêtre principale : menu à gauche, contenu à droite.</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Set by the constructor, so it always points at the most recently created window.
    /// </summary>
    public static MainWindow? Current { get; private set; }

    /// <summary>Le compte courant (API /me.php) — null tant qu'aucune réponse n'est arrivée.</summary>
    public JsonNode? Me { get; private set; }
    public bool Logged => Me.B("logged");

    /// <summary>Quota d'aperçu gratuit renvoyé par app_gate.php.</summary>
    private bool _exempt = true;
    private bool _locked;
    private int _left;
    /// <summary>
    /// Fallback for the lock message if the server never sent mins.
    /// </summary>
    private int _mins = 20;

    /// <summary>Libellé « X min restantes » de la colonne de gauche, rafraîchi à chaque tick du minuteur.</summary>
    private TextBlock? _leftText;

    private readonly StackPanel _nav;
    private readonly Border _side;
    private readonly ContentControl _host;
    /// <summary>
    /// Each tick reports 30 seconds of use through Gate(30) in GateTick, so change both together.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _gateTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private string _page = "live";

    public MainWindow()
    {
        Current = this;
        Title = "MideTro.live";
        Width = 1320; Height = 840; MinWidth = 900; MinHeight = 560;
        Background = Ui.Res("Bg");
        Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/icon.png"));

        _nav = new StackPanel { Margin = new Thickness(12) };
        _host = new ContentControl();
        _side = new Border
        {
            Width = 220, Background = Ui.Hex("#D90B0E22"),
            BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(0, 0, 1, 0),
            Child = _nav,
        };
        var dock = new DockPanel();
        DockPanel.SetDock(_side, Dock.Left);
        dock.Children.Add(_side);
        dock.Children.Add(_host);

        // Fond sombre + deux taches colorées (cyan et rose).
        var root = new Grid();
        root.Children.Add(Glow("#243CE0FF", 0.05, 0));
        root.Children.Add(Glow("#1FFF39D4", 1, 0.25));
        root.Children.Add(dock);
        Content = root;

        // The window handle only exists from SourceInitialized on, so the DWM calls cannot run in
        // the constructor.
        SourceInitialized += (_, _) => DarkTitleBar();
        _gateTimer.Tick += (_, _) => GateTick();
        _gateTimer.Start();
        // Un player en plein écran doit voir Échap/F11 même quand le focus est ailleurs :
        // aperçu capturé sur la fenêtre, dispatch vers le player actif.
        PreviewKeyDown += (s, e) => PlayerView.Active?.OnKey(s, e);
        // Runs after the player's PreviewKeyDown; if the player marks the key handled, this
        // handler never sees it. F11 toggles fullscreen, while Escape only leaves it.
        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.F11) SetFullscreen(!_full);
            if (e.Key == System.Windows.Input.Key.Escape && _full) SetFullscreen(false);
        };
        // Refresh already builds the menu. This second BuildNav runs after Updater.Check so that
        // the update button can appear.
        Loaded += async (_, _) =>
        {
            _ = VideoHost.Ready;                 // chauffe LibVLC pendant le premier réseau
            await Refresh();
            await Updater.Check();
            BuildNav();
        };
    }

    /// <summary>
    /// x and y are fractions of the window size. For example, (0.05, 0) sits near the top-left
    /// corner and (1, 0.25) sits on the right edge, a quarter of the way down.
    /// </summary>
    private static System.Windows.Shapes.Rectangle Glow(string color, double x, double y) =>
        new()
        {
            IsHitTestVisible = false,
            Fill = new RadialGradientBrush
            {
                Center = new Point(x, y),
                GradientOrigin = new Point(x, y),
                RadiusX = 0.6, RadiusY = 0.7,
                GradientStops =
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString(color), 0),
                    new GradientStop(Colors.Transparent, 1),
                },
            },
        };

    // ---------- Titlebar sombre (Windows) ----------

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(
        nint hwnd, int attr, ref int value, int size);

    private void DarkTitleBar()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // caption is a COLORREF laid out as 0x00BBGGRR, so its lowest byte is red.
        int dark = 1, caption = 0x1A0907;
        // The results are not checked: where the system rejects an attribute, the title bar keeps
        // its default look.
        DwmSetWindowAttribute(hwnd, 20, ref dark, 4);              // DWMWA_USE_IMMERSIVE_DARK_MODE
        DwmSetWindowAttribute(hwnd, 35, ref caption, 4);           // DWMWA_CAPTION_COLOR
    }

    // ---------- Connexion / état ----------

    public async Task Refresh()
    {
        // If Me is already set, a network failure keeps that older account and carries on instead
        // of showing the offline page.
        try
        {
            Me = await Site.Api("/api/v1/me.php");
            Site.Save();                              // mémorise le dernier compte hors-ligne
        }
        catch (Exception ex)
        {
            Ui.Log("me: " + ex.Message);
            if (Me == null) { Show(Offline()); return; }   // au démarrage, pas de cache → hors-ligne
        }
        // The gate must answer before BuildNav, which reads _locked and _exempt.
        if (Logged) await Gate();                             // compte gratuit : aperçu limité
        BuildNav();
        if (Logged)
        {
            // VideoHost chauffe LibVLC pendant le réseau ; on attend qu'il soit prêt avant d'ouvrir la page Direct.
            Show(Center(Ui.Text("Démarrage…", 18, "Muted")));
            await VideoHost.Ready;
            // Aperçu épuisé SANS sortir de l'appli : on affiche le message et on bloque le menu.
            if (_locked) ShowLock();
            else Go("live");
        }
        else Show(Welcome());
    }

    /// <summary>Interrogation du quota côté serveur ; add envoie les secondes d'usage écoulées.</summary>
    private async Task Gate(int add = 0)
    {
        try
        {
            // With add > 0 the elapsed seconds are posted; otherwise this is a plain read that
            // adds nothing to the count.
            var g = add > 0
                ? await Site.Form("/api/v1/app_gate.php", ("add", add.ToString()))
                : await Site.Api("/api/v1/app_gate.php");
            _exempt = g.B("exempt");
            _locked = g.B("locked");
            _left = g.I("remaining");
            _mins = g.I("mins");
        }
        catch (Exception ex) { Ui.Log("aperçu: " + ex.Message); }
    }

    /// <summary>Minuteur de session : remonte le temps d'usage vers le serveur et verrouille le menu
    /// quand le quota est atteint. Rien si le compte est exempté.</summary>
    private async Task GateTick()
    {
        // Once locked, the server is not asked again until the next Refresh.
        if (!Logged || _exempt || _locked) return;
        if (!IsActive && PlayerView.Active == null) return;   // ni fenêtre au premier plan ni lecteur
        await Gate(30);
        // BuildNav runs first, so the menu is emptied before the lock screen shows.
        if (_locked) { BuildNav(); ShowLock(); }
        else UpdateLeft();
    }

    private void UpdateLeft()
    {
        // Rounds up and never shows less than 1. For example, 61 s gives 2 min and 90 s gives 2
        // min, while 0 s still shows 1 until the server locks.
        if (_leftText != null)
            _leftText.Text = $"⏱️ {Math.Max(1, (int)Math.Ceiling(_left / 60.0))} min gratuites restantes aujourd'hui";
    }

    /// <summary>Écran qui bloque le menu : aperçu gratuit du jour consommé.</summary>
    private void ShowLock()
    {
        var row = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        };
        row.Children.Add(Ui.Btn("👑 Voir les abonnements", OpenVip, "BtnGold", new Thickness(4)));
        row.Children.Add(Ui.Btn("🌐 Regarder sur le site, avec pub", () => Ui.OpenBrowser(Site.Base),
            "BtnGhost", new Thickness(4)));
        Show(Center(
            Ui.Text("⏱️", 48),
            Ui.Text("Ton aperçu du jour est terminé", 26, bold: true, margin: new Thickness(0, 8, 0, 0)),
            Ui.Text($"L'appli est offerte {_mins} minutes par jour. Avec un abonnement, elle est illimitée : lives, replays, chats et enregistrements.",
                15, "Soft", margin: new Thickness(0, 10, 0, 0)),
            row,
            Ui.Text("Ton aperçu revient demain.", 13, "Muted", margin: new Thickness(0, 14, 0, 0)),
            Ui.Btn("Se déconnecter", () => AccountPage.Logout(), "BtnGhost", new Thickness(0, 14, 0, 0))));
    }

    private FrameworkElement Offline() => Center(
        Ui.Text("Connexion impossible", 22, bold: true),
        Ui.Text("Vérifie ta connexion Internet, puis réessaie.", 14, "Muted", margin: new Thickness(0, 6, 0, 16)),
        Ui.Btn("Réessayer", () => _ = Refresh()));

    private FrameworkElement Welcome() => Center(
        Ui.Text("MideTro.live", 30, bold: true),
        Ui.Text("Le live, les replays, les chats et ton espace membre. Un compte est nécessaire.",
            15, "Soft", margin: new Thickness(0, 8, 0, 22)),
        Ui.Btn("Se connecter", () => Web("/login.php?redirect=%2Faccount%2F", "Connexion", true),
            margin: new Thickness(0, 0, 0, 10)),
        Ui.Btn("Créer un compte", () => Web("/register.php", "Créer un compte", true), "BtnGhost"));

    /// <summary>Élément centré et texte centré, pour les pages d'état plein panneau.</summary>
    public static StackPanel Center(params UIElement[] items)
    {
        var s = Ui.Stack(items);
        s.HorizontalAlignment = HorizontalAlignment.Center;
        s.VerticalAlignment = VerticalAlignment.Center;
        s.MaxWidth = 560;
        // Only direct TextBlock children are centred; buttons and panels keep their own alignment.
        foreach (var t in items.OfType<TextBlock>())
            t.TextAlignment = TextAlignment.Center;
        return s;
    }

    // ---------- Menu ----------

    private void BuildNav()
    {
        _nav.Children.Clear();
        // Marque : le logo + le nom, pour rester identifiable même en petite fenêtre.
        var logo = new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/icon.png")),
            Width = 34, Height = 34, Margin = new Thickness(0, 0, 10, 0),
        };
        var mark = new DockPanel { Margin = new Thickness(6, 6, 0, 20) };
        DockPanel.SetDock(logo, Dock.Left);
        mark.Children.Add(logo);
        var name = Ui.Text("MideTro.live", 16, bold: true);
        name.VerticalAlignment = VerticalAlignment.Center;
        mark.Children.Add(name);
        _nav.Children.Add(mark);
        if (Updater.Ready != null)
            _nav.Children.Add(Ui.Btn("🔄 Mettre à jour", () =>
            {
                Updater.Apply(true);
                Close();
            }, margin: new Thickness(0, 0, 0, 12)));
        // Cleared before the early return, so UpdateLeft never writes to a label that is no longer
        // in the menu.
        _leftText = null;
        if (!Logged || _locked) return;       // pas d'entrées si déco ou aperçu épuisé

        var items = new (string key, string label)[]
        {
            ("live", "📺  Direct"),
            ("replays", "🎬  Replays"),
            ("recordings", "📼  Enregistrements"),
            ("messages", "✉️  Messages"),
            ("notifs", "🔔  Notifications"),
            ("tickets", "🎫  Tickets"),
        };
        foreach (var (key, label) in items)
            _nav.Children.Add(Ui.Btn(label, () => Go(key), key == _page ? "BtnNavOn" : "BtnNav"));

        // Pas de tile VIP si l'abonnement est déjà actif ou si la personne est staff.
        var me = Me?["user"];
        if (!me.B("staff") && me != null && !me["vip"].B("active"))
            _nav.Children.Add(Ui.Btn("👑 Passer VIP", OpenVip, "BtnGold", new Thickness(0, 16, 0, 0)));

        if (!_exempt)                           // exemption renvoyée par app_gate.php
        {
            _leftText = Ui.Text("", 12.5, "Gold", true, new Thickness(6, 14, 0, 0));
            _nav.Children.Add(_leftText);
            UpdateLeft();
        }

        var vip = me?["vip"];
        // Staff takes precedence over VIP, and vip_plus is only looked at when vip.active is true.
        var status = me.B("staff") ? "🛡 Staff" : vip.B("active") ? (me.B("vip_plus") ? "💎 VIP+" : "👑 VIP") : "Compte gratuit";
        // En bas : compte cliquable (→ page Compte).
        var card = new DockPanel
        {
            Children =
            {
                Ui.Avatar(me.S("avatar"), me.S("pseudo"), 36),
                Ui.Stack(Ui.Text(me.S("pseudo"), 13.5, bold: true), Ui.Text(status, 12, "Muted")),
            },
        };
        // The avatar is docked left, and the name and status fill the rest.
        DockPanel.SetDock(card.Children[0], Dock.Left);
        _nav.Children.Add(Ui.Hover(new Border
        {
            Child = card,
            Background = _page == "account" ? Ui.Res("Card2") : Ui.Hex("#0DFFFFFF"),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 22, 0, 0),
        }, () => Go("account")));
    }

    public void Go(string key)
    {
        // _page is left unchanged while locked.
        if (_locked) { ShowLock(); return; }     // aperçu épuisé : menu verrouillé
        _page = key;
        // Any unknown key opens the live page, but _page keeps that key, so no menu entry is
        // highlighted.
        FrameworkElement page = key switch
        {
            "replays" => new ReplaysPage(),
            "recordings" => new RecordingsPage(),
            "messages" => new MessagesPage(),
            "notifs" => new NotifsPage(),
            "tickets" => new TicketsPage(),
            "account" => new AccountPage(),
            _ => new LivePage(),
        };
        Show(page);
        // Rebuilt after Show so that the new _page is highlighted.
        BuildNav();
    }

    /// <summary>Fonction commune aux pages — animation d'entrée : la vue monte et se fond à chaque changement.</summary>
    public void Show(FrameworkElement page)
    {
        // Leaving fullscreen first lets the outgoing page receive OnFullscreen(false) before it is
        // disposed. Disposal happens before the new page replaces it.
        SetFullscreen(false);           // on quitte le plein écran quand on change de page
        (_host.Content as IDisposable)?.Dispose();
        _host.Content = page;
        // The page starts 10 px lower and transparent, then rises and fades in over 190 ms.
        var slide = new TranslateTransform(0, 10);
        page.RenderTransform = slide;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(190)) { EasingFunction = ease });
        page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(190)) { EasingFunction = ease });
    }

    /// <summary>Abonnement VIP/VIP+ : ouvre la page d'abonnement dans l'appli.</summary>
    public void OpenVip() => Web("/abonnement/", "Devenir VIP");

    public void Web(string path, string title, bool closeOnAccount = false)
    {
        // ShowDialog blocks until the window closes. The account is then reloaded so that a login
        // or subscription made there takes effect.
        new WebWindow(path, title, closeOnAccount) { Owner = this }.ShowDialog();
        _ = Refresh();
    }

    // ---------- Plein écran ----------

    private bool _full;
    private WindowState _before;

    public bool IsFull => _full;

    /// <summary>Masque le menu et colle la fenêtre (WindowStyle.None + WindowState.Maximized) ;
    /// restaure l'état d'avant. Piloté par F11 / Échap et le bouton du lecteur.</summary>
    public void SetFullscreen(bool on)
    {
        // Repeated calls with the same value do nothing, so _before is only captured on entering
        // fullscreen.
        if (on == _full) return;
        _full = on;
        _side.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        if (on)
        {
            _before = WindowState;
            WindowState = WindowState.Normal;           // Maximized + WindowStyle.None saute par-dessus la barre des tâches
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            // Restores the state saved on entry; for example, a window that was maximized before
            // fullscreen goes back to Maximized.
            WindowState = _before;
        }
        (_host.Content as IFullscreen)?.OnFullscreen(on);
    }
}
