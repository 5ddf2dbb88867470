using System.Windows;

namespace MonitorPC;

public partial class App : Application
{
    public App()
    {
        // Reported UI-thread errors still end the app, with exit code 1.
        DispatcherUnhandledException += (_, e) => { Informar(e.Exception); e.Handled = true; Shutdown(1); };
        // A thrown object that is not an Exception arrives here as null and is shown as the
        // generic message.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Informar(e.ExceptionObject as Exception);
    }

    private static void Informar(Exception? ex)
    {
        var detalle = ex?.ToString() ?? "Error desconocido";
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "error.txt"), detalle); } catch { }
        MessageBox.Show(detalle, "Monitor de PC - error", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
