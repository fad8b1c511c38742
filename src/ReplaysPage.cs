/*
 * Lists replays filtered by program and month. Load builds a query from the current filters and
 * fetches the list. It then adopts the program and month the server reports, and draws program
 * buttons, month buttons, an optional free quota line and one card per item. Each filter button
 * changes _prog or _month and calls Load again, so the two fields are the page's only state
 * between reloads.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace MideTro;

/// <summary>Replays with program and month filters, like the site.</summary>
public sealed class ReplaysPage : UserControl
{
    readonly StackPanel _body;
    string _prog, _month;

    public ReplaysPage()
    {
        _body = new StackPanel { Margin = new(20) };
        _prog = ""; _month = "";
        Content = Ui.Scroll(_body);
        Loaded += async (_, _) => await Load();
    }

    async Task Load()
    {
        _body.Children.Clear();
        _body.Children.Add(Ui.Text("Replays", 26, "", true, new(0, 0, 0, 10)));
        // Skeleton pendant le chargement, retiré dès la fin - le
        // `finally` évite les strips fantômes en cas d'erreur réseau.
        var skeleton = Ui.Skeleton(5);
        _body.Children.Add(skeleton);
        JsonNode json;
        try
        {
            var q = new List<string>();
            // Only non-empty filters go into the query; with neither, the path ends in a bare "?".
            if (_prog != "") q.Add("p=" + Uri.EscapeDataString(_prog));
            if (_month != "") q.Add("mois=" + Uri.EscapeDataString(_month));
            json = await Site.Api("/api/v1/replays.php?" + string.Join('&', q), null, "https://streamsite.example/replays.php");
        }
        catch
        {
            _body.Children.Add(Ui.Text("Impossible de charger les replays. Vérifie ta connexion.", 14, "Muted"));
            _body.Children.Add(Ui.Btn("Réessayer", async () => await Load()));
            return;
        }
        finally { _body.Children.Remove(skeleton); }

        // The server's chosen program and month overwrite the local filters, so an empty filter
        // takes the server's default and its button is highlighted.
        _prog = json["program"]!.S("key");
        _month = json["month"]!.S("ym");

        // Programs
        var prows = new WrapPanel { Margin = new(0, 0, 0, 8) };
        foreach (var p in json.Items("programs"))
        {
            var key = p.S("key");
            // Picking a program clears the month so the server picks one valid for that program.
            prows.Children.Add(Ui.Btn($"{p.S("emoji")} {p.S("title")}", () => { _prog = key; _month = ""; _ = Load(); },
                key == _prog ? "Btn" : "BtnGhost", new(0, 0, 8, 6)));
        }
        _body.Children.Add(prows);

        // Months
        var months = json.Items("months");
        // The month row is shown only when there is more than one month to choose from.
        if (months.Count > 1)
        {
            var mrows = new WrapPanel { Margin = new(0, 0, 0, 8) };
            foreach (var m in months)
            {
                var ym = m.S("ym");
                mrows.Children.Add(Ui.Btn(m.S("label"), () => { _month = ym; _ = Load(); },
                    ym == _month ? "Btn" : "BtnGhost", new(0, 0, 6, 6)));
            }
            _body.Children.Add(mrows);
        }

        // The quota node is optional; without it no quota line is shown.
        var quota = json["quota"];
        if (quota != null)
        {
            _body.Children.Add(Ui.Text($"🎟️ Replays gratuits restants aujourd'hui : {quota.I("remaining")} sur {quota.I("limit")}", 13, "Gold", false, new(0, 0, 0, 10)));
        }

        var items = json.Items("items");
        if (items.Count == 0)
            _body.Children.Add(Ui.Text("Aucun replay pour ce mois.", 14, "Muted"));

        foreach (var it in items)
            _body.Children.Add(Row(it));
    }

    static string Dur(int s)
    {
        if (s == 0) return "";
        // Whole minutes are rounded first, so 3590 s gives "1 h 00". Example: 5430 s is 90.5 min,
        // which rounds to 90, so "1 h 30".
        int all = (int)Math.Round(s / 60.0);
        int h = all / 60;
        int m = all % 60;
        return h > 0 ? $"{h} h {m:00}" : $"{m} min";
    }

    FrameworkElement Row(JsonNode it)
    {
        // Empty parts are dropped, so a missing date or a zero duration leaves no stray separator.
        var meta = string.Join(" · ", new[] { it.S("kind"), Day(it.S("date")), Dur(it.I("duration")) }.Where(x => x != ""));
        var info = Ui.Stack(
            Ui.Text(it.S("label"), 15, "", true),
            Ui.Text(meta, 12.5, "Muted"));

        // A dead item shows its reason, a not-ready item shows "En préparation", and only a ready,
        // live item can be opened.
        bool ok = it.B("ready") && !it.B("dead");
        if (it.B("dead")) info.Children.Add(Ui.Text(it.S("dead_reason"), 12.5, "Red"));
        else if (!it.B("ready")) info.Children.Add(Ui.Text("En préparation", 12.5, "Gold"));
        else if (it.I("public_in") > 0)
            info.Children.Add(Ui.Text($"Gratuit dans {Math.Max(1, it.I("public_in") / 60)} min, tout de suite en VIP", 12.5, "Gold"));
        // The resume hint appears only for saved positions above 5.
        if (Resume.Get(it.S("vid")) > 5)
            info.Children.Add(Ui.Text("▶ Reprendre", 12.5, "Cyan"));

        var (emoji, color) = Kind(it.S("kind"));
        var glyph = new Border
        {
            Width = 46, Height = 46, CornerRadius = new(12),
            Background = Ui.Hex("#22" + color),
            Margin = new(0, 0, 14, 0),
            Child = Ui.Text(emoji, 20),
        };
        ((TextBlock)glyph.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((TextBlock)glyph.Child).VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(glyph, Dock.Left);

        var dp = new DockPanel();
        dp.Children.Add(glyph);
        dp.Children.Add(info);
        var card = Ui.Card(dp, new(0, 0, 0, 8));
        // Only playable cards get the hover action that opens the player.
        return ok ? Ui.Hover(card, () => MainWindow.Current.Show(new ReplayPlayerPage(it))) : card;
    }

    static (string emoji, string color) Kind(string kind) => kind switch
    {
        "Prime" => ("🌟", "FF39D4"),
        "Quotidienne" => ("📺", "00D8FF"),
        "After" => ("🌙", "FFD700"),
        "LIVE" => ("🔴", "EF4444"),
        "Hebdo" => ("📋", "A855F7"),
        "Bonus" => ("🎁", "22C55E"),
        _ => ("🎬", "7AA2FF")
    };

    /// <summary>
    /// A date that fails to parse is shown as the raw string.
    /// </summary>
    static string Day(string date)
    {
        return DateTime.TryParse(date, out var d) ? d.ToString("ddd d MMM", Ui.Fr) : date;
    }
}
