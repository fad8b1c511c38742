/*
 * A chat panel for the site's chat service, built entirely in code. SetRoom picks the room and
 * Switch resets the view, then Boot chains a boot request, a first fetch and a websocket loop.
 * Each fetch carries the highest message id seen, so later fetches ask only for newer rows, and it
 * re-arms its own timer. Socket events and fetch results both land in Add and Remove, which keep
 * the row dictionaries and the visible list in step. A one-second timer counts down the quiz and
 * poll banners, and each async path checks the current channel or a cancellation token so that a
 * tab switch drops stale work.
 */
using System.Net.WebSockets;
using System.Windows.Threading;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MideTro;

/// <summary>Chat of the site: tabs, replies, reactions, games and VIP poll over the site API.</summary>
public sealed class ChatView : UserControl, IDisposable {
    readonly StackPanel _list;
    readonly ScrollViewer _scroll;
    readonly StackPanel _tabs;
    readonly TextBlock _kicker, _title, _online, _status, _replyLabel;
    readonly Border _replyBar;

    readonly TextBox _input;
    readonly DispatcherTimer _poll = new();
    /// <summary>
    /// Message id to its row element, used by Add to skip duplicates and by Remove and the 150-row
    /// trim to find what to drop.
    /// </summary>
    readonly Dictionary<long, FrameworkElement> _rows = new();
    /// <summary>
    /// Message id to the WrapPanel holding that message's reaction chips; only user rows get an
    /// entry, so reaction updates for system rows are ignored.
    /// </summary>
    readonly Dictionary<long, WrapPanel> _reactRows = new();
    /// <summary>
    /// Emoji palette used by the picker and the react submenu; Boot replaces it with the account's
    /// own palette when the server returns a non-empty one.
    /// </summary>
    List<string> _emojis = new() { "😀", "😂", "😍", "🔥", "👏", "😮", "😢", "❤\uFE0F", "👍", "👎" };
    readonly StackPanel _pollBar = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(10, 8, 10, 0) };
    readonly Border _gameBar = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(10, 8, 10, 0), Padding = new Thickness(10, 8, 10, 8),
        CornerRadius = new CornerRadius(12), Background = Ui.Hex("#22FFD23F") };
    readonly TextBlock _gameTimer = Ui.Text("", 12, "Gold", true, new Thickness(8, 0, 0, 0));
    /// <summary>
    /// Text block of the poll currently shown, or null; ShowPoll rebuilds it and Second rewrites it
    /// each second.
    /// </summary>
    TextBlock? _pollTimer;
    /// <summary>
    /// Identity of the game on screen, built from its start stamp, question and prompt, so a fetch
    /// that returns the same game does not rebuild the banner.
    /// </summary>
    string _gameKey = "";
    /// <summary>
    /// _gameLeft and _pollLeft are seconds left, counted down locally; _answered disables the quiz
    /// buttons until a game with a new start stamp arrives.
    /// </summary>
    long _gameStarted; int _gameLeft, _pollLeft; bool _answered;
    readonly DispatcherTimer _second = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Replaced on every channel switch; cancelling the old source ends the previous websocket loop
    /// and its reconnect delay.
    /// </summary>
    CancellationTokenSource _cts = new();
    /// <summary>
    /// Socket of the running loop; Poll reads its state to pick the polling interval, and Switch
    /// and Dispose abort it.
    /// </summary>
    ClientWebSocket? _ws;
    JsonNode? _me;
    string _room = "pub", _roomLabel = "💬 Public", _roomTitle = "Public";
    string _channel = "pub";
    System.Windows.Media.Brush _accent = Ui.Res("Cyan");
    /// <summary>
    /// Highest message id added so far, sent as since_id; 0 after a switch, so the first fetch
    /// returns the channel history.
    /// </summary>
    long _since;
    /// <summary>
    /// Message id that the next Send answers, 0 meaning a plain message.
    /// </summary>
    long _replyTo;
    bool _alive = true;
    /// <summary>
    /// False until the first SetRoom, so that call always switches even when the room equals the
    /// default "pub".
    /// </summary>
    bool _started;
    /// <summary>
    /// Set after the first fetch has added its messages; from then on each new system row triggers
    /// a refresh fetch.
    /// </summary>
    bool _booted;

    public ChatView() {
        _list = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };
        _tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        _kicker = Ui.Text("SALON DE CE DIRECT", 10.5, "Cyan", true);
        _title = Ui.Text("Chat", 19, "", true);
        _online = Ui.Text("", 12, "Soft", false);
        _status = Ui.Text("", 12.5, "Gold", false, new Thickness(12, 4, 12, 0));
        _replyLabel = Ui.Text("", 12.5, "Soft", false);
        _replyBar = new Border { Visibility = Visibility.Collapsed, Padding = new Thickness(12, 5, 12, 0) };

        // Default cap of 200 characters, replaced by the server's "maxlen" when boot returns a
        // positive value.
        _input = new TextBox { MaxLength = 200, Style = (Style)Application.Current.Resources["Field"] };

        var onlineBadge = new Border { Child = _online, Background = Ui.Hex("#44000000"), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 3, 9, 3), VerticalAlignment = VerticalAlignment.Center };
        var titleRow = new DockPanel();
        DockPanel.SetDock(onlineBadge, Dock.Right);
        titleRow.Children.Add(onlineBadge);
        titleRow.Children.Add(_title);

        var header = new Border { Padding = new Thickness(14, 12, 14, 10), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            Child = Ui.Stack(_kicker, titleRow, _tabs) };

        _scroll = Ui.Scroll(_list);
        _replyBar.Child = _replyLabel;

        // Enter is marked handled so the TextBox does not process the key further, and sends
        // instead.
        _input.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; _ = Send(); } };
        _input.Height = 40;
        var send = Ui.Btn("➤", () => _ = Send(), "Btn", new Thickness(8, 0, 0, 0));
        send.Height = 40;
        send.Padding = new Thickness(14, 0, 14, 0);

        var rowMsg = new DockPanel { Margin = new Thickness(12, 8, 12, 12) };
        DockPanel.SetDock(send, Dock.Right);
        rowMsg.Children.Add(send);
        rowMsg.Children.Add(_input);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 6, 12, 0) };
        actions.Children.Add(Ui.Btn("❓ La Voix", () =>
        {
            if (!_input.Text.StartsWith("/voix", StringComparison.OrdinalIgnoreCase))
                _input.Text = "/voix ";
            _input.CaretIndex = _input.Text.Length;
            _input.Focus();
        }, "BtnChipOff", new Thickness(0, 0, 6, 0)));
        actions.Children.Add(Ui.Btn("⚡ Hype", () => _ = SendCommand("/hype"), "BtnChipOff", new Thickness(0, 0, 6, 0)));
        actions.Children.Add(Ui.Btn("😀", ShowEmojis, "BtnChipOff"));

        var bottom = Ui.Stack(_status, _replyBar, actions, rowMsg);

        var inner = new DockPanel { Background = Ui.Hex("#D90B0E22") };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_pollBar, Dock.Top);
        DockPanel.SetDock(_gameBar, Dock.Top);
        // Docked order matters: header, poll and game banners at the top, input area at the
        // bottom, and the scroll viewer added last so it fills the remaining space.
        DockPanel.SetDock(bottom, Dock.Bottom);
        inner.Children.Add(header);
        inner.Children.Add(_pollBar);
        inner.Children.Add(_gameBar);
        inner.Children.Add(bottom);
        inner.Children.Add(_scroll);
        Content = new Border { Child = inner, BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1, 0, 0, 0) };

        // The fetch timer is not started here; each Poll stops it at its start and restarts it
        // with a new interval at its end.
        _poll.Tick += (_, _) => _ = Poll();
        _second.Tick += (_, _) => Second();
        // The one-second tick runs for the whole life of the view and is stopped only by Dispose.
        _second.Start();
    }

    /// <summary>Quiz and poll timer: decremented locally, the server stays authoritative (close, reward).</summary>
    void Second() {
        // Pre-decrement: the banner hides on the tick that reaches zero, e.g. 1 → 0; otherwise the
        // timer shows minutes and seconds, 75 → "1:15".
        if (_gameLeft > 0 && --_gameLeft == 0) {
            _gameBar.Visibility = Visibility.Collapsed;
            _gameStarted = 0;
        } else if (_gameLeft > 0)
            _gameTimer.Text = $"{_gameLeft / 60}:{_gameLeft % 60:00}";
        // While a poll countdown runs, the poll is re-read alone when the remaining seconds are a
        // multiple of 8, e.g. at 16, 8 and 0.
        if (_pollLeft > 0) {
            _pollLeft--;
            if (_pollTimer != null) _pollTimer.Text = $"{_pollLeft / 60}:{_pollLeft % 60:00}";
            if (_pollLeft % 8 == 0) _ = PollState();
        }
    }

    //  Active game banner: quiz question, answers and timer, or the secret-word prompt
    void ShowGame(JsonNode? g) {
        // Null clears the banner and both game counters, which stops the countdown in Second.
        if (g == null) { _gameBar.Visibility = Visibility.Collapsed; _gameLeft = 0; _gameStarted = 0; return; }
        long started = JsonExt.L(g, "started");
        bool quiz = JsonExt.S(g, "type") == "quiz";
        // Example: started 1700, question "Q", empty prompt gives key "1700Q"; the same key with
        // the banner visible only refreshes _gameLeft and leaves the buttons as they are.
        string key = started + JsonExt.S(g, "question") + JsonExt.S(g, "prompt");
        _gameLeft = JsonExt.I(g, "left");
        if (key == _gameKey && _gameBar.Visibility == Visibility.Visible) return;
        _gameKey = key;
        // A new start stamp means a new round, so the answered flag resets and the choice buttons
        // come back enabled.
        if (started != _gameStarted) { _gameStarted = started; _answered = false; }
        var stack = new StackPanel();
        var head = new DockPanel();
        _gameTimer.Text = $"{_gameLeft / 60}:{_gameLeft % 60:00}";
        DockPanel.SetDock(_gameTimer, Dock.Right);
        (_gameTimer.Parent as Panel)?.Children.Remove(_gameTimer);
        head.Children.Add(_gameTimer);
        string title = quiz ? "🎮 " + (JsonExt.S(g, "question") != "" ? JsonExt.S(g, "question") : "Quiz de La Voix")
            : JsonExt.S(g, "prompt") != "" ? JsonExt.S(g, "prompt") : "🤫 Un mot secret est en jeu : trouve-le dans tes messages !";
        head.Children.Add(Ui.Text(title, 13, "", true));
        stack.Children.Add(head);
        // Choice buttons are built only for a multiple-choice quiz whose "choices" is an object;
        // each key is the letter sent back as the answer.
        if (quiz && JsonExt.B(g, "mcq") && g["choices"] is JsonObject choices) {
            var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var (letter, value) in choices) {
                var btn = Ui.Btn(letter + ". " + value, () => _ = Answer(letter, row), "BtnChipOff", new Thickness(0, 0, 6, 6));
                btn.IsEnabled = !_answered;
                row.Children.Add(btn);
            }
            stack.Children.Add(row);
        }
        _gameBar.Child = stack;
        _gameBar.Visibility = Visibility.Visible;
    }

    async Task Answer(string letter, Panel buttons) {
        // All choices are locked at once so only one answer is sent per click.
        foreach (var b in buttons.Children.OfType<Button>()) b.IsEnabled = false;
        try {
            var x = await Call(new { action = "quiz_answer", channel = _channel, answer = letter });
            _answered = true;
            _status.Text = JsonExt.S(x, "info") != "" ? JsonExt.S(x, "info") : JsonExt.B(x, "won") ? "Bonne réponse !" : "Mauvaise réponse…";
            await Poll();
        } catch (ApiError e) when (JsonExt.B(e.Data, "already")) {
            _answered = true;
            _status.Text = Ui.Err(e);
        } catch (Exception e) {
            _status.Text = Ui.Err(e);
            foreach (var b in buttons.Children.OfType<Button>()) b.IsEnabled = true;
        }
    }

    /// <summary>Reads the poll alone between channel fetches; its closing can then come earlier than the 8s poll.</summary>
    async Task PollState() {
        try { ShowPoll((await Call(new { action = "poll_state", channel = _channel }))["cpoll"]); } catch { }
    }

    //  VIP poll: active question, option votes and result bars, re-read every 8s while open
    void ShowPoll(JsonNode? p) {
        _pollBar.Children.Clear();
        _pollTimer = null;
        _pollLeft = 0;
        if (p == null) { _pollBar.Visibility = Visibility.Collapsed; return; }
        // A missing "mine" means no vote yet and becomes -1, which matches no option index.
        int mine = p["mine"] == null ? -1 : JsonExt.I(p, "mine");
        bool closed = JsonExt.B(p, "closed");
        int total = JsonExt.I(p, "total");
        // Percentages appear only once the user has voted or the poll is closed.
        bool shown = mine >= 0 || closed;
        var head = new DockPanel();
        _pollTimer = Ui.Text(closed ? $"Terminé · {total} vote(s)" : "", 12, "Muted");
        DockPanel.SetDock(_pollTimer, Dock.Right);
        head.Children.Add(_pollTimer);
        head.Children.Add(Ui.Text("📊 " + JsonExt.S(p, "q"), 13, "", true));
        _pollBar.Children.Add(head);
        var counts = JsonExt.Items(p, "counts");
        var opts = JsonExt.Items(p, "opts");
        for (int i = 0; i < opts.Count; i++) {
            int index = i;
            // Rounded share of the total; e.g. 3 votes of 7 gives round(42.86) = 43 %. A zero
            // total or a missing count gives 0.
            int percent = total > 0 && i < counts.Count ? (int)Math.Round(double.Parse(counts[i]!.ToString()) * 100.0 / total) : 0;
            var b = Ui.Btn((mine == i ? "✔ " : "") + opts[i] + (shown ? $"  {percent} %" : ""), () => _ = Vote(index), mine == i ? "BtnChip" : "BtnChipOff", new Thickness(0, 5, 0, 0));
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.IsEnabled = !closed;
            _pollBar.Children.Add(b);
        }
        _pollBar.Visibility = Visibility.Visible;
        // A closed poll keeps _pollLeft at 0, so Second stops re-reading it and Poll takes over
        // showing it from each fetch.
        if (closed) return;
        _pollLeft = JsonExt.I(p, "left");
        _pollTimer.Text = $"{_pollLeft / 60}:{_pollLeft % 60:00}";
    }

    async Task Vote(int option) {
        // The vote reply carries the updated poll, which is redrawn at once with the new counts.
        try { ShowPoll((await Call(new { action = "poll_vote", channel = _channel, opt = option })) ["cpoll"]); }
        catch (Exception e) { _status.Text = Ui.Err(e); }
    }

    /// <summary>Sends a chat command such as /hype, without a reply target.</summary>
    async Task SendCommand(string text) {
        try {
            // The command goes through the normal send action; the server's "info" text is shown
            // even when empty, which clears the status line.
            var r = await Call(new { action = "send", channel = _channel, message = text, reply_to = 0 });
            _status.Text = JsonExt.S(r, "info");
            await Poll();
        } catch (Exception e) { _status.Text = Ui.Err(e); }
    }

    /// <summary>Emoji picker over the chat emoji palette.</summary>
    void ShowEmojis() {
        var menu = new ContextMenu();
        var panel = new WrapPanel { MaxWidth = 280 };
        foreach (var emoji in _emojis) {
            panel.Children.Add(Ui.Btn(emoji, () => {
                _input.Text += emoji; _input.CaretIndex = _input.Text.Length; menu.IsOpen = false; _input.Focus();
            }, "BtnIcon"));
        }
        menu.Items.Add(panel);
        // The menu opens at background priority, once the click that built it has been processed.
        Dispatcher.BeginInvoke(() => menu.IsOpen = true, DispatcherPriority.Background);
    }

    /// <summary>Reactions of a message: one chip per emoji with the count, mine highlighted, toggled by clicking.</summary>
    void ShowReacts(long id, JsonObject? reacts) {
        // Rows with no reaction panel (system rows or rows already trimmed) are skipped.
        if (!_reactRows.TryGetValue(id, out var row)) return;
        row.Children.Clear();
        // A null reactions object empties the row; each entry gives an emoji with its count "n"
        // and a "me" flag that picks the highlighted style.
        foreach (var (emoji, v) in reacts ?? new JsonObject()) {
            int n = JsonExt.I(v, "n");
            bool me = JsonExt.B(v, "me");
            row.Children.Add(Ui.Btn(emoji + " " + n, () => _ = React(id, emoji), me ? "BtnChip" : "BtnChipOff", new Thickness(0, 4, 4, 0)));
        }
    }

    async Task React(long id, string emoji) {
        try {
            // The reaction call sends no channel; the following fetch brings the toggled counts
            // back through react_updates.
            await Call(new { action = "react", msg_id = id, emoji });
            await Poll();
        } catch (Exception e) { _status.Text = Ui.Err(e); }
    }

    //  ---------- channel and API ----------

    /// <summary>Opens the chat of the direct: its own channel, its own tabs, its own history.</summary>
    public void SetRoom(string room, string emoji, string title, string accent) {
        // Accent and labels are refreshed on every call, even when the room itself does not
        // change.
        if (room == "") room = "pub";
        _accent = Ui.Hex(accent);
        _kicker.Foreground = _accent;
        _roomTitle = title == "" ? "Public" : title;
        _roomLabel = (emoji + " " + _roomTitle).Trim();
        // Repeated calls for the current room do not reload it; after Dispose the room is recorded
        // but nothing is loaded.
        if (_started && room == _room) return;
        _room = room;
        _started = true;
        if (_alive) Switch(room);
    }

    //  ---------- channel switching, like the site chat tabs ----------

    /// <summary>One call to the site chat endpoint.</summary>
    static Task<JsonNode> Call(object body) => Site.Json("/chat/api.php", body, "https://midetro.live/live.php");

    /// <summary>
    /// Everything tied to the old channel is cleared before the new boot: rows, reaction panels,
    /// banners and the fetch mark.
    /// </summary>
    void Switch(string channel) {
        _channel = channel;
        _since = 0;
        _rows.Clear();
        _reactRows.Clear();
        _list.Children.Clear();
        _status.Text = "";
        ShowGame(null);
        ShowPoll(null);
        _title.Text = channel switch { "vip" => "👑 Salon VIP", "vipplus" => "💎 Salon VIP+", _ => _roomTitle };
        BuildTabs();
        // Cancelling the old token and aborting the old socket ends the previous websocket loop
        // before the new boot starts its own.
        _cts.Cancel();
        _cts = new CancellationTokenSource();
        try { _ws?.Abort(); } catch { }
        _ = Boot();
    }

    async Task Boot() {
        // Taken now: a switch during the awaits below cancels this token, so this boot starts no
        // socket loop.
        var stop = _cts.Token;
        // Boot failures are only logged; the fetch and the websocket loop below still run.
        try {
            var d = await Call(new { action = "boot", channel = _channel });
            if (d["me"] != null) _me = d["me"];
            if (JsonExt.I(d, "maxlen") > 0) _input.MaxLength = JsonExt.I(d, "maxlen");
            //  VIP: the admin-defined emoji palette, reactions included
            if (d["emojis"]?["mine"] is JsonArray custom) {
                // Only string values of 1 to 11 characters are kept, since one emoji may span
                // several UTF-16 units.
                var palette = custom.Select(x => x is JsonValue ? x.ToString() : "").Where(x => x.Length > 0 && x.Length < 12).ToList();
                if (palette.Count > 0) _emojis = palette;
            }
            BuildTabs();
        } catch (Exception e) {
            Ui.Log("chat boot: " + e.Message);
        }
        // The first fetch loads the history; the socket loop starts only after it has finished.
        await Poll();
        _ = Socket(stop);
    }

    void BuildTabs() {
        _tabs.Children.Clear();
        void Tab(string key, string label) {
            // The selected tab takes the chip style and the room accent as background; clicking
            // any tab switches to its key.
            var t = Ui.Btn(label, () => Switch(key), _channel == key ? "BtnChip" : "BtnChipOff", new Thickness(0, 0, 6, 0));
            if (_channel == key) t.Background = _accent;
            _tabs.Children.Add(t);
        }
        Tab(_room, _roomLabel);
        // VIP tabs depend on the flags of the boot's "me" object, so they appear only after
        // BuildTabs runs again in Boot.
        if (JsonExt.B(_me, "is_vip")) Tab("vip", "👑 VIP");
        if (JsonExt.B(_me, "is_vip_plus")) Tab("vipplus", "💎 VIP+");
    }

    async Task Poll() {
        // Stopping the timer first keeps a manual fetch (after sending or voting) from overlapping
        // the next timed one.
        _poll.Stop();
        var channel = _channel;
        try {
            var d = await Call(new { action = "fetch", channel, since_id = _since });
            // The channel is captured before the await; a switch during the request makes this
            // result stale, and it is dropped.
            if (channel != _channel) return;
            //  rows added one by one with a yield every 12: a full history then stays smooth instead of freezing
            int total = 0;
            foreach (var m in JsonExt.Items(d, "messages")) {
                Add(m);
                // Every 12 rows the loop yields at background priority, and after each yield it
                // checks again that the channel has not changed.
                if (++total % 12 == 0) await Dispatcher.Yield(DispatcherPriority.Background);
                if (channel != _channel) return;
            }
            // Set after the first fetch's rows are in, so history system rows do not each schedule
            // another fetch from SystemRow.
            _booted = true;
            foreach (var id in JsonExt.Items(d, "deleted_ids")) Remove(long.Parse(id!.ToString()));
            if (d["react_updates"] is JsonObject ru)
                foreach (var (id, v) in ru) ShowReacts(long.Parse(id), v as JsonObject);
            if (d["online"] != null) _online.Text = "👥 " + JsonExt.I(d, "online");
            ShowGame(d["game"]);
            // Fetch results update the poll only when no local countdown runs, leaving an open
            // poll to the 8-second poll_state reads.
            if (_pollLeft == 0) ShowPoll(d["cpoll"]);
        } catch (ApiError e) when (e.Code == "vip_only" || e.Code == "vipplus_only") {
            _status.Text = e.Code == "vip_only" ? "Salon réservé aux VIP." : "Salon réservé aux VIP+.";
        } catch { }
        if (!_alive) return;
        //  fallback only: if the messages websocket dies, the 8 second polling stays as before
        _poll.Interval = TimeSpan.FromSeconds(_ws?.State == WebSocketState.Open ? 60 : 8 + Random.Shared.NextDouble() * 2.5);
        _poll.Start();
    }

    /// <summary>Live messages over websocket, reconnecting 15 seconds after a drop.</summary>
    async Task Socket(CancellationToken stop) {
        // Each pass asks for a fresh token, connects, reads until the socket closes, then waits 15
        // seconds before reconnecting.
        while (!stop.IsCancellationRequested) {
            try {
                var t = await Call(new { action = "wstoken", channel = _channel });
                // An empty token or URL ends the loop for good; only the timed fetches keep the
                // chat updated.
                if (JsonExt.S(t, "token") == "" || JsonExt.S(t, "url") == "") break;
                using var ws = new ClientWebSocket();
                ws.Options.SetRequestHeader("Origin", "https://midetro.live");
                ws.Options.SetRequestHeader("User-Agent", Site.UserAgent);
                _ws = ws;
                // The token is URL-escaped; the channel is put into the query as it is.
                await ws.ConnectAsync(new Uri($"{JsonExt.S(t, "url")}?token={Uri.EscapeDataString(JsonExt.S(t, "token"))}&ch={_channel}"), stop);
                var buf = new byte[32768];
                var text = new StringBuilder();
                while (ws.State == WebSocketState.Open) {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), stop);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    // Frames are appended until EndOfMessage, so a message split over several
                    // frames is handled as one event.
                    text.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                    if (r.EndOfMessage) { Event(text.ToString()); text.Clear(); }
                }
            } catch (OperationCanceledException) { break; }
            catch (Exception e) {
                Ui.Log("chat ws: " + e.Message);
            }
            // The wait uses the stop token, so a switch or Dispose during it leaves the loop at
            // once.
            try { await Task.Delay(15000, stop); } catch { break; }
        }
    }

    /// <summary>One server event: new message, deletion or presence update.</summary>
    void Event(string raw) {
        JsonNode? ev;
        // Events that are not valid JSON are ignored.
        try { ev = JsonNode.Parse(raw); } catch { return; }
        switch (JsonExt.S(ev, "ev")) {
        case "msg" when (ev?["msg"]) is JsonNode m:
            Add(m);
            break;
        case "del":
            Remove(JsonExt.L(ev, "id"));
            break;
        case "n":
            // Presence counts are per channel: VIP channels read their own key, "pub" reads "pub",
            // and any other room shows no live count.
            string counter = _channel is "vip" or "vipplus" ? _channel : _channel == "pub" ? "pub" : "";
            if (counter != "" && ev?[counter] != null) _online.Text = "👥 " + JsonExt.I(ev, counter);
            break;
        }
    }

    void Remove(long id) {
        // Unknown or already trimmed ids are ignored.
        if (!_rows.Remove(id, out var row)) return;
        _reactRows.Remove(id);
        _list.Children.Remove(row);
    }

    //  ---------- rows ----------

    static string Color(JsonNode m) => JsonExt.S(m, "role") switch {
        "admin" or "superadmin" => "#FF5A6E",
        "mod" => "#38E3A2",
        "anim" => "#B98BFF",
        "vip" => "#FFD23F",
        "vipplus" => "#7FDCFF",
        _ => JsonExt.S(m, "donor") != "" ? "#FF8FD0" : "#E9EBF7"
    };

    /// <summary>
    /// Short role label shown next to the name; other roles, donors included, get no badge.
    /// </summary>
    static string Badge(JsonNode m) => JsonExt.S(m, "role") switch {
        "admin" or "superadmin" => "ADMIN",
        "mod" => "MODO",
        "anim" => "ANIM",
        "vip" => "VIP",
        "vipplus" => "VIP+",
        _ => ""
    };

    /// <summary>Image message: "[img:https://...]" or a direct link to a picture.</summary>
    static string ImageOf(string text) {
        // First form: the whole message is "[img:...]" with an http or https link and no spaces or
        // closing bracket inside.
        var m = System.Text.RegularExpressions.Regex.Match(text, @"^\[img:(https?://[^\]\s]+)\]$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (m.Success) return m.Groups[1].Value;
        // Second form: the trimmed text is a single link ending in gif, webp, png, jpg or jpeg,
        // optionally followed by a query; anything else returns "".
        return System.Text.RegularExpressions.Regex.IsMatch(text.Trim(), @"^https?://\S+\.(gif|webp|png|jpe?g)(\?\S*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? text.Trim() : "";
    }

    FrameworkElement SystemRow(JsonNode m) {
        string text = JsonExt.S(m, "message");
        var body = Ui.Text(text.Replace("**", ""), 13, "Soft");
        var dot = new Border { Width = 3, CornerRadius = new CornerRadius(2), Background = _accent, Margin = new Thickness(0, 0, 9, 0) };
        DockPanel.SetDock(dot, Dock.Left);
        var row = new DockPanel();
        row.Children.Add(dot);
        row.Children.Add(body);
        // Codes are "VIP-" with six uppercase hex digits; the join button appears only when the
        // text also mentions the VIP contest.
        var code = System.Text.RegularExpressions.Regex.Match(text, @"VIP-[0-9A-F]{6}");
        FrameworkElement content = row;
        if (code.Success && text.Contains("Concours VIP")) {
            //  VIP draw announce: one click participation, instead of copying the code by hand
            var take = Ui.Btn("🎁 Participer en 1 clic", () => _ = EnterDraw(code.Value), "BtnGold", new Thickness(12, 8, 0, 0));
            take.HorizontalAlignment = HorizontalAlignment.Left;
            content = Ui.Stack(row, take);
        }
        var card = new Border {
            Child = content,
            Background = Ui.Hex("#0DFFFFFF"), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 7, 10, 7), Margin = new Thickness(0, 3, 0, 3)
        };
        // After the first fetch, each new system row schedules a fetch, which also reads the game
        // and poll state again.
        if (_booted) Dispatcher.BeginInvoke(() => _ = Poll(), DispatcherPriority.Background);
        //  links in system messages (announcements) open in the external browser
        var link = System.Text.RegularExpressions.Regex.Match(text, @"https?://[^\s<>""']+|(?<![\w.])midetro\.live/\S+|(?<=\s)/[a-z]+/[a-z_]+\.php");
        // The first match wins: a full http(s) link, a bare site link not preceded by a word
        // character or dot, or a site path after a space.
        if (link.Success) {
            string target = link.Value.StartsWith("http") ? link.Value
                : link.Value.StartsWith('/') ? Site.Abs(link.Value) : "https://" + link.Value;
            card.Cursor = Cursors.Hand;
            // Trailing sentence punctuation is cut when clicked, e.g. a link ending with "!" or
            // ")" loses it.
            card.MouseLeftButtonUp += (_, _) => Ui.OpenBrowser(target.TrimEnd('.', ',', ')', '!', '?'));
        }
        return card;
    }

    async Task EnterDraw(string code) {
        try {
            // Sends the code found in the system message, as if the user had typed it.
            var d = await Call(new { action = "vipcode", channel = _channel, code });
            _status.Text = JsonExt.S(d, "info") != "" ? JsonExt.S(d, "info") : "🎁 Tu participes !";
        } catch (Exception e) { _status.Text = Ui.Err(e); }
    }

    FrameworkElement UserRow(JsonNode m) {
        string text = JsonExt.S(m, "message");

        var name = Ui.Text(JsonExt.S(m, "pseudo"), 13, "", true);
        name.Foreground = Ui.Hex(Color(m));
        name.TextWrapping = TextWrapping.Wrap;
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(name);
        var badge = Badge(m);
        if (badge.Length > 0) head.Children.Add(new Border {
            Background = Ui.Hex("#22FFFFFF"), CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 0, 5, 0),
            Margin = new Thickness(6, 1, 0, 1), Child = Ui.Text(badge, 9.5, "", true)
        });
        head.Children.Add(Ui.Text(JsonExt.S(m, "time"), 11, "Muted", false, new Thickness(7, 2, 0, 0)));

        var body = new StackPanel();
        // A positive reply_to adds a line above the name with the quoted author and excerpt from
        // the message data.
        if (JsonExt.L(m, "reply_to") > 0)
            body.Children.Add(Ui.Text("↪ " + JsonExt.S(m, "reply_pseudo") + " : " + JsonExt.S(m, "reply_excerpt"), 11.5, "Muted"));
        body.Children.Add(head);
        string image = ImageOf(text);
        // Image messages show the picture, capped at 220 by 150; an image link that is not a valid
        // absolute URI falls back to plain text.
        if (image != "" && Uri.TryCreate(image, UriKind.Absolute, out var iu)) {
            body.Children.Add(new Image {
                Source = new System.Windows.Media.Imaging.BitmapImage(iu), MaxWidth = 220, MaxHeight = 150,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0)
            });
        } else body.Children.Add(Ui.Text(text, 14, "", false, new Thickness(0, 1, 0, 0)));
        var reacts = new WrapPanel();
        // The reaction panel is registered before Add calls ShowReacts, which fills it.
        _reactRows[JsonExt.L(m, "id")] = reacts;
        body.Children.Add(reacts);

        var avatar = Ui.Avatar(JsonExt.S(m, "avatar"), JsonExt.S(m, "pseudo"), 32);
        DockPanel.SetDock(avatar, Dock.Left);
        var row = new DockPanel();
        row.Children.Add(avatar);
        row.Children.Add(body);

        // Own messages are found by comparing display names with the boot's "me" name and get a
        // lighter background.
        bool mine = JsonExt.S(m, "pseudo") == JsonExt.S(_me, "pseudo");
        return new Border {
            Child = row, CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 2, 0, 2),
            Background = Ui.Hex(mine ? "#223CE0FF" : "#0AFFFFFF"),
            ContextMenu = Menu(m)
        };
    }

    void Add(JsonNode m) {
        long id = JsonExt.L(m, "id");
        // Messages can come from both the socket and a fetch; the id check keeps each one shown
        // once.
        if (_rows.ContainsKey(id)) return;
        // Only raises the mark, so an older message arriving late does not move since_id back.
        if (id > _since) _since = id;
        FrameworkElement row = JsonExt.S(m, "type") == "system" ? SystemRow(m) : UserRow(m);
        // The list follows new rows only when the view was already within 90 pixels of the bottom
        // before this row.
        bool atBottom = _scroll.ScrollableHeight - _scroll.VerticalOffset < 90;
        _rows[id] = row;
        _list.Children.Add(row);
        ShowReacts(id, m["reactions"] as JsonObject);
        // At most 150 rows are kept; the oldest are removed and their ids found by scanning for
        // the removed element.
        while (_list.Children.Count > 150) {
            var first = (FrameworkElement)_list.Children[0];
            _list.Children.RemoveAt(0);
            foreach (var k in _rows.Where(k => k.Value == first).Select(k => k.Key).ToList()) { _rows.Remove(k); _reactRows.Remove(k); }
        }
        // Scrolling waits until layout has taken the new row in, through background priority.
        if (atBottom) _ = Dispatcher.BeginInvoke(_scroll.ScrollToEnd, DispatcherPriority.Background);
    }

    /// <summary>Context menu on a message: react, reply, report.</summary>
    ContextMenu Menu(JsonNode m) {
        var menu = new ContextMenu();
        var reply = new MenuItem { Header = "↪ Répondre" };
        reply.Click += (_, _) => {
            _replyTo = JsonExt.L(m, "id");
            _replyLabel.Text = "↪ Réponse à " + JsonExt.S(m, "pseudo");
            _replyBar.Visibility = Visibility.Visible;
            _input.Focus();
        };
        var react = new MenuItem { Header = "😀 Réagir" };
        // The react submenu takes at most the first 12 emojis of the palette as it was when the
        // row was built.
        foreach (var emoji in _emojis.Take(12)) {
            var item = new MenuItem { Header = emoji };
            item.Click += (_, _) => _ = React(JsonExt.L(m, "id"), emoji);
            react.Items.Add(item);
        }
        var report = new MenuItem { Header = "⚠\uFE0F Signaler" };
        report.Click += async (_, _) => {
            try {
                // The report carries a fixed reason text; the message id comes from the row's
                // data.
                await Call(new { action = "report", channel = _channel, msg_id = JsonExt.L(m, "id"), reason = "Signalé depuis l'appli Windows" });
                _status.Text = "Merci, le message a été signalé à la modération.";
            } catch (Exception e) { _status.Text = Ui.Err(e); }
        };
        menu.Items.Add(react);
        menu.Items.Add(reply);
        menu.Items.Add(report);
        return menu;
    }

    //  ---------- sending ----------

    async Task Send() {
        string text = _input.Text.Trim();
        if (text == "" || !_input.IsEnabled) return;
        // The box is disabled while sending so neither Enter nor the send button can send the same
        // text twice. On failure the text and reply target are kept for a retry.
        _input.IsEnabled = false;
        try {
            // The reply target set from a message's menu goes with the text; 0 means no reply.
            await Call(new { action = "send", channel = _channel, message = text, reply_to = _replyTo });
            _input.Text = "";
            _replyTo = 0;
            _replyBar.Visibility = Visibility.Collapsed;
            _status.Text = "";
            await Poll();
        } catch (Exception e) {
            _status.Text = "Message non envoyé : " + Ui.Err(e);
        }
        _input.IsEnabled = true;
        _input.Focus();
    }

    /// <summary>Chat closed: polling, timers and websocket stopped.</summary>
    public void Dispose() {
        // Clearing _alive stops Poll from re-arming its timer and SetRoom from switching;
        // cancelling the token ends the socket loop.
        _alive = false;
        _poll.Stop();
        _second.Stop();
        _cts.Cancel();
        try { _ws?.Abort(); } catch { }
    }
}
