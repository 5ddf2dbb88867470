/*
 * Drives the window. When it loads, it reads the hardware inventory, starts temperature readings,
 * checks the benchmark, reviews the disks and builds the virtual keyboard. On close, it cancels
 * the benchmark and RAM work and stops the temperature readings. The disk review is a fixed
 * pipeline on the UI thread: physical disks come from WMI, raw SMART records are read, the two are
 * matched by name, gaps are filled from LibreHardwareMonitor sensors and then from SMART, and the
 * result is a text report plus one coloured card per disk. Evaluar turns each disk into a level
 * from 0 to 3 that indexes the verdict colour and label tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using LibreHardwareMonitor.Hardware;

namespace MonitorPC
{
    public partial class MainWindow : Window
    {
        private readonly Dictionary<Key, List<Border>> _teclasVisuales = new();
        private readonly HashSet<Key> _teclasPulsadas = new();

        private readonly Dictionary<string, (double min, double max)> _registro = new();
        private DateTime _registroDesde = DateTime.Now;

        private Computer? _pc;
        private DispatcherTimer? _timer;
        private CancellationTokenSource? _ctsScan, _ctsRam, _ctsBench;
        /// <summary>
        /// _cargandoInventario guards CargarInventario against a second run while one is still
        /// awaiting.
        /// </summary>
        private bool _cargandoInventario, _scanCargado, _chkFPermitido, _chkRPermitido, _chkEjecutando, _pruebaIniciada;

        public MainWindow()
        {
            InitializeComponent();
            // RevisarDiscos runs after IniciarTemperaturas, so CompletarConSensores and
            // TextoSensores can find _pc already set if that call creates it.
            Loaded += (_, _) => { CargarInventario(); IniciarTemperaturas(); VerificarBenchmark(); RevisarDiscos(); ConstruirTeclado(); ActualizarResumenTeclado(); };
            // Only the benchmark and RAM token sources are cancelled here, along with stopping the
            // temperature readings.
            Closed += (_, _) => { _ctsBench?.Cancel(); _ctsRam?.Cancel(); DetenerTemperaturas(); };
        }

        private void Pestanas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested inside the tabs, so events whose
            // source is not the tab control itself are ignored.
            if (!ReferenceEquals(e.OriginalSource, Pestanas)) return;
            // Focusing the keyboard panel when its tab is shown lets key presses reach it without
            // a click.
            if (ReferenceEquals(Pestanas.SelectedItem, TabTeclado))
                PanelTeclado.Focus();
        }

        private void BtnActualizar_Click(object sender, RoutedEventArgs e) => CargarInventario();

        private void BtnDiscos_Click(object sender, RoutedEventArgs e) => RevisarDiscos();

        /// <summary>
        /// The inventory is built on a thread-pool thread via Task.Run. The text is assigned after
        /// the await, back on the UI thread. Any exception is shown in the output box instead of
        /// escaping the async void method.
        /// </summary>
        private async void CargarInventario()
        {
            // The flag is set and cleared only on the UI thread, so this check is enough to drop
            // re-entrant calls, such as repeated clicks on Actualizar.
            if (_cargandoInventario) return;
            _cargandoInventario = true;
            BtnActualizar.IsEnabled = false;
            TxtSalida.Text = "Leyendo el hardware, esto puede tardar unos segundos...";
            try
            {
                string texto = await Task.Run(() => ConstruirInventario());
                TxtSalida.Text = texto;
            }
            catch (Exception ex)
            {
                TxtSalida.Text = "Error al leer el inventario: " + ex.Message;
            }
            finally
            {
                BtnActualizar.IsEnabled = true;
                _cargandoInventario = false;
            }
        }

        // ---------------- Discos y SMART ----------------

        private void RevisarDiscos()
        {
            // The order matters: EmparejarSmart must set d.Smart before CompletarConSensores,
            // whose fallback reads temperature and life from the linked SMART record. All of this
            // runs synchronously on the UI thread.
            var discos = LeerDiscosWindows();
            List<SmartDisco> smarts = LeerSmart(out string? errorSmart);
            EmparejarSmart(discos, smarts);
            CompletarConSensores(discos);

            var sb = new StringBuilder();
            TextoEstadoWindows(sb, discos);
            TextoSensores(sb);
            TextoSmart(sb, smarts, errorSmart);
            sb.AppendLine("Criterios de la opinión (orientativos, definidos por esta aplicación):");
            sb.AppendLine("- MALO (rojo): Windows lo informa no saludable, predice fallo, queda menos del 10 % de");
            sb.AppendLine($"  vida, algún contador crítico llega a {LimiteContadorMalo} o más, o la temperatura es de 70 °C o más.");
            sb.AppendLine("- REGULAR (amarillo): advertencia de Windows, vida restante menor al 50 %, algún");
            sb.AppendLine("  contador crítico mayor a cero, o temperatura de 60 °C o más.");
            sb.AppendLine("- ÓPTIMO (celeste): sin fallos, pero con desgaste moderado (vida del 50 al 89 %),");
            sb.AppendLine("  temperatura de 51 a 59 °C, errores de cable o datos insuficientes.");
            sb.AppendLine("- EXCELENTE (azul): sin alertas y con datos suficientes para evaluar.");
            sb.AppendLine();
            sb.AppendLine("Nota: SMART es una señal de alerta temprana, no una garantía. Un disco");
            sb.AppendLine("puede fallar sin avisar, así que conviene tener copias de lo importante.");
            TxtDiscos.Text = sb.ToString();

            // Cards are rebuilt from the same disk list the text report used, so both show the
            // same data.
            MostrarVeredictos(discos);
        }

        /// <summary>
        /// Reads disks from the Storage namespace first, which gives media type, bus and health.
        /// Any failure is swallowed. Win32_DiskDrive is queried only when that produced no disks,
        /// and those entries keep Tipo "N/D" and Salud null.
        /// </summary>
        private static List<DiscoFisico> LeerDiscosWindows()
        {
            var lista = new List<DiscoFisico>();
            try
            {
                var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
                scope.Connect();
                using var s = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk"));
                foreach (ManagementObject d in s.Get())
                    lista.Add(new DiscoFisico
                    {
                        Nombre = d["FriendlyName"]?.ToString()?.Trim() ?? "Disco",
                        Tipo = $"{TipoMedio(d["MediaType"])} ({TipoBus(d["BusType"])})",
                        Salud = d["HealthStatus"] != null ? Convert.ToInt32(d["HealthStatus"]) : null,
                        Tamano = d["Size"]
                    });
            }
            catch { }

            // Respaldo: WMI clásico, menos detallado
            if (lista.Count == 0)
            {
                try
                {
                    using var s = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                    foreach (ManagementObject d in s.Get())
                        lista.Add(new DiscoFisico
                        {
                            Nombre = d["Model"]?.ToString()?.Trim() ?? "Disco",
                            Tamano = d["Size"]
                        });
                }
                catch { }
            }
            return lista;
        }

        /// <summary>
        /// Builds a map of failure predictions by InstanceName first, then parses each ATAPI SMART
        /// record and attaches its prediction by the same instance name. On an exception, the
        /// message goes to error and the records parsed so far are still returned.
        /// </summary>
        private static List<SmartDisco> LeerSmart(out string? error)
        {
            error = null;
            var lista = new List<SmartDisco>();
            try
            {
                // Qué discos predicen un fallo según su propia evaluación
                var scopeStd = new ManagementScope(@"\\.\root\WMI");
                scopeStd.Connect();
                var predic = new Dictionary<string, bool>();
                using (var s = new ManagementObjectSearcher(scopeStd,
                    new ObjectQuery("SELECT * FROM MSStorageDriver_FailurePredictStatus")))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        bool pred = false;
                        if (o["PredictFailure"] is bool b) pred = b;
                        // A missing InstanceName becomes the empty key; a repeated name keeps the
                        // last prediction.
                        predic[o["InstanceName"]?.ToString() ?? ""] = pred;
                    }
                }

                using (var s = new ManagementObjectSearcher(scopeStd,
                    new ObjectQuery("SELECT * FROM MSStorageDriver_ATAPISmartData")))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        var datos = o["VendorSpecific"] as byte[];
                        // Records shorter than 362 bytes (2 header bytes plus 30 slots of 12) are
                        // skipped rather than read out of range.
                        if (datos == null || datos.Length < 2 + 30 * 12) continue;
                        var sd = new SmartDisco { Instancia = o["InstanceName"]?.ToString() ?? "" };
                        if (predic.TryGetValue(sd.Instancia, out bool fallo)) sd.PredicFallo = fallo;

                        // 30 atributos de 12 bytes a partir del byte 2
                        for (int i = 0; i < 30; i++)
                        {
                            // Each 12-byte slot holds the id at offset 0, the current value at 3,
                            // the worst value at 4, and six raw bytes at 5 to 10.
                            int off = 2 + i * 12;
                            int id = datos[off];
                            // An id of 0 marks an empty slot.
                            if (id == 0) continue;
                            int actual = datos[off + 3];
                            int peor = datos[off + 4];
                            long crudo = 0;
                            // The raw bytes are little-endian. The loop starts at the last byte so
                            // it ends up most significant: bytes 2A 01 00 00 00 00 give 0x012A =
                            // 298.
                            for (int b = 5; b >= 0; b--)
                                crudo = (crudo << 8) | datos[off + 5 + b];
                            sd.Attrs[id] = new SmartAttr(actual, peor, crudo);
                        }
                        lista.Add(sd);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return lista;
        }

        /// <summary>
        /// Keeps only letters and digits and upper-cases them, so "Disco-A 1" and "disco a1" both
        /// become "DISCOA1".
        /// </summary>
        private static string Norm(string s) =>
            new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        /// <summary>
        /// Takes the text after "Prod_" up to the next backslash and normalizes it. For example,
        /// "X\Prod_Disco_Uno\Y" gives "DISCOUNO". It returns null when there is no "Prod_".
        /// </summary>
        private static string? ProdDeInstancia(string inst)
        {
            int i = inst.IndexOf("Prod_", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            string t = inst.Substring(i + 5);
            int fin = t.IndexOf('\\');
            if (fin >= 0) t = t.Substring(0, fin);
            return Norm(t);
        }

        /// <summary>
        /// Both strings are normalized. The product must have at least 4 characters and the name at
        /// least 3 before either may contain the other, so very short fragments cannot match.
        /// </summary>
        private static bool CoincideNombre(string nombreNorm, string? prod) =>
            !string.IsNullOrEmpty(prod) && prod.Length >= 4 && nombreNorm.Length >= 3 &&
            (nombreNorm.Contains(prod) || prod.Contains(nombreNorm));

        /// <summary>
        /// Each SMART record goes to at most one disk. Disks are matched in list order, so when two
        /// disks fit the same record, the earlier one wins and the later one stays without SMART.
        /// </summary>
        private static void EmparejarSmart(List<DiscoFisico> discos, List<SmartDisco> smarts)
        {
            // Con un solo disco y un solo registro no hay ambigüedad posible
            if (discos.Count == 1 && smarts.Count == 1)
            {
                discos[0].Smart = smarts[0];
                smarts[0].Asignado = true;
                smarts[0].NombreDisco = discos[0].Nombre;
                return;
            }
            foreach (var d in discos)
            {
                string nombre = Norm(d.Nombre);
                var candidato = smarts.FirstOrDefault(s =>
                    !s.Asignado && CoincideNombre(nombre, ProdDeInstancia(s.Instancia)));
                if (candidato != null)
                {
                    d.Smart = candidato;
                    candidato.Asignado = true;
                    candidato.NombreDisco = d.Nombre;
                }
            }
        }

        /// <summary>
        /// Fills missing temperature and life first from LibreHardwareMonitor storage hardware,
        /// matched to disks by normalized name containment, then from the linked SMART attributes.
        /// Exceptions from the sensors are swallowed, and whatever was filled before them is kept.
        /// </summary>
        private void CompletarConSensores(List<DiscoFisico> discos)
        {
            if (_pc != null)
            {
                try
                {
                    foreach (var hw in _pc.Hardware)
                    {
                        if (hw.HardwareType != HardwareType.Storage) continue;
                        hw.Update();
                        string hn = Norm(hw.Name);
                        var d = discos.FirstOrDefault(x =>
                        {
                            string nx = Norm(x.Nombre);
                            return nx.Length >= 3 && hn.Length >= 3 && (nx == hn || nx.Contains(hn) || hn.Contains(nx));
                        });
                        if (d == null) continue;
                        foreach (var sensor in hw.Sensors)
                        {
                            if (sensor.Value == null) continue;
                            float v = sensor.Value.Value;
                            if (sensor.SensorType == SensorType.Temperature)
                            {
                                // Only the first temperature between 0 and 150 °C is kept. Zero or
                                // absurd readings are ignored.
                                if (d.Temp == null && v > 0 && v < 150)
                                    d.Temp = v;
                            }
                            else if (sensor.Name.Equals("Life", StringComparison.OrdinalIgnoreCase) ||
                                     sensor.Name.Equals("Remaining Life", StringComparison.OrdinalIgnoreCase))
                            {
                                // A Life sensor always overwrites Vida, even a value already
                                // derived from Percentage Used.
                                d.Vida = v;
                            }
                            else if (d.Vida == null &&
                                     sensor.Name.Equals("Percentage Used", StringComparison.OrdinalIgnoreCase))
                            {
                                // Percentage Used is turned into remaining life, for example 7 %
                                // used gives 93 %, and only when no life value exists yet.
                                d.Vida = 100 - v;
                            }
                        }
                    }
                }
                catch { }
            }

            // Si aun falta temperatura o vida, se toman de los atributos SMART
            foreach (var d in discos)
            {
                if (d.Smart == null) continue;
                if (d.Temp == null && d.Smart.Attrs.TryGetValue(194, out var at194))
                    d.Temp = at194.Crudo & 0xFF;
                // Attribute 231 supplies life only when its current value is at most 100, so it
                // can be read as a percentage.
                if (d.Vida == null && d.Smart.Attrs.TryGetValue(231, out var at231) && at231.Valor <= 100)
                    d.Vida = at231.Valor;
            }
        }

        // ---------------- Evaluación y presentación ----------------

        private static (int Nivel, List<string> Problemas) Evaluar(DiscoFisico d)
        {
            int nivel = 0;
            var problemas = new List<string>();
            // Marca only ever raises the level, but it records every reason, even a milder one.
            void Marca(int n, string motivo) { if (n > nivel) nivel = n; problemas.Add(motivo); }

            if (d.Salud == 2) Marca(3, "Windows informa el disco como no saludable");
            else if (d.Salud == 1) Marca(2, "Windows informa una advertencia de salud");

            if (d.Smart?.PredicFallo == true)
                Marca(3, "El disco predice un fallo próximo (SMART)");

            if (d.Vida is double v)
            {
                // Under 10 % is level 3, 10 to under 50 is level 2, and 50 to under 90 is level 1;
                // 90 % or more adds nothing.
                if (v < 10) Marca(3, $"Vida restante muy baja ({v:0} %)");
                else if (v < 50) Marca(2, $"Vida restante baja ({v:0} %)");
                else if (v < 90) Marca(1, $"Desgaste moderado (vida restante {v:0} %)");
            }
            if (d.Temp is double t)
            {
                // 70 °C or more is level 3, 60 to under 70 is level 2, and above 50 is level 1;
                // exactly 50 °C adds nothing.
                if (t >= 70) Marca(3, $"Temperatura muy alta ({t:0} °C)");
                else if (t >= 60) Marca(2, $"Temperatura alta ({t:0} °C)");
                else if (t > 50) Marca(1, $"Temperatura algo elevada ({t:0} °C)");
            }

            if (d.Smart != null)
            {
                // Según el estándar, en estos atributos el dato crudo es el recuento:
                // sectores reasignados (5), errores incorregibles (187), eventos de
                // reasignación (196), sectores pendientes (197) y sectores incorregibles (198).
                foreach (var (id, nombre) in new (int, string)[]
                    {
                        (5, "Sectores reasignados"),
                        (187, "Errores incorregibles"),
                        (196, "Eventos de reasignación"),
                        (197, "Sectores pendientes"),
                        (198, "Sectores incorregibles")
                    })
                {
                    // Any nonzero count is at least level 2, and reaching LimiteContadorMalo makes
                    // it level 3.
                    if (d.Smart.Attrs.TryGetValue(id, out var a) && a.Crudo > 0)
                        Marca(a.Crudo >= LimiteContadorMalo ? 3 : 2,
                              $"{nombre}: {a.Crudo}");
                }
                // CRC errors never raise the disk above level 1.
                if (d.Smart.Attrs.TryGetValue(199, out var a199) && a199.Crudo > 0)
                    Marca(1, $"Errores CRC de interfaz: {a199.Crudo} (suelen deberse al cable SATA)");
            }

            // Sin SMART ni vida útil, la evaluación queda limitada
            if (d.Smart == null && d.Vida == null)
                Marca(1, "No hay datos SMART ni de vida útil: la evaluación es limitada");

            return (nivel, problemas);
        }

        /// <summary>
        /// Parses a colour string such as "#RRGGBB" with ColorConverter.
        /// </summary>
        private static SolidColorBrush Pincel(string hex) =>
            new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        private static System.Windows.Controls.TextBlock NuevaLinea(string texto,
            System.Windows.Media.Brush color, double tam = 13, bool negrita = false, bool cursiva = false) =>
            new System.Windows.Controls.TextBlock
            {
                Text = texto,
                Foreground = color,
                FontSize = tam,
                FontWeight = negrita ? System.Windows.FontWeights.Bold
                                     : System.Windows.FontWeights.Normal,
                FontStyle = cursiva ? System.Windows.FontStyles.Italic
                                    : System.Windows.FontStyles.Normal,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            };

        /// <summary>
        /// Clears the panel and adds one rounded card per disk. The text colour comes from
        /// TextosVeredicto and the background from FondosVeredicto, both indexed by the level from
        /// Evaluar.
        /// </summary>
        private void MostrarVeredictos(List<DiscoFisico> discos)
        {
            PnlVeredictos.Children.Clear();
            foreach (var d in discos)
            {
                var (nivel, problemas) = Evaluar(d);
                var color = Pincel(TextosVeredicto[nivel]);
                string temp = d.Temp is double tt ? $"{tt:0} °C" : "N/D";
                string vida = d.Vida is double vv ? $"{vv:0} %" : "N/D";

                var panel = new System.Windows.Controls.StackPanel();
                panel.Children.Add(NuevaLinea($"{d.Nombre}  -  {EtiquetasVeredicto[nivel]}", color, 20, true));
                panel.Children.Add(NuevaLinea(
                    $"Tipo: {d.Tipo}   |   Temperatura: {temp}   |   Vida restante: {vida}   |   Tamaño: {Gigas(d.Tamano)}",
                    color));

                if (problemas.Count == 0)
                {
                    panel.Children.Add(NuevaLinea(
                        "Sin alertas: no se encontraron señales de problemas en los datos disponibles.",
                        color));
                }
                else
                {
                    panel.Children.Add(NuevaLinea("Motivos:", color, negrita: true));
                    foreach (string p in problemas)
                        panel.Children.Add(NuevaLinea("* " + p, color));
                }

                panel.Children.Add(NuevaLinea(
                    "Evaluación orientativa de esta aplicación; no es un diagnóstico definitivo.",
                    color, 11, cursiva: true));

                PnlVeredictos.Children.Add(new System.Windows.Controls.Border
                {
                    Background = Pincel(FondosVeredicto[nivel]),
                    CornerRadius = new System.Windows.CornerRadius(6),
                    Padding = new System.Windows.Thickness(12),
                    Margin = new System.Windows.Thickness(0, 0, 0, 8),
                    Child = panel
                });
            }
        }

        private static void TextoEstadoWindows(StringBuilder sb, List<DiscoFisico> discos)
        {
            sb.AppendLine("=== ESTADO SEGÚN WINDOWS ===");
            if (discos.Count == 0) sb.AppendLine("  No se encontró información.");
            foreach (var d in discos)
            {
                sb.AppendLine($"  Disco            : {d.Nombre}");
                sb.AppendLine($"  Tipo             : {d.Tipo}");
                sb.AppendLine($"  Estado de salud  : {Salud(d.Salud)}");
                sb.AppendLine($"  Tamaño           : {Gigas(d.Tamano)}");
                sb.AppendLine("  ---");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Lists every sensor of each storage hardware item, with N/D for empty values. If an
        /// exception occurs partway, the lines written so far stay and an error line follows them.
        /// </summary>
        private void TextoSensores(StringBuilder sb)
        {
            sb.AppendLine("=== SENSORES DE LOS DISCOS ===");
            if (_pc == null)
            {
                sb.AppendLine("  Los sensores no están iniciados.");
                sb.AppendLine();
                return;
            }
            try
            {
                int n = 0;
                foreach (var hw in _pc.Hardware)
                {
                    if (hw.HardwareType != HardwareType.Storage) continue;
                    n++;
                    hw.Update();
                    sb.AppendLine($"  {hw.Name}");
                    // The builder length is saved before the sensor loop; if it is unchanged
                    // afterwards, no sensor line was written.
                    int vacio = sb.Length;
                    foreach (var sensor in hw.Sensors)
                    {
                        string val = sensor.Value == null
                            ? "N/D" : $"{sensor.Value.Value:0.##} {Unidad(sensor.SensorType)}";
                        sb.AppendLine($"    {sensor.Name,-28}: {val}");
                    }
                    if (sb.Length == vacio) sb.AppendLine("    Sin sensores disponibles.");
                    sb.AppendLine("  ---");
                }
                if (n == 0) sb.AppendLine("  No se encontraron discos.");
            }
            catch (Exception ex) { sb.AppendLine("  Error al leer: " + ex.Message); }
            sb.AppendLine();
        }

        /// <summary>
        /// Stops early on a read error or when there are no records. Otherwise it prints each
        /// disk's attributes sorted by id. It then tells apart three outcomes: critical counters
        /// above zero, no critical attribute reported at all, and reported critical attributes that
        /// are all zero.
        /// </summary>
        private static void TextoSmart(StringBuilder sb, List<SmartDisco> smarts, string? error)
        {
            sb.AppendLine("=== ATRIBUTOS SMART (discos SATA) ===");
            if (error != null)
            {
                sb.AppendLine("  No disponible: " + error);
                sb.AppendLine();
                return;
            }
            if (smarts.Count == 0)
            {
                sb.AppendLine("  No disponible para estos discos. Es normal en discos NVMe, USB o con");
                sb.AppendLine("  controladores RAID, que no exponen SMART de esta forma.");
                sb.AppendLine();
                return;
            }

            // The same five critical counters that Evaluar checks.
            var clave = new HashSet<int> { 5, 187, 196, 197, 198 };
            foreach (var sd in smarts)
            {
                sb.AppendLine($"  Disco: {sd.NombreDisco ?? sd.Instancia}");
                if (sd.PredicFallo != null)
                    sb.AppendLine($"  Predicción de fallo del disco: {(sd.PredicFallo.Value ? "SÍ, haz una copia de seguridad ya" : "no")}");
                sb.AppendLine();
                sb.AppendLine("   ID  Atributo                                   Valor  Peor   Dato crudo");

                var avisos = new List<string>();
                var usados = new List<int>();
                foreach (var kv in sd.Attrs.OrderBy(k => k.Key))
                {
                    int id = kv.Key;
                    var a = kv.Value;
                    // For 190 and 194, only the lowest raw byte is shown, as degrees, matching
                    // CompletarConSensores.
                    string bruto = id is 194 or 190 ? $"{a.Crudo & 0xFF} °C" : a.Crudo.ToString();
                    sb.AppendLine($"  {id,3}  {NombreSmart(id),-42} {a.Valor,5}  {a.Peor,5}   {bruto}");
                    if (clave.Contains(id))
                    {
                        usados.Add(id);
                        if (a.Crudo > 0) avisos.Add($"{NombreSmart(id)}: {a.Crudo}");
                    }
                }
                sb.AppendLine();
                if (avisos.Count > 0)
                {
                    sb.AppendLine("  ATENCIÓN: atributos críticos con valores mayores a cero:");
                    foreach (string w in avisos) sb.AppendLine("   - " + w);
                    sb.AppendLine("  Es una señal de alerta. Haz copia de seguridad de lo importante.");
                }
                else if (usados.Count == 0)
                {
                    sb.AppendLine("  Este disco no informa los atributos críticos habituales (5, 187, 196, 197, 198),");
                    sb.AppendLine("  así que esta revisión es limitada.");
                }
                else
                {
                    sb.AppendLine($"  Sin alertas en los atributos críticos que este disco informa ({string.Join(", ", usados)}).");
                }
                if (sd.Attrs.TryGetValue(199, out var crc) && crc.Crudo > 0)
                    sb.AppendLine("  Hay errores de CRC de interfaz (199): suelen deberse al cable SATA.");
                sb.AppendLine("  ---");
            }
            sb.AppendLine("  El significado exacto de cada atributo puede variar según el fabricante.");
            sb.AppendLine();
        }

        /// <summary>
        /// Ids not listed here are shown with their number as vendor-specific. 171/181 and 172/182
        /// share labels.
        /// </summary>
        private static string NombreSmart(int id) => id switch
        {
            1 => "Tasa de errores de lectura",
            5 => "Sectores reasignados",
            9 => "Horas de encendido",
            12 => "Ciclos de encendido",
            171 => "Fallos de programación",
            172 => "Fallos de borrado",
            173 => "Desgaste de celdas (cuenta)",
            174 => "Apagados inesperados",
            177 => "Desgaste (wear leveling)",
            181 => "Fallos de programación",
            182 => "Fallos de borrado",
            187 => "Errores incorregibles",
            188 => "Tiempos de espera de comando",
            190 => "Temperatura del aire",
            194 => "Temperatura",
            196 => "Eventos de reasignación",
            197 => "Sectores pendientes",
            198 => "Sectores incorregibles",
            199 => "Errores CRC de interfaz",
            231 => "Vida restante del SSD",
            241 => "Total escrito (unidad según fabricante)",
            242 => "Total leído (unidad según fabricante)",
            _ => $"Atributo {id} (específico del fabricante)"
        };

        /// <summary>
        /// Unknown media codes are shown as "Tipo no especificado", and a null value as "N/D".
        /// </summary>
        private static string TipoMedio(object? v) => v == null ? "N/D" : Convert.ToInt32(v) switch
        {
            3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Tipo no especificado"
        };

        /// <summary>
        /// Unknown bus codes are shown with their number, for example 99 gives "bus 99".
        /// </summary>
        private static string TipoBus(object? v) => v == null ? "N/D" : Convert.ToInt32(v) switch
        {
            3 => "ATA", 7 => "USB", 8 => "RAID", 11 => "SATA", 17 => "NVMe",
            _ => "bus " + Convert.ToInt32(v)
        };

        private static string Salud(object? v) => v == null ? "N/D" : Convert.ToInt32(v) switch
        {
            0 => "Saludable", 1 => "Advertencia", 2 => "No saludable", _ => "Desconocido"
        };

        /// <summary>
        /// Sensor types without a listed unit get an empty suffix.
        /// </summary>
        private static string Unidad(SensorType t) => t switch
        {
            SensorType.Temperature => "°C",
            SensorType.Level => "%",
            SensorType.Load => "%",
            SensorType.Data => "GB",
            SensorType.Throughput => "B/s",
            _ => ""
        };
    }
}
