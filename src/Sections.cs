/*
 * Builds three WPF views on top of the site's JSON API: a tickets page, a photo picker used by
 * both ticket forms, and a notifications page. Each page fetches its data when it is loaded and
 * rebuilds its panels from the returned JSON nodes. New tickets and replies go through Site.Upload
 * with the picker's files and the csrf value from the last response, and the ticket list is then
 * reloaded. The notifications page renders every item, then posts the non-sticky ones back as
 * seen, and a click on an item routes to a native tab or the embedded web panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MideTro;

/// <summary>Onglet "Aide / Tickets" 🎧 : ouvrir des tickets avec le staff et suivre la conversation.</summary>
public sealed class TicketsPage : UserControl {
    /// <summary>
    /// Left-column ticket cards; rebuilt from scratch on every Load.
    /// </summary>
    private readonly StackPanel _list = new() { Margin = new Thickness(10) };
    /// <summary>
    /// Right pane. It holds the placeholder, a ticket conversation or the creation form, and each
    /// view replaces the whole content.
    /// </summary>
    private readonly ContentControl _right = new();
    /// <summary>
    /// Last successful list response. ShowNew reads its categories and csrf token, so the creation
    /// form relies on an earlier successful Load. A failed Load leaves the previous value in place.
    /// </summary>
    private JsonNode? _data;

    public TicketsPage() {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        DockPanel left = new() { Background = Ui.Res("Bg2") };
        Button newBtn = Ui.Btn("＋ Nouveau ticket", ShowNew, "Btn", new Thickness(10, 10, 10, 0));
        DockPanel.SetDock(newBtn, Dock.Top);
        left.Children.Add(newBtn);
        left.Children.Add(Ui.Scroll(_list));
        Grid.SetColumn(_right, 1);
        grid.Children.Add(left);
        grid.Children.Add(_right);
        Content = grid;
        _right.Content = MainWindow.Center(Ui.Text("Choisis un ticket", 16, "Muted"));
        // WPF raises Loaded each time the control enters the visual tree, so the list is refetched
        // whenever the tab is shown again. The task is discarded because Load handles its own API
        // errors.
        Loaded += (_, _) => { _ = Load(); };
    }

    private async Task Load() {
        try {
            _data = await Site.Api("/api/v1/tickets.php");
        } catch (Exception e) {
            // On failure the list shows only the error text, and _data is not reassigned.
            _list.Children.Clear();
            _list.Children.Add(Ui.Text(Ui.Err(e), 14, "Muted"));
            return;
        }
        _list.Children.Clear();
        List<JsonNode> tickets = _data.Items("tickets");
        if (tickets.Count == 0) {
            _list.Children.Add(Ui.Text("Aucun ticket pour l'instant.", 14, "Muted"));
        }
        foreach (JsonNode t in tickets) {
            // updated_at is read as Unix seconds and shown in local time as day/month hour:minute,
            // without a year.
            string when = DateTimeOffset.FromUnixTimeSeconds(t.L("updated_at")).ToLocalTime().ToString("dd/MM HH:mm");
            Border card = Ui.Card(Ui.Stack(
                Ui.Text($"#{t.I("id")} {t.S("emoji")} {t.S("subject")}", 14, bold: true),
                Ui.Text($"{t.S("status_label")} · {when}", 12.5, "Muted")), new Thickness(0, 0, 0, 8));
            // Copied into a local so that each card's click handler keeps its own ticket id.
            int id = t.I("id");
            _list.Children.Add(Ui.Hover(card, () => { _ = Open(id); }));
        }
    }

    /// <summary>
    /// Replaces the right pane only after the fetch succeeds, or shows the error there. It renders
    /// the header, one bubble per message, then either the reply form or a closed note.
    /// </summary>
    private async Task Open(int id) {
        JsonNode data;
        try {
            data = await Site.Api("/api/v1/tickets.php?id=" + id);
        } catch (Exception e) {
            _right.Content = MainWindow.Center(Ui.Text(Ui.Err(e), 16));
            return;
        }
        StackPanel panel = new() { Margin = new Thickness(18) };
        JsonNode tk = data["ticket"];
        panel.Children.Add(Ui.Text($"#{tk.I("id")} {tk.S("emoji")} {tk.S("subject")}", 20, bold: true));
        panel.Children.Add(Ui.Text(tk.S("status_label"), 13, "Muted", margin: new Thickness(0, 2, 0, 10)));
        foreach (JsonNode m in data.Items("msgs")) {
            // The staff flag picks both the author label and the cyan border below.
            bool staff = m.B("staff");
            string when = DateTimeOffset.FromUnixTimeSeconds(m.L("ts")).ToLocalTime().ToString("dd/MM HH:mm");
            StackPanel inner = Ui.Stack(Ui.Text((staff ? "🎧 Support" : "👤 Toi") + " · " + when, 12, "Muted"),
                Ui.Text(m.S("body"), 14));
            WrapPanel photos = new() { Margin = new Thickness(0, 6, 0, 0) };
            foreach (JsonNode ph in m.Items("photos")) {
                // Downloads are started without awaiting. Each one adds its image when it
                // finishes, so thumbnails appear in completion order rather than list order.
                _ = AddPhoto(photos, ph.ToString());
            }
            inner.Children.Add(photos);
            Border bubble = Ui.Card(inner, new Thickness(0, 0, 0, 8));
            if (staff) {
                bubble.BorderBrush = Ui.Res("Cyan");
            }
            panel.Children.Add(bubble);
        }
        // The server decides whether a reply is allowed. Tickets that cannot be answered show the
        // resolved note only when their status is "closed"; otherwise they show nothing.
        if (data.B("can_reply")) {
            TextBox input = new() { VerticalContentAlignment = VerticalAlignment.Top, AcceptsReturn = true,
                MinHeight = 90, TextWrapping = TextWrapping.Wrap, MaxLength = 1500 };
            TextBlock error = Ui.Text("", 12.5, "Red", margin: new Thickness(0, 4, 0, 4));
            PhotoPicker picker = new(error);
            Button send = Ui.Btn("Répondre", async () => {
                try {
                    // The csrf token comes from this ticket's own response, not from the list data
                    // in _data.
                    await Site.Upload("/api/v1/tickets.php", picker.Files,
                        ("a", "reply"), ("id", id.ToString()), ("body", input.Text),
                        ("csrf", data.S("csrf")));
                    // Reopening redraws the conversation including the new message. Load then
                    // refreshes the status and time on the list cards.
                    await Open(id);
                    await Load();
                } catch (Exception e) {
                    error.Text = Ui.Err(e);
                }
            });
            send.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(input);
            panel.Children.Add(picker);
            panel.Children.Add(error);
            panel.Children.Add(send);
        } else if (tk.S("status") == "closed") {
            panel.Children.Add(Ui.Text("✅ Résolu.", 14, "Muted"));
        }
        _right.Content = Ui.Scroll(panel);
    }

    /// <summary>
    /// Builds the creation form from the categories in the last list response and puts it in the
    /// right pane.
    /// </summary>
    private void ShowNew() {
        ComboBox cats = new() { Margin = new Thickness(0, 0, 0, 10), MinWidth = 260,
            HorizontalAlignment = HorizontalAlignment.Left };
        foreach (JsonNode c in _data.Items("cats")) {
            cats.Items.Add(new ComboBoxItem { Content = c.S("emoji") + " " + c.S("label"), Tag = c.S("key") });
        }
        // Preselects the first category so that a key is sent without any user choice.
        if (cats.Items.Count > 0) {
            cats.SelectedIndex = 0;
        }
        TextBox subject = new() { MaxLength = 100, Margin = new Thickness(0, 4, 0, 10) };
        TextBox text = new() { VerticalContentAlignment = VerticalAlignment.Top, AcceptsReturn = true,
            MinHeight = 140, TextWrapping = TextWrapping.Wrap, MaxLength = 1500, Margin = new Thickness(0, 4, 0, 10) };
        TextBox target = new() { MaxLength = 100, Margin = new Thickness(0, 4, 0, 10) };
        TextBlock error = Ui.Text("", 12.5, "Red");
        PhotoPicker picker = new(error);
        Button send = Ui.Btn("Envoyer au support", async () => {
            try {
                // With no selected item, for example an empty category list, the key falls back to
                // "autre".
                string cat = (cats.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "autre";
                JsonNode res = await Site.Upload("/api/v1/tickets.php", picker.Files,
                    ("a", "create"), ("cat", cat), ("subject", subject.Text),
                    ("body", text.Text), ("target", target.Text),
                    ("csrf", _data.S("csrf")));
                await Load();
                // A positive id in the response opens the new ticket directly; any other value
                // shows a plain confirmation.
                if (res.I("id") > 0) {
                    await Open(res.I("id"));
                } else {
                    _right.Content = MainWindow.Center(Ui.Text("✅ Ticket envoyé au support.", 16));
                }
            } catch (Exception e) {
                error.Text = Ui.Err(e);
            }
        });
        send.HorizontalAlignment = HorizontalAlignment.Left;
        Border panel = new() { Padding = new Thickness(18) };
        panel.Child = Ui.Stack(
            Ui.Text("Nouveau ticket", 20, bold: true, margin: new Thickness(0, 0, 0, 10)),
            cats,
            Ui.Text("Sujet", 13, "Muted"),
            subject,
            Ui.Text("Ton message", 13, "Muted"),
            text,
            Ui.Text("Pseudo concerné (si tu signales un membre)", 13, "Muted"),
            target,
            picker,
            error,
            send);
        _right.Content = Ui.Scroll(panel);
    }

    /// <summary>
    /// Fetches one attachment by id and adds either a 110×110 thumbnail or a text placeholder to
    /// the given panel.
    /// </summary>
    private static async Task AddPhoto(WrapPanel into, string id) {
        try {
            (int code, byte[] bytes, _) = await Site.Raw(Site.Abs("/ticket_file.php?id=" + id));
            // A non-200 status is turned into an exception so that it reaches the same placeholder
            // path as a decoding failure.
            if (code != 200) {
                throw new InvalidOperationException("http " + code);
            }
            System.Windows.Media.Imaging.BitmapImage bmp = new();
            bmp.BeginInit();
            bmp.StreamSource = new MemoryStream(bytes);
            // OnLoad decodes the whole image at EndInit, so bad data fails inside this try and the
            // bitmap no longer needs the stream.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();
            Image img = new() { Source = bmp, Width = 110, Height = 110,
                Stretch = System.Windows.Media.Stretch.UniformToFill, Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand };
            // A click opens a non-modal window owned by the main window, showing the same bitmap
            // scaled uniformly.
            img.MouseLeftButtonUp += (_, _) => {
                Window win = new() { Title = "Photo du ticket", Width = 900, Height = 680,
                    Background = Ui.Res("Bg"), Owner = MainWindow.Current };
                win.Content = new Image { Source = bmp, Stretch = System.Windows.Media.Stretch.Uniform };
                win.Show();
            };
            into.Children.Add(img);
        } catch (Exception e) {
            Ui.Log("photo ticket: " + e.Message);
            into.Children.Add(Ui.Text("📷 Photo non affichable ici", 12.5, "Muted"));
        }
    }
}

/// <summary>Sélecteur de photos : bouton + aperçu des noms, max 4 × 5 Mo.</summary>
public sealed class PhotoPicker : StackPanel {
    private const int Max = 4;
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes per file.
    /// </summary>
    private const long MaxBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Full paths of the last accepted selection. Each accepted pick replaces the list instead of
    /// appending to it.
    /// </summary>
    public List<string> Files { get; } = new();
    private readonly TextBlock _names = Ui.Text("", 12.5, "Soft", margin: new Thickness(0, 4, 0, 0));

    public PhotoPicker(TextBlock error) {
        Margin = new Thickness(0, 8, 0, 6);
        Button pick = Ui.Btn("📷 Ajouter des photos", () => {
            Microsoft.Win32.OpenFileDialog dlg = new() { Title = "Choisis tes photos", Multiselect = true,
                Filter = "Images|*.jpg;*.jpeg;*.png;*.webp;*.gif" };
            if (dlg.ShowDialog() != true) {
                return;
            }
            // Only the first Max files are kept; picking 6 keeps the first 4 and sets the warning
            // line below.
            List<string> picked = dlg.FileNames.Take(Max).ToList();
            error.Text = dlg.FileNames.Length > Max ? "4 photos maximum : seules les 4 premières sont gardées." : "";
            // If any kept file is over the limit, the whole pick is rejected and Files and the
            // names line keep their previous values. Files beyond the first four are not
            // size-checked.
            if (picked.Any(f => new FileInfo(f).Length > MaxBytes)) {
                error.Text = "Photo trop lourde (5 Mo maximum par image).";
                return;
            }
            Files.Clear();
            Files.AddRange(picked);
            // Shows only the file names, joined with " · ".
            _names.Text = string.Join(" · ", Files.Select(Path.GetFileName));
        }, "BtnGhost");
        pick.HorizontalAlignment = HorizontalAlignment.Left;
        Children.Add(pick);
        Children.Add(_names);
    }
}

/// <summary>Onglet "Notifications" 🔔 : mêmes notifs que le panel web /sys/.</summary>
public sealed class NotifsPage : UserControl {
    /// <summary>
    /// Rebuilt on every Load; the header line is re-added first.
    /// </summary>
    private readonly StackPanel _body;

    public NotifsPage() {
        _body = new() { Margin = new Thickness(20) };
        Content = Ui.Scroll(_body);
        Loaded += (_, _) => { _ = Load(); };
    }

    private async Task Load() {
        // Clearing before adding the header keeps repeated Loaded events from stacking duplicate
        // lists.
        _body.Children.Clear();
        _body.Children.Add(Ui.Text("Notifications", 26, bold: true, margin: new Thickness(0, 0, 0, 12)));
        JsonNode data;
        try {
            data = await Site.Api("/sys/notifs.php?pg=app");
        } catch (Exception e) {
            _body.Children.Add(Ui.Text(Ui.Err(e), 14, "Muted"));
            return;
        }
        // An empty list shows a message. The seen post is then skipped because no keys are
        // collected.
        List<JsonNode> items = data.Items("items");
        if (items.Count == 0) {
            _body.Children.Add(Ui.Text("Rien de neuf pour le moment.", 14, "Muted"));
        }
        foreach (JsonNode n in items) {
            string when = Ui.Ago(n.L("ts"));
            Border card = Ui.Card(Ui.Stack(
                Ui.Text(n.S("icon") + " " + n.S("text"), 14),
                Ui.Text(when, 12, "Muted")), new Thickness(0, 0, 0, 8));
            string href = n.S("href");
            _body.Children.Add(Ui.Hover(card, () => Open(href)));
        }
        // Marque tout comme lu (sauf "sticky") avec le token CSRF renvoyé par le serveur.
        List<(string, string)> seen = items.Where(i => !i.B("sticky")).Select(i => ("k[]", i.S("k"))).ToList();
        // Nothing is posted when every item is sticky or when the response carries no csrf token.
        if (seen.Count > 0 && data.S("csrf") != "") {
            try {
                // Form body order: a=seen, then one k[] pair per key, then csrf. With keys x and y
                // this sends a=seen, k[]=x, k[]=y, csrf=token.
                await Site.Form("/sys/notifs.php", new[] { ("a", "seen") }.Concat(seen).Concat(new[] { ("csrf", data.S("csrf")) }).ToArray());
            } catch {
                // best-effort, n'empêche pas l'affichage.
            }
        }
    }

    /// <summary>
    /// The substring checks run in order, and the first match wins. Messages and friends links both
    /// open the messages tab, and an empty href does nothing.
    /// </summary>
    private static void Open(string href) {
        // /account/messages.php, /account/amis.php, /account/signalements.php, /live.php et /replays.php
        // ont leur propre onglet natif ; le reste s'ouvre dans le panel intégré.
        MainWindow win = MainWindow.Current;
        if (href.Contains("/account/messages.php") || href.Contains("/account/amis.php")) {
            win.Go("messages");
        } else if (href.Contains("/live.php")) {
            win.Go("live");
        } else if (href.Contains("/account/signalements.php")) {
            win.Go("tickets");
        } else if (href.Contains("/replays.php")) {
            win.Go("replays");
        } else if (href != "") {
            // Any other non-empty link opens in the embedded panel with the given title.
            win.Web(href, "MideTro.live", false);
        }
    }
}
