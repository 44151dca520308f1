/*
 * Installs three application-wide exception handlers in the constructor, one for each source: the
 * UI dispatcher, the AppDomain and unobserved tasks. UI-thread errors get a warning box and the
 * app keeps running. AppDomain errors get a best-effort message. Unobserved task errors are
 * dropped silently.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace AplikacijaWindows;

public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            "Dogodila se neočekivana greška, ali aplikacija će nastaviti rad.\n\n" + e.Exception.Message,
            "Greška",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        // Marking the exception handled keeps WPF from ending the process after the warning box
        // closes.
        e.Handled = true;
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Any exception thrown while showing this box is swallowed, so the handler itself never
        // throws.
        try
        {
            // ExceptionObject is typed as object and need not be an Exception, so other values get
            // a generic text.
            var message = e.ExceptionObject is Exception ex ? ex.Message : "Nepoznata greška.";
            MessageBox.Show("Dogodila se greška: " + message, "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch
        {
        }
    }

    private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        // Marks the task exception observed, so it is dropped without any message.
        e.SetObserved();
    }
}
