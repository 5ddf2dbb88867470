/*
 * Runs three diagnostics for the main window: a timed RAM pattern test, a network test shown on
 * speedometer gauges, and the disk list for the surface scan. The RAM test reserves its arrays
 * first, then writes and verifies patterns in repeated passes until the time budget, the error
 * limit or cancellation ends it, reporting RamInfo progress and returning a text report. The
 * network button runs ping, provider lookup, download and upload one after another, redrawing each
 * gauge from Progress callbacks. The disk section runs once after the first render and reads
 * disks, health data and volumes through WMI on a pool thread before binding them to the combo
 * box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LibreHardwareMonitor.Hardware;
using Point = System.Windows.Point;
using TextBlock = System.Windows.Controls.TextBlock;

namespace MonitorPC;

public partial class MainWindow : Window
{
    // -----------------------------------------------------------------
    //  Prueba de RAM
    // -----------------------------------------------------------------
    // Prueba ligera de memoria. NO es un memtest completo: solo puede probar la
    // memoria que Windows tiene libre y durante ~1 minuto. Escribe patrones
    // conocidos, vuelve a leerlos y compara.

    private static string ProbarMemoria(IProgress<RamInfo> progreso, CancellationToken ct)
    {
        // With 128 MiB blocks, the 4 GiB cap allows at most 32 blocks; for example, 6 GiB free
        // gives a 3 GiB target and 24 blocks.
        const long MaxRamProbadaBytes = 4L * 1024 * 1024 * 1024;
        const int BloqueRamBytes = 128 * 1024 * 1024;
        const long MiB = 1024 * 1024;
        const int MaxDetallesInforme = 10;

        var sw = Stopwatch.StartNew();
        long libre = MemoriaLibreBytes();
        // A zero or negative reading means free memory could not be measured, so no test is
        // attempted.
        if (libre <= 0) return "No se pudo determinar la memoria libre del sistema.";
        long total = MemoriaTotalBytes();

        // Hasta la mitad de la memoria libre, con un máximo de 4 GB.
        long objetivo = Math.Min(libre / 2, MaxRamProbadaBytes);
        // Integer division drops any remainder smaller than a block; 200 MiB free gives a 100 MiB
        // target and 0 blocks, which triggers the message below.
        int numBloques = (int)(objetivo / BloqueRamBytes);
        if (numBloques < 1) return "Hay muy poca memoria libre para hacer la prueba. Cierra otros programas e inténtalo de nuevo.";

        // Se reserva la memoria completa de entrada: así el último minuto de la
        // prueba se invierte en leer y comparar, y no en asignar memoria nueva.
        var bloques = new List<ulong[]>();
        try
        {
            for (int b = 0; b < numBloques; b++)
            {
                ct.ThrowIfCancellationRequested();
                // Each block holds 16,777,216 ulong values (128 MiB / 8 bytes).
                bloques.Add(new ulong[BloqueRamBytes / 8]); // uint64
            }
        }
        catch (OutOfMemoryException)
        {
            // An out-of-memory error part way through keeps the blocks already reserved; only a
            // failure on the very first block aborts.
            if (bloques.Count == 0) return "No se pudo reservar memoria para la prueba.";
            // se prueba con lo que se haya conseguido
        }
        // Uses the count actually reserved, not numBloques, so the report reflects a partial
        // reservation.
        long probados = bloques.Count * (long)BloqueRamBytes;

        // Patrones: en bloques completos y comprobación de direcciones (cada
        // valor depende de su posición, así detecta direcciones mal asignadas).
        var patrones = new ulong[] { 0x0000000000000000UL, 0xFFFFFFFFFFFFFFFFUL,
                                     0xAAAAAAAAAAAAAAAAUL, 0x5555555555555555UL,
                                     0x0F0F0F0F0F0F0F0FUL, 0xF0F0F0F0F0F0F0F0UL };
        // Six fixed patterns plus the address pass give seven steps per full pass.
        int numPasos = patrones.Length + 1; // una pasada = todos los patrones + direcciones
        long errores = 0;
        int pasos = 0;
        string ultimoError = "";
        var detalle = new List<string>();      // primeros errores, para el informe
        // Sized after reservation, so it has exactly one flag per block that was really reserved.
        var conError = new bool[bloques.Count]; // qué bloques han fallado

        // Progress is based on elapsed time, not on work done, and is capped at 99 while the test
        // runs.
        double Pct() => Math.Min(99, sw.Elapsed.TotalSeconds / DuracionRamSeg * 100.0);
        // Builds the multi-line status text; Porc shows how many of the reserved blocks the
        // current action has covered.
        string Texto(string cabecera, string accion, int sub) =>
            $"{cabecera}\r\n{accion}... {Porc(sub, bloques.Count)}\r\n" +
            $"Memoria total: {total / MiB} MB | libre al iniciar: {libre / MiB} MB | en prueba: {probados / MiB} MB\r\n" +
            $"Tiempo: {sw.Elapsed.TotalSeconds:0} de {DuracionRamSeg:0} s\r\n" +
            $"Errores hasta ahora: {errores}" + (ultimoError.Length > 0 ? $"\r\nÚltimo error: {ultimoError}" : "");

        // Records one mismatch: it bumps the counter, marks the block and turns the position into
        // an offset in MiB. Block index 2 at element 1000 gives (268,435,456 + 8,000) / 1,048,576
        // ≈ 256.0 MB. PopCount of the XOR counts the flipped bits, so 0xFF…FF read as 0xFF…FE
        // reports 1 bit. ultimoError always holds the latest mismatch, but only the first
        // MaxDetallesInforme (10) go into the report.
        void Registrar(string patron, int bloque, int pos, ulong esperado, ulong leido)
        {
            errores++;
            conError[bloque] = true;
            double mb = (bloque * (long)BloqueRamBytes + pos * 8L) / (double)MiB;
            string regErr = $"bloque {bloque + 1}, a {mb:0.0} MB del inicio de la zona probada, patrón {patron}: " +
                            $"esperado 0x{esperado:X16}, leído 0x{leido:X16} " +
                            $"({System.Numerics.BitOperations.PopCount(esperado ^ leido)} bits distintos)";
            ultimoError = regErr;
            if (detalle.Count < MaxDetallesInforme) detalle.Add("  " + regErr);
        }

        // This first report carries the block count in its third argument; every later report
        // passes 0 there and a block index in the fourth.
        progreso.Report(new RamInfo("Iniciando la prueba...", 0, bloques.Count, -1, false));
        // La prueba dura siempre DuracionRamSeg: si una pasada acaba antes, se
        // repite. Solo pararía antes por acumulación de errores o por el
        // botón Detener.
        while (sw.Elapsed.TotalSeconds < DuracionRamSeg)
        {
            // Every pattern is written to all blocks before any block is verified, so each block
            // is read back only after the whole zone has been written.
            for (int p = 0; p < numPasos; p++)
            {
                // Time is checked only at the start of each pattern, so a pattern already under
                // way finishes its write and verify unless errors or cancellation stop it.
                if (sw.Elapsed.TotalSeconds >= DuracionRamSeg) goto fin;

                // The index just past the last fixed pattern selects the address pass.
                bool esDirecciones = p == patrones.Length;
                string nombre = esDirecciones ? "direcciones" : $"0x{patrones[p]:X16}";
                // pasos counts patterns across all passes, so the header keeps counting past seven
                // on later passes.
                string cabecera = $"Paso {pasos + 1} - patrón {nombre}";

                for (int b = 0; b < bloques.Count; b++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Reported before each block is written, so the status shows the block being
                    // worked on.
                    progreso.Report(new RamInfo(Texto(cabecera, "Escribiendo", b), Pct(), 0, -1, false));
                    var bloque = bloques[b];
                    if (esDirecciones)
                    {
                        // baseIdx is the global element index of the block's first value (block 1
                        // starts at 16,777,216), so every value in the zone gets a distinct index;
                        // the unchecked multiply wraps modulo 2^64.
                        long baseIdx = (long)b * (BloqueRamBytes / 8);
                        for (int i = 0; i < bloque.Length; i++)
                            bloque[i] = unchecked(((ulong)(baseIdx + i)) * 0x9E3779B97F4A7C15UL);
                    }
                    else
                    {
                        Array.Fill(bloque, patrones[p]);
                    }
                }

                for (int b = 0; b < bloques.Count; b++)
                {
                    ct.ThrowIfCancellationRequested();
                    progreso.Report(new RamInfo(Texto(cabecera, "Verificando", b), Pct(), 0, -1, false));
                    var bloque = bloques[b];
                    if (esDirecciones)
                    {
                        long baseIdx = (long)b * (BloqueRamBytes / 8);
                        for (int i = 0; i < bloque.Length; i++)
                        {
                            // Must stay identical to the formula in the write loop, or every
                            // element would be reported as an error.
                            ulong esperado = unchecked(((ulong)(baseIdx + i)) * 0x9E3779B97F4A7C15UL);
                            if (bloque[i] != esperado)
                            {
                                Registrar(nombre, b, i, esperado, bloque[i]);
                                // goto leaves both loops at once, skipping the rest of the pass
                                // and going straight to the report.
                                if (errores >= LimiteErrores) goto fin;
                            }
                        }
                    }
                    else
                    {
                        ulong esperado = patrones[p];
                        var span = bloque.AsSpan();
                        int i = 0;
                        while (i < span.Length)
                        {
                            // IndexOfAnyExcept returns the offset of the first value that differs
                            // from the pattern, relative to the slice start. For example, with i =
                            // 0 and a bad value at 5, pos is 5 and the search resumes at 6.
                            int dist = span.Slice(i).IndexOfAnyExcept(esperado);
                            // No differing value remains in this block.
                            if (dist < 0) break;
                            int pos = i + dist;
                            Registrar(nombre, b, pos, esperado, span[pos]);
                            if (errores >= LimiteErrores) goto fin;
                            i = pos + 1;
                        }
                    }
                    // Reports the finished block with its index and error flag so its cell on the
                    // map is updated.
                    progreso.Report(new RamInfo(Texto(cabecera, "Verificando", b + 1), Pct(), 0, b, conError[b]));
                }
                // Incremented once per pattern, not once per full pass, which is why the report
                // states how many steps make a pass.
                pasos++;
            }
        }
        // Reached by timeout or by hitting LimiteErrores. Cancellation leaves through the
        // exception thrown by ThrowIfCancellationRequested instead, so no report is built in that
        // case.
        fin:
        sw.Stop();
        // Estado definitivo del mapa: pinta en rojo los bloques con algún error.
        for (int b = 0; b < conError.Length; b++)
            if (conError[b]) progreso.Report(new RamInfo("", Pct(), 0, b, true));
        // Dropping the block references before GC.Collect lets up to 4 GiB be reclaimed before the
        // report is returned.
        bloques.Clear();
        GC.Collect();

        // For example, 4096 MB tested out of 16384 MB shows "25 %"; an unknown total shows N/D.
        string porcProbado = total > 0 ? $"{(probados * 100.0 / total):0} %" : "N/D";
        var sb = new StringBuilder();
        sb.AppendLine("=== RESULTADO DE LA PRUEBA DE MEMORIA ===");
        sb.AppendLine();
        // 1073741824 is the number of bytes in one GiB.
        sb.AppendLine($"  Memoria total instalada  : {(total > 0 ? $"{total / MiB} MB ({total / 1073741824.0:0.##} GB)" : "N/D")}");
        sb.AppendLine($"  Memoria libre al iniciar : {libre / MiB} MB");
        sb.AppendLine($"  Memoria probada          : {probados / MiB} MB ({porcProbado} del total)");
        sb.AppendLine($"  Pasos completados        : {pasos} (una pasada completa son {numPasos})");
        sb.AppendLine($"  Duración                 : {sw.Elapsed.TotalSeconds:0} s");
        // The note appears only when the error limit was what ended the test.
        sb.AppendLine($"  Errores detectados       : {errores}" + (errores >= LimiteErrores ? " (se detuvo al llegar al límite)" : ""));
        sb.AppendLine();
        // Without a known total, the percentage sentence is replaced by a generic one.
        if (total > 0)
        {
            sb.AppendLine($"Esta es una prueba liviana y parcial: revisó el {porcProbado} de la memoria total del equipo");
            sb.AppendLine($"({probados / MiB} MB de {total / MiB} MB), durante 1 minuto y desde dentro de Windows.");
        }
        else
        {
            sb.AppendLine("Esta es una prueba liviana y parcial: revisa solo una parte de la memoria libre,");
            sb.AppendLine("durante 1 minuto y desde dentro de Windows.");
        }
        sb.AppendLine("Solo se puede probar la memoria que Windows tiene libre: el resto está en uso por el sistema y los programas.");
        sb.AppendLine();
        if (errores == 0)
        {
            sb.AppendLine("No se detectaron errores en la memoria probada.");
            sb.AppendLine();
            sb.AppendLine("Importante: esto NO garantiza que la RAM esté sana. Windows no permite elegir qué");
            sb.AppendLine("zonas físicas se usan. Para una prueba completa usa MemTest86 (arranca desde un");
            sb.AppendLine("pendrive) o el Diagnóstico de memoria de Windows (mdsched.exe).");
        }
        else
        {
            sb.AppendLine("Se detectaron errores: lo escrito en la memoria no se leyó igual.");
            sb.AppendLine("Los bloques en rojo del mapa son zonas de la memoria reservada por la prueba;");
            sb.AppendLine("no indican un módulo ni una dirección física concreta.");
            sb.AppendLine();
            sb.AppendLine("Primeros casos:");
            // detalle holds at most the first ten mismatches, even if many more were counted.
            foreach (string ln in detalle) sb.AppendLine(ln);
            sb.AppendLine();
            sb.AppendLine("Qué hacer:");
            sb.AppendLine("- Repite la prueba con otros programas cerrados, para descartar interferencias.");
            sb.AppendLine("- Si usas XMP/overclock en la BIOS, desactívalo y repite: una configuración");
            sb.AppendLine("  inestable produce estos mismos errores.");
            sb.AppendLine("- Si persisten, puede haber un módulo defectuoso. Confírmalo con MemTest86,");
            sb.AppendLine("  probando los módulos de a uno.");
        }
        return sb.ToString();
    }

    // -----------------------------------------------------------------
    //  Prueba de red (velocímetro)
    // -----------------------------------------------------------------
    // Medición real de latencia, jitter, pérdidas, nombre del proveedor y
    // velocidades de bajada y subida, con velocímetros grandes en estilo antiguo.

    private async void BtnRed_Click(object sender, RoutedEventArgs e)
    {
        // Host and sample count for the latency step; the loss line divides by this same count.
        const string HostPingRed = "1.1.1.1";
        const int MuestrasPingRed = 10;

        // The button stays disabled for the whole run so a second run cannot overlap; the finally
        // block re-enables it.
        BtnRed.IsEnabled = false;
        ReiniciarRed();
        // La prueba de red no tiene botón Detener.
        CancellationToken ct = CancellationToken.None;
        try
        {
            TxtRedEstado.Text = "Midiendo latencia...";
            var ping = await PruebaRed.MedirPingAsync(HostPingRed, MuestrasPingRed, ct);
            // A null average means no ping got a reply.
            TxtRedLatencia.Text = ping.Media == null
                ? "Latencia: sin respuesta (el ICMP puede estar bloqueado)"
                : $"Latencia: {ping.Media:0} ms  (mín {ping.Min:0} / máx {ping.Max:0})";
            TxtRedJitter.Text = ping.Jitter == null
                ? "Jitter: N/D"
                : $"Jitter: {ping.Jitter:0.0} ms";
            TxtRedPerdidas.Text = $"Pérdidas de paquetes: {ping.Perdidas} de {MuestrasPingRed}";

            TxtRedEstado.Text = "Consultando el proveedor...";
            // ObtenerProveedorAsync catches its own errors and returns text, so this step never
            // stops the run.
            TxtRedProveedor.Text = "Proveedor: " + await ObtenerProveedorAsync(ct);

            TxtRedEstado.Text = "Midiendo bajada (10 s)...";
            // The Progress is created on the UI thread, so its callbacks run there and can update
            // the TextBlock and canvas.
            var progBajada = new Progress<double>(v =>
            {
                TxtBajada.Text = FormatoMbps(v);
                DibujarVelocimetro(CanvasBajada, v, ColorBajada);
            });
            double bajada = await MedirBajadaEnVivoAsync(DuracionVelocidad, progBajada, ct);
            // After the await, the final average overwrites whatever the last live update showed.
            TxtBajada.Text = FormatoMbps(bajada);
            DibujarVelocimetro(CanvasBajada, bajada, ColorBajada);

            TxtRedEstado.Text = "Midiendo subida (10 s)...";
            var progSubida = new Progress<double>(v =>
            {
                TxtSubida.Text = FormatoMbps(v);
                DibujarVelocimetro(CanvasSubida, v, ColorSubida);
            });
            double subida = await MedirSubidaEnVivoAsync(DuracionVelocidad, progSubida, ct);
            TxtSubida.Text = FormatoMbps(subida);
            DibujarVelocimetro(CanvasSubida, subida, ColorSubida);

            TxtRedEstado.Text = "Medición terminada.";
        }
        catch (Exception ex)
        {
            // Any failure stops the steps that follow; results already written stay on screen.
            TxtRedEstado.Text = "Error en la prueba: " + ex.Message;
        }
        finally
        {
            BtnRed.IsEnabled = true;
        }
    }

    /// <summary>
    /// Resets labels and gauges before a run; the status line is left for the caller to set.
    /// </summary>
    private void ReiniciarRed()
    {
        TxtRedProveedor.Text = "Proveedor: consultando...";
        TxtRedLatencia.Text = "Latencia: -";
        TxtRedJitter.Text = "Jitter: -";
        TxtRedPerdidas.Text = "Pérdidas de paquetes: -";
        TxtBajada.Text = "0 Mbps";
        TxtSubida.Text = "0 Mbps";
        DibujarVelocimetro(CanvasBajada, 0, ColorBajada);
        DibujarVelocimetro(CanvasSubida, 0, ColorSubida);
    }

    private void CanvasVelocimetro_Loaded(object sender, RoutedEventArgs e)
    {
        // A canvas that already has children has been drawn, so a repeated Loaded event does not
        // reset a gauge showing a result.
        if (sender is not Canvas c || c.Children.Count > 0) return;
        DibujarVelocimetro(c, 0, c == CanvasBajada ? ColorBajada : ColorSubida);
    }

    /// <summary>
    /// 150.4 shows "150 Mbps" and 45.67 shows "45.7 Mbps".
    /// </summary>
    private static string FormatoMbps(double v) =>
        v >= 100 ? $"{v:0} Mbps" : $"{v:0.0} Mbps";

    // Descarga en bucle, leyendo de a 64 KB, y va informando la velocidad acumulada.
    private static async Task<double> MedirBajadaEnVivoAsync(
        TimeSpan duracion, IProgress<double> progreso, CancellationToken ct)
    {
        long total = 0;
        byte[] buf = new byte[65536];
        var sw = Stopwatch.StartNew();
        double ultimo = 0;
        // "Se acabó el tiempo": cancelación interna temporizada.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(duracion);
        try
        {
            // Downloads are requested again and again, each for BloqueDescarga bytes, until the
            // time is up.
            while (sw.Elapsed < duracion)
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed and counted as it comes in rather than buffered first.
                using var resp = await ClienteVelocidad.GetAsync(
                    PruebaRed.UrlVelocidad($"/__down?bytes={BloqueDescarga}"),
                    HttpCompletionOption.ResponseHeadersRead, limite.Token);
                resp.EnsureSuccessStatusCode();
                using var s = await resp.Content.ReadAsStreamAsync(limite.Token);
                int n;
                while ((n = await s.ReadAsync(buf, limite.Token)) > 0)
                {
                    total += n;
                    double t = sw.Elapsed.TotalSeconds;
                    // Reports at most four times per second. The rate is total bits over elapsed
                    // seconds, so 50,000,000 bytes after 4 s gives 100 Mbps.
                    if (t - ultimo >= 0.25 && t > 0)
                    {
                        ultimo = t;
                        progreso.Report(total * 8.0 / 1_000_000.0 / t);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // El tiempo límite expiró: fin normal de la medición.
        }
        // The filter treats only timer expiry as a normal end; cancellation by the caller and HTTP
        // errors still propagate.
        sw.Stop();
        // The 0.001 s floor avoids division by zero. MedirSubidaEnVivoAsync uses the same floor.
        double res = total * 8.0 / 1_000_000.0 / Math.Max(sw.Elapsed.TotalSeconds, 0.001);
        // The final report makes the gauge show the same average that is returned.
        progreso.Report(res);
        return res;
    }

    // POST continuo de bytes aleatorios durante "duracion".
    private static async Task<double> MedirSubidaEnVivoAsync(
        TimeSpan duracion, IProgress<double> progreso, CancellationToken ct)
    {
        // The callback turns the byte count and seconds from the content into Mbps, skipping t =
        // 0.
        var contenido = new ContenidoTiempoLimitado(duracion,
            (bytes, t) => { if (t > 0) progreso.Report(bytes * 8.0 / 1_000_000.0 / t); });
        using var resp = await ClienteVelocidad.PostAsync(
            PruebaRed.UrlVelocidad("/__up"), contenido, ct);
        resp.EnsureSuccessStatusCode();
        // The rate uses the send time counted by the content itself, not the full request round
        // trip.
        double res = contenido.BytesEnviados * 8.0 / 1_000_000.0
                     / Math.Max(contenido.SegundosEnvio, 0.001);
        progreso.Report(res);
        return res;
    }

    /// <summary>
    /// Reads the "org" field and strips a leading AS number, so "AS64500 Some Net" becomes "Some
    /// Net". It returns "N/D" if the field is missing or empty, and "no disponible" on any
    /// exception.
    /// </summary>
    private static async Task<string> ObtenerProveedorAsync(CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://ipinfo.io/json");
            // The User-Agent header is added to every provider request.
            req.Headers.UserAgent.ParseAdd("MonitorPC/1.01");
            using var resp = await ClienteProveedor.SendAsync(req, ct);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (doc.RootElement.TryGetProperty("org", out var org))
            {
                string valor = org.GetString() ?? "";
                valor = Regex.Replace(valor, @"^AS\d+\s*", "").Trim();
                if (valor.Length > 0) return valor;
            }
            return "N/D";
        }
        catch { return "no disponible"; }
    }

    // ---------------- Velocímetro en estilo antiguo ----------------
    // Escala no lineal propia de velocímetros (±180°, hacia arriba), en MBPS.

    private static double IndiceEscala(double v)
    {
        // Maps Mbps to a fractional position on the EscalaMbps ticks by linear interpolation
        // between neighbours, clamped at both ends. If ticks 2 and 3 were 10 and 50, an input of
        // 30 would give 2.5. The ticks must be in ascending order.
        int max = EscalaMbps.Length - 1;
        if (v <= EscalaMbps[0]) return 0;
        if (v >= EscalaMbps[max]) return max;
        for (int i = 0; i < max; i++)
            if (v < EscalaMbps[i + 1])
                return i + (v - EscalaMbps[i]) / (EscalaMbps[i + 1] - EscalaMbps[i]);
        return max;
    }

    /// <summary>
    /// Index 0 maps to 180° (left) and the last tick maps to 0° (right), with the ticks evenly
    /// spaced in angle even though their values are not.
    /// </summary>
    private static double AnguloIndice(double idx) => 180.0 - idx * (180.0 / (EscalaMbps.Length - 1));

    private static Point PuntoEnArco(double grados, double radio)
    {
        double r = grados * Math.PI / 180.0;
        // Sine is subtracted because canvas Y grows downward, so positive angles draw above the
        // centre.
        return new Point(CxVel + radio * Math.Cos(r), CyVel - radio * Math.Sin(r));
    }

    private static Polyline Arco(double idxIni, double idxFin, Brush color, double grosor)
    {
        var pl = new Polyline { Stroke = color, StrokeThickness = grosor };
        // Uses 24 segments per tick interval with a minimum of 2; a span of 2.5 ticks gives 60
        // segments and 61 points.
        int pasos = Math.Max(2, (int)Math.Ceiling((idxFin - idxIni) * 24));
        for (int i = 0; i <= pasos; i++)
            pl.Points.Add(PuntoEnArco(AnguloIndice(idxIni + (idxFin - idxIni) * i / pasos), RadioVel));
        return pl;
    }

    private static void DibujarVelocimetro(Canvas c, double mbps, Brush color)
    {
        // Each call rebuilds all children from scratch, including on every live progress update.
        c.Children.Clear();
        // Arco de fondo y arco de valor
        c.Children.Add(Arco(0, EscalaMbps.Length - 1, Brushes.LightGray, GrosorVel));
        double idx = IndiceEscala(mbps);
        // No value arc is drawn at zero, only the grey background.
        if (idx > 0) c.Children.Add(Arco(0, idx, color, GrosorVel));
        // Marcas y etiquetas
        for (int i = 0; i < EscalaMbps.Length; i++)
        {
            // Labels sit at radius 134 and the needle tip at 88, both measured from the same
            // centre.
            Point p = PuntoEnArco(AnguloIndice(i), 134);
            var lbl = new TextBlock
            {
                Text = EscalaMbps[i].ToString("0"), FontSize = 12, FontWeight = FontWeights.SemiBold,
                Width = 50, TextAlignment = TextAlignment.Center
            };
            // The 50-wide label is shifted left by half its width and up by 9 so its text centres
            // on the tick point.
            Canvas.SetLeft(lbl, p.X - 25); Canvas.SetTop(lbl, p.Y - 9);
            c.Children.Add(lbl);
        }
        // Aguja
        Point punta = PuntoEnArco(AnguloIndice(idx), 88);
        c.Children.Add(new Line
        {
            X1 = CxVel, Y1 = CyVel, X2 = punta.X, Y2 = punta.Y,
            Stroke = ColorAguja, StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        });
        var pivote = new Ellipse { Width = 14, Height = 14, Fill = ColorAguja };
        // The pivot is centred on the needle origin.
        Canvas.SetLeft(pivote, CxVel - pivote.Width / 2); Canvas.SetTop(pivote, CyVel - pivote.Height / 2);
        c.Children.Add(pivote);
    }

    // -----------------------------------------------------------------
    //  Escaneo de discos
    // -----------------------------------------------------------------
    // Prueba de superficie por lectura: descubre discos con Win32_DiskDrive,
    // abre \\.\PhysicalDriveN en solo lectura y recorre todo con lecturas
    // alineadas, registrando cada error. No arma ninguna escritura.

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // The flag makes the mode handler subscription and the disk loading happen only once, even
        // if the content is rendered again.
        if (_scanCargado) return;
        _scanCargado = true;
        TxtScan.Text = TextoAyudaScan;
        // Subscribed before the first call, so later selection changes update the help text too.
        CmbModo.SelectionChanged += (_, _) => ActualizarAyudaModo();
        ActualizarAyudaModo();
        CargarDiscosScan();
    }

    /// <summary>
    /// Only index 1 shows the full-scan text; any other index, including -1, shows the quick-scan
    /// text.
    /// </summary>
    private void ActualizarAyudaModo() =>
        TxtModoAyuda.Text = CmbModo.SelectedIndex == 1
            ? "Completo: lee todo el disco, de principio a fin (de minutos a varias horas). Es el único modo que revisa toda la superficie; úsalo si hay síntomas o antes de reutilizar un disco."
            : "Rápido: lee una muestra repartida por todo el disco (aprox. 2 minutos). Es un chequeo de control: no garantiza que las zonas no leídas estén sanas.";

    private async void CargarDiscosScan()
    {
        try
        {
            // The WMI queries run on a pool thread, and the await comes back to the UI thread to
            // bind the combo box.
            List<DiscoScan> lista = await Task.Run(LeerDiscosScan);
            CmbDisco.ItemsSource = lista;
            // LeerDiscosScan catches its own errors, so a failed query shows up here as an empty
            // list.
            if (lista.Count > 0) CmbDisco.SelectedIndex = 0;
            else TxtScan.Text = "No se pudieron listar los discos.";
        }
        catch (Exception ex)
        {
            TxtScan.Text = "Error al listar los discos: " + ex.Message;
        }
    }

    private static List<DiscoScan> LeerDiscosScan()
    {
        var discos = new List<DiscoScan>();
        // Datos del almacenamiento (estructura de Windows). Falla sola si no existe.
        var health = new Dictionary<string, (int? Medio, int? Bus, int? Salud)>();
        try
        {
            // Any failure here leaves the dictionary empty, and disks are listed without media,
            // bus or health values.
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            using var q = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk"));
            foreach (ManagementObject mo in q.Get())
            {
                string devId = mo["DeviceId"]?.ToString() ?? "";
                // Missing properties become null; the numeric codes are stored as they are and not
                // decoded here.
                health[devId] = (
                    mo["MediaType"] != null ? Convert.ToInt32(mo["MediaType"]) : null,
                    mo["BusType"] != null ? Convert.ToInt32(mo["BusType"]) : null,
                    mo["HealthStatus"] != null ? Convert.ToInt32(mo["HealthStatus"]) : null);
            }
        }
        catch { }
        try
        {
            using var q = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject mo in q.Get())
            {
                // If Index cannot be converted, the catch ends the listing and keeps the disks
                // added so far.
                int idx = Convert.ToInt32(mo["Index"]);
                var d = new DiscoScan
                {
                    Indice = idx,
                    Modelo = mo["Model"]?.ToString()?.Trim() ?? $"Disco {idx}",
                    Tamano = mo["Size"] == null ? 0 : Convert.ToInt64(mo["Size"]),
                    BytesSector = mo["BytesPerSector"] == null ? 512 : Convert.ToInt32(mo["BytesPerSector"]),
                };
                if (health.TryGetValue(idx.ToString(), out var h))
                {
                    d.Medio = h.Medio; d.Bus = h.Bus; d.Salud = h.Salud;
                }
                // Adds two more WMI queries for each disk.
                d.Volumenes = VolumenesDeDisco(idx);
                discos.Add(d);
            }
        }
        catch { }
        // Sorted by disk index so the combo box order is stable.
        return discos.OrderBy(x => x.Indice).ToList();
    }

    // Partición -> volumen lógico, vía Win32_LogicalDiskToPartition.
    private static List<string> VolumenesDeDisco(int indiceDisco)
    {
        var lista = new List<string>();
        try
        {
            // Maps each partition's DeviceID to the DeviceID of the logical disk on it, such as
            // "C:".
            var mapa = new Dictionary<string, string>(); // DeviceID partición -> DeviceID volumen
            using (var q = new ManagementObjectSearcher(
                "SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition"))
            {
                foreach (ManagementObject mo in q.Get())
                {
                    string ant = ClaveWmi(mo["Antecedent"]?.ToString());
                    string dep = ClaveWmi(mo["Dependent"]?.ToString());
                    // If a partition appears more than once, the last mapping wins.
                    if (ant != null && dep != null) mapa[ant] = dep;
                }
            }
            using (var q = new ManagementObjectSearcher(
                $"SELECT DeviceID FROM Win32_DiskPartition WHERE DiskIndex = {indiceDisco}"))
            {
                foreach (ManagementObject p in q.Get())
                {
                    string devId = p["DeviceID"]?.ToString() ?? "";
                    // Partitions with no logical disk, such as unlettered system partitions, are
                    // skipped.
                    if (mapa.TryGetValue(devId, out string vol))
                        lista.Add(vol);
                }
            }
        }
        catch (Exception) { }
        // Any WMI failure returns whatever was collected so far, sorted alphabetically.
        return lista.OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Returns the quoted value after the last DeviceID=" in a WMI object path. For example, a path
    /// ending in DeviceID="Disk #0, Partition #1" yields Disk #0, Partition #1.
    /// </summary>
    private static string ClaveWmi(string ruta)
    {
        if (ruta == null) return null;
        int i = ruta.LastIndexOf("DeviceID=\"", StringComparison.Ordinal);
        if (i < 0) return null;
        // 10 is the length of the text DeviceID=", so ini points just past the opening quote.
        int ini = i + 10;
        int fin = ruta.IndexOf('"', ini);
        // A missing closing quote or an empty value yields null, and that pair is left out of the
        // map.
        if (fin <= ini) return null;
        return ruta.Substring(ini, fin - ini);
    }
}
