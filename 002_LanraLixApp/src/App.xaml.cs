using System.Windows;
using LanraLix.App.Services;
using LanraLix.App.Views;

namespace LanraLix.App;

/// <summary>启动：应用保存的主题，打开主窗口。</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ThemeManager.Apply(AppSession.Current.Settings.ThemeMode);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
