/*
 * Start and Stop toggle the two subscriptions behind a flag, so repeated calls add or remove the
 * handlers at most once.
 */
using Rhino;

namespace Melvivex.Rhino;

// Surfaces background faults that would otherwise be swallowed silently: unhandled managed
// exceptions and unobserved task exceptions are written to the command line.
internal static class RuntimeFaultMonitor
{
    private static bool _started;

    public static void Start()
    {
        if (_started) return;
        _started = true;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    public static void Stop()
    {
        if (!_started) return;
        _started = false;
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
    }

    /// <summary>
    /// Logs whether the process is terminating; logging does not prevent termination.
    /// </summary>
    private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs eventArgs) =>
        RhinoApp.WriteLine($"Melvivex fatal unhandled exception (process terminating: {eventArgs.IsTerminating}): {eventArgs.ExceptionObject}");

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs eventArgs)
    {
        RhinoApp.WriteLine($"Melvivex unobserved task exception: {eventArgs.Exception}");
        // Marks the exception as observed so the runtime does not escalate it when configured to
        // treat unobserved task exceptions as fatal.
        eventArgs.SetObserved();
    }
}
