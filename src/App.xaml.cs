/*
 * Global usings make these namespaces visible in every project file. The constructor hooks two
 * last-resort exception handlers, for the UI dispatcher and the whole AppDomain, both reporting
 * through Informar, which saves the text to error.txt beside the executable and shows it.
 */
global using System.Collections.Concurrent;
global using System.Collections.Specialized;
global using System.ComponentModel;
global using System.Diagnostics;
global using System.Globalization;
global using System.IO;
global using System.Management;
global using System.Net.NetworkInformation;
global using System.Net.Sockets;
global using System.Reflection;
global using System.Runtime.InteropServices;
global using System.Text.RegularExpressions;
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Input;
global using System.Windows.Media;
global using System.Windows.Media.Animation;
global using System.Windows.Media.Effects;
global using System.Windows.Shapes;
global using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;

namespace MonitorPC;

public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += (_, e) =>
        {
            Informar(e.Exception);
            // Marking it handled stops WPF's default crash, then Shutdown(1) closes the app with
            // exit code 1 once the modal message box is dismissed.
            e.Handled = true;
            Shutdown(1);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // A thrown object that is not an Exception becomes null and is reported as "Error
            // desconocido"; this handler cannot keep the process alive.
            Informar(e.ExceptionObject as Exception);
        };
    }

    // The window builds its own layout in code (there is no MainWindow.xaml), so it is opened here.
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }

    private static void Informar(Exception? ex)
    {
        var texto = ex?.ToString() ?? "Error desconocido";
        try
        {
            // WriteAllText replaces any earlier error.txt, so only the latest error is kept.
            File.WriteAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "error.txt"), texto);
        }
        catch
        {
            // Sin permiso de escritura: se informa sin archivo.
        }
        System.Windows.MessageBox.Show(texto, "Monitor de PC - error",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }
}
