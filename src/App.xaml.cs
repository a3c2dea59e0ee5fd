/*
 * Keeps one copy of the app per user session: startup claims a named mutex, and a second launch
 * shows a message and shuts down before base startup.
 */
using System.Windows;

namespace PokerSessionTracker;

public partial class App : Application
{
    private Mutex? instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        instance = new Mutex(true, @"Local\PokerSessionTracker", out bool createdNew);
        if (!createdNew)
        {
            MessageBox.Show("Poker Session Tracker is already open.", "Poker Session Tracker");
            Shutdown();
            return;
        }
        base.OnStartup(e);
    }
    /// <summary>
    /// Disposing releases the mutex handle so a later launch can start.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) { instance?.Dispose(); base.OnExit(e); }
}
