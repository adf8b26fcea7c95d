using System.Reflection;
using RalvoLio.Windows.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvoLio.Tests;

/// <summary>
/// Gives each test its own app folder (the app's files live under ApplicationData, which Mono
/// takes from XDG_CONFIG_HOME) and, for the test's length, a WinForms context on its thread, so
/// the app's posted work runs on the UI thread as under Application.Run. It also reads the app's
/// private parts the way a user would see them.
/// </summary>
public sealed class AppHome : IDisposable
{
    private readonly SynchronizationContext? _testContext = SynchronizationContext.Current;

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ralvolio-test-" + Guid.NewGuid().ToString("N"));

    public AppHome()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    public string AppDir => TokenStore.AppDataDir;

    public void Dispose()
    {
        SynchronizationContext.SetSynchronizationContext(_testContext);
        try { Directory.Delete(Root, true); } catch { }
    }

    /// <summary>A private field of the app's object, read as the tests need it.</summary>
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>Runs the WinForms queue until the condition holds or the time runs out.</summary>
    public static bool PumpUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>Every text shown under a control, depth first.</summary>
    public static IEnumerable<string> Texts(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c.Text }.Concat(Texts(c)));
}
