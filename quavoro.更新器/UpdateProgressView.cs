/*
 * A WPF window that shows update progress and, in the same space, a failure prompt. Report drives
 * the animated bar, the heading, the message and three step labels from one percentage that never
 * goes down. Reset sets that percentage back to 0 and restores the progress layout. ShowFailure
 * stores a TaskCompletionSource that the Retry, Later, Escape and close handlers complete, with
 * true only for Retry. Closing is refused unless AllowClose is set.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace quavoro.更新器;

/// <summary>更新进度与失败提示共用的 WPF 窗口。</summary>
public partial class UpdateProgressView
{
    private int _percent;
    /// <summary>
    /// Non-null while the failure prompt is pending: set by ShowFailure and cleared by Reset. It
    /// decides whether close and Escape answer the prompt or minimize the window.
    /// </summary>
    private TaskCompletionSource<bool>? _failure;
    /// <summary>是否允许关闭窗口。</summary>
    public bool AllowClose { get; set; }
    /// <summary>创建进度窗口。</summary>
    public UpdateProgressView()
    {
        InitializeComponent();
    }
    private void Window_Loaded(object? sender, RoutedEventArgs e)
    {
        var area = SystemParameters.WorkArea;
        // Shrink-only scale that keeps a 16-pixel margin on each side. For a 1000x700 work area
        // and an 800x900 window, the scale is min(968/800, 668/900) ≈ 0.742, applied to both
        // sides; the cap at 1 means the window is never enlarged.
        var scale = Math.Min(1.0, Math.Min((area.Width - 32) / Width, (area.Height - 32) / Height));
        Width *= scale;
        Height *= scale;
        // Centring uses the work area after scaling, so the taskbar region is excluded.
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
    }
    /// <summary>设置可见版本号。</summary>
    /// <param name="version">语义化版本号。</param>
    public void SetVersion(string version)
    {
        VersionText.Text = "新版本 v" + version;
    }
    /// <summary>更新进度、阶段说明和下载细节。</summary>
    /// <param name="percent">百分比。</param>
    /// <param name="detail">细节。</param>
    public void Report(int percent, string detail)
    {
        // The value is clamped to 0..100 and only ever rises: a report of 40 after 60 still shows
        // 60. Only Reset lowers it.
        _percent = Math.Max(_percent, Math.Clamp(percent, 0, 100));
        PercentText.Text = _percent + "%";
        Title = "quavoro · 游戏更新 " + _percent + "%";
        // With system client-area animation disabled, the duration is zero and the bar jumps
        // straight to the value.
        var duration = SystemParameters.ClientAreaAnimation ? TimeSpan.FromMilliseconds(220) : TimeSpan.Zero;
        UpdateProgress.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(_percent, duration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        });
        (HeadingText.Text, MessageText.Text) = _percent switch
        {
            < 10 => ("正在检查更新", "正在确认最新版本，请稍候。"),
            < 72 => ("正在下载更新", "下载完成后会自动安装，无需重复操作。"),
            < 85 => ("正在准备安装", "更新已下载，正在做好最后的准备。"),
            < 90 => ("即将开始安装", "请关闭其他游戏窗口，更新将自动继续。"),
            < 95 => ("正在安装更新", "马上就好，请保持窗口运行。"),
            < 100 => ("即将完成更新", "正在为你打开登录器，请稍候。"),
            _ => ("更新完成", "已为你打开登录器，祝你游戏愉快！")
        };
        DetailText.Text = detail;
        var amber = (Brush)new BrushConverter().ConvertFromString("#FFE38B")!;
        var muted = (Brush)new BrushConverter().ConvertFromString("#C8E3E9")!;
        // Step labels share the 72 and 95 boundaries with the headings, and exactly one step is
        // highlighted. For example, at 80 the download step is ticked and the install step is
        // highlighted.
        DownloadStep.Text = _percent >= 72 ? "✓ 下载完成" : "① 下载更新";
        InstallStep.Text = _percent >= 95 ? "✓ 安装完成" : "② 安装更新";
        DoneStep.Text = _percent == 100 ? "✓ 更新完成" : "③ 更新完成";
        DownloadStep.Foreground = _percent < 72 ? amber : muted;
        InstallStep.Foreground = _percent >= 72 && _percent < 95 ? amber : muted;
        DoneStep.Foreground = _percent >= 95 ? amber : muted;
    }
    /// <summary>重置为就绪状态。</summary>
    public void Reset()
    {
        _percent = 0;
        _failure = null;
        FailureActions.Visibility = Visibility.Collapsed;
        NormalActions.Visibility = Visibility.Visible;
        StepsPanel.Visibility = UpdateProgress.Visibility = PercentText.Visibility = Visibility.Visible;
        // Report cannot lower _percent, so it is zeroed first. This call then rebuilds the
        // heading, the bar and the step texts from 0.
        Report(0, "正在连接更新服务");
    }
    /// <summary>显示失败详情和操作按钮。</summary>
    /// <param name="title">标题。</param>
    /// <param name="message">说明。</param>
    /// <param name="completion">按钮结果。</param>
    public void ShowFailure(string title, string message, TaskCompletionSource<bool> completion)
    {
        // Kept until Reset, so each button and close path can complete the same source.
        _failure = completion;
        HeadingText.Text = title;
        MessageText.Text = message;
        DetailText.Text = "你可以重试更新，也可以稍后再来。";
        // Hidden keeps the layout space of the progress parts, while the action panels swap
        // through Collapsed.
        UpdateProgress.Visibility = StepsPanel.Visibility = PercentText.Visibility = Visibility.Hidden;
        NormalActions.Visibility = Visibility.Collapsed;
        FailureActions.Visibility = Visibility.Visible;
        // Restored and activated because an earlier Escape or close may have minimized the window.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        RetryButton.Focus();
    }
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (AllowClose)
        {
            return;
        }
        // Without AllowClose, closing is always cancelled. During a failure it answers "later";
        // otherwise it minimizes the window.
        e.Cancel = true;
        if (_failure is not null)
        {
            // TrySetResult makes a repeated close or Escape after the answer a no-op.
            _failure.TrySetResult(false);
        }
        else
        {
            WindowState = WindowState.Minimized;
        }
    }
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        if (_failure is not null)
        {
            _failure.TrySetResult(false);
        }
        else
        {
            WindowState = WindowState.Minimized;
        }
        e.Handled = true;
    }
    private void Backdrop_Drag(object sender, MouseButtonEventArgs e)
    {
        // Presses that start on a button are skipped so the click is not swallowed by DragMove.
        if (e.OriginalSource is System.Windows.Controls.Button) return;
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
    private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// When no failure is pending, the null-conditional turns the click into a no-op.
    /// </summary>
    private void Retry_Click(object sender, RoutedEventArgs e) => _failure?.TrySetResult(true);
    private void Later_Click(object sender, RoutedEventArgs e) => _failure?.TrySetResult(false);
}
