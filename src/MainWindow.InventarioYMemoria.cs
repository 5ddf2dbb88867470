/*
 * Builds a plain-text hardware report from WMI queries and drives the window's RAM test.
 * ConstruirInventario appends titled sections in a fixed order to one StringBuilder. Most sections
 * go through Seccion, which runs a query and prints each requested property either raw or through
 * a formatter that turns WMI values into readable text or "N/D". Disks, monitors and peripherals
 * have their own builders that join two queries or sort devices into groups, and every section
 * catches its own errors so one failed query does not stop the report. BtnRam_Click runs
 * ProbarMemoria on a worker task under the shared _ctsRam token, and AplicarRam shows each
 * progress report in the block map, the progress bar and the text.
 */
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows;

namespace MonitorPC;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the whole inventory as one string. Sections appear in call order, and a section
    /// whose query fails or returns no rows still prints its title followed by a message.
    /// </summary>
    private static string ConstruirInventario()
    {
        var sb = new StringBuilder();
        Seccion(sb, "PROCESADOR", "SELECT * FROM Win32_Processor",
            ("Nombre", "Name", null),
            ("Fabricante", "Manufacturer", null),
            ("Núcleos físicos", "NumberOfCores", null),
            ("Hilos lógicos", "NumberOfLogicalProcessors", null),
            ("Velocidad máxima (MHz)", "MaxClockSpeed", null),
            ("Socket", "SocketDesignation", null));
        Seccion(sb, "PLACA MADRE", "SELECT * FROM Win32_BaseBoard",
            ("Fabricante", "Manufacturer", null),
            ("Modelo", "Product", null),
            ("Número de serie", "SerialNumber", null));
        Seccion(sb, "BIOS", "SELECT * FROM Win32_BIOS",
            ("Fabricante", "Manufacturer", null),
            ("Versión", "SMBIOSBIOSVersion", null),
            ("Fecha", "ReleaseDate", FechaWmi));
        Seccion(sb, "MEMORIA RAM", "SELECT * FROM Win32_PhysicalMemory",
            ("Fabricante", "Manufacturer", FabricanteRam),
            ("Capacidad", "Capacity", Gigas),
            ("Velocidad (MHz)", "Speed", null),
            ("Ranura", "DeviceLocator", null),
            ("Número de parte", "PartNumber", null));
        SeccionDiscos(sb);
        // DriveType = 2 limits the query to removable logical disks, so fixed and optical drives
        // are not listed here.
        Seccion(sb, "UNIDADES EXTRAÍBLES (pendrives, tarjetas)",
            "SELECT * FROM Win32_LogicalDisk WHERE DriveType = 2",
            "No hay pendrives ni tarjetas conectados en este momento.",
            ("Letra", "DeviceID", null),
            ("Nombre", "VolumeName", null),
            ("Tamaño", "Size", Gigas),
            ("Libre", "FreeSpace", Gigas));
        Seccion(sb, "LECTORAS ÓPTICAS (CD/DVD)", "SELECT * FROM Win32_CDROMDrive",
            "No se encontraron lectoras ópticas.",
            ("Nombre", "Name", null),
            ("Letra", "Drive", null),
            ("Disco insertado", "MediaLoaded", SiNo));
        Seccion(sb, "PLACA DE VIDEO", "SELECT * FROM Win32_VideoController",
            ("Nombre", "Name", null),
            ("Versión del driver", "DriverVersion", null),
            ("Memoria (aprox.)", "AdapterRAM", Gigas),
            ("Resolución horizontal", "CurrentHorizontalResolution", null));
        SeccionMonitores(sb);
        // The query keeps only adapters with PhysicalAdapter = TRUE, which leaves out virtual
        // adapters that report themselves as non-physical.
        Seccion(sb, "PLACAS DE RED",
            "SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE",
            "No se encontraron placas de red físicas.",
            ("Nombre", "Name", null),
            ("Fabricante", "Manufacturer", null),
            ("Dirección MAC", "MACAddress", null),
            ("Estado", "NetConnectionStatus", EstadoRed),
            ("Velocidad", "Speed", VelocidadRed));
        Seccion(sb, "PLACAS DE SONIDO", "SELECT * FROM Win32_SoundDevice",
            "No se encontraron dispositivos de audio.",
            ("Nombre", "Name", null),
            ("Fabricante", "Manufacturer", null),
            ("Estado", "Status", null));
        // PortName is read twice here: first shown as is, then passed through TipoImpresora to
        // label the printer virtual or physical.
        Seccion(sb, "IMPRESORAS (incluye las virtuales)", "SELECT * FROM Win32_Printer",
            "No hay impresoras instaladas.",
            ("Nombre", "Name", null),
            ("Controlador", "DriverName", null),
            ("Puerto", "PortName", null),
            ("Tipo", "PortName", TipoImpresora),
            ("Predeterminada", "Default", SiNo));
        SeccionPerifericos(sb);
        return sb.ToString();
    }

    private static string Gigas(object? valor) => valor is null
        ? "N/D"
        : $"{Convert.ToDouble(valor) / 1024 / 1024 / 1024:0.##} GB";

    /// <summary>
    /// Only a real bool counts; null, or any other type such as a string "True", gives "N/D".
    /// </summary>
    private static string SiNo(object? valor) => valor is bool b ? (b ? "Sí" : "No") : "N/D";

    /// <summary>
    /// Reads the first eight characters as yyyyMMdd. For example "20200115000000.000000+000"
    /// becomes "15/01/2020". A string that does not parse is returned unchanged, and only an empty
    /// one becomes "N/D".
    /// </summary>
    private static string FechaWmi(object? valor)
    {
        if (valor is null) return "N/D";
        var s = valor.ToString() ?? "";
        return s.Length >= 8 && DateTime.TryParseExact(s[..8], "yyyyMMdd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)
            ? f.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : (s.Length > 0 ? s : "N/D");
    }

    /// <summary>
    /// The code is trimmed before lookup, so padded values still match. A known code shows its name
    /// followed by the code. An unknown 4-digit hex code is marked as unidentified. Anything else
    /// is returned as it is.
    /// </summary>
    private static string FabricanteRam(object? valor)
    {
        var codigo = (valor?.ToString() ?? "").Trim();
        if (codigo.Length == 0) return "N/D";
        if (CodigosRam.TryGetValue(codigo, out var nombre)) return $"{nombre} (código {codigo})";
        if (codigo.Length == 4 && codigo.All(Uri.IsHexDigit)) return $"{codigo} (fabricante sin identificar)";
        return codigo;
    }

    /// <summary>
    /// Maps the numeric connection status to Spanish text. Any value outside 0–7 still prints, with
    /// its number in the "Otro (n)" form.
    /// </summary>
    private static string EstadoRed(object? v) => v is null ? "N/D" : Convert.ToInt32(v) switch
    {
        0 => "Desconectado",
        1 => "Conectando",
        2 => "Conectado",
        3 => "Desconectando",
        4 => "Hardware no presente",
        5 => "Hardware deshabilitado",
        6 => "Error de hardware",
        7 => "Cable desconectado",
        var n => "Otro (" + n + ")"
    };

    /// <summary>
    /// Speed is in bits per second. Zero, negative values and anything above 1e12 show as "N/D".
    /// For example, 1000000000 gives "1 Gbps" and 100000000 gives "100 Mbps".
    /// </summary>
    private static string VelocidadRed(object? v)
    {
        if (v is null) return "N/D";
        var bps = Convert.ToDouble(v);
        if (bps <= 0 || bps > 1e12) return "N/D";
        return bps >= 1e9 ? $"{bps / 1e9:0.##} Gbps" : $"{bps / 1e6:0.##} Mbps";
    }

    /// <summary>
    /// The comparison is exact after uppercasing, so only these five port names count as virtual,
    /// and a name such as "FILE:2" counts as physical.
    /// </summary>
    private static string TipoImpresora(object? puerto)
    {
        var p = (puerto?.ToString() ?? "").ToUpperInvariant();
        return new[] { "PORTPROMPT:", "NUL:", "SHRFAX:", "XPSPORT:", "FILE:" }.Contains(p)
            ? "Virtual (software)"
            : "Física, de red u otra";
    }

    /// <summary>
    /// The monitor ID properties hold one character per array element, padded with zeros. The zeros
    /// are dropped, each remaining element is cast to a char, and the text is trimmed. A value that
    /// is not a ushort[] or is left empty gives "N/D".
    /// </summary>
    private static string TextoUshorts(object? o)
    {
        if (o is not ushort[] arr) return "N/D";
        var t = new string(arr.Where(c => c != 0).Select(c => (char)c).ToArray()).Trim();
        return t.Length > 0 ? t : "N/D";
    }

    private static void SeccionMonitores(StringBuilder sb)
    {
        sb.AppendLine("=== MONITORES ===");
        try
        {
            // Monitor identity data lives in the root\WMI namespace, not the default one, so every
            // query here uses this scope.
            var scope = new ManagementScope(@"\\.\root\WMI");
            scope.Connect();
            // Tamaño físico por monitor (viene en centímetros)
            var tamaños = new Dictionary<string, (int h, int v)>();
            // Sizes come from a separate query that is allowed to fail on its own. If it fails,
            // the dictionary stays empty and the monitors are still listed, just without a size
            // line.
            try
            {
                using var q = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM WmiMonitorBasicDisplayParams"));
                foreach (ManagementObject mo in q.Get())
                    tamaños[mo["InstanceName"]?.ToString() ?? ""] = (
                        Convert.ToInt32(mo["MaxHorizontalImageSize"]),
                        Convert.ToInt32(mo["MaxVerticalImageSize"]));
            }
            catch { }

            using var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM WmiMonitorID"));
            var i = 0;
            foreach (ManagementObject mo in s.Get())
            {
                if (i++ > 0) sb.AppendLine("  ---");
                // InstanceName is the key that joins this monitor to its entry in the size
                // dictionary.
                var inst = mo["InstanceName"]?.ToString() ?? "";
                sb.AppendLine($"  {"Nombre",-24}: {TextoUshorts(mo["UserFriendlyName"])}");
                sb.AppendLine($"  {"Fabricante (código)",-24}: {TextoUshorts(mo["ManufacturerName"])}");
                sb.AppendLine($"  {"Código de producto",-24}: {TextoUshorts(mo["ProductCodeID"])}");
                sb.AppendLine($"  {"Número de serie",-24}: {TextoUshorts(mo["SerialNumberID"])}");
                var ano = mo["YearOfManufacture"] == null ? 0 : Convert.ToInt32(mo["YearOfManufacture"]);
                var semana = mo["WeekOfManufacture"] == null ? 0 : Convert.ToInt32(mo["WeekOfManufacture"]);
                // The year line is written only when the year is above 0. The week is added only
                // when it is between 1 and 54, so out-of-range weeks are dropped and the year is
                // kept.
                if (ano > 0)
                    sb.AppendLine($"  {"Fabricación",-24}: {(semana > 0 && semana < 55 ? $"semana {semana} de " : "")}{ano}");
                if (tamaños.TryGetValue(inst, out var tam) && tam.h > 0 && tam.v > 0)
                {
                    // The diagonal comes from Pythagoras in centimetres, then converted to inches.
                    // For example, 53 x 30 cm gives √3709 ≈ 60.9 cm / 2.54 ≈ "24" inches.
                    var pulgadas = Math.Sqrt((double)tam.h * tam.h + (double)tam.v * tam.v) / 2.54;
                    sb.AppendLine($"  {"Tamaño aprox.",-24}: {pulgadas:0.#} pulgadas ({tam.h} x {tam.v} cm)");
                }
            }
            if (i == 0) sb.AppendLine("  No se encontró información.");
        }
        catch (Exception ex) { sb.AppendLine("  No disponible: " + ex.Message); }
        sb.AppendLine();
    }

    private static void SeccionPerifericos(StringBuilder sb)
    {
        sb.AppendLine("=== PERIFÉRICOS DE ENTRADA Y DISPOSITIVOS ESPECIALES ===");
        try
        {
            // The sorted sets list devices alphabetically and merge devices whose labels are
            // identical into a single line.
            var teclados = new SortedSet<string>();
            var ratones = new SortedSet<string>();
            var camaras = new SortedSet<string>();
            var extras = new SortedSet<string>();
            // Only Name, PNPClass and Status are requested, which keeps the result small when
            // scanning every PnP device.
            using var s = new ManagementObjectSearcher("SELECT Name, PNPClass, Status FROM Win32_PnPEntity");
            foreach (ManagementObject mo in s.Get())
            {
                var nombre = mo["Name"]?.ToString()?.Trim() ?? "";
                if (nombre.Length == 0) continue;
                var clase = mo["PNPClass"]?.ToString() ?? "";
                var estado = mo["Status"]?.ToString() ?? "";
                // The status is appended only when it is present and not "OK", so devices that
                // work normally show just their name.
                var etiqueta = estado.Length == 0 || estado.Equals("OK", StringComparison.OrdinalIgnoreCase)
                    ? nombre : nombre + " (estado: " + estado + ")";
                // The class checks come first, so a keyboard, mouse or camera is never also listed
                // as special. The DispositivoEspecial pattern is tested on the bare name, not the
                // label with its status.
                if (clase == "Keyboard") teclados.Add(etiqueta);
                else if (clase == "Mouse") ratones.Add(etiqueta);
                else if (clase == "Camera" || clase == "Image") camaras.Add(etiqueta);
                else if (DispositivoEspecial.IsMatch(nombre))
                    extras.Add(etiqueta + " [" + clase + "]");
            }
            Listar(sb, "Teclados", teclados, "No se detectaron.");
            Listar(sb, "Ratones y punteros", ratones, "No se detectaron.");
            Listar(sb, "Cámaras y escáneres", camaras, "No se detectaron.");
            Listar(sb, "Tabletas, lápices y otros dispositivos especiales", extras,
                "No se detectaron tabletas digitalizadoras, lápices ópticos ni dispositivos similares.");
            sb.AppendLine("  (La detección de dispositivos especiales se basa en el nombre que informa el driver.)");
        }
        catch (Exception ex) { sb.AppendLine("  No disponible: " + ex.Message); }
        sb.AppendLine();
    }

    /// <summary>
    /// A flag is used instead of counting items, so any IEnumerable works and is read only once.
    /// When nothing was listed, the empty message is printed instead.
    /// </summary>
    private static void Listar(StringBuilder sb, string titulo, IEnumerable<string> items, string vacio)
    {
        sb.AppendLine($"  {titulo}:");
        var algo = false;
        foreach (var it in items) { sb.AppendLine("    - " + it); algo = true; }
        if (!algo) sb.AppendLine("    " + vacio);
    }

    private static void SeccionDiscos(StringBuilder sb)
    {
        sb.AppendLine("=== DISCOS ===");
        // Datos del subsistema de almacenamiento (tipo de medio, bus y salud) por índice de disco
        var tipos = new Dictionary<string, string>();
        // The storage namespace can fail without stopping this section. In that case the
        // dictionary stays empty and every drive shows "N/D" as its type.
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            using var q = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk"));
            foreach (ManagementObject mo in q.Get())
                tipos[mo["DeviceId"]?.ToString() ?? ""] =
                    $"{TipoMedio(mo["MediaType"])} ({TipoBus(mo["BusType"])}), salud: {Salud(mo["HealthStatus"])}";
        }
        catch { }
        try
        {
            using var s = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            var i = 0;
            foreach (ManagementObject mo in s.Get())
            {
                if (i++ > 0) sb.AppendLine("  ---");
                var indice = mo["Index"]?.ToString() ?? "";
                var tipo = tipos.TryGetValue(indice, out var t) ? t : "N/D";
                sb.AppendLine($"  {"Modelo",-24}: {mo["Model"]?.ToString() ?? "N/D"}");
                sb.AppendLine($"  {"Tipo",-24}: {tipo}");
                sb.AppendLine($"  {"Tamaño",-24}: {Gigas(mo["Size"])}");
                sb.AppendLine($"  {"Serie",-24}: {mo["SerialNumber"]?.ToString()?.Trim() ?? "N/D"}");
            }
            if (i == 0) sb.AppendLine("  No se encontró información.");
        }
        catch (Exception ex) { sb.AppendLine("  Error al leer: " + ex.Message); }
        sb.AppendLine();
    }

    /// <summary>
    /// This overload only supplies the default message for a query that returns no rows.
    /// </summary>
    private static void Seccion(StringBuilder sb, string titulo, string consulta,
                                params (string Etiqueta, string Nombre, Func<object?, string>? Formato)[] campos)
        => Seccion(sb, titulo, consulta, "No se encontró información.", campos);

    /// <summary>
    /// Each field names a WMI property and an optional formatter. A null formatter prints
    /// ToString() or "N/D". Labels are left-aligned to 24 characters so the colons line up.
    /// </summary>
    private static void Seccion(StringBuilder sb, string titulo, string consulta,
                                string vacio, params (string Etiqueta, string Nombre, Func<object?, string>? Formato)[] campos)
    {
        sb.AppendLine($"=== {titulo} ===");
        try
        {
            using var s = new ManagementObjectSearcher(consulta);
            var i = 0;
            // If an exception is thrown partway through, the lines already written stay in the
            // report and the error line is added after them.
            foreach (ManagementObject mo in s.Get())
            {
                if (i++ > 0) sb.AppendLine("  ---");
                foreach (var (etiqueta, nombre, formato) in campos)
                {
                    var v = mo[nombre];
                    var txt = formato is null ? (v?.ToString() ?? "N/D") : formato(v);
                    sb.AppendLine($"  {etiqueta,-24}: {txt}");
                }
            }
            if (i == 0) sb.AppendLine("  " + vacio);
        }
        catch (Exception ex)
        {
            sb.AppendLine("  Error al leer: " + ex.Message);
        }
        sb.AppendLine();
    }

    /// <summary>
    /// This does nothing when no test is running, because _ctsRam is null between runs.
    /// </summary>
    private void BtnRamDetener_Click(object sender, RoutedEventArgs e) => _ctsRam?.Cancel();

    private async void BtnRam_Click(object sender, RoutedEventArgs e)
    {
        // A non-null _ctsRam means a test is already running, so a second click is ignored.
        if (_ctsRam != null) return;
        _ctsRam = new CancellationTokenSource();
        var token = _ctsRam.Token;
        BtnRam.IsEnabled = false;
        BtnRamDetener.IsEnabled = true;
        PnlRamMapa.Children.Clear();
        PbRam.Value = 0;
        TxtRamPct.Text = "0 %";
        // Progress is created here on the UI thread, so AplicarRam runs on that thread even though
        // the reports come from the worker task.
        var progreso = new Progress<RamInfo>(AplicarRam);
        try
        {
            TxtRam.Text = "Preparando la prueba...";
            // El trabajo se hace fuera del hilo de la interfaz para no trabar la ventana.
            var resultado = await Task.Run(() => ProbarMemoria(progreso, token));
            TxtRam.Text = resultado;
            PbRam.Value = 100;
            TxtRamPct.Text = "100 %";
        }
        catch (OperationCanceledException)
        {
            TxtRam.Text = "Prueba detenida. No se calculó ningún resultado.";
        }
        catch (Exception ex)
        {
            TxtRam.Text = "Error durante la prueba: " + ex.Message;
        }
        finally
        {
            // Clearing _ctsRam in finally resets the guard on every exit path, whether the test
            // finished, was cancelled or failed, so a new test can start.
            _ctsRam?.Dispose();
            _ctsRam = null;
            BtnRam.IsEnabled = true;
            BtnRamDetener.IsEnabled = false;
        }
    }

    private void AplicarRam(RamInfo i)
    {
        // A report with TotalBloques above 0 rebuilds the map from scratch with gray blocks. Later
        // reports only recolour one block.
        if (i.TotalBloques > 0)
        {
            PnlRamMapa.Children.Clear();
            for (var b = 0; b < i.TotalBloques; b++)
                PnlRamMapa.Children.Add(new System.Windows.Controls.Border
                {
                    Width = 26,
                    Height = 26,
                    Margin = new Thickness(2),
                    BorderThickness = new Thickness(1),
                    BorderBrush = System.Windows.Media.Brushes.Gray,
                    Background = System.Windows.Media.Brushes.LightGray,
                    ToolTip = $"Bloque {b + 1} (128 MB)"
                });
        }
        // The bounds check skips reports with a negative or out-of-range block index, so they
        // update only the text and percentage.
        if (i.Bloque >= 0 && i.Bloque < PnlRamMapa.Children.Count &&
            PnlRamMapa.Children[i.Bloque] is System.Windows.Controls.Border bloque)
            bloque.Background = i.Error
                ? System.Windows.Media.Brushes.Red
                : System.Windows.Media.Brushes.LightGreen;
        // An empty Texto keeps the previous message on screen while the percentage still updates.
        if (!string.IsNullOrEmpty(i.Texto)) TxtRam.Text = i.Texto;
        PbRam.Value = i.Porcentaje;
        TxtRamPct.Text = $"{i.Porcentaje:0} %";
    }

    /// <summary>
    /// FreePhysicalMemory is in kilobytes, so it is multiplied by 1024. Only the first row is used.
    /// Returns 0 when the query fails or returns nothing.
    /// </summary>
    private static long MemoriaLibreBytes()
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT FreePhysicalMemory FROM Win32_OperatingSystem");
            foreach (ManagementObject mo in s.Get())
                return Convert.ToInt64(mo["FreePhysicalMemory"]) * 1024; // viene en kilobytes
        }
        catch { }
        return 0;
    }

    private static long MemoriaTotalBytes()
    {
        // Capacidad instalada (suma de todos los módulos de RAM)
        long total = 0;
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");
            foreach (ManagementObject mo in s.Get())
                if (mo["Capacity"] != null) total += Convert.ToInt64(mo["Capacity"]);
        }
        catch { }
        // The installed capacity is preferred. The OS-visible total is used only when no module
        // reports a capacity, and 0 means both attempts failed.
        if (total > 0) return total;
        // Respaldo: RAM que ve el sistema (descontando la reservada por el hardware)
        try
        {
            using var s = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem");
            foreach (ManagementObject mo in s.Get())
                return Convert.ToInt64(mo["TotalVisibleMemorySize"]) * 1024; // viene en kilobytes
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Uses integer division, so the result is rounded down: 3 of 8 gives 300 / 8 = "37 %".
    /// Math.Max makes a total of 0 divide by 1 instead of throwing.
    /// </summary>
    private static string Porc(int actual, int total) => $"{actual * 100 / Math.Max(total, 1)} %";
}
