/*
 * Runs a read-only surface test on a physical disk, reports the results, offers chkdsk on one of
 * the disk's volumes, and builds the keyboard viewer. The surface scan runs in EscanearSuperficie
 * on a worker thread: it times 1 MB reads and sends ScanInfo batches through IProgress to
 * AplicarScan, which paints a grid of zones. ArmarInformeScan turns the ResultadoScan and SMART
 * counters into text and decides whether chkdsk /r may be offered. The shared fields _ctsScan,
 * _chkEjecutando, _chkFPermitido and _chkRPermitido act as run and permission flags, and
 * ActualizarBotonesChk reads them to enable the buttons. Each flag change is followed by a call to
 * that method.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using LibreHardwareMonitor.Hardware;

namespace MonitorPC
{
    public partial class MainWindow : Window
    {
        // =====================================================================
        // Test de superficie: mapa de zonas del disco, informe y chkdsk del volumen elegido.
        // =====================================================================
        private void CmbDisco_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a DiscoScan item can drive the volume list, so any other selection is ignored.
            if (CmbDisco.SelectedItem is not DiscoScan d) return;
            CmbVolumen.ItemsSource = d.Volumenes;
            // The first volume is preselected so chkdsk has a target without another click. An
            // empty list leaves nothing selected, and ActualizarBotonesChk then disables every
            // chkdsk button.
            if (d.Volumenes.Count > 0) CmbVolumen.SelectedIndex = 0;
            // Cambió el disco: lo ya analizado deja de valer para los botones de reparación.
            _chkFPermitido = false; _chkRPermitido = false;
            ActualizarBotonesChk();
        }

        private void ActualizarBotonesChk()
        {
            // A chkdsk button is usable only when a volume exists, no chkdsk is running and no
            // scan is active; a scan is active exactly while _ctsScan is non-null.
            var ok = CmbVolumen.Items.Count > 0 && !_chkEjecutando && _ctsScan == null;
            BtnChkScan.IsEnabled = ok;
            // /f and /r also need their permission flags. The scan report sets the /r flag and a
            // /scan run that returns code 3 sets the /f flag.
            BtnChkF.IsEnabled = ok && _chkFPermitido;
            BtnChkR.IsEnabled = ok && _chkRPermitido;
        }

        // Detener: no aborta nada, solo deja de leer y muestra lo medido hasta ese momento.
        private void BtnScanDetener_Click(object sender, RoutedEventArgs e) => _ctsScan?.Cancel();

        private async void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            // The null check on _ctsScan and the _chkEjecutando flag keep a second scan or a scan
            // during chkdsk from starting on a repeated click.
            if (_ctsScan != null || _chkEjecutando) return;
            if (CmbDisco.SelectedItem is not DiscoScan disco)
            { TxtScan.Text = "Elige un disco de la lista."; return; }
            // Index 0 of CmbModo is the quick mode. Any other index is the full mode, which must
            // first be confirmed.
            var rapido = CmbModo.SelectedIndex == 0;
            if (!rapido && MessageBox.Show(
                    "El modo completo lee todo el disco. Puede tardar desde unos minutos hasta varias horas, " +
                    "según el tamaño y el tipo de disco, y el equipo puede notarse más lento. " +
                    "No modifica nada y puedes detenerlo cuando quieras.\r\n\r\n¿Continuar?",
                    "Test de superficie", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Creating the token source also marks the scan as running for ActualizarBotonesChk,
            // so the call a few lines below disables every chkdsk button.
            _ctsScan = new CancellationTokenSource();
            var token = _ctsScan.Token;
            BtnScan.IsEnabled = false; BtnScanDetener.IsEnabled = true;
            CmbDisco.IsEnabled = false; CmbModo.IsEnabled = false;
            _chkFPermitido = false; _chkRPermitido = false; ActualizarBotonesChk();
            PnlScanMapa.Children.Clear();
            PbScan.Value = 0; TxtScanPct.Text = "0 %";

            // Progress captures the UI synchronization context here, so AplicarScan runs on the UI
            // thread even though reports come from the worker.
            var progreso = new Progress<ScanInfo>(AplicarScan);
            try
            {
                TxtScan.Text = "Preparando la prueba...";
                // Task.Run keeps the blocking disk reads off the UI thread; the token lets the
                // stop button end the loops early.
                var res = await Task.Run(() => EscanearSuperficie(disco, rapido, progreso, token));
                // An opening error means nothing was read, so no report is built and the finally
                // block still restores the controls.
                if (res.ErrorApertura != null)
                {
                    TxtScan.Text = "No se pudo leer el disco: " + res.ErrorApertura +
                        "\r\n\r\nLa lectura directa del disco necesita ejecutar la aplicación como administrador.";
                    return;
                }
                var (informe, chkrOfrecido) = ArmarInformeScan(disco, res);
                TxtScan.Text = informe;
                // Only the report can grant /r. The /f permission stays false until a /scan run
                // finds errors.
                _chkRPermitido = chkrOfrecido;
                // The bar is forced to 100 only after a full run; a stopped or error-limited run
                // keeps the last partial percentage.
                if (!res.Interrumpido && !res.LimiteAlcanzado)
                {
                    PbScan.Value = 100; TxtScanPct.Text = "100 %";
                }
            }
            catch (Exception ex)
            {
                TxtScan.Text = "Error durante la prueba: " + ex.Message;
            }
            finally
            {
                // Clearing _ctsScan is what marks the scan as finished, both for the guard in this
                // method and for ActualizarBotonesChk.
                _ctsScan?.Dispose(); _ctsScan = null;
                BtnScan.IsEnabled = true; BtnScanDetener.IsEnabled = false;
                CmbDisco.IsEnabled = true; CmbModo.IsEnabled = true;
                ActualizarBotonesChk();
            }
        }

        private void AplicarScan(ScanInfo i)
        {
            // Only the first report carries a non-zero TotalCeldas, so the grid is rebuilt once
            // per scan and later reports just recolour cells.
            if (i.TotalCeldas > 0)
            {
                PnlScanMapa.Children.Clear();
                for (var n = 0; n < i.TotalCeldas; n++)
                    PnlScanMapa.Children.Add(new Border
                    {
                        Width = 12, Height = 12, Margin = new Thickness(1),
                        BorderThickness = new Thickness(0.5), BorderBrush = Brushes.Gray,
                        Background = Brushes.LightGray, ToolTip = $"Zona {n + 1} de {i.TotalCeldas}"
                    });
            }
            // Cambios holds (cell, state) pairs; out-of-range indexes are skipped. State 3 paints
            // red, 2 gold, 1 green, and anything else light grey.
            if (i.Cambios != null)
                foreach (var (celda, estado) in i.Cambios)
                    if (celda >= 0 && celda < PnlScanMapa.Children.Count
                        && PnlScanMapa.Children[celda] is Border b)
                        b.Background = estado switch
                        {
                            3 => Brushes.Red,
                            2 => Brushes.Gold,
                            1 => Brushes.LightGreen,
                            _ => Brushes.LightGray
                        };
            if (!string.IsNullOrEmpty(i.Texto)) TxtScan.Text = i.Texto;
            // The percentage is capped at 100 for both the bar and its label.
            PbScan.Value = Math.Min(100, i.Porcentaje);
            TxtScanPct.Text = $"{Math.Min(100, i.Porcentaje):0} %";
        }

        /// <summary>
        /// Formats a duration as hours:minutes:seconds with the hours not wrapped at 24. For
        /// example, 3725 s gives 01:02:05 and 90000 s gives 25:00:00; negative input shows as
        /// 00:00:00.
        /// </summary>
        private static string Hms(double segundos)
        {
            var t = TimeSpan.FromSeconds(Math.Max(0, segundos));
            return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
        }

        // Contadores que delatan daño real en el disco (subconjunto de la lectura SMART).
        private static (Dictionary<int, long>? criticos, bool? prediceFallo) SmartCriticos(string modelo)
        {
            try
            {
                // Any failure in the SMART read or matching returns (null, null), so the scan
                // report treats SMART as unavailable instead of stopping.
                var discos = LeerSmart(out _);
                if (discos.Count == 0) return (null, null);
                // A temporary DiscoFisico carrying only the model name lets EmparejarSmart match
                // it against the SMART entries. No match leaves Smart null.
                var d = new DiscoFisico { Nombre = modelo };
                EmparejarSmart(new List<DiscoFisico> { d }, discos);
                if (d.Smart == null) return (null, null);
                var r = new Dictionary<int, long>();
                // Only these five attribute IDs are kept, with their raw values. IDs the disk does
                // not report are simply absent from the dictionary.
                foreach (var id in new[] { 5, 187, 196, 197, 198 })
                    if (d.Smart.Attrs.TryGetValue(id, out var a)) r[id] = a.Crudo;
                return (r, d.Smart.PredicFallo);
            }
            catch { return (null, null); }
        }

        // Lectura del disco con cronometraje por bloque de 1 MB: completa (todo el disco)
        // o rápida (una muestra por zona). No modifica nada.
        private static ResultadoScan EscanearSuperficie(DiscoScan disco, bool rapido,
            IProgress<ScanInfo> progreso, CancellationToken ct)
        {
            var r = new ResultadoScan { Rapido = rapido };
            // A sector size of zero or less falls back to 512 bytes.
            int bps = disco.BytesSector > 0 ? disco.BytesSector : 512;
            // Rounds the size down to whole sectors. For example, 1,000,000 bytes with 512-byte
            // sectors becomes 999,936.
            long tamano = disco.Tamano - disco.Tamano % bps; // alineado al tamaño de sector
            r.Tamano = tamano;
            // Below 1 MiB there is no full block to read, and nBloques and celdas would be zero,
            // so the scan stops here with a message.
            if (tamano < 1048576) { r.ErrorApertura = "No se pudo determinar el tamaño del disco."; return r; }

            // The handle is opened read-only with read and write sharing and without buffering.
            // With FILE_FLAG_NO_BUFFERING, reads must use sector-aligned offsets, sizes and
            // buffers, which the 1 MB blocks and the VirtualAlloc buffer satisfy.
            using var h = CrearArchivo(@"\\.\PhysicalDrive" + disco.Indice,
                0x80000000 /*GENERIC_READ*/, 3 /*FILE_SHARE_READ|WRITE*/, IntPtr.Zero, 3 /*OPEN_EXISTING*/,
                0x20000000 /*FILE_FLAG_NO_BUFFERING*/, IntPtr.Zero);
            if (h.IsInvalid)
            {
                // The Win32 error text goes into ErrorApertura. The caller shows it together with
                // the hint about administrator rights.
                r.ErrorApertura = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
                return r;
            }
            // VirtualAlloc returns page-aligned memory, which meets the buffer alignment that
            // unbuffered reads need. One 1 MB buffer is reused for every block.
            var buffer = VirtualAlloc(IntPtr.Zero, (UIntPtr)(1024 * 1024),
                0x3000 /*MEM_COMMIT|MEM_RESERVE*/, 4 /*PAGE_READWRITE*/);
            if (buffer == IntPtr.Zero) { r.ErrorApertura = "No se pudo reservar memoria para la lectura."; return r; }
            var lectura = new DiscoEscaneo { Handle = h, Buffer = buffer };
            try
            {
                // Any tail shorter than 1 MB is not read. For example, a 1.5 MiB size yields one
                // block.
                long nBloques = tamano / (1024 * 1024);
                const int ROJO = 3, AMARILLO = 2, VERDE = 1;
                // The map has at most 600 cells; a disk under 600 MB gets one cell per block.
                int celdas = (int)Math.Min(600, nBloques);
                var estado = new int[celdas];
                var cambios = new List<(int, int)>();
                var detalle = r.Detalle;
                long bytes = 0, lentos = 0, muyLentos = 0, errores = 0;
                double sumMs = 0, maxMs = 0;
                double minMs = double.MaxValue;
                long celdasHechas = 0;

                // SMART counters are taken before the reads so the report can show whether any of
                // them grew during the test.
                var smartAntes = SmartCriticos(disco.Modelo);
                // This first report carries celdas as TotalCeldas so AplicarScan builds the grid.
                // Every later report passes 0.
                progreso.Report(new ScanInfo("Iniciando la lectura...", 0, celdas, null));
                var sw = Stopwatch.StartNew();
                double ultimoInforme = 0; long bytesUltimo = 0;

                // Leer runs only on the worker thread and updates the captured counters directly.
                // A cell's state can only rise: red overrides everything, gold replaces only grey
                // or green, and green replaces only grey.
                void Leer(long ib, int celda)
                {
                    var antes = estado[celda];
                    if (LeerBloque(ib, out double dt, out var err, lectura))
                    {
                        bytes += 1024 * 1024;
                        sumMs += dt; if (dt > maxMs) maxMs = dt;
                        if (dt > 0 && dt < minMs) minMs = dt;
                        // A very slow read is counted in both muyLentos and lentos.
                        if (dt >= MuyLentoMs) { muyLentos++; lentos++; }
                        else if (dt >= LentoMs) lentos++;
                        if (dt >= MuyLentoMs) estado[celda] = ROJO;
                        else if (dt >= LentoMs && estado[celda] < AMARILLO) estado[celda] = AMARILLO;
                        else if (estado[celda] == 0) estado[celda] = VERDE;
                        // A cell is queued for repainting only when its state changed, which keeps
                        // the batches sent to the UI small.
                        if (estado[celda] != antes) cambios.Add((celda, estado[celda]));
                    }
                    else
                    {
                        errores++;
                        estado[celda] = ROJO;
                        cambios.Add((celda, ROJO));
                        // At most 12 error lines are kept. The offset is the block index in bytes
                        // divided by 2^30; for example, block 2048 shows as 2.0 GB.
                        if (detalle.Count < 12)
                            detalle.Add($"  Error de lectura cerca de {(ib * 0x100000) / 1.073741824e9:0.0} GB " +
                                        $"(código {err})");
                    }
                }

                void Informe(double porcentaje, bool final)
                {
                    double ahora = sw.Elapsed.TotalSeconds;
                    // Intermediate reports are throttled to one every 0.25 s. A final report
                    // always goes through.
                    if (!final && ahora - ultimoInforme < 0.25) return;
                    // Speed is measured only since the previous report. For example, 50 MB read in
                    // 0.5 s shows 100 MB/s.
                    double vel = ahora - ultimoInforme > 0
                        ? (bytes - bytesUltimo) / (ahora - ultimoInforme) / 1048576.0 : 0;
                    ultimoInforme = ahora; bytesUltimo = bytes;
                    var texto = $"{(rapido ? "Modo rápido" : "Modo completo")}: " +
                        $"{bytes / 1.073741824e9:0.00} de {tamano / 1.073741824e9:0.00} GB leídos, {vel:0} MB/s\r\n" +
                        $"Lecturas lentas: {lentos}   Muy lentas: {muyLentos}   Errores: {errores}   Tiempo: {Hms(ahora)}";
                    // Progress delivers to the UI thread asynchronously while the worker keeps
                    // adding to cambios. The batch is therefore copied before the list is cleared.
                    var lote = new List<(int celda, int estado)>(cambios);
                    cambios.Clear();
                    progreso.Report(new ScanInfo(texto, porcentaje, 0, lote));
                }

                if (rapido)
                {
                    // Muestra repartida: los primeros bloques de cada una de las zonas del mapa.
                    for (int c = 0; c < celdas; c++)
                    {
                        if (ct.IsCancellationRequested) break;
                        // The blocks are split evenly across cells with integer division. For
                        // example, with 1000 blocks and 600 cells, cell 1 spans blocks 1 to 2
                        // (inicio 1, fin 3).
                        long inicio = c * nBloques / celdas;
                        long fin = (c + 1) * nBloques / celdas;
                        // At most ChunksRapidoPorCelda blocks are read from the start of each
                        // zone, or fewer when the zone is smaller.
                        long n = Math.Min(ChunksRapidoPorCelda, fin - inicio);
                        for (long j = 0; j < n; j++)
                        {
                            // Reading stops once errors reach LimiteErrores. The check after
                            // the inner loop also ends the outer loop.
                            if (ct.IsCancellationRequested || errores >= LimiteErrores) break;
                            Leer(inicio + j, c);
                        }
                        // In quick mode, the percentage counts finished zones rather than bytes.
                        celdasHechas = c + 1;
                        if (errores >= LimiteErrores) break;
                        Informe(celdasHechas * 100.0 / celdas, false);
                    }
                }
                else
                {
                    for (long bloque = 0; bloque < nBloques; bloque++)
                    {
                        if (ct.IsCancellationRequested) break;
                        // Maps a block to its cell proportionally. For example, block 999 of 1000
                        // with 600 cells lands in cell 599.
                        int celda = (int)(bloque * celdas / nBloques);
                        Leer(bloque, celda);
                        celdasHechas = celda + 1;
                        if (errores >= LimiteErrores) break;
                        // The full-mode percentage is based on bytes read successfully, so failed
                        // blocks do not advance it.
                        Informe(bytes * 100.0 / tamano, false);
                    }
                }
                sw.Stop();
                // The token state after the loops tells a user stop apart from a natural end.
                // Reaching the error limit is recorded separately.
                r.Interrumpido = ct.IsCancellationRequested;
                r.LimiteAlcanzado = errores >= LimiteErrores;
                r.Segundos = sw.Elapsed.TotalSeconds; r.BytesLeidos = bytes;
                r.Lentos = lentos; r.MuyLentos = muyLentos; r.Errores = errores;
                r.MsMax = maxMs;
                // The average speed uses only time spent in successful reads, not elapsed wall
                // time.
                r.VelProm = sumMs > 0 ? bytes / (sumMs / 1000.0) / 1048576.0 : 0;
                // The slowest block sets the minimum speed: 1 MB over maxMs, which is 1000 / maxMs
                // MB/s. For example, a 250 ms block gives 4 MB/s.
                r.VelMin = maxMs > 0 ? 1048576.0 / (maxMs / 1000.0) / 1048576.0 : 0;
                // The fastest block sets the maximum speed. If no positive time was recorded,
                // minMs keeps its start value and the speed is 0.
                r.VelMax = minMs > 0 && minMs < double.MaxValue ? 1048576.0 / (minMs / 1000.0) / 1048576.0 : 0;
                // A forced final report flushes any queued cell changes and the last counters,
                // even inside the 0.25 s window.
                Informe(rapido ? celdasHechas * 100.0 / celdas : bytes * 100.0 / tamano, true);
                var smartTras = SmartCriticos(disco.Modelo);
                r.SmartAntes = smartAntes.criticos; r.SmartDespues = smartTras.criticos;
                // The post-test failure prediction wins; the pre-test value is used only when the
                // later read returned none.
                r.PrediceFallo = smartTras.prediceFallo ?? smartAntes.prediceFallo;

                return r;
            }
            finally { VirtualFree(buffer, UIntPtr.Zero, 0x8000 /*MEM_RELEASE*/); }
        }

        // Informe final legible.
        private static (string informe, bool chkrOfrecido) ArmarInformeScan(DiscoScan d, ResultadoScan r)
        {
            var t = new StringBuilder();
            t.AppendLine("=== RESULTADO DEL TEST DE SUPERFICIE ===");
            t.AppendLine();
            t.AppendLine($"  Disco                  : {d.Modelo} ({Gigas(d.Tamano)}, {d.TipoTexto})");
            t.AppendLine($"  Modo                   : {(r.Rapido ? $"Rápido (muestra de {ChunksRapidoPorCelda} MB por zona)" : "Completo (todo el disco)")}");
            // The error limit takes priority over a user stop when the status line is chosen.
            var estadoTest = r.LimiteAlcanzado ? $"Detenida al llegar a {LimiteErrores} errores"
                            : r.Interrumpido ? "Interrumpida (resultado parcial)" : "Completa";
            t.AppendLine($"  Estado de la prueba    : {estadoTest}");
            t.AppendLine($"  Datos leídos           : {r.BytesLeidos / 1.073741824e9:0.00} GB");
            t.AppendLine($"  Duración               : {Hms(r.Segundos)}");
            t.AppendLine($"  Velocidad de lectura   : mín {r.VelMin:0} / prom {r.VelProm:0} / máx {r.VelMax:0} MB/s");
            t.AppendLine($"  Lecturas lentas        : {r.Lentos} (de {LentoMs:0} a {MuyLentoMs - 1} ms por bloque de 1 MB)");
            t.AppendLine($"  Lecturas muy lentas    : {r.MuyLentos} ({MuyLentoMs / 1000.0:0} s o más)");
            t.AppendLine($"  Errores de lectura     : {r.Errores}");
            t.AppendLine($"  Lectura más lenta      : {r.MsMax:0} ms");
            if (r.Detalle.Count > 0)
            {
                t.AppendLine();
                t.AppendLine("Primeros errores (la precisión es de un bloque de 1 MB):");
                foreach (var l in r.Detalle) t.AppendLine(l);
            }
            t.AppendLine();
            t.AppendLine("Contadores SMART críticos (antes -> después de la prueba):");
            var algunoSmart = false; var empeora = false;
            // The before/after table appears only when both SMART reads succeeded. Otherwise the
            // "not available" line is shown.
            if (r.SmartAntes != null && r.SmartDespues != null)
                foreach (var kv in r.SmartDespues.OrderBy(k => k.Key))
                {
                    // A counter missing before the test counts as 0. If it then appears with a
                    // positive value, the disk is treated as worsening.
                    long antes = r.SmartAntes.TryGetValue(kv.Key, out var a) ? a : 0;
                    if (kv.Value > antes) empeora = true;
                    t.AppendLine($"  {NombreSmart(kv.Key),-28} ({kv.Key,3}): {antes} -> {kv.Value}");
                    algunoSmart = true;
                }
            if (!algunoSmart)
                t.AppendLine("  No disponible para este disco (es normal en discos NVMe, USB o con RAID).");
            // Any critical counter above zero after the test counts as physical damage. In that
            // case no repair is offered, because chkrOfrecido stays false.
            var dañoFisico = d.Salud is 1 or 2 || r.PrediceFallo == true
                || (r.SmartDespues != null && r.SmartDespues.Values.Any(v => v > 0)) || empeora;
            var chkrOfrecido = false;
            string op;
            // Physical damage is checked first, so it overrides every error-based suggestion. Only
            // a mechanical disk with read errors and no damage signs gets chkrOfrecido set to
            // true.
            if (dañoFisico)
                op = "Windows o SMART informan señales de daño físico (por ejemplo, estado de salud, " +
                     "predicción de fallo o contadores de sectores dañados mayores a cero). Prioridad: hacer " +
                     "una copia de seguridad ya y planificar el reemplazo del disco. No se ofrece reparar: " +
                     "forzar a trabajar a un disco que está fallando puede acelerar el daño.";
            else if (r.Errores > 0)
            {
                if (d.EsHdd)
                {
                    op = "Se encontraron errores de lectura en un disco mecánico. 1) Haz una copia de seguridad de lo importante. " +
                         "2) Después puedes usar chkdsk /r (botón de abajo), que intenta recuperar y marca los sectores ilegibles " +
                         "para no usarlos. Si los errores reaparecen o SMART empieza a mostrar sectores reasignados o " +
                         "pendientes, conviene reemplazar el disco.";
                    chkrOfrecido = true;
                }
                else if (d.EsSsd)
                    op = "Se encontraron errores de lectura en un SSD. chkdsk /r no ayuda en un SSD. Haz una copia de " +
                         "seguridad ya y evalúa el reemplazo o la garantía.";
                else
                    op = "Se encontraron errores de lectura en un disco de tipo no identificado (USB, tarjeta, etc.). " +
                         "Haz una copia de seguridad. chkdsk /scan puede revisar el sistema de archivos, pero no repara " +
                         "fallas físicas.";
            }
            else if (r.Lentos + r.MuyLentos > 0)
                op = "No hubo errores, pero sí lecturas lentas. Pueden deberse a reintentos internos del disco (una señal de " +
                     "desgaste) o a actividad de Windows durante la prueba. Repite el test con el equipo en reposo. Si vuelve a " +
                     "aparecer en las mismas zonas, haz una copia de seguridad y vigila SMART. chkdsk /scan es opcional.";
            else
                op = "Sin errores ni lecturas lentas en la zona revisada. Nada que reparar. chkdsk /scan (botón de abajo) es " +
                     "opcional, para revisar el sistema de archivos.";
            t.AppendLine();
            t.AppendLine("OPINIÓN Y SUGERENCIA:");
            t.AppendLine(op);
            t.AppendLine();
            t.AppendLine("Notas:");
            if (r.Rapido) t.AppendLine($"- El modo rápido lee solo {ChunksRapidoPorCelda} MB por zona: no garantiza que el resto esté sano. Para revisar todo usa el modo completo.");
            if (r.Interrumpido) t.AppendLine("- La prueba se interrumpió: el resultado solo cubre lo que se alcanzó a leer.");
            if (d.EsSsd) t.AppendLine("- En un SSD las zonas sin datos responden al instante, así que un resultado limpio no demuestra que las celdas estén sanas.");
            t.AppendLine("- Un disco puede reintentar y corregir un sector en silencio: eso se ve como lectura lenta, no como error.");
            t.AppendLine("- La actividad de Windows durante la prueba puede producir alguna lectura lenta aislada.");
            t.AppendLine("- Los umbrales de 'lento' y 'muy lento' son criterios orientativos de esta aplicación.");
            // Lists the disk's volumes, or warns that chkdsk cannot run when the disk has no drive
            // letters.
            t.AppendLine(d.Volumenes.Count > 0
                ? "- Volúmenes de este disco: " + string.Join(", ", d.Volumenes) + "."
                : "- No se encontraron letras de unidad en este disco: chkdsk no está disponible.");
            return (t.ToString(), chkrOfrecido);
        }

        // --- chkdsk del volumen del disco (la escritura real es opción tuya) ---
        private async void BtnChkScan_Click(object s, RoutedEventArgs e) => await EjecutarChkdsk("/scan");

        private async void BtnChkF_Click(object s, RoutedEventArgs e) => await EjecutarChkdsk("/f");

        private async void BtnChkR_Click(object s, RoutedEventArgs e) => await EjecutarChkdsk("/r");

        /// <summary>
        /// On .NET Core the code-page provider must be registered before OEM pages such as 850 can
        /// be resolved. If anything fails, Encoding.Default is used.
        /// </summary>
        private static System.Text.Encoding EncodingOem()
        {
            try
            {
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                return System.Text.Encoding.GetEncoding(
                    System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            }
            catch { return System.Text.Encoding.Default; }
        }

        private async Task EjecutarChkdsk(string opcion)
        {
            // The volume list holds strings such as drive letters, which are passed straight to
            // chkdsk as its target.
            if (CmbVolumen.SelectedItem is not string letra)
            {
                MessageBox.Show("Elige un volumen.", "chkdsk", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string aviso = opcion switch
            {
                "/scan" => $"Se analizará el volumen {letra} sin modificar nada (chkdsk {letra} /scan). " +
                           "Solo funciona en volúmenes NTFS.",
                "/f" => $"Se repararán los errores del sistema de archivos del volumen {letra} (chkdsk {letra} /f). " +
                        "Esto modifica el disco: haz una copia de seguridad de lo importante antes de continuar. " +
                        "Si el volumen está en uso, Windows programará la revisión para el próximo reinicio.",
                _ => $"Se buscarán sectores dañados en el volumen {letra} y se intentará recuperar su contenido (chkdsk {letra} /r). " +
                     "Esto modifica el disco y puede tardar horas: haz una copia de seguridad de lo importante antes de continuar. " +
                     "Si el volumen está en uso, Windows programará la revisión para el próximo reinicio."
            };
            // The confirmation defaults to No, so pressing Enter does not start a run that changes
            // the disk.
            if (MessageBox.Show(aviso + "\r\n\r\n¿Continuar?", "Confirmar chkdsk " + opcion,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // Setting _chkEjecutando blocks new scans and all chkdsk buttons until the finally
            // block clears it.
            _chkEjecutando = true; BtnScan.IsEnabled = false; ActualizarBotonesChk();
            TxtScan.AppendText($"\r\n\r\n=== chkdsk {letra} {opcion} " +
                "(puede tardar; espera a que termine) ===\r\n");
            TxtScan.ScrollToEnd();
            try
            {
                var psi = new ProcessStartInfo("chkdsk.exe", letra + " " + opcion)
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    // chkdsk escribe con la página OEM (850/437, etc.), no UTF-8: sin esto los
                    // acentos y tildes del informe salen como símbolos raros.
                    StandardOutputEncoding = EncodingOem(), StandardErrorEncoding = EncodingOem()
                };
                using var p = Process.Start(psi)!;
                // For /f and /r, chkdsk may ask a yes/no question, such as scheduling the check at
                // the next restart. The affirmative letter is sent ahead of time in the UI
                // language.
                if (opcion != "/scan")
                {
                    await p.StandardInput.WriteLineAsync(
                        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "S" : "Y");
                }
                // Closing stdin means chkdsk gets end-of-input on any later prompt instead of
                // waiting for more input.
                p.StandardInput.Close();
                // Both streams are read at the same time, before waiting for exit, so a full pipe
                // buffer cannot leave chkdsk blocked while this method waits.
                var tareaOut = p.StandardOutput.ReadToEndAsync();
                var tareaErr = p.StandardError.ReadToEndAsync();
                await p.WaitForExitAsync();
                var salida = await tareaOut; var errSalida = await tareaErr;
                var texto = salida + errSalida;
                int code = p.ExitCode;
                // Exit code 3 means something different for /scan, which is read-only, than for
                // the repair options.
                string significado = code switch
                {
                    0 => "Sin errores.",
                    1 => "Se encontraron errores y se corrigieron.",
                    2 => "Se realizó una limpieza del disco (no se corrigieron errores).",
                    3 => opcion == "/scan"
                        ? "Se encontraron errores que no se corrigieron en este análisis (es de solo lectura). " +
                          "Puedes repararlos con el botón de reparación."
                        : "No se pudo completar la comprobación o quedaron errores sin corregir.",
                    _ => "Código de salida no estándar."
                };
                TxtScan.AppendText(texto + "\r\n");
                TxtScan.AppendText($"Código de salida: {code} - {significado}\r\n");
                if (opcion != "/scan")
                    TxtScan.AppendText("Si el texto de arriba indica que la revisión se programará para el próximo reinicio, reinicia el equipo para que se ejecute.\r\n");
                TxtScan.ScrollToEnd();
                // Tras analizar: la reparación queda permitida solo si el análisis encontró errores.
                // Tras reparar: ya no hay nada pendiente, hasta el próximo análisis.
                if (opcion == "/scan") _chkFPermitido = code == 3;
                else { _chkFPermitido = false; _chkRPermitido = false; }
            }
            catch (Exception ex)
            {
                // On failure the permission flags are left unchanged, so the same action can be
                // retried.
                TxtScan.AppendText("Error al ejecutar chkdsk: " + ex.Message + "\r\n");
            }
            finally { _chkEjecutando = false; BtnScan.IsEnabled = true; ActualizarBotonesChk(); }
        }

        // =====================================================================
        // Visor de teclado: dibuja las teclas y las registra por su código.
        // =====================================================================
        private static Tecla T(string texto, Key codigo, double ancho = 40) =>
            new Tecla(texto, codigo, ancho);

        // Fila superior: Esc, teclas de función e impresión/bloqueo/pausa.
        private static Tecla[] FilaFunciones => new[]
        {
            T("Esc", Key.Escape), Separador,
            T("F1", Key.F1), T("F2", Key.F2), T("F3", Key.F3), T("F4", Key.F4), Separador,
            T("F5", Key.F5), T("F6", Key.F6), T("F7", Key.F7), T("F8", Key.F8), Separador,
            T("F9", Key.F9), T("F10", Key.F10), T("F11", Key.F11), T("F12", Key.F12), Separador,
            T("PrtSc", Key.Snapshot, 52), T("ScrLk", Key.Scroll, 52), T("Pausa", Key.Pause, 52),
        };

        /// <summary>
        /// Clearing both dictionaries before rebuilding keeps old Borders from being highlighted
        /// and old key states from lingering.
        /// </summary>
        private void ConstruirTeclado()
        {
            PnlTeclado.Children.Clear();
            _teclasVisuales.Clear();
            _teclasPulsadas.Clear();

            // The function row goes on top. Below it, a horizontal panel holds the main,
            // navigation and numeric blocks with 14 px gaps between them.
            PnlTeclado.Children.Add(FilaDe(FilaFunciones));
            var medio = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            medio.Children.Add(Bloque(FilasPrincipal));
            var nav = Bloque(FilasNavegacion);
            nav.Margin = new Thickness(14, 0, 0, 0);
            medio.Children.Add(nav);
            var num = Bloque(FilasNumerico);
            num.Margin = new Thickness(14, 0, 0, 0);
            medio.Children.Add(num);
            PnlTeclado.Children.Add(medio);
            // The summary is refreshed after the rebuild because the pressed-key set was just
            // emptied.
            ActualizarResumenTeclado();
        }

        /// <summary>
        /// Stacks each row of the given block vertically, in array order.
        /// </summary>
        private StackPanel Bloque(Tecla[][] filas)
        {
            var bloque = new StackPanel();
            foreach (var fila in filas)
                bloque.Children.Add(FilaDe(fila));
            return bloque;
        }

        private UIElement CrearTecla(Tecla t)
        {
            // Key.None marks a spacer, which is an empty box of the same size that is not
            // registered, so it never lights up.
            if (t.Codigo == Key.None) // espaciador
                return new Border { Width = t.Ancho, Height = AltoTecla, Margin = new Thickness(1) };

            var b = new Border
            {
                Width = t.Ancho, Height = AltoTecla, Margin = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Background = Brushes.LightGray, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = t.Texto, FontSize = 12, TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            };
            // Several drawn keys can share one Key code, so each code maps to a list and all of
            // its Borders can be highlighted together.
            if (!_teclasVisuales.TryGetValue(t.Codigo, out var lista))
            {
                lista = new List<Border>();
                _teclasVisuales[t.Codigo] = lista;
            }
            lista.Add(b);
            return b;
        }
    }
}
