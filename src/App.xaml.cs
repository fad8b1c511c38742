/*
 * Allows one running instance, loads site state before showing the main window, and saves it on
 * exit.
 */
using System;
using System.Threading;
using System.Windows;

namespace MideTro;

public partial class App : Application
{
    Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _single = new Mutex(true, "live.midetro.windows", out bool mine);
        if (!mine) { Shutdown(); return; }

        Site.Load();
        // Unhandled UI exceptions are logged and marked handled, so the app keeps running.
        DispatcherUnhandledException += (_, a) => { Ui.Log(a.Exception.ToString()); a.Handled = true; };

        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Site.Save();
        Updater.Apply(false);
        base.OnExit(e);
    }
}
