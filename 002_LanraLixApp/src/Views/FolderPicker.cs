using System.Windows;

namespace LanraLix.App.Views;

/// <summary>选择文件夹（WPF 自带的 OpenFolderDialog）。</summary>
public static class FolderPicker
{
    /// <summary>返回选中的目录；取消时返回 null。</summary>
    public static string? PickFolder(Window? owner, string title, string? initialPath)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title };
        if (!string.IsNullOrWhiteSpace(initialPath) && Directory.Exists(initialPath))
        {
            dialog.InitialDirectory = initialPath;
        }

        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }
}
