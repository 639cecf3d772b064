using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Norrira.Tests;

/// <summary>
/// One STA thread for every test that makes a form, as the program has one UI thread: Mono's
/// Windows Forms posts the continuations of all forms to the thread that made the first control.
/// </summary>
internal static class FormsThread
{
    private static readonly BlockingCollection<Action> Bodies = new BlockingCollection<Action>();

    static FormsThread()
    {
        var thread = new Thread(() =>
        {
            foreach (var body in Bodies.GetConsumingEnumerable())
                body();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Runs the test body on the forms thread, waits for it and throws its exception here.
    /// </summary>
    public static void Run(Action body)
    {
        ExceptionDispatchInfo error = null;
        using var done = new ManualResetEventSlim();
        Bodies.Add(() =>
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                error = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        error?.Throw();
    }
}
