using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Zenralix.App.Services;
using Zenralix.Stubs.Middleware;
using Zenralix.Tests.Middleware;

namespace Zenralix.Tests.App;

/// <summary>
/// App tests point XDG_DATA_HOME (where LocalApplicationData lands here) at a folder of their own
/// and put the browser stand-in first on PATH, so they run alone, after every parallel collection.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppCollection
{
    public const string Name = "App";
}

/// <summary>
/// The real AppHost on a fresh data folder, its settings pointing at the stand-in middleware on a
/// free loopback port. Errors the view models report are collected.
/// </summary>
internal sealed class Desk : IAsyncDisposable
{
    private readonly string root;

    static Desk()
    {
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "Zenralix.slnx")))
        {
            repo = Path.GetDirectoryName(repo)!;
        }
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private Desk(string root, WebApplication middleware, MiddlewareSeed seed)
    {
        this.root = root;
        Middleware = middleware;
        Seed = seed;
        Host = new AppHost();
    }

    public AppHost Host { get; private set; }
    public WebApplication Middleware { get; }
    public MiddlewareSeed Seed { get; }
    public MiddlewareState Served => Middleware.Services.GetRequiredService<MiddlewareState>();
    public string Folder => Path.Combine(root, "Zenralix");
    public List<Exception> Errors { get; } = [];

    public static async Task<Desk> StartAsync(Action<MiddlewareSeed>? change = null)
    {
        var root = Directory.CreateTempSubdirectory("zenralix-app-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        var (middleware, seed) = await StandIn.ServeAsync(change);
        Directory.CreateDirectory(Path.Combine(root, "Zenralix"));
        await File.WriteAllTextAsync(Path.Combine(root, "Zenralix", "settings.json"),
            JsonSerializer.Serialize(new { middlewareBaseUrl = middleware.Urls.First() }));
        return new Desk(root, middleware, seed);
    }

    public void Report(Exception error) => Errors.Add(error);

    /// <summary>Keeps a view model applied to every state change, as the shell does.</summary>
    public void Bind(Action<Zenralix.Core.AppState> apply) => Host.State.Changed += apply;

    /// <summary>Closes the app and starts it again on the same folder.</summary>
    public async Task RestartAsync()
    {
        await Host.DisposeAsync();
        Host = new AppHost();
    }

    /// <summary>
    /// Runs view-model work on one thread that posts back to itself, as the UI dispatcher does, so
    /// progress reports and continuations never run side by side.
    /// </summary>
    public static Task OnUiThread(Func<Task> work)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var queue = new System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext(queue));
            work().ContinueWith(t => { if (t.Exception is { } e) done.TrySetException(e.InnerExceptions); else done.TrySetResult(); },
                TaskScheduler.Default);
            while (!done.Task.IsCompleted || queue.Count > 0)
            {
                if (queue.TryTake(out var item, 20)) item.Item1(item.Item2);
            }
        }) { IsBackground = true };
        thread.Start();
        return done.Task;
    }

    private sealed class UiContext(System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> queue)
        : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));
    }

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        await Middleware.DisposeAsync();
        Directory.Delete(root, recursive: true);
    }
}
