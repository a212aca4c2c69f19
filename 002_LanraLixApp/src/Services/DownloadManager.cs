/*
 * Runs download and install jobs from one shared queue, starting at most MaxConcurrency of them at
 * a time. Enqueue stores the work delegate on its DownloadTask and calls Pump, which starts
 * RunAsync while slots are free. Each RunAsync frees its slot in finally and pumps again. Progress
 * reports go to the task's first step in the 下载中 state. Every change calls RaiseAggregate, which
 * refreshes the overall properties and rebuilds the four category summaries from the steps of all
 * listed tasks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LanraLix.Core.Compat;
using LanraLix.App.Infrastructure;
using LanraLix.Core.Launcher;


namespace LanraLix.App.Services;

/// <summary>
/// 下载/安装后台管理器：一个全局、可并发的任务队列。
///
/// 除逐条任务外，还按大分类聚合成四块进度（游戏本体 / 模组加载器 / 光影 / 模组），
/// 明细任务照常逐条列在下面。
/// </summary>
public sealed class DownloadManager : ObservableObject
{
    /// <summary>
    /// A task stays here after it finishes, until ClearFinished removes it. The summary properties
    /// and category totals are computed from this list, not from the queue.
    /// </summary>
    public ObservableCollection<DownloadTask> Tasks { get; } = new();

    /// <summary>游戏本体（MC 本体 / libraries / assets）。</summary>
    public CategoryProgress GameCore { get; } = new(DownloadCategory.游戏本体);
    /// <summary>模组加载器（Forge / Fabric / Quilt / NeoForge）。</summary>
    public CategoryProgress Loader { get; } = new(DownloadCategory.模组加载器);
    /// <summary>光影。</summary>
    public CategoryProgress Shader { get; } = new(DownloadCategory.光影);
    /// <summary>模组。</summary>
    public CategoryProgress Mod { get; } = new(DownloadCategory.模组);

    public IReadOnlyList<CategoryProgress> Categories { get; }

    public DownloadManager()
    {
        Categories = new[] { GameCore, Loader, Shader, Mod };
    }

    /// <summary>最大同时执行数；下次出队时读取，运行中的任务不受影响。</summary>
    public int MaxConcurrency
    {
        get
        {
            var value = AppSession.Current.Settings.MaxConcurrentDownloads;
            // Read again on each Pump iteration. A setting of 0 or less becomes 2, and the result
            // then goes to NetCompat.Clamp with the limits 1 and 6.
            return NetCompat.Clamp(value <= 0 ? 2 : value, 1, 6);
        }
    }

    public bool HasActive => Tasks.Any(t => !t.IsFinished);
    public bool IsEmpty => Tasks.Count == 0;

    /// <summary>
    /// Averages only unfinished tasks: with two running at 40% and 80% plus one finished, the
    /// result is 60. When every task is finished, DefaultIfEmpty yields 100, and an empty list
    /// gives 0.
    /// </summary>
    public double OverallPercentage => Tasks.Count == 0
        ? 0
        : Tasks.Where(t => !t.IsFinished).Select(t => t.Percentage).DefaultIfEmpty(100).Average();

    public string OverallText => $"{Tasks.Count(t => t.IsFinished)}/{Tasks.Count} 完成";

    /// <summary>所有任务都结束时触发。</summary>
    public event Action? AllCompleted;

    public void Enqueue(DownloadTask task, Func<IProgress<InstallProgress>, CancellationToken, Task<(bool Success, string Message)>> work)
    {
        task.Work = work;
        Tasks.Add(task);
        _queue.Enqueue(task);
        RaiseAggregate();
        Pump();
    }

    public void Cancel(DownloadTask task)
    {
        // The token is cancelled in every case, so a running job can stop through it. Only a task
        // that is still waiting is finalised here, and Pump later discards it from the queue
        // without using a slot.
        task.Cancellation.Cancel();
        if (task.Status == DownloadStatus.排队中)
        {
            task.Status = DownloadStatus.已取消;
            task._completion.TrySetResult(false);
            RaiseAggregate();
        }
    }

    public void ClearFinished()
    {
        // ToList snapshots the finished tasks first, because removing items from the collection
        // while enumerating it would throw.
        foreach (var task in Tasks.Where(t => t.IsFinished).ToList())
        {
            Tasks.Remove(task);
        }
        RaiseAggregate();
    }

    /// <summary>设置改了并发数之后调用，把闲置槽位重新填满。</summary>
    public void PumpIfIdle() => Pump();

    public static DownloadManager Current { get; } = new();

    private readonly Queue<DownloadTask> _queue = new();
    private int _running;

    private void Pump()
    {
        while (_running < MaxConcurrency && _queue.Count > 0)
        {
            var next = _queue.Dequeue();
            if (next.Status == DownloadStatus.已取消)
            {
                continue;
            }
            // The count rises before RunAsync starts, so the loop's limit check already sees this
            // slot as taken. The returned task is not awaited.
            _running++;
            _ = RunAsync(next);
        }
    }

    private async Task RunAsync(DownloadTask task)
    {
        task.Status = DownloadStatus.下载中;
        RaiseAggregate();

        // Progress<T> 在捕获的 SynchronizationContext 上回调（WPF 的是 Dispatcher）。
        var progress = new Progress<InstallProgress>(pr =>
        {
            // Only the first 下载中 step receives the report. A negative Percentage switches it to
            // indeterminate and leaves its last number in place.
            var current = task.Steps.FirstOrDefault(s => s.Status == DownloadStatus.下载中);
            if (current is not null)
            {
                if (pr.Percentage >= 0)
                {
                    current.IsIndeterminate = false;
                    current.Percentage = pr.Percentage;
                }
                else
                {
                    current.IsIndeterminate = true;
                }
                current.CurrentFile = pr.File;
                current.FileProgressText = FormatFileProgress(pr);
                current.StageText = pr.Stage;
            }
            if (!string.IsNullOrWhiteSpace(pr.Stage))
            {
                // Produces "Stage · Detail", or only the stage when Detail is null. A report with
                // a blank stage leaves the message unchanged.
                task.Message = pr.Detail is null ? pr.Stage : $"{pr.Stage} · {pr.Detail}";
            }
            task.NotifyProgress();
            RaiseAggregate();
        });

        try
        {
            var (ok, message) = await task.Work!(progress, task.Cancellation.Token);
            task.Status = ok ? DownloadStatus.已完成 : DownloadStatus.失败;
            task.Message = message;
            // 成功时所有步骤标完成；失败时只把正在进行的那一步标失败
            foreach (var step in task.Steps)
            {
                if (ok)
                {
                    step.Status = DownloadStatus.已完成;
                    step.Percentage = 100;
                    step.CurrentFile = null;
                    step.StageText = null;
                }
                else if (step.Status == DownloadStatus.下载中)
                {
                    step.Status = DownloadStatus.失败;
                }
            }
        }
        catch (OperationCanceledException)
        {
            task.Status = DownloadStatus.已取消;
            task.Message = "已取消";
            foreach (var step in task.Steps.Where(s => s.Status == DownloadStatus.下载中)) step.Status = DownloadStatus.已取消;
        }
        catch (Exception ex)
        {
            task.Status = DownloadStatus.失败;
            task.Message = ex.Message;
            foreach (var step in task.Steps.Where(s => s.Status == DownloadStatus.下载中)) step.Status = DownloadStatus.失败;
            App.LogLine($"后台下载失败：{task.Title} → {ex}");
        }
        finally
        {
            // Freeing the slot before Pump lets a waiting task take it at once. The completion
            // resolves true only for 已完成, so failed and cancelled tasks both yield false.
            _running--;
            task._completion.TrySetResult(task.Status == DownloadStatus.已完成);
            task.NotifyProgress();
            RaiseAggregate();
            Pump();
            // Checked after Pump has started any waiting work, against every task still in the
            // list.
            if (!HasActive)
            {
                AllCompleted?.Invoke();
                RaiseAggregate();
            }
        }
    }

    private void RaiseAggregate()
    {
        OnPropertyChanged(nameof(HasActive));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(OverallPercentage));
        OnPropertyChanged(nameof(OverallText));

        // 每个类别只统计标注为该类别的步骤。
        foreach (var category in new[] { DownloadCategory.游戏本体, DownloadCategory.模组加载器, DownloadCategory.光影, DownloadCategory.模组 })
        {
            // Steps of finished tasks still count, so a category keeps its totals until
            // ClearFinished. For example, steps at 100, 50 and 0 give 50, with a count of 3.
            var steps = Tasks.SelectMany(t => t.Steps).Where(s => s.Category == category).ToList();
            var progress = category switch
            {
                DownloadCategory.游戏本体 => GameCore,
                DownloadCategory.模组加载器 => Loader,
                DownloadCategory.光影 => Shader,
                _ => Mod,
            };
            // The first 下载中 step across all tasks supplies the file, the indeterminate flag and
            // the stage text. With none active, these are passed as null or false.
            var active = steps.FirstOrDefault(s => s.Status == DownloadStatus.下载中);
            progress.Update(
                steps.Count == 0 ? 0 : steps.Average(s => s.Percentage),
                steps.Count,
                steps.Count(s => s.Status == DownloadStatus.已完成));
            progress.UpdateFile(active?.CurrentFileText is { Length: > 0 } file ? file : null, active?.IsIndeterminate ?? false);
            progress.UpdateStage(active?.StageText, active is not null);
        }
    }

    private static string FormatFileProgress(InstallProgress progress)
        => progress.File is null ? progress.Detail! : ProgressFormat.Describe(progress);

    private static string FormatSize(long bytes) => ProgressFormat.Size(bytes);
}
