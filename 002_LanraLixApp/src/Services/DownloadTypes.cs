/*
 * Observable models for a download manager view. A DownloadTask owns an ordered list of
 * DownloadStep items, along with a cancellation source, a completion source and the work delegate.
 * Each step raises its own change notifications. The task's percentage, status text, current file
 * and stage are derived from its steps, so they refresh only when NotifyProgress is called.
 * CategoryProgress is a summary row for one category, and its state changes only through its
 * internal Update, UpdateFile and UpdateStage methods.
 */
using System.Collections.ObjectModel;
using LanraLix.App.Infrastructure;
using LanraLix.Core.Launcher;

namespace LanraLix.App.Services;

/// <summary>一个下载任务里的一项工作。下载中文件的进度与当前文件名在这里驱动界面刷新。</summary>
public sealed class DownloadStep(DownloadCategory category, string title) : ObservableObject
{
    private double _percentage;
    private DownloadStatus _status;
    private string? _currentFile;
    private string? _fileProgressText;
    private bool _isIndeterminate;
    private string? _stageText;

    public DownloadCategory Category { get; } = category;

    public string Title { get; } = title;

    public double Percentage
    {
        get => _percentage;
        set
        {
            if (SetProperty(ref _percentage, value))
            {
                // StatusText shows the percentage while downloading, so it is refreshed with it.
                // Dependent notifications are raised only when SetProperty reports a change.
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>当前正在下载的文件名，供下载管理器显示。</summary>
    public string? CurrentFile
    {
        get => _currentFile;
        set
        {
            if (SetProperty(ref _currentFile, value))
            {
                // CurrentFileText combines the file name and its progress, so both setters raise
                // it.
                OnPropertyChanged(nameof(CurrentFileText));
            }
        }
    }

    /// <summary>当前文件的下载进度，如"1.2MB/15.3MB"。</summary>
    public string? FileProgressText
    {
        get => _fileProgressText;
        set
        {
            if (SetProperty(ref _fileProgressText, value))
            {
                // For example, file "a.jar" with progress "1.2MB/15.3MB" gives
                // 当前文件：a.jar（1.2MB/15.3MB）. Without progress text only the name part is shown, and
                // without a file the result is an empty string.
                OnPropertyChanged(nameof(CurrentFileText));
            }
        }
    }

    /// <summary>是否为不确定进度条（无法精确计算进度时使用）。</summary>
    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        set => SetProperty(ref _isIndeterminate, value);
    }

    /// <summary>当前文件的完整进度文本，供外部绑定。</summary>
    public string? CurrentFileText =>
        CurrentFile is { } file
            ? $"当前文件：{file}" + (string.IsNullOrEmpty(FileProgressText) ? "" : $"（{FileProgressText}）")
            : string.Empty;

    /// <summary>当前阶段一句话说明。</summary>
    public string? StageText
    {
        get => _stageText;
        set => SetProperty(ref _stageText, value);
    }

    public DownloadStatus Status
    {
        get => _status;
        set
        {
            if (SetProperty(ref _status, value))
            {
                // IsDone and StatusText both read Status, so both are raised here.
                OnPropertyChanged(nameof(IsDone));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>这一项是否已经完成。</summary>
    public bool IsDone => Status == DownloadStatus.已完成;

    /// <summary>
    /// Any status not listed, such as queued, shows as waiting.
    /// </summary>
    public string StatusText => Status switch
    {
        DownloadStatus.已完成 => "✓ 完成",
        DownloadStatus.失败 => "失败",
        DownloadStatus.已取消 => "已取消",
        DownloadStatus.下载中 => $"{Percentage:0}%",
        _ => "等待中"
    };
}

/// <summary>下载管理器里一个类别（游戏本体 / 模组 / 加载器 / 光影）的总览行。</summary>
public sealed class CategoryProgress : ObservableObject
{
    private double _percentage;
    private int _total;
    private int _done;
    private string? _currentFileText;
    private bool _isIndeterminate;
    private string? _stageText;
    private bool _hasActive;

    public CategoryProgress(DownloadCategory category)
    {
        Category = category;
    }

    public DownloadCategory Category { get; }

    /// <summary>
    /// Any category other than the three named ones, including mods, maps to the mod label.
    /// </summary>
    public string Name => Category switch
    {
        DownloadCategory.游戏本体 => "游戏本体",
        DownloadCategory.模组加载器 => "模组加载器",
        DownloadCategory.光影 => "光影",
        _ => "模组"
    };

    public double Percentage
    {
        get => _percentage;
        private set
        {
            if (SetProperty(ref _percentage, value))
            {
                // DetailText shows the percentage while a step is active.
                OnPropertyChanged(nameof(DetailText));
            }
        }
    }

    public int Total
    {
        get => _total;
        private set
        {
            if (SetProperty(ref _total, value))
            {
                // IsVisible, IsDone and DetailText all read Total.
                OnPropertyChanged(nameof(IsVisible));
                OnPropertyChanged(nameof(IsDone));
                OnPropertyChanged(nameof(DetailText));
            }
        }
    }

    public int Done
    {
        get => _done;
        private set
        {
            if (SetProperty(ref _done, value))
            {
                OnPropertyChanged(nameof(IsDone));
                OnPropertyChanged(nameof(DetailText));
            }
        }
    }

    /// <summary>这个任务这一轮没有任何这一类的工作时为 false，界面不再为它留一行。</summary>
    public bool IsVisible => Total > 0;

    /// <summary>
    /// A zero total is never done, so an empty category shows "暂无任务" instead of completed.
    /// </summary>
    public bool IsDone => Total > 0 && Done >= Total;

    public string? CurrentFileText
    {
        get => _currentFileText;
        private set
        {
            if (SetProperty(ref _currentFileText, value))
            {
                OnPropertyChanged(nameof(HasCurrentFile));
            }
        }
    }

    public bool HasCurrentFile => !string.IsNullOrEmpty(CurrentFileText);

    public string? StageText
    {
        get => _stageText;
        private set => SetProperty(ref _stageText, value);
    }

    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        private set => SetProperty(ref _isIndeterminate, value);
    }

    public string DetailText
    {
        get
        {
            if (Total == 0)
            {
                return "暂无任务";
            }

            if (IsDone)
            {
                return "✓ 已完成";
            }

            // For example, Total 5, Done 3 and Percentage 60 with an active step show "3/5
            // 完成（60%）". With no active step the row shows "等待中（5 项）".
            return _hasActive ? $"{Done}/{Total} 完成（{Percentage:0}%）" : $"等待中（{Total} 项）";
        }
    }

    internal void Update(double percentage, int total, int done)
    {
        // Each setter raises its own notifications, so one Update can raise DetailText up to three
        // times. IsDone sees the final Total and Done only after both have been assigned.
        Percentage = percentage;
        Total = total;
        Done = done;
    }

    internal void UpdateFile(string? currentFileText, bool isIndeterminate)
    {
        CurrentFileText = currentFileText;
        IsIndeterminate = isIndeterminate;
    }

    internal void UpdateStage(string? stageText, bool hasActive)
    {
        StageText = stageText;
        // _hasActive has no notifying property, so DetailText is raised by hand when it changes.
        if (_hasActive != hasActive)
        {
            _hasActive = hasActive;
            OnPropertyChanged(nameof(DetailText));
        }
    }
}

/// <summary>一个正在排队或执行的下载任务，可取消或重新执行。</summary>
public sealed class DownloadTask : ObservableObject
{
    public CancellationTokenSource Cancellation { get; } = new();

    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline on the
    /// thread that sets the result.
    /// </summary>
    internal readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private DownloadStatus _status;
    private string _message = string.Empty;

    public DownloadTask(string title, IEnumerable<DownloadStep> steps)
    {
        Title = title;
        Steps = new ObservableCollection<DownloadStep>(steps);
    }

    public string Title { get; }

    public ObservableCollection<DownloadStep> Steps { get; }

    /// <summary>任务的异步完成态，调用方可借此等待它完成。</summary>
    public Task<bool> Completion => _completion.Task;

    /// <summary>真正执行工作的委托。</summary>
    internal Func<IProgress<InstallProgress>, CancellationToken, Task<(bool Success, string Message)>>? Work { get; set; }

    public DownloadStatus Status
    {
        get => _status;
        set
        {
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(StatusText));
                // IsFinished and StatusText both read Status.
                OnPropertyChanged(nameof(IsFinished));
            }
        }
    }

    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    /// <summary>
    /// This is a plain average of step percentages: steps at 100 and 50 give 75, and no steps give
    /// 0.
    /// </summary>
    public double Percentage => Steps.Count == 0 ? 0 : Steps.Average(s => s.Percentage);

    /// <summary>任务是否已经结束（完成、失败或取消）。</summary>
    public bool IsFinished => Status is DownloadStatus.已完成 or DownloadStatus.失败 or DownloadStatus.已取消;

    /// <summary>
    /// Any status other than the four listed shows as cancelled.
    /// </summary>
    public string StatusText => Status switch
    {
        DownloadStatus.排队中 => "排队中",
        DownloadStatus.下载中 => $"{Percentage:0}%",
        DownloadStatus.已完成 => "已完成",
        DownloadStatus.失败 => "失败",
        _ => "已取消"
    };

    /// <summary>下载中那一项的当前文件文本。</summary>
    public string? CurrentFileText =>
        Steps.FirstOrDefault(s => s.Status == DownloadStatus.下载中)?.CurrentFileText;

    /// <summary>下载中那一项的当前阶段。</summary>
    public string? StageText =>
        Steps.FirstOrDefault(s => s.Status == DownloadStatus.下载中)?.StageText;

    /// <summary>通知监听方任务或工作的进度发生了变化。</summary>
    internal void NotifyProgress()
    {
        // Percentage, CurrentFileText and StageText are computed from Steps and raise no
        // notification of their own. Bindings on the task therefore refresh only when this method
        // is called after a step changes.
        OnPropertyChanged(nameof(Percentage));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CurrentFileText));
        OnPropertyChanged(nameof(StageText));
    }
}
