using System.Runtime.ExceptionServices;
using Microsoft.UI.Dispatching;

namespace CalveVel.WinUI.Services;

/// <summary>Runs work on the UI thread's DispatcherQueue.</summary>
public sealed class UiDispatcher(DispatcherQueue queue)
{
    public void BeginInvoke(Action action) => queue.TryEnqueue(() => action());

    /// <summary>Runs the action on the UI thread and waits for it; inline when already there.</summary>
    public void Invoke(Action action)
    {
        if (queue.HasThreadAccess)
        {
            action();
            return;
        }

        using var done = new ManualResetEventSlim();
        Exception? error = null;
        if (!queue.TryEnqueue(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            }))
        {
            return;
        }

        done.Wait();
        if (error is not null) ExceptionDispatchInfo.Throw(error);
    }
}
