using System.Windows.Forms;

namespace EvneVia.Tests;

static class Support
{
    public static string StandIns => Environment.GetEnvironmentVariable("EVNEVIA_STANDIN_DIR")!;

    /// <summary>
    /// One WinForms thread for every test, as the app has one: under Mono a second thread's
    /// message loop hangs once a first one has ended.
    /// </summary>
    static readonly Lazy<SynchronizationContext> Ui = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ready.SetResult(SynchronizationContext.Current!);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    /// <summary>Runs an async job on the WinForms thread and waits for its result.</summary>
    public static T OnUi<T>(Func<Task<T>> job)
    {
        var done = new TaskCompletionSource<T>();
        Ui.Value.Post(async _ =>
        {
            try { done.SetResult(await job()); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Starts from no machine-wide or per-user data.</summary>
    public static void Clear()
    {
        foreach (var dir in new[] { SecurePaths.Root, Paths.Data })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(SecurePaths.Shared);
    }

    /// <summary>A copy of the shipped wallpaper that a test may change.</summary>
    public static WallpaperInfo CopyOfShippedWallpaper()
    {
        var dir = Path.Combine(Paths.Store, "night-eye-copy");
        Directory.CreateDirectory(dir);
        foreach (var file in Directory.GetFiles(Path.Combine(Paths.Wallpapers, "night-eye")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
        return WallpaperInfo.Read(dir)!;
    }
}
