/*
 * A WPF messaging screen: MessagesPage polls the conversation list every 30 seconds and shows it
 * in a left column, above a compose box and a friends button. The right pane holds either a
 * ThreadView or a FriendsView, swapped through Pane so the previous thread's timer is stopped.
 * ThreadView polls every 5 seconds for messages newer than the highest id it has seen and appends
 * them as bubbles. It can send, block and report, and adopts a conversation id returned by the
 * first send. FriendsView lists friends and incoming requests, and reloads after each action; its
 * write button calls back into MessagesPage.StartWith.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MideTro;

/// <summary>Mes conversations : liste, fil et envoi. Rafraîchi régulièrement.</summary>
public sealed class MessagesPage : UserControl, IDisposable
{
    /// <summary>
    /// Conversation rows, rebuilt from scratch on every successful or failed Load.
    /// </summary>
    readonly StackPanel _convs = new() { Margin = new Thickness(10) };
    readonly ContentControl _right = new();
    /// <summary>
    /// Started only once the control is loaded, and stopped in Dispose.
    /// </summary>
    readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(30) };
    readonly TextBox _to = new() { ToolTip = "Pseudo du membre à qui écrire" };
    /// <summary>
    /// Thread currently shown on the right, kept so its timer can be stopped when the pane changes;
    /// null while the pane shows anything else.
    /// </summary>
    ThreadView? _thread;

    public MessagesPage()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var compose = new DockPanel { Margin = new Thickness(10, 10, 10, 0) };
        // A leading @ is stripped, so "@alice" and "alice" behave the same; StartWith ignores an
        // empty result.
        var write = Ui.Btn("✉️", () => StartWith(_to.Text.Trim().TrimStart('@')), "Btn", new Thickness(6, 0, 0, 0));
        DockPanel.SetDock(write, Dock.Right);
        compose.Children.Add(write);
        compose.Children.Add(_to);
        // FriendsView receives StartWith as its callback, so writing from the friends list opens a
        // thread exactly as the compose box does.
        var friendsBtn = Ui.Btn("👥 Mes amis", () => Pane(new FriendsView(StartWith)), "BtnGhost", new Thickness(10, 8, 10, 0));
        var left = new DockPanel { Background = Ui.Res("Bg2") };
        // Both top-docked children stack in insertion order, and the last child, the scroll area,
        // fills the remaining height.
        DockPanel.SetDock(compose, Dock.Top);
        DockPanel.SetDock(friendsBtn, Dock.Top);
        left.Children.Add(compose);
        left.Children.Add(friendsBtn);
        left.Children.Add(Ui.Scroll(_convs));
        Grid.SetColumn(_right, 1);
        grid.Children.Add(left);
        grid.Children.Add(_right);
        Content = grid;

        _right.Content = MainWindow.Center(Ui.Text("Choisis une conversation", 16, "Muted"));
        _refresh.Tick += (_, _) => _ = Load();
        // The first load waits for Loaded rather than running in the constructor; the timer starts
        // at the same moment.
        Loaded += (_, _) => { _ = Load(); _refresh.Start(); };
    }

    /// <summary>
    /// Disposes the old thread before replacing it; the as cast yields null for a FriendsView, so
    /// _thread only ever references a ThreadView.
    /// </summary>
    void Pane(FrameworkElement? view)
    {
        _thread?.Dispose();
        _thread = view as ThreadView;
        _right.Content = view;
    }

    async Task Load()
    {
        JsonNode? data;
        // On failure the list is replaced by the error text and the next tick tries again.
        try { data = await Site.Api("/sys/dm.php?a=list"); }
        catch (Exception ex) { _convs.Children.Clear(); _convs.Children.Add(Ui.Text(Ui.Err(ex), 14, "Muted")); return; }
        // Cleared only after the await, so the old rows stay visible until a response arrives.
        _convs.Children.Clear();

        var list = JsonExt.Items(data, "convs");
        if (list.Count == 0) _convs.Children.Add(Ui.Text("Pas encore de conversation.", 14, "Muted"));
        foreach (var c in list)
        {
            var other = c["with"];
            var unread = JsonExt.I(c, "unread");
            // The preview gets "Toi : " in front when the last message is flagged as mine.
            var last = (JsonExt.B(c, "mine") ? "Toi : " : "") + JsonExt.S(c, "last");
            var txt = Ui.Stack(
                Ui.Text(JsonExt.S(other, "name") + (unread > 0 ? $"  ({unread})" : ""), 14, bold: true),
                Ui.Text(last, 12.5, "Muted"));
            // The last TextBlock is the preview line passed second to Ui.Stack; it is kept to one
            // line with an ellipsis.
            txt.Children.OfType<TextBlock>().Last().TextTrimming = TextTrimming.CharacterEllipsis;
            txt.Children.OfType<TextBlock>().Last().TextWrapping = TextWrapping.NoWrap;

            // A transparent background makes the whole row hit-testable, so clicks between the
            // avatar and the text still register.
            var row = new DockPanel
            {
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 4, 0, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            var av = Ui.Avatar(JsonExt.S(other, "avatar"), JsonExt.S(other, "name"), 36);
            DockPanel.SetDock(av, Dock.Left);
            row.Children.Add(av);
            row.Children.Add(txt);
            // Copied into locals so each row's click handler captures its own conversation id and
            // name.
            var id = JsonExt.I(c, "id");
            var name = JsonExt.S(other, "name");
            row.MouseLeftButtonUp += (_, _) => Pane(new ThreadView(id, name));
            _convs.Children.Add(row);
        }
    }

    async Task StartWith(string pseudo)
    {
        if (pseudo == "") return;
        try
        {
            var who = await Site.Api("/sys/dm.php?a=who&p=" + Uri.EscapeDataString(pseudo));
            // Refused only when the server denies writing and no conversation exists; an existing
            // conversation opens even when writing is denied.
            if (!JsonExt.B(who, "can") && JsonExt.I(who, "conv") == 0)
            {
                MessageBox.Show(JsonExt.S(who, "why") is { Length: > 0 } why ? why : "Tu ne peux pas lui écrire pour le moment.", pseudo);
                return;
            }
            _to.Text = "";
            // The conv id may be 0 here; the thread then loads nothing until its first send
            // creates the conversation by name.
            Pane(new ThreadView(JsonExt.I(who, "conv"), pseudo));
        }
        catch (Exception ex) { MessageBox.Show(Ui.Err(ex), pseudo); }
    }

    public void Dispose()
    {
        _refresh.Stop();
        _thread?.Dispose();
    }
}

/// <summary>Un fil de conversation. Se met à jour tout seul, comme Messenger.</summary>
public sealed class ThreadView : UserControl, IDisposable
{
    readonly StackPanel _list = new() { Margin = new Thickness(14) };
    readonly ScrollViewer _scroll;
    readonly TextBox _input = new() { AcceptsReturn = false };
    readonly TextBlock _status = Ui.Text("", 12.5, "Gold", false, new Thickness(12, 0, 12, 4));
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Ids already rendered, so overlapping poll results or the reload after Send never duplicate a
    /// bubble.
    /// </summary>
    readonly HashSet<long> _seen = new();

    int _conv;
    /// <summary>
    /// Highest message id received, sent as since so the server returns only newer messages;
    /// starting at 0 fetches the whole thread on the first load.
    /// </summary>
    long _since;
    readonly string _name;

    public ThreadView(int conv, string name)
    {
        _conv = conv;
        _name = name;
        _scroll = Ui.Scroll(_list);

        var bar = new DockPanel { Margin = new Thickness(14, 12, 14, 8) };
        var report = Ui.Btn("⚠️ Signaler", () => Act("report", ("reason", "Signalé depuis l'appli Windows")), "BtnGhost");
        var block = Ui.Btn("🚫 Bloquer", () => Act("block"), "BtnGhost", new Thickness(0, 0, 6, 0));
        DockPanel.SetDock(report, Dock.Right);
        DockPanel.SetDock(block, Dock.Right);
        bar.Children.Add(report);
        bar.Children.Add(block);
        bar.Children.Add(Ui.Text(name, 18, bold: true));

        var send = Ui.Btn("➤", () => Send(), "Btn", new Thickness(8, 0, 0, 0));
        DockPanel.SetDock(send, Dock.Right);
        var foot = new DockPanel { Margin = new Thickness(12) };
        foot.Children.Add(send);
        foot.Children.Add(_input);
        _input.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; _ = Send(); } };

        var bottom = Ui.Stack(_status, foot);
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(bottom);
        root.Children.Add(_scroll);
        Content = root;

        _timer.Tick += (_, _) => _ = Load();
        Loaded += (_, _) => { _ = Load(); _timer.Start(); };
    }

    async Task Load()
    {
        // A conv id of 0 means the conversation does not exist yet, so there is nothing to poll.
        if (_conv == 0) return;
        try
        {
            var data = await Site.Api($"/sys/dm.php?a=thread&c={_conv}&since={_since}");
            foreach (var m in JsonExt.Items(data, "msgs"))
            {
                var id = JsonExt.L(m, "id");
                // Raised before the duplicate check, so _since keeps advancing even when every
                // message is already shown.
                if (id > _since) _since = id;
                if (!_seen.Add(id)) continue;
                var mine = JsonExt.B(m, "mine");
                var body = Ui.Text(JsonExt.B(m, "deleted") ? "Message supprimé" : JsonExt.S(m, "body"), 14);
                var when = Ui.Text(JsonExt.S(m, "when"), 11, "Muted");
                // My bubbles get a 90-unit left margin and sit on the right; the other person's
                // get it on the right and sit on the left.
                var bubble = Ui.Card(Ui.Stack(body, when), new Thickness(mine ? 90 : 0, 3, mine ? 0 : 90, 3));
                bubble.Padding = new Thickness(11, 7, 11, 7);
                bubble.HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                _list.Children.Add(bubble);
                _scroll.ScrollToEnd();
            }
        }
        catch { /* on retentera tout seul */ }
    }

    async Task Send()
    {
        var text = _input.Text.Trim();
        if (text == "") return;
        // Disabling the input stops Enter from starting a second send while the first is in
        // flight.
        _input.IsEnabled = false;
        try
        {
            // With a known conversation the message goes to c; otherwise it is addressed by name
            // through to.
            JsonNode data = _conv > 0
                ? await Social.Post("/sys/dm.php", ("a", "send"), ("c", _conv.ToString()), ("body", text), ("kind", "text"))
                : await Social.Post("/sys/dm.php", ("a", "send"), ("to", _name), ("body", text), ("kind", "text"));
            _input.Text = "";
            _status.Text = "";
            // Adopting the returned id lets later polls, block and report target the newly created
            // conversation.
            if (JsonExt.I(data, "conv") > 0) _conv = JsonExt.I(data, "conv");
            // Reloads at once instead of waiting up to 5 seconds for the next tick.
            await Load();
        }
        catch (Exception ex) { _status.Text = "Message non envoyé : " + Ui.Err(ex); }
        // Reached after both success and failure, so the input is always usable again.
        _input.IsEnabled = true;
        _input.Focus();
    }

    async Task Act(string action, params (string, string)[] extra)
    {
        // Block and report need a conversation id; with none the button does nothing.
        if (_conv == 0) return;
        if (MessageBox.Show($"Confirmer pour {_name} ?", action == "block" ? "Bloquer" : "Signaler",
            MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            // Base pairs come first, then the extras; reporting conversation 42 posts a=report,
            // c=42, reason=….
            var data = await Social.Post("/sys/dm.php", new[] { ("a", action), ("c", _conv.ToString()) }.Concat(extra).ToArray());
            _status.Text = JsonExt.S(data, "msg") is { Length: > 0 } m ? m : "C'est fait.";
        }
        catch (Exception ex) { _status.Text = Ui.Err(ex); }
    }

    /// <summary>
    /// Stops only the polling timer; the owner calls this when the thread leaves the pane.
    /// </summary>
    public void Dispose() => _timer.Stop();
}

/// <summary>Liste d'amis : amis, demandes reçues, ajouter par pseudo.</summary>
public sealed class FriendsView : UserControl
{
    readonly StackPanel _body = new() { Margin = new Thickness(18) };
    readonly Func<string, Task> _write;
    readonly TextBox _add = new() { MinWidth = 240 };

    public FriendsView(Func<string, Task> write)
    {
        _write = write;
        Content = Ui.Scroll(_body);
        // Loads again each time Loaded fires, for example after the view is shown again.
        Loaded += (_, _) => _ = Load();
    }

    async Task Act(string action, params (string, string)[] extra)
    {
        try
        {
            // The action name goes first as a, followed by its extra pairs, such as uid for accept
            // and decline.
            var data = await Social.Post("/sys/friends.php", new[] { ("a", action) }.Concat(extra).ToArray());
            if (JsonExt.S(data, "msg") is { Length: > 0 } m) MessageBox.Show(m, "Amis");
        }
        catch (Exception ex) { MessageBox.Show(Ui.Err(ex), "Amis"); }
        // Reloads after success or failure, so the lists always reflect the server's latest
        // answer.
        await Load();
    }

    async Task Load()
    {
        JsonNode? data;
        try { data = await Site.Api("/sys/friends.php"); }
        catch (Exception ex) { _body.Children.Clear(); _body.Children.Add(Ui.Text(Ui.Err(ex), 14, "Muted")); return; }
        _body.Children.Clear();
        // A count of 12 and a limit of 50 give "Amis (12/50)".
        _body.Children.Add(Ui.Text($"Amis ({JsonExt.I(data, "count")}/{JsonExt.I(data, "limit")})", 22, bold: true, margin: new Thickness(0, 0, 0, 10)));
        _body.Children.Add(Ui.Row(_add, Ui.Btn("＋ Ajouter", () =>
        {
            // The box is cleared before the request is made, and an empty pseudo sends nothing.
            var p = _add.Text.Trim().TrimStart('@');
            _add.Text = "";
            if (p != "") _ = Act("add", ("to", p));
        }, "Btn", new Thickness(8, 0, 0, 0))));

        var inReq = JsonExt.Items(data, "in");
        // The heading appears only when at least one request is pending.
        if (inReq.Count > 0) _body.Children.Add(Ui.Text("Demandes reçues", 15, bold: true, margin: new Thickness(0, 14, 0, 6)));
        foreach (var r in inReq)
        {
            // Captured per row, so each accept or decline button sends its own requester's uid.
            var id = JsonExt.S(r, "id");
            _body.Children.Add(Ui.Row(
                Ui.Avatar(JsonExt.S(r, "avatar"), JsonExt.S(r, "name"), 36),
                Ui.Text(JsonExt.S(r, "name"), 14, bold: true, margin: new Thickness(0, 7, 10, 0)),
                Ui.Btn("Accepter", () => _ = Act("accept", ("uid", id)), "Btn"),
                Ui.Btn("✕", () => _ = Act("decline", ("uid", id)), "BtnGhost", new Thickness(6, 0, 0, 0))));
        }

        _body.Children.Add(Ui.Text("Mes amis", 15, bold: true, margin: new Thickness(0, 14, 0, 6)));
        var friends = JsonExt.Items(data, "friends");
        if (friends.Count == 0) _body.Children.Add(Ui.Text("Pas encore d'amis. Ajoute-en par leur pseudo.", 14, "Muted"));
        foreach (var f in friends)
        {
            var name = JsonExt.S(f, "name");
            _body.Children.Add(Ui.Row(
                Ui.Avatar(JsonExt.S(f, "avatar"), name, 36),
                Ui.Text((JsonExt.B(f, "online") ? "🟢 " : "") + name, 14, bold: true, margin: new Thickness(0, 7, 10, 0)),
                Ui.Btn("✉️ Écrire", () => _write(name), "BtnGhost")));
        }
    }
}
