/*
 * Gives the tests a fake dashboard server and a way to drive the window's forms code.
 * TestDashboard listens on a free loopback port, logs every request and answers through the
 * replaceable Answer handler. Ui queues each test body onto one STA thread and pumps messages
 * there until the started task ends or the window's busy flag clears. Reflection helpers reach the
 * window's private fields and methods.
 */
using System.Net;
using System.Reflection;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FahrerApp.Tests;

/// <summary>An HTTP listener on 127.0.0.1 that answers each request from the test's own handler.</summary>
internal sealed class TestDashboard : IDisposable
{
    private readonly HttpListener listener = new();
    /// <summary>
    /// Requests is also the lock object, so logging, Answer calls and Count never overlap.
    /// </summary>
    internal readonly List<(string Method, string Path, string Body)> Requests = [];
    internal Func<string, string, string, (int Status, string Json)> Answer = (_, _, _) => (200, "{}");
    internal string Url { get; }

    internal TestDashboard()
    {
        // Port 0 lets the OS choose a free port; the probe is stopped so HttpListener can bind it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        // Serve runs in the background until Dispose closes the listener.
        _ = Serve();
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            // The leading slash is dropped, so /api/x?y=1 is logged as api/x?y=1.
            var path = context.Request.Url!.PathAndQuery.TrimStart('/');
            (int Status, string Json) answer;
            lock (Requests)
            {
                Requests.Add((context.Request.HttpMethod, path, body));
                // Only the exact header "Bearer geheim" reaches Answer; any other request still
                // gets logged but receives 401.
                answer = context.Request.Headers["Authorization"] == "Bearer geheim" ? Answer(context.Request.HttpMethod, path, body)
                    : (401, """{"error":"Token ungültig."}""");
            }
            var bytes = Encoding.UTF8.GetBytes(answer.Json);
            context.Response.StatusCode = answer.Status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Matches by prefix, so Count("api") includes every path starting with it.
    /// </summary>
    internal int Count(string path) { lock (Requests) return Requests.Count(r => r.Path.StartsWith(path, StringComparison.Ordinal)); }

    public void Dispose() => listener.Close();
}

/// <summary>Runs the window's own async code on one thread, the way its message loop would.</summary>
internal static class Ui
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new();

    static Ui()
    {
        var thread = new Thread(() => { foreach (var item in work.GetConsumingEnumerable()) item(); }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Every test with forms runs on the one thread: Mono's Windows Forms hands posted continuations
    /// to the thread that first used it, which xunit's threads would never pump.
    /// </summary>
    internal static void On(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        // The exception is caught here and rethrown on the caller's thread with its original
        // stack.
        work.Add(() => { try { body(); } catch (Exception error) { failure = error; } finally { done.Set(); } });
        done.Wait();
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Starts the work with the window's synchronization context and pumps until it ends.</summary>
    internal static void Run(Func<object?> start, int seconds = 20)
    {
        // Async continuations post back to this thread, and Until's DoEvents runs them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var task = (Task)start()!;
        Until(() => task.IsCompleted, seconds, task);
    }

    /// <summary>Clicks a button of the window and pumps until the action it started has ended.</summary>
    internal static void Click(object window, string button)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Field<Button>(window, button), [EventArgs.Empty]);
        // The click has finished once the window's private busy field turns false.
        Until(() => !Field<bool>(window, "busy"));
    }

    internal static void Until(Func<bool> done, int seconds = 20, Task? task = null)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 10 ms. On timeout the Assert fails, and a faulted task rethrows its error
        // afterwards.
        while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done(), "Zeitlimit überschritten");
        task?.GetAwaiter().GetResult();
    }

    internal static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    internal static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);
}
