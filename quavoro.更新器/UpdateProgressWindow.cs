/*
 * Hosts the progress view on its own background STA thread with a dispatcher loop, so callers on
 * other threads can drive it while their own work runs. The constructor blocks until the window is
 * shown or its thread fails. Every public call is queued onto the view's dispatcher. Dispose
 * closes the window, stops the dispatcher and waits briefly for the thread.
 */
using System.Windows.Threading;

namespace quavoro.更新器;

/// <summary>在独立 STA 线程中承载更新界面，保证主流程执行时界面仍可响应。</summary>
internal sealed class UpdateProgressWindow : IDisposable
{
    private readonly Thread _thread;
    /// <summary>
    /// RunContinuationsAsynchronously keeps continuations of the awaited view off the UI thread.
    /// </summary>
    private readonly TaskCompletionSource<UpdateProgressView> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly UpdateProgressView _view;
    private int _disposed;
    /// <summary>启动界面线程。</summary>
    public UpdateProgressWindow()
    {
        _thread = new Thread(() =>
        {
            try
            {
                var view = new UpdateProgressView();
                view.Show();
                _ready.TrySetResult(view);
                // Runs the message loop until Dispose requests shutdown.
                Dispatcher.Run();
            }
            catch (Exception error)
            {
                // Construction errors reach the constructor through this task and are rethrown
                // there.
                _ready.TrySetException(error);
            }
        })
        {
            IsBackground = true,
            Name = "夏日忍界更新界面"
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // A synchronous wait: a thread failure, or a TimeoutException after 15 seconds, propagates
        // out of the constructor.
        _view = _ready.Task.WaitAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false).GetAwaiter().GetResult();
    }
    /// <summary>设置可见版本号。</summary>
    /// <param name="version">语义化版本号。</param>
    public void SetVersion(string version) => Post(() => _view.SetVersion(version));
    /// <summary>更新进度与说明。</summary>
    /// <param name="percent">百分比。</param>
    /// <param name="detail">细节。</param>
    public void Report(int percent, string detail) => Post(() => _view.Report(percent, detail));
    /// <summary>重置为就绪状态。</summary>
    public void Reset() => Post(_view.Reset);
    /// <summary>显示简洁的失败说明，并等待用户重试或稍后。</summary>
    /// <param name="title">标题。</param>
    /// <param name="message">说明。</param>
    /// <returns>true 为重试，false 为稍后。</returns>
    public async Task<bool> ShowFailureAsync(string title, string message)
    {
        // Completed on the UI thread by a button, Escape or close. Asynchronous continuations keep
        // the caller's code off that thread.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() => _view.ShowFailure(title, message, completion));
        return await completion.Task;
    }
    private void Post(Action action)
    {
        // BeginInvoke queues without waiting. Once Dispose has started, further calls are dropped.
        if (Volatile.Read(ref _disposed) == 0) _view.Dispatcher.BeginInvoke(action);
    }
    /// <summary>关闭窗口并退出线程。</summary>
    public void Dispose()
    {
        // Exchange lets only the first Dispose call proceed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _view.Dispatcher.BeginInvoke(() =>
        {
            // Set before Close, otherwise Window_Closing would cancel the close and minimize the
            // window.
            _view.AllowClose = true;
            _view.Close();
            // Background priority lets already queued work run before the dispatcher stops.
            Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
        });
        // The wait is bounded, and as a background thread it does not keep the process alive.
        _thread.Join(TimeSpan.FromSeconds(5));
    }
}
