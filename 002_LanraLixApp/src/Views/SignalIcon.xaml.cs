/*
 * Draws a three-bar signal indicator from a string level. Apply maps the level to a lit-bar count
 * and a single brush, Paint fills each bar, and an overlay cross appears for the two offline
 * states. Apply runs once from the constructor and again on every Level change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;

namespace LanraLix.App.Views;

/// <summary>
/// 复刻 mcsl2025 的 SignalIcon.tsx：只用颜色表示网络状况，没有感叹号这种样子。
/// 三根强度递增的柱子按信号等级点亮并着色；离线或没有地址时柱子全灰并盖一个删除线。
/// </summary>
public partial class SignalIcon : UserControl
{
    private static readonly Brush GoodBrush = new SolidColorBrush(Color.FromRgb(52, 211, 153));
    private static readonly Brush FairBrush = new SolidColorBrush(Color.FromRgb(251, 191, 36));
    private static readonly Brush PoorBrush = new SolidColorBrush(Color.FromRgb(251, 146, 60));
    private static readonly Brush IdleBrush = new SolidColorBrush(Color.FromRgb(0x9C, 0xAA, 0xC4));

    public SignalIcon()
    {
        InitializeComponent();
        // Runs here so the default "unknown" level paints three dim bars before any binding sets
        // Level.
        Apply();
    }

    public string Level
    {
        get => (string)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(nameof(Level), typeof(string), typeof(SignalIcon),
            new PropertyMetadata("unknown", OnLevelChanged));

    private static void OnLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((SignalIcon)d).Apply();

    private void Apply()
    {
        var level = Level ?? "unknown";
        // Example: "fair" gives 2, so Bar1 and Bar2 take FairBrush and Bar3 stays idle. Any
        // unlisted string, "offline" included, lights no bars.
        var bars = level switch
        {
            "good" => 3,
            "fair" => 2,
            "poor" => 1,
            _ => 0
        };
        var color = level switch
        {
            "good" => GoodBrush,
            "fair" => FairBrush,
            "poor" => PoorBrush,
            _ => IdleBrush
        };
        Paint(Bar1, bars >= 1, color);
        Paint(Bar2, bars >= 2, color);
        Paint(Bar3, bars >= 3, color);
        // "offline" and "no-address" both fall into the zero-bar case above, so the cross is drawn
        // over three dim grey bars.
        OfflineCross.Visibility = level is "offline" or "no-address"
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static void Paint(Rectangle bar, bool on, Brush brush)
    {
        bar.Fill = on ? brush : IdleBrush;
        // Unlit bars get the idle grey at 28% opacity whatever brush was passed in.
        bar.Opacity = on ? 1.0 : 0.28;
    }
}
