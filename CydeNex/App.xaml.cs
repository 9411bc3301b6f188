/*
 * Restores the selected site, then opens the main window directly when a saved session exists;
 * otherwise it shows the login dialog first and shuts the process down if login is cancelled or
 * fails.
 */
using System.Windows;
using CydeNex.Views;

namespace CydeNex;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SiteSelection.Init();

        // نشست ذخیره‌شده: مستقیم پنجره اصلی (نشست منقضی را خودش به ورود برمی‌گرداند)
        var saved = TokenStore.Load();
        if (saved is { } s)
        {
            UserSession.Set(s.Token, s.Username, s.DisplayName, SiteSelection.Current);
            new Views.MainWindow().Show();
            return;
        }

        // Explicit shutdown stops the closing modal login dialog from ending the app before the
        // main window exists. Last-window shutdown is restored only after a successful login.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var login = new LoginWindow();
        if (login.ShowDialog() == true && login.LoginSucceeded)
        {
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            new Views.MainWindow().Show();
        }
        else
        {
            Shutdown();
        }
    }
}
