/*
 * Shows a site page in an embedded WebView2 window that uses its own profile folder. Before
 * navigating to Site.Base plus the given path, it loads the app's stored cookies and two fixed
 * cookies. Cookies are copied back into the app's store when the window closes, or earlier when
 * closeOnAccount is set and the page reaches the account or home paths. _taken makes sure this
 * copy-back runs once per close.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MideTro;

/// <summary>
/// Fenêtre web intégrée (WebView2) qui partage les cookies de l'appli.
/// </summary>
public sealed class WebWindow : Window
{
    private readonly WebView2 _web = new();
    private readonly string _path;
    private readonly bool _closeOnAccount;
    /// <summary>
    /// Set once the cookies have been copied back, so that the Closing handler lets the next close
    /// go through.
    /// </summary>
    private bool _taken;

    public WebWindow(string path, string title, bool closeOnAccount)
    {
        _path = path;
        _closeOnAccount = closeOnAccount;
        Title = title;
        Width = 980;
        Height = 760;
        Background = Ui.Res("Bg");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = _web;
        Loaded += async (_, _) => await Start();
        // Cookies are also copied back when the window is closed by hand: the first close waits
        // for them, then closes again.
        Closing += async (_, e) =>
        {
            // On the first close the close is cancelled while cookies are copied, then Close is
            // posted again; that second pass finds _taken set and proceeds.
            if (_taken) return;
            _taken = true;
            e.Cancel = true;
            await TakeCookies();
            _ = Dispatcher.BeginInvoke(new Action(Close));
        };
    }

    private async Task Start()
    {
        try
        {
            // The browser profile is kept in a "web" folder under the app's data directory.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Site.DataDir, "web"));
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception error)
        {
            // Runtime absent : on le dit plutôt que d'afficher une page blanche.
            Ui.Log("webview: " + error.Message);
            MessageBox.Show(this, "Il manque le composant Microsoft Edge WebView2. Installe-le depuis le site de Microsoft, puis relance l'appli.",
                "MideTro.live");
            // Closing still runs after this, and TakeCookies returns at once because no core
            // exists.
            Close();
            return;
        }

        var core = _web.CoreWebView2;
        core.Settings.UserAgent = Site.UserAgent;
        var jar = core.CookieManager;

        // WebView2 veut des cookies posés avant la navigation.
        foreach (var cookie in Site.Cookies())
        {
            // Each stored cookie keeps its secure and http-only flags.
            var native = jar.CreateCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path);
            native.IsSecure = cookie.Secure;
            native.IsHttpOnly = cookie.HttpOnly;
            jar.AddOrUpdateCookie(native);
        }
        jar.AddOrUpdateCookie(jar.CreateCookie("ss_consent", "essential", new Uri(Site.Base).Host, "/"));
        jar.AddOrUpdateCookie(jar.CreateCookie("ss_app", "1", new Uri(Site.Base).Host, "/"));

        // Pop-up windows are cancelled and opened in the external browser instead.
        core.NewWindowRequested += (_, e) => { e.Handled = true; Ui.OpenBrowser(e.Uri); };

        core.SourceChanged += async (_, _) =>
        {
            // Arrivée sur le compte ou l'accueil : on récupère les cookies et on ferme.
            if (!_closeOnAccount || !Uri.TryCreate(core.Source, UriKind.Absolute, out var uri)) return;
            if (uri.AbsolutePath.StartsWith("/account", StringComparison.Ordinal)
                || uri.AbsolutePath is "/" or "/index.php")
            {
                await TakeCookies();
                // _taken is set before Close so that the Closing handler does not copy the cookies
                // a second time.
                _taken = true;
                Close();
            }
        };

        core.Navigate(Site.Base + _path);
    }

    private async Task TakeCookies()
    {
        var core = _web.CoreWebView2;
        if (core == null) return;
        try
        {
            // Only cookies that apply to Site.Base are read; each one is stored, then the store is
            // saved once.
            foreach (var cookie in await core.CookieManager.GetCookiesAsync(Site.Base))
                Site.SetCookie(new Site.StoredCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path,
                    cookie.IsSecure, cookie.IsHttpOnly, cookie.Expires));
            Site.Save();
        }
        catch (Exception error) { Ui.Log("cookies: " + error.Message); }
    }
}
