/*
 * Shows the live channel's recordings and lets the user book, recover, watch or remove them. Load
 * fetches the recordings endpoint and rebuilds the whole page. Every button action goes through
 * Post, which sends an action to the same endpoint, writes the reply's message into the shared
 * status line, and then reloads with keepStatus so that message survives the rebuild. Row lays out
 * every entry, and MineRow adds the watch and remove actions for the user's own recordings.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace MideTro;

/// <summary>Recordings of the live channel: booking, recovery and playback.</summary>
public sealed class RecordingsPage : UserControl
{
    readonly StackPanel _body;
    readonly TextBlock _status;

    public RecordingsPage()
    {
        _body = new StackPanel { Margin = new(22) };
        // The status line is created once and re-added after each Clear, so its text can outlive a
        // reload.
        _status = Ui.Text("", 13, "Gold", false, new(0, 0, 0, 8));
        Content = Ui.Scroll(_body);
        Loaded += async (_, _) => await Load();
    }

    /// <summary>
    /// Converts start_ts and end_ts from Unix seconds to local time. Only the start carries the
    /// day, since the end is assumed to fall on the same day, giving for example a French day label
    /// followed by "20:00 - 22:00".
    /// </summary>
    static string When(JsonNode j)
    {
        var s = DateTimeOffset.FromUnixTimeSeconds(j.L("start_ts")).ToLocalTime();
        var e = DateTimeOffset.FromUnixTimeSeconds(j.L("end_ts")).ToLocalTime();
        return $"{s.ToString("ddd d MMM", Ui.Fr)} · {s:HH:mm} - {e:HH:mm}";
    }

    /// <summary>
    /// Any status other than these four is shown as its raw text.
    /// </summary>
    static string Status(string s) => s switch
    {
        "scheduled" => "🕒 Programmé",
        "recording" => "🔴 En cours",
        "processing" => "⏳ En finalisation",
        "ready" => "✅ Prêt",
        _ => s
    };

    async Task Post(object body)
    {
        try
        {
            var r = await Site.Json("/api/v1/recordings.php", body);
            _status.Text = r.S("message");
        }
        catch (Exception ex) { _status.Text = Ui.Err(ex); }
        // The reload runs even after a failure, so the list reflects the server state; true keeps
        // the message just written.
        await Load(true);
    }

    async Task Load(bool keepStatus = false)
    {
        JsonNode v;
        try { v = await Site.Api("/api/v1/recordings.php"); }
        catch (Exception ex)
        {
            // On a failed fetch the page holds only the error, and the status line is not
            // re-added.
            _body.Children.Clear();
            _body.Children.Add(Ui.Text(Ui.Err(ex), 14, "Muted"));
            return;
        }
        if (!keepStatus) _status.Text = "";
        _body.Children.Clear();

        _body.Children.Add(Ui.Text("📼 Enregistrements", 26, "", true));
        _body.Children.Add(Ui.Text("Programme le Live 24/24 et regarde-le plus tard. Prime et Quotidienne sont déjà dans les Replays.", 14, "Soft", false, new(0, 4, 0, 10)));

        // When recordings are disabled, the method stops after the header, so no quota, status
        // line or lists are shown.
        if (!v.B("enabled"))
        {
            _body.Children.Add(Ui.Text("Les enregistrements sont désactivés pour le moment.", 14, "Muted"));
            return;
        }

        var quota = v["quota"]!;
        int remaining = quota.I("remaining");
        _body.Children.Add(Ui.Text($"🎟️ Places restantes : {remaining} sur {quota.I("quota")}", 14, "Gold", true, new(0, 0, 0, 8)));
        _body.Children.Add(_status);

        // The VIP offer appears only when no places remain and the user's vip node is not marked
        // active.
        if (remaining == 0 && !(MainWindow.Current.Me?["user"]?["vip"]).B("active"))
        {
            _body.Children.Add(Ui.Btn("👑 Plus de places avec le VIP", MainWindow.Current.OpenVip, "BtnGold", new(0, 0, 0, 12)));
        }

        Section("Mes enregistrements");
        // Only these four statuses are listed; entries with any other status from the server are
        // hidden.
        var mine = v.Items("mine").Where(j => j.S("status") is "scheduled" or "recording" or "processing" or "ready").ToList();
        if (mine.Count == 0)
            _body.Children.Add(Ui.Text("Rien pour l'instant. Choisis un créneau ci-dessous.", 14, "Muted"));
        foreach (var j in mine)
            _body.Children.Add(MineRow(j));

        var recoverable = v.Items("recoverable");
        if (recoverable.Count > 0)
        {
            Section($"Rattraper ({v["catchup"]!.I("remaining")} restant(s))");
            foreach (var j in recoverable)
            {
                // The id is copied per iteration so each Récupérer button posts its own recording.
                var id = j.S("id");
                _body.Children.Add(Row(j.S("label"), When(j),
                    Ui.Btn("Récupérer", () => Post(new { action = "recover", id }), "BtnGhost")));
            }
        }

        Section("Programmer un créneau");
        // At most 30 slots are shown.
        var slots = v.Items("slots").Take(30).ToList();
        if (slots.Count == 0)
            _body.Children.Add(Ui.Text("Aucun créneau disponible pour le moment.", 14, "Muted"));
        foreach (var s in slots)
        {
            var b = Ui.Btn("Enregistrer", () => Post(new
            {
                action = "book",
                program = s.S("program"),
                start_ts = s.L("start_ts"),
                end_ts = s.L("end_ts"),
                label = s.S("label"),
                scene = s.S("scene")
            }));
            // Booking is disabled unless at least one place remains; the server still decides the
            // outcome in Post.
            b.IsEnabled = remaining > 0;
            _body.Children.Add(Row(s.S("label"), When(s), b));
        }
    }

    void Section(string title) => _body.Children.Add(Ui.Text(title, 17, "", true, new(0, 16, 0, 8)));

    FrameworkElement MineRow(JsonNode j)
    {
        var id = j.S("id");
        var actions = new StackPanel { Orientation = Orientation.Horizontal };

        // Watching requires both a ready status and a non-empty vod_id. The recording flag in the
        // item passed to the player marks it as a recording.
        if (j.S("status") == "ready" && j.S("vod_id") != "")
        {
            var item = new JsonObject { ["vid"] = j.S("vod_id"), ["label"] = j.S("label"), ["recording"] = true };
            actions.Children.Add(Ui.Btn("▶ Regarder", () => MainWindow.Current.Show(new ReplayPlayerPage(item)), "Btn", new(0, 0, 6, 0)));
        }
        actions.Children.Add(Ui.Btn("Retirer", () =>
        {
            // Removal needs a Yes confirmation; the Post task is not awaited, and its result
            // appears in the status line.
            if (MessageBox.Show("Retirer cet enregistrement de ta liste ?", "MideTro.live", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                _ = Post(new { action = "cancel", id });
        }, "BtnGhost"));

        var status = Status(j.S("status"));
        var meta = status + " · " + When(j);
        // The expiry date is appended only for ready recordings with a positive expire_at.
        if (j.L("expire_at") > 0 && j.S("status") == "ready")
            meta += " · jusqu'au " + DateTimeOffset.FromUnixTimeSeconds(j.L("expire_at")).ToLocalTime().ToString("d MMM", Ui.Fr);

        return Row(j.S("label"), meta, actions);
    }

    static FrameworkElement Row(string title, string meta, FrameworkElement action)
    {
        action.VerticalAlignment = VerticalAlignment.Center;
        action.Margin = new(12, 0, 0, 0);
        // The action is docked right and added before the text because a DockPanel's last child
        // fills the remaining space.
        DockPanel.SetDock(action, Dock.Right);
        var dp = new DockPanel();
        dp.Children.Add(action);
        dp.Children.Add(Ui.Stack(
            Ui.Text(title, 14.5, "", true),
            Ui.Text(meta, 12.5, "Muted")));
        return Ui.Card(dp, new(0, 0, 0, 8));
    }
}
