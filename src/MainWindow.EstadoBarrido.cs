/*
 * Declares a value type grouping counters, timing figures, lists and a stopwatch for MainWindow.
 */
using System.Collections.Generic;
using System.Media;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;

namespace MonitorPC;

public partial class MainWindow : Window
{
    /// <summary>
    /// Copying this struct copies the counters, while the array, lists and stopwatch stay shared by
    /// reference; Auto layout lets the runtime order fields.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct EstadoBarrido { public int[] estado; public List<(int, int)> cambios; public long bytes; public double sumMs, maxMs, minMs; public long muyLentos, lentos, errores; public List<string> detalle; public System.Diagnostics.Stopwatch sw; public double ultimoInforme; public long bytesUltimo, celdasHechas; public int celdas; }
}
