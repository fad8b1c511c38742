/*
 * Builds the account screen once, in the constructor, from the "user" node of the main window's Me
 * data. It shows an avatar header with a status line, a VIP offer for free accounts, a column of
 * buttons that open account web pages, switch sections or refresh, and a version footer. Logout
 * asks for confirmation, calls the server, clears cookies and refreshes the main window.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MideTro;

/// <summary>Compte : statut, VIP, abonnements, amis, tickets, appareils, sécurité.</summary>
public sealed class AccountPage : UserControl
{
    public AccountPage()
    {
        var m = MainWindow.Current;
        var me = m.Me?["user"];
        var vip = me?["vip"];
        var body = new StackPanel { Margin = new Thickness(24), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        var av = Ui.Avatar(me.S("avatar"), me.S("pseudo"), 72);
        DockPanel.SetDock(av, Dock.Left);
        head.Children.Add(av);
        // Status line example: an active, non-permanent VIP with until above 0 gives "👑 VIP ·
        // label jusqu'au" plus the short date in Ui.Fr. A permanent VIP, or an until of 0, drops
        // the date, and vip_plus swaps in the diamond badge.
        string sub = !vip.B("active") ? "Compte gratuit"
            : ((me.B("vip_plus") ? "💎 VIP+" : "👑 VIP") + " · " + vip.S("label")
               + (!vip.B("permanent") && vip.L("until") > 0
                   ? " jusqu'au " + DateTimeOffset.FromUnixTimeSeconds(vip.L("until")).ToLocalTime().ToString("d", Ui.Fr)
                   : ""));
        head.Children.Add(Ui.Stack(
            Ui.Text(me.S("pseudo"), 24, bold: true),
            Ui.Text(sub + (me.B("staff") ? " · 🛡 Staff" : ""), 14, "Soft")));
        body.Children.Add(head);
        if (!vip.B("active"))
            body.Children.Add(Ui.Btn("👑 Devenir VIP : zéro pub, HD", m.OpenVip, "BtnGold", new Thickness(0, 0, 0, 12)));
        // Local helper so every row shares one margin and a left-aligned label, appended to body
        // in call order.
        void Row(string label, Action click, string style = "BtnGhost")
        {
            var b = Ui.Btn(label, click, style, new Thickness(0, 0, 0, 6));
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            body.Children.Add(b);
        }
        Row("🎟️ Mes abonnements et formules", () => m.Web("/account/subscription.php", "Mon abonnement"));
        Row("👥 Mes amis et messages", () => m.Go("messages"));
        Row("🎫 Mes tickets", () => m.Go("tickets"));
        Row("👤 Tout mon espace membre", () => m.Web("/account/", "Mon espace"));
        Row("📱 Mes appareils", () => m.Web("/account/devices.php", "Mes appareils"));
        Row("🔐 Sécurité", () => m.Web("/account/security.php", "Sécurité"));
        Row("🔄 Actualiser mon statut", () => m.Refresh());
        // Logout's task is discarded so the click handler returns at once.
        Row("🚪 Se déconnecter", () => _ = Logout(), "BtnGhost");
        body.Children.Add(Ui.Text("MideTro.live pour Windows · version " + Site.Version, 12, "Muted",
            margin: new Thickness(0, 12, 0, 0)));
        Content = Ui.Scroll(body);
    }

    public static async Task Logout()
    {
        if (MessageBox.Show("Se déconnecter ?", "MideTro.live", MessageBoxButton.YesNo)
            != MessageBoxResult.Yes) return;
        try { await Site.Api("/logout.php"); } catch { /* on déconnecte quand même localement */ }
        // Cookies are cleared whether or not the server call succeeded, and only then does the
        // main window refresh run.
        Site.ClearCookies();
        await MainWindow.Current.Refresh();
    }
}
