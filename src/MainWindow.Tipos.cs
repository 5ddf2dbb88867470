/*
 * Declares the nested data types the window passes between its readers, evaluators and views: CPU
 * and test-phase readings with optional per-core dictionaries, disk records filled from WMI,
 * sensors and SMART, scan progress and results, and virtual keyboard keys. SmartDisco and
 * DiscoFisico are mutable because the disk review fills them in several passes and links each
 * DiscoFisico to at most one SmartDisco. ContenidoTiempoLimitado is the one type with real
 * behaviour: an HttpContent body that streams random data for a fixed time and reports progress
 * through a callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LibreHardwareMonitor.Hardware;

namespace MonitorPC
{
    public partial class MainWindow : Window
    {
        private sealed record LecturaCpu(
            double? Temp,
            double? Reloj,
            Dictionary<int, double>? TempNucleos,
            Dictionary<int, double>? RelojNucleos);

        private sealed record ResultadoFase(double? TempMax, double? TempFinal,
                                            double? TempHace10s, double? Reloj,
                                            Dictionary<int, double>? TempNucleo,
                                            Dictionary<int, double>? RelojNucleo);

        /// <summary>
        /// Valor and Peor come from single bytes of the attribute record (0 to 255). Crudo holds
        /// the six raw bytes combined into one number, at most 2^48 − 1, so a long never overflows.
        /// </summary>
        private sealed record SmartAttr(int Valor, int Peor, long Crudo);

        /// <summary>
        /// One SMART record read from WMI, identified by Instancia. Attrs maps attribute id to its
        /// values. Asignado marks that EmparejarSmart already linked it to a disk, so no second
        /// disk takes it, and NombreDisco then holds that disk's name for the report. PredicFallo
        /// stays null when no failure-prediction record had the same instance name.
        /// </summary>
        private sealed class SmartDisco
        {
            public string Instancia { get; set; }
                = "";
            public Dictionary<int, SmartAttr> Attrs { get; }
                = new();
            public string? NombreDisco { get; set; }
            public bool Asignado { get; set; }
            public bool? PredicFallo { get; set; }
        }

        // Datos de un disco fisico para mostrar su estado.
        private sealed class DiscoFisico
        {
            public string Nombre { get; set; } = "";
            public string Tipo { get; set; } = "N/D";
            /// <summary>
            /// HealthStatus from the Storage WMI class. Salud and Evaluar read 0, 1 and 2 as
            /// healthy, warning and unhealthy. It is null when the disk came from the
            /// Win32_DiskDrive fallback.
            /// </summary>
            public int? Salud { get; set; }
            /// <summary>
            /// Raw WMI Size value, kept untyped and handed as is to Gigas for display.
            /// </summary>
            public object? Tamano { get; set; }
            public double? Temp { get; set; }
            /// <summary>
            /// Percentage of life remaining, taken from a sensor or from SMART attribute 231; null
            /// when neither gives it.
            /// </summary>
            public double? Vida { get; set; }
            public SmartDisco? Smart { get; set; }
        }

        private sealed class Campo
        {
            public string Etiqueta { get; }
            public string Nombre { get; }
            public Func<object?, string>? Formato { get; }
            public Campo(string etiqueta, string nombre,
                         Func<object?, string>? formato = null)
            {
                Etiqueta = etiqueta;
                Nombre = nombre;
                Formato = formato;
            }
        }

        // Informacion de la memoria RAM.
        private sealed record RamInfo(string Texto, double Porcentaje,
                                      int TotalBloques = 0, int Bloque = -1,
                                      bool Error = false);

        // Contenido HTTP que sigue enviando datos durante una duracion fija,
        // para un test de subida limitado por tiempo.
        private sealed class ContenidoTiempoLimitado : HttpContent
        {
            private readonly TimeSpan _duracion;
            private readonly Action<long, double> _alEnviar;
            /// <summary>
            /// A 64 KiB buffer filled with random bytes once in the constructor and written again
            /// on every pass of the send loop.
            /// </summary>
            private readonly byte[] _trozo = new byte[64 * 1024];
            private readonly Stopwatch _sw = new Stopwatch();

            public long BytesEnviados { get; private set; }
            public double SegundosEnvio { get; private set; }

            public ContenidoTiempoLimitado(TimeSpan duracion,
                                           Action<long, double> alEnviar)
            {
                _duracion = duracion;
                _alEnviar = alEnviar;
                Random.Shared.NextBytes(_trozo);
            }

            /// <summary>
            /// Writes the same chunk over and over until the stopwatch passes the duration. It
            /// calls the callback with cumulative bytes and elapsed seconds at most once every 0.25
            /// s: if ten writes fit in the first 0.25 s, the first call reports 655,360 bytes (10 ×
            /// 65,536). BytesEnviados and SegundosEnvio are set only after the loop ends.
            /// </summary>
            protected override async Task SerializeToStreamAsync(
                Stream stream, System.Net.TransportContext? context)
            {
                long total = 0;
                double ultimo = 0;
                _sw.Restart();
                // Elapsed is checked only between writes, so sending can run past the duration by
                // up to one write.
                while (_sw.Elapsed < _duracion)
                {
                    await stream.WriteAsync(_trozo);
                    total += _trozo.Length;
                    double seg = _sw.Elapsed.TotalSeconds;
                    if (seg - ultimo >= 0.25)
                    {
                        ultimo = seg;
                        _alEnviar(total, seg);
                    }
                }
                _sw.Stop();
                BytesEnviados = total;
                SegundosEnvio = _sw.Elapsed.TotalSeconds;
            }

            /// <summary>
            /// Reports the length as unknown, because it depends on how many chunks fit in the
            /// time, so no Content-Length can be set in advance.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length = 0;
                return false;
            }
        }

        // Informacion de un disco fisico del sistema.
        private sealed class DiscoScan
        {
            public int Indice { get; set; }
            public string Modelo { get; set; } = "";
            public long Tamano { get; set; }
            public int? Medio { get; set; }
            public int? Bus { get; set; }
            public int? Salud { get; set; }
            public int BytesSector { get; set; } = 512;
            public List<string> Volumenes { get; set; } = new List<string>();
            /// <summary>
            /// Uses the same media codes that TipoMedio turns into text: 4 is SSD and 3 is HDD.
            /// </summary>
            public bool EsSsd => Medio == 4;
            public bool EsHdd => Medio == 3;
            public string TipoTexto =>
                TipoMedio(Medio) + " (" + TipoBus(Bus) + ")";

            public override string ToString() =>
                $"Disco {Indice}: {Modelo} ({Gigas(Tamano)}, {TipoTexto})";
        }

        // Progreso e informacion de la evaluacion de superficie.
        private sealed record ScanInfo(
            string Texto,
            double Porcentaje,
            int TotalCeldas = 0,
            List<(int celda, int estado)>? Cambios = null);

        /// <summary>
        /// Mutable holder with public fields rather than a record, so the scanning code can update
        /// counters and lists in place.
        /// </summary>
        private sealed class ResultadoScan
        {
            public string? ErrorApertura;
            public bool Rapido, Interrumpido, LimiteAlcanzado;
            public long Tamano, BytesLeidos,
                        Lentos, MuyLentos, Errores;
            public double Segundos, MsMax, VelMin, VelMax, VelProm;
            public List<string> Detalle = new List<string>();
            public Dictionary<int, long>? SmartAntes;
            public Dictionary<int, long>? SmartDespues;
            public bool? PrediceFallo;
        }

        // Descripcion de una tecla del teclado virtual (texto visible,
        // codigo de WPF y ancho de la tecla).
        private sealed record Tecla(string Texto, Key Codigo, double Ancho = 40);
    }
}
