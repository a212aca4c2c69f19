/*
 * Two bindable view models. A filter chip runs a caller-supplied callback whenever its checked
 * state really changes, and turns its IsVisible flag into a WPF Visibility. A server address row
 * reads its label, host and port from a ServerAddress, and formats the endpoint and label text for
 * display. Derived visibility properties are computed getters, so whoever changes the flag they
 * depend on must raise their change notifications.
 */
using System;
using LanraLix.App.Infrastructure;
using LanraLix.Core.Models;
using WpfVisibility = System.Windows.Visibility;

namespace LanraLix.App.ViewModels;

/// <summary>单个筛选胶囊（复选框）。</summary>
public sealed class FilterChipViewModel : ObservableObject
{
    private bool _isChecked;

    /// <summary>
    /// onChanged is called straight from the IsChecked setter with no null check, so a null action
    /// would throw on the first real change.
    /// </summary>
    public FilterChipViewModel(string label, Action onChanged)
    {
        Label = label;
        OnChanged = onChanged;
    }

    public string Label { get; }
    private Action OnChanged { get; }

    public bool IsChecked
    {
        get => _isChecked;
        // The callback runs only when SetProperty reports a change, so setting the same value
        // again does not trigger it.
        set { if (SetProperty(ref _isChecked, value)) OnChanged(); }
    }

    private bool _isVisible = true;

    /// <summary>胶囊本身是否显示（没有可选数据的项目不渲染，不留空位）。</summary>
    public bool IsVisible
    {
        get => _isVisible;
        // Visibility is a computed getter, so its notification must be raised here by hand, or
        // bound chips would keep their old layout.
        set { if (_isVisible != value) { _isVisible = value; OnPropertyChanged(nameof(IsVisible));
                                          OnPropertyChanged(nameof(Visibility)); } }
    }

    /// <summary>
    /// Collapsed rather than Hidden, so a chip that is not shown takes up no space.
    /// </summary>
    public WpfVisibility Visibility => IsVisible ? WpfVisibility.Visible : WpfVisibility.Collapsed;
}

/// <summary>服务器的一条备用入口（详情页地址列表里的一行）。</summary>
public sealed class ServerAddressItem : ObservableObject
{
    private bool _isPreferred;
    private string _statusText = "未检测";

    /// <summary>
    /// Label, Host and Port are read from address only here. Reassigning the ServerAddress later
    /// does not update this item.
    /// </summary>
    public ServerAddressItem(string serverId, ServerAddress address, bool isPrimary, bool isPreferred)
    {
        ServerId = serverId;
        Label = address.Label;
        Host = address.Host;
        Port = address.Port;
        IsPrimary = isPrimary;
        _isPreferred = isPreferred;
    }

    /// <summary>所属服务器 id（换入口时用它更新本地损坏索引）。</summary>
    public string ServerId { get; }
    public string Label { get; }
    public string Host { get; }
    public int Port { get; }
    public bool IsPrimary { get; }

    /// <summary>地址:端口（端口是默认值时只显示域名）。</summary>
    public string EndPoint => Port == 25565 ? Host : $"{Host}:{Port}";

    /// <summary>入口名（主入口会加「主线路」以示区分）。</summary>
    public string LabelText => IsPrimary ? $"{Label}（主线路）" : Label;

    /// <summary>这条入口"打游戏"探测的结果文字。</summary>
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    /// <summary>这条入口是不是用户自选的首选入口（启动游戏连它）。</summary>
    public bool IsPreferred
    {
        get => _isPreferred;
        // Both opposite visibilities are notified together so the marker and the button always
        // swap in step.
        set { if (SetProperty(ref _isPreferred, value)) { OnPropertyChanged(nameof(PreferredVisibility));
                                                          OnPropertyChanged(nameof(NotPreferredVisibility)); } }
    }

    /// <summary>「首选入口」标记的显隐（跟随切换实时刷新）。</summary>
    public WpfVisibility PreferredVisibility => IsPreferred ? WpfVisibility.Visible : WpfVisibility.Collapsed;

    /// <summary>「设为首选入口」按钮的显隐——反相（同上，跟随切换刷新）。</summary>
    public WpfVisibility NotPreferredVisibility => IsPreferred ? WpfVisibility.Collapsed : WpfVisibility.Visible;
}
