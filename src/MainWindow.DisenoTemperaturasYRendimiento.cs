/*
 * Builds the main window in code and holds the logic for the keyboard, temperature and
 * processor-load tabs, plus the read-and-time core of the disk surface scan. InitializeComponent
 * creates every tab from the small Diseno* helpers and wires each button to its handler. A
 * LibreHardwareMonitor Computer is opened once into _pc. A one-second DispatcherTimer rereads it
 * and keeps a per-sensor min/max in _registro. The benchmark reads the same _pc on the UI thread
 * while worker tasks load the CPU. The scan reads the disk in 1 MB blocks through kernel32,
 * records the timings in EstadoEscaneo and reports batches of map-cell changes through IProgress
 * at most every 0.25 s.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32.SafeHandles;

namespace MonitorPC
{
    public partial class MainWindow : Window
    {
        // Núcleos: "Core #N", con o sin "CPU " delante
        private static readonly Regex NombreNucleo =
            new(@"^(?:CPU )?Core #(\d+)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// These three arrays run in parallel, from best to worst verdict: index i in each gives
        /// the label, the background colour and the text colour of the same verdict, so they must
        /// keep the same length and order.
        /// </summary>
        private static readonly string[] EtiquetasVeredicto = { "EXCELENTE", "ÓPTIMO", "REGULAR", "MALO" };
        private static readonly string[] FondosVeredicto = { "#1565C0", "#4FC3F7", "#FFD54F", "#E53935" };
        private static readonly string[] TextosVeredicto = { "#FFFFFF", "#000000", "#000000", "#FFFFFF" };

        // Códigos JEDEC de fabricante de módulos de memoria
        private static readonly Dictionary<string, string> CodigosRam = new(StringComparer.OrdinalIgnoreCase)
        {
            ["802C"] = "Micron Technology",
            ["80AD"] = "SK Hynix",
            ["80CE"] = "Samsung",
            ["859B"] = "Crucial Technology",
            ["9801"] = "Kingston",
            ["029E"] = "Corsair",
            ["04CD"] = "G.Skill",
            ["04CB"] = "A-DATA",
            ["830B"] = "Nanya",
        };

        /// <summary>
        /// Matches, as whole words and ignoring case, names of input devices that are not plain
        /// keyboards or mice. "touch ?screen" accepts both "touchscreen" and "touch screen".
        /// </summary>
        private static readonly Regex DispositivoEspecial =
            new(@"\b(pen|tablet|digitizer|digitiser|stylus|wacom|huion|xp-pen|touch ?screen|joystick|gamepad|game controller|trackball|barcode|scanner)\b",
                RegexOptions.IgnoreCase);

        /// <summary>
        /// Static, so one instance serves every request. An HttpClient timeout covers the whole
        /// request, so any call through this client that takes longer than 8 s fails.
        /// </summary>
        private static readonly HttpClient ClienteProveedor = new() { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// Three minutes is far longer than the 10 s DuracionVelocidad, so the timeout is not what
        /// ends a normal transfer.
        /// </summary>
        private static readonly HttpClient ClienteVelocidad = new() { Timeout = TimeSpan.FromMinutes(3) };

        /// <summary>
        /// Shared brush instances, so both speedometer canvases draw with the same objects.
        /// </summary>
        private static readonly SolidColorBrush ColorBajada = new(Color.FromRgb(30, 136, 229));
        private static readonly SolidColorBrush ColorSubida = new(Color.FromRgb(251, 140, 0));
        private static readonly SolidColorBrush ColorAguja = new(Color.FromRgb(55, 71, 79));

        private static readonly TimeSpan DuracionVelocidad = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Nine ascending marks from 0 to 10000 Mbps, unevenly spaced: steps grow from 10 up to
        /// 5000.
        /// </summary>
        private static readonly double[] EscalaMbps = { 0, 10, 50, 100, 300, 600, 1000, 5000, 10000 };

        // Velocímetro: centro de la aguja, radio y grosor del arco
        private const double CxVel = 160, CyVel = 170, RadioVel = 110, GrosorVel = 14;
        // Bytes pedidos en cada descarga de la prueba de bajada
        private const long BloqueDescarga = 25_000_000;

        // Escaneo: tiempos por bloque de 1 MB (lento, muy lento)
        private const int LentoMs = 200, MuyLentoMs = 1000;
        // Tope de errores: corta el escaneo y la prueba de RAM
        private const int LimiteErrores = 100;
        // Contadores SMART críticos desde este valor: disco MALO
        private const int LimiteContadorMalo = 100;
        /// <summary>
        /// Fixed sizes for the quick scan, the memory test duration in seconds and the key height;
        /// 40 matches the standard key width in the rows below, so a one-unit key is square.
        /// </summary>
        private const int ChunksRapidoPorCelda = 16;
        private const double DuracionRamSeg = 60;
        private const double AltoTecla = 40;

        /// <summary>
        /// The keyboard button switches between these two labels. TecladoPulsada sets the restart
        /// label on the first key press, and BtnInicioTeclado_Click puts the start label back when
        /// it resets.
        /// </summary>
        private const string TextoInicioTeclado = "Iniciar prueba";
        private const string TextoReiniciarTeclado = "Reiniciar prueba";
        /// <summary>
        /// Uses CRLF line breaks, like the other multi-line texts that fill TextBoxes in this
        /// window.
        /// </summary>
        private const string TextoAyudaScan =
            "Test de superficie: lee el disco elegido bloque a bloque, en solo lectura, y mide cuánto tarda cada\r\n" +
            "lectura. No escribe ni modifica nada.\r\n\r\n" +
            "- Rápido: lee una muestra repartida por todo el disco (unos minutos).\r\n" +
            "- Completo: lee todo el disco, de principio a fin (puede tardar horas).\r\n\r\n" +
            "La lectura directa del disco necesita ejecutar la aplicación como administrador.\r\n\r\n" +
            "Debajo del mapa, los botones de chkdsk revisan el sistema de archivos del volumen elegido:\r\n" +
            "/scan solo analiza; /f y /r reparan (modifican el disco) y se habilitan según lo encontrado.";

        /// <summary>
        /// Blank slots with Key.None keep the grid shape. Hueco fills a 40-wide place, such as
        /// either side of ↑ or under + in the numeric pad, and Separador is a narrower 14-wide gap.
        /// </summary>
        private static readonly Tecla Hueco = new("", Key.None, 40);
        private static readonly Tecla Separador = new("", Key.None, 14);

        /// <summary>
        /// Five rows of the main block. Each entry gives a label, the WPF Key it answers to and a
        /// width. For example, the first row is 13 keys of 40 plus Retroceso at 84, a width sum of
        /// 604. Left and right Shift, Ctrl and Win use distinct Keys, so each side is tested
        /// separately.
        /// </summary>
        private static readonly Tecla[][] FilasPrincipal =
        {
            new[]
            {
                T("`", Key.OemTilde, 40), T("1", Key.D1, 40), T("2", Key.D2, 40), T("3", Key.D3, 40),
                T("4", Key.D4, 40), T("5", Key.D5, 40), T("6", Key.D6, 40), T("7", Key.D7, 40),
                T("8", Key.D8, 40), T("9", Key.D9, 40), T("0", Key.D0, 40), T("-", Key.OemMinus, 40),
                T("=", Key.OemPlus, 40), T("Retroceso", Key.Back, 84),
            },
            new[]
            {
                T("Tab", Key.Tab, 66), T("Q", Key.Q, 40), T("W", Key.W, 40), T("E", Key.E, 40),
                T("R", Key.R, 40), T("T", Key.T, 40), T("Y", Key.Y, 40), T("U", Key.U, 40),
                T("I", Key.I, 40), T("O", Key.O, 40), T("P", Key.P, 40), T("[", Key.OemOpenBrackets, 40),
                T("]", Key.OemCloseBrackets, 40), T("\\", Key.OemPipe, 40),
            },
            new[]
            {
                T("Bloq Mayús", Key.CapsLock, 80), T("A", Key.A, 40), T("S", Key.S, 40), T("D", Key.D, 40),
                T("F", Key.F, 40), T("G", Key.G, 40), T("H", Key.H, 40), T("J", Key.J, 40),
                T("K", Key.K, 40), T("L", Key.L, 40), T(";", Key.OemSemicolon, 40), T("'", Key.OemQuotes, 40),
                T("Intro", Key.Enter, 84),
            },
            new[]
            {
                T("Shift", Key.LeftShift, 100), T("Z", Key.Z, 40), T("X", Key.X, 40), T("C", Key.C, 40),
                T("V", Key.V, 40), T("B", Key.B, 40), T("N", Key.N, 40), T("M", Key.M, 40),
                T(",", Key.OemComma, 40), T(".", Key.OemPeriod, 40), T("/", Key.OemQuestion, 40),
                T("Shift", Key.RightShift, 100),
            },
            new[]
            {
                T("Ctrl", Key.LeftCtrl, 56), T("Win", Key.LWin, 56), T("Alt", Key.LeftAlt, 56),
                T("Espacio", Key.Space, 260), T("AltGr", Key.RightAlt, 56), T("Win", Key.RWin, 56),
                T("Menú", Key.Apps, 56), T("Ctrl", Key.RightCtrl, 56),
            },
        };

        /// <summary>
        /// Three columns; the Hueco on each side of ↑ keeps it centred over ↓.
        /// </summary>
        private static readonly Tecla[][] FilasNavegacion =
        {
            new[] { T("Ins", Key.Insert, 40), T("Inicio", Key.Home, 40), T("RePág", Key.PageUp, 40) },
            new[] { T("Supr", Key.Delete, 40), T("Fin", Key.End, 40), T("AvPág", Key.PageDown, 40) },
            new[] { Hueco, T("↑", Key.Up, 40), Hueco },
            new[] { T("←", Key.Left, 40), T("↓", Key.Down, 40), T("→", Key.Right, 40) },
        };

        /// <summary>
        /// Four slots per row. "0" is 82 wide, about two columns, and trailing Hueco entries fill
        /// the places where + and Intro sit in rows above. Intro here uses the same Key.Enter as
        /// the main Intro.
        /// </summary>
        private static readonly Tecla[][] FilasNumerico =
        {
            new[] { T("Bloq Num", Key.NumLock, 56), T("/", Key.Divide, 40), T("*", Key.Multiply, 40), T("-", Key.Subtract, 40) },
            new[] { T("7", Key.NumPad7, 40), T("8", Key.NumPad8, 40), T("9", Key.NumPad9, 40), T("+", Key.Add, 40) },
            new[] { T("4", Key.NumPad4, 40), T("5", Key.NumPad5, 40), T("6", Key.NumPad6, 40), Hueco },
            new[] { T("1", Key.NumPad1, 40), T("2", Key.NumPad2, 40), T("3", Key.NumPad3, 40), T("Intro", Key.Enter, 40) },
            new[] { T("0", Key.NumPad0, 82), T(",", Key.Decimal, 40), Hueco, Hueco },
        };

        /* --- Diseño de la ventana --- */

        internal TabControl Pestanas;
        /// <summary>
        /// Control references are plain fields filled only by InitializeComponent, so handlers that
        /// touch them rely on it having run first.
        /// </summary>
        internal Button BtnActualizar;
        internal TextBox TxtSalida;
        internal Button BtnReiniciarReg;
        internal TextBox TxtTemps;
        internal Button BtnBench;
        internal Button BtnDetener;
        internal ProgressBar BarF1;
        internal ProgressBar BarF2;
        internal ProgressBar BarF3;
        internal TextBox TxtBench;
        internal Button BtnDiscos;
        internal StackPanel PnlVeredictos;
        internal TextBox TxtDiscos;
        internal ComboBox CmbDisco;
        internal ComboBox CmbModo;
        internal Button BtnScan;
        internal Button BtnScanDetener;
        internal TextBlock TxtModoAyuda;
        internal ProgressBar PbScan;
        internal TextBlock TxtScanPct;
        internal WrapPanel PnlScanMapa;
        internal ComboBox CmbVolumen;
        internal Button BtnChkScan;
        internal Button BtnChkF;
        internal Button BtnChkR;
        internal TextBox TxtScan;
        internal Button BtnRam;
        internal Button BtnRamDetener;
        internal ProgressBar PbRam;
        internal TextBlock TxtRamPct;
        internal WrapPanel PnlRamMapa;
        internal TextBox TxtRam;
        internal Button BtnRed;
        internal TextBlock TxtRedProveedor;
        internal TextBlock TxtRedLatencia;
        internal TextBlock TxtRedJitter;
        internal TextBlock TxtRedPerdidas;
        internal TextBlock TxtRedEstado;
        internal Canvas CanvasBajada;
        internal TextBlock TxtBajada;
        internal Canvas CanvasSubida;
        internal TextBlock TxtSubida;
        internal TabItem TabTeclado;
        internal TextBlock TxtTeclado;
        internal Button BtnInicioTeclado;
        /// <summary>
        /// PanelTeclado is the focusable wrapper that receives PreviewKeyDown, while PnlTeclado
        /// inside it holds the drawn key rows.
        /// </summary>
        internal StackPanel PanelTeclado;
        internal StackPanel PnlTeclado;

        /// <summary>
        /// Each tab's content is DisenoPagina(top, rest), with the top area docked and the rest
        /// filling the page. The footer is docked to the bottom and added before Pestanas, so the
        /// tab control, as the last child of the DockPanel, takes the remaining space. The two
        /// speedometer canvases share one Loaded handler.
        /// </summary>
        public void InitializeComponent()
        {
            Title = "MonitorPC";
            Width = 1000;
            Height = 700;

            Pestanas = new TabControl();
            Pestanas.SelectionChanged += Pestanas_SelectionChanged;

            // Sistema
            BtnActualizar = DisenoBoton("Actualizar", BtnActualizar_Click);
            TxtSalida = DisenoSalida();
            Pestanas.Items.Add(new TabItem { Header = "Sistema", Content = DisenoPagina(DisenoFila(BtnActualizar), TxtSalida) });

            // Temperaturas
            BtnReiniciarReg = DisenoBoton("Reiniciar registro", BtnReiniciarRegistro_Click);
            TxtTemps = DisenoSalida();
            Pestanas.Items.Add(new TabItem { Header = "Temperaturas", Content = DisenoPagina(DisenoFila(BtnReiniciarReg), TxtTemps) });

            // Rendimiento
            BtnBench = DisenoBoton("Iniciar prueba", BtnBench_Click);
            BtnDetener = DisenoBoton("Detener", BtnDetener_Click);
            BarF1 = DisenoBarra();
            BarF2 = DisenoBarra();
            BarF3 = DisenoBarra();
            TxtBench = DisenoSalida();
            Pestanas.Items.Add(new TabItem
            {
                Header = "Rendimiento",
                Content = DisenoPagina(
                    DisenoColumna(
                        DisenoFila(BtnBench, BtnDetener),
                        DisenoFila(new TextBlock { Text = "Fase 1", Width = 60 }, BarF1),
                        DisenoFila(new TextBlock { Text = "Fase 2", Width = 60 }, BarF2),
                        DisenoFila(new TextBlock { Text = "Fase 3", Width = 60 }, BarF3)),
                    TxtBench),
            });

            // Discos
            BtnDiscos = DisenoBoton("Analizar discos", BtnDiscos_Click);
            PnlVeredictos = new StackPanel { Margin = new Thickness(6) };
            TxtDiscos = DisenoSalida();
            Pestanas.Items.Add(new TabItem
            {
                Header = "Discos",
                Content = DisenoPagina(DisenoColumna(DisenoFila(BtnDiscos), PnlVeredictos), TxtDiscos),
            });

            // Escaneo de superficie
            CmbDisco = new ComboBox { Width = 320, Margin = new Thickness(0, 0, 6, 0) };
            CmbDisco.SelectionChanged += CmbDisco_SelectionChanged;
            CmbModo = new ComboBox { Width = 140, Margin = new Thickness(0, 0, 6, 0) };
            CmbModo.Items.Add("Rápido");
            CmbModo.Items.Add("Completo");
            CmbModo.SelectedIndex = 0;
            BtnScan = DisenoBoton("Escanear", BtnScan_Click);
            BtnScanDetener = DisenoBoton("Detener", BtnScanDetener_Click);
            TxtModoAyuda = new TextBlock { Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap };
            PbScan = DisenoBarra();
            TxtScanPct = new TextBlock { Margin = new Thickness(6, 0, 0, 0) };
            PnlScanMapa = new WrapPanel { Margin = new Thickness(6) };
            CmbVolumen = new ComboBox { Width = 120, Margin = new Thickness(0, 0, 6, 0) };
            BtnChkScan = DisenoBoton("chkdsk /scan", BtnChkScan_Click);
            BtnChkF = DisenoBoton("chkdsk /f", BtnChkF_Click);
            BtnChkR = DisenoBoton("chkdsk /r", BtnChkR_Click);
            TxtScan = DisenoSalida();
            Pestanas.Items.Add(new TabItem
            {
                Header = "Escaneo",
                Content = DisenoPagina(
                    DisenoColumna(
                        DisenoFila(CmbDisco, CmbModo, BtnScan, BtnScanDetener),
                        TxtModoAyuda,
                        DisenoFila(PbScan, TxtScanPct),
                        PnlScanMapa,
                        DisenoFila(CmbVolumen, BtnChkScan, BtnChkF, BtnChkR)),
                    TxtScan),
            });

            // Memoria
            BtnRam = DisenoBoton("Probar memoria", BtnRam_Click);
            BtnRamDetener = DisenoBoton("Detener", BtnRamDetener_Click);
            PbRam = DisenoBarra();
            TxtRamPct = new TextBlock { Margin = new Thickness(6, 0, 0, 0) };
            PnlRamMapa = new WrapPanel { Margin = new Thickness(6) };
            TxtRam = DisenoSalida();
            Pestanas.Items.Add(new TabItem
            {
                Header = "Memoria",
                Content = DisenoPagina(
                    DisenoColumna(DisenoFila(BtnRam, BtnRamDetener), DisenoFila(PbRam, TxtRamPct), PnlRamMapa),
                    TxtRam),
            });

            // Red
            BtnRed = DisenoBoton("Medir conexión", BtnRed_Click);
            TxtRedProveedor = new TextBlock { Margin = new Thickness(6, 2, 6, 2) };
            TxtRedLatencia = new TextBlock { Margin = new Thickness(6, 2, 6, 2) };
            TxtRedJitter = new TextBlock { Margin = new Thickness(6, 2, 6, 2) };
            TxtRedPerdidas = new TextBlock { Margin = new Thickness(6, 2, 6, 2) };
            TxtRedEstado = new TextBlock { Margin = new Thickness(6, 2, 6, 2) };
            CanvasBajada = new Canvas { Width = 320, Height = 190 };
            CanvasBajada.Loaded += CanvasVelocimetro_Loaded;
            TxtBajada = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            CanvasSubida = new Canvas { Width = 320, Height = 190 };
            CanvasSubida.Loaded += CanvasVelocimetro_Loaded;
            TxtSubida = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            Pestanas.Items.Add(new TabItem
            {
                Header = "Red",
                Content = DisenoPagina(
                    DisenoColumna(DisenoFila(BtnRed), TxtRedProveedor, TxtRedLatencia, TxtRedJitter, TxtRedPerdidas, TxtRedEstado),
                    DisenoFila(
                        DisenoColumna(new TextBlock { Text = "Bajada", HorizontalAlignment = HorizontalAlignment.Center }, CanvasBajada, TxtBajada),
                        DisenoColumna(new TextBlock { Text = "Subida", HorizontalAlignment = HorizontalAlignment.Center }, CanvasSubida, TxtSubida))),
            });

            // Teclado
            TabTeclado = new TabItem { Header = "Teclado" };
            TxtTeclado = new TextBlock { Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap };
            BtnInicioTeclado = DisenoBoton(TextoInicioTeclado, BtnInicioTeclado_Click);
            PnlTeclado = new StackPanel { Margin = new Thickness(6) };
            PanelTeclado = new StackPanel { Focusable = true };
            PanelTeclado.PreviewKeyDown += TecladoPulsada;
            PanelTeclado.Children.Add(PnlTeclado);
            TabTeclado.Content = DisenoPagina(DisenoColumna(TxtTeclado, DisenoFila(BtnInicioTeclado)), PanelTeclado);
            Pestanas.Items.Add(TabTeclado);

            // Pie
            var enlace = new Hyperlink(new Run("LibreHardwareMonitor"))
            {
                NavigateUri = new Uri("https://github.com/LibreHardwareMonitor/LibreHardwareMonitor"),
            };
            enlace.RequestNavigate += Enlace_RequestNavigate;
            var pie = new TextBlock { Margin = new Thickness(6) };
            pie.Inlines.Add("Lectura de sensores con ");
            pie.Inlines.Add(enlace);

            var raiz = new DockPanel();
            DockPanel.SetDock(pie, Dock.Bottom);
            raiz.Children.Add(pie);
            raiz.Children.Add(Pestanas);
            Content = raiz;
        }

        /// <summary>
        /// UseShellExecute = true hands the URL to the shell, which opens it in the default
        /// browser; without it Process.Start would try to run the URL as a program. Handled = true
        /// stops further handling of the navigation.
        /// </summary>
        private void Enlace_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// A monospaced Consolas font makes padded columns line up, such as {s.Name,-28} in the
        /// temperature list and the per-core table in the benchmark report.
        /// </summary>
        private static TextBox DisenoSalida() => new()
        {
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(6),
        };

        /// <summary>
        /// Maximum = 100 makes Value a percentage; FaseBench writes values from 0 to 100 into it.
        /// </summary>
        private static ProgressBar DisenoBarra() => new() { Width = 400, Height = 18, Maximum = 100 };

        private static Button DisenoBoton(string texto, RoutedEventHandler clic)
        {
            // The 6-unit right margin spaces buttons placed side by side in a DisenoFila.
            var boton = new Button { Content = texto, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 6, 0) };
            boton.Click += clic;
            return boton;
        }

        private static StackPanel DisenoFila(params UIElement[] elementos)
        {
            // Children are added in argument order, left to right, with a 6-unit margin around the
            // row.
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6) };
            foreach (var el in elementos) panel.Children.Add(el);
            return panel;
        }

        private static StackPanel DisenoColumna(params UIElement[] elementos)
        {
            // Vertical stack with no margin; margins come from the children or rows it holds.
            var panel = new StackPanel();
            foreach (var el in elementos) panel.Children.Add(el);
            return panel;
        }

        private static DockPanel DisenoPagina(UIElement arriba, UIElement resto)
        {
            var dock = new DockPanel();
            // The docked element must be added first: DockPanel's LastChildFill defaults to true,
            // so the child added last fills what is left.
            DockPanel.SetDock(arriba, Dock.Top);
            dock.Children.Add(arriba);
            dock.Children.Add(resto);
            return dock;
        }

        /* --- Pestaña Teclado --- */

        private StackPanel FilaDe(Tecla[] fila)
        {
            // One horizontal panel per row of Tecla, each key built by CrearTecla.
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var tecla in fila) panel.Children.Add(CrearTecla(tecla));
            return panel;
        }

        // Registra cada tecla pulsada y la pone en verde. Solo vale lo que llega a la
        // aplicación.
        private void TecladoPulsada(object sender, KeyEventArgs e)
        {
            // Alt+X se entrega como SystemKey => Key.System; se acepta en cualquier caso
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Only keys that are drawn change colour and count; any other key still starts the
            // test, beeps and refreshes the summary.
            if (_teclasVisuales.TryGetValue(key, out var list))
            {
                // Every cell registered under the same Key turns green.
                foreach (var casilla in list) casilla.Background = Brushes.LightGreen;
                _teclasPulsadas.Add(key);
            }

            // al pulsar cualquier tecla la prueba pasa a estar iniciada
            if (!_pruebaIniciada)
            {
                // The first press of any key, drawn or not, marks the test as started. This flag
                // is what BtnInicioTeclado_Click checks to decide whether to reset.
                _pruebaIniciada = true;
                BtnInicioTeclado.Content = TextoReiniciarTeclado;
            }

            // "ding" al pulsar (no con la auto-repetición)
            if (!e.IsRepeat)
                _ = Task.Run(() => Console.Beep(880, 40)); // Beep estándar cortito (880 Hz · 40 ms)

            // By now the beep for a non-repeat press is queued on a thread-pool task, because
            // Console.Beep blocks for its 40 ms and would otherwise stall the UI thread. The
            // summary is refreshed on every press, repeats included.
            ActualizarResumenTeclado();
            // Marking the preview event handled stops the key from reaching other controls.
            // Without it, Tab would move focus out of the panel and Space could activate a focused
            // button.
            e.Handled = true;
        }

        private void ActualizarResumenTeclado()
        {
            // The total is _teclasVisuales.Count, the number of distinct Keys drawn, not of cells.
            // A Key drawn in two places counts once: after pressing A, S and D the text reads "3
            // de" followed by that total.
            TxtTeclado.Text =
                $"Teclas probadas: {_teclasPulsadas.Count} de {_teclasVisuales.Count}. " +
                "Cada tecla pulsada suena, esté o no dibujada aquí. Las que no se ponen en verde no llegaron a la aplicación.";
        }

        // si la prueba está en marcha la reinicia; siempre devuelve el foco al teclado
        private void BtnInicioTeclado_Click(object sender, RoutedEventArgs e)
        {
            // If the test has not started, nothing is reset and the click only returns focus.
            if (_pruebaIniciada)
            {
                _pruebaIniciada = false;
                _teclasPulsadas.Clear();
                // Puts every drawn cell back to gray, the look of an untested key.
                foreach (var list in _teclasVisuales.Values)
                    foreach (var casilla in list)
                        casilla.Background = Brushes.LightGray;
                BtnInicioTeclado.Content = TextoInicioTeclado;
                ActualizarResumenTeclado();
            }

            // Clicking the button moved focus to it; focusing PanelTeclado again lets its
            // PreviewKeyDown receive the next keys.
            PanelTeclado.Focus();
        }

        /* --- Pestaña Temperaturas --- */

        private void IniciarTemperaturas()
        {
            // If opening the sensors throws, the message goes to the tab and the method returns
            // before the timer is created, so no periodic reads start.
            try
            {
                _pc = new LibreHardwareMonitor.Hardware.Computer
                {
                    IsCpuEnabled = true,
                    IsGpuEnabled = true,
                    IsMotherboardEnabled = true, // los sensores de placa (Nuvoton etc.)
                    IsStorageEnabled = true,     // las SSD NVMe
                };
                _pc.Open();
            }
            catch (Exception ex)
            {
                TxtTemps.Text = "No se pudieron iniciar los sensores: " + ex.Message;
                return;
            }

            // Sets the start time shown in the header and reads once at once, so the tab is not
            // empty for the first second.
            _registroDesde = DateTime.Now;
            ActualizarTemperaturas();

            // A DispatcherTimer ticks on the UI thread, so these reads never overlap with the
            // benchmark's LeerCpu calls on the same _pc, which also run on that thread.
            _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (_, _) => ActualizarTemperaturas();
            _timer.Start();
        }

        private void DetenerTemperaturas()
        {
            // The null-conditional calls cover a failed start, and any error from Close is
            // swallowed so shutdown continues.
            _timer?.Stop();
            try { _pc?.Close(); } catch { }
        }

        private void BtnReiniciarRegistro_Click(object sender, RoutedEventArgs e)
        {
            // Dropping all min/max pairs means the next valid reading of each sensor seeds both
            // its min and its max.
            _registro.Clear();
            _registroDesde = DateTime.Now;
            ActualizarTemperaturas();
        }

        private void ActualizarTemperaturas()
        {
            // Does nothing when the sensors were never created.
            if (_pc == null) return;
            // The whole text is rebuilt each second and replaces the TextBox contents in a single
            // assignment.
            var sb = new StringBuilder();
            try
            {
                sb.AppendLine($"Registro de mín/máx desde: {_registroDesde:dd/MM/yyyy HH:mm:ss} (mientras el programa esté abierto)");
                sb.AppendLine();
                foreach (var hw in _pc.Hardware)
                {
                    sb.AppendLine($"=== {hw.Name} ({hw.HardwareType}) ===");
                    // LeerTemperaturas only appends lines for temperature sensors, sub-hardware
                    // included, so an unchanged length means this device had none to show.
                    int antes = sb.Length;
                    LeerTemperaturas(hw, sb);
                    if (sb.Length == antes) sb.AppendLine("  Sin sensores de temperatura disponibles.");
                    sb.AppendLine();
                }
                sb.AppendLine($"Última actualización: {DateTime.Now:HH:mm:ss}  (lectura cada 1 s; un pico más breve puede no registrarse)");
            }
            catch (Exception ex) { sb.AppendLine("Error al leer sensores: " + ex.Message); }
            // Runs even after an exception, so the lines built before the error are shown together
            // with the error line.
            TxtTemps.Text = sb.ToString();
        }

        private void LeerTemperaturas(LibreHardwareMonitor.Hardware.IHardware hw, StringBuilder sb)
        {
            // Update refreshes this device's sensor values before they are read; each sub-device
            // is updated when the recursion at the end reaches it.
            hw.Update();
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Temperature)
                {
                    // sensores de "Distance to TjMax" (p. ej. "Core #1") no son temperaturas de verdad
                    if (s.Name.Contains("Distance", StringComparison.OrdinalIgnoreCase)) continue;

                    // Keyed by the sensor identifier, not by its name, so sensors with the same
                    // name on different hardware keep separate ranges.
                    string id = s.Identifier.ToString();
                    string now = "N/D";
                    // Only values strictly between 0 and 150 count. A missing value, 0 or 150 and
                    // above shows "N/D" and leaves the min/max untouched.
                    if (s.Value is float v && v > 0 && v < 150)
                    {
                        now = $"{v:0.#} °C";
                        // For example, a stored (40, 55) and a new reading of 62 become (40, 62);
                        // a first reading of 48 stores (48, 48).
                        if (_registro.TryGetValue(id, out var r)) _registro[id] = (Math.Min(r.min, v), Math.Max(r.max, v));
                        else _registro[id] = (v, v);
                    }
                    // The range from earlier valid readings is still shown while the current value
                    // is N/D.
                    string range = _registro.TryGetValue(id, out var rr)
                        ? $"mín {rr.min:0.#} °C   máx {rr.max:0.#} °C"
                        : "mín N/D   máx N/D";
                    // The name is padded to 28 characters and the value to 10, so the columns line
                    // up in Consolas.
                    sb.AppendLine($"  {s.Name,-28}: {now,-10}  {range}");
                }
            }
            foreach (var sub in hw.SubHardware) LeerTemperaturas(sub, sb);
        }

        /* --- Pestaña Rendimiento --- */

        // Cada fase dura lo mismo, más de 10 s, para tener la lectura de 10 s antes del final.
        private const int DuracionFaseSeg = 60;
        /// <summary>
        /// With one reading per second, stepping back this many entries from the last reading gives
        /// the one taken about 10 s before the end.
        /// </summary>
        private const int LecturasEn10s = 10;

        // Una lectura del procesador: paquete (o el núcleo más caliente) y frecuencia media.
        private LecturaCpu LeerCpu()
        {
            // Only the first CPU device is read; with no sensors or no CPU, every field of the
            // reading is null.
            var cpu = _pc?.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
            if (cpu == null) return new LecturaCpu(null, null, null, null);
            cpu.Update();
            double? paquete = null;
            var temps = new Dictionary<int, double>();
            var relojes = new Dictionary<int, double>();
            foreach (var s in cpu.Sensors)
            {
                // Sensors without a current value are skipped.
                if (s.Value is not float v) continue;
                bool esTemp = s.SensorType == SensorType.Temperature;
                // sensores de "Distance to TjMax" no son temperaturas de verdad
                if (esTemp && s.Name.Contains("Distance", StringComparison.OrdinalIgnoreCase)) continue;
                // The package temperature is kept apart and takes priority over the core
                // temperatures in the result.
                if (esTemp && s.Name.Equals("CPU Package", StringComparison.OrdinalIgnoreCase)) { paquete = v; continue; }
                // Accepts "Core #3" or "CPU Core #3", giving n = 3. Names such as "Core Max" or
                // "Core Average" have no "#N" at the end and are ignored.
                var m = NombreNucleo.Match(s.Name);
                if (!m.Success) continue;
                int n = int.Parse(m.Groups[1].Value);
                // Temperatures and clocks are stored in separate maps by core number, so both can
                // hold core 3; a later sensor with the same number overwrites the earlier one.
                if (esTemp) temps[n] = v;
                else if (s.SensorType == SensorType.Clock) relojes[n] = v;
            }
            // Temp is the package value, else the hottest core, else null. Reloj is the mean core
            // clock: cores at 3600 and 4000 MHz give 3800.
            return new LecturaCpu(
                paquete ?? (temps.Count > 0 ? temps.Values.Max() : null),
                relojes.Count > 0 ? relojes.Values.Average() : null,
                temps, relojes);
        }

        private void VerificarBenchmark()
        {
            // Sets the idle state of the tab and shows what the test does, with the current CPU
            // temperature when one can be read.
            BtnDetener.IsEnabled = false;
            var l = LeerCpu();
            TxtBench.Text =
                $"Prueba de carga del procesador en tres fases de {DuracionFaseSeg} s cada una:\r\n" +
                "  Fase 1: en reposo, como referencia.\r\n" +
                "  Fase 2: un hilo a plena carga.\r\n" +
                $"  Fase 3: todos los hilos ({Environment.ProcessorCount}) a plena carga.\r\n" +
                "Cada segundo se leen la temperatura y la frecuencia de cada núcleo; al final se da una opinión.\r\n\r\n" +
                (l.Temp is double t
                    ? $"Temperatura actual del procesador: {t:0} °C."
                    : "No se puede leer la temperatura del procesador: la prueba solo medirá las frecuencias.");
        }

        /// <summary>
        /// Cancelling makes the pending Task.Delay in FaseBench throw OperationCanceledException,
        /// which BtnBench_Click catches.
        /// </summary>
        private void BtnDetener_Click(object sender, RoutedEventArgs e) => _ctsBench?.Cancel();

        private async void BtnBench_Click(object sender, RoutedEventArgs e)
        {
            // Una prueba en marcha ignora un segundo clic.
            if (_ctsBench != null) return;
            // A non-null _ctsBench marks a test as running; the finally block sets it back to
            // null.
            _ctsBench = new CancellationTokenSource();
            var token = _ctsBench.Token;
            BtnBench.IsEnabled = false;
            BtnDetener.IsEnabled = true;
            BarF1.Value = BarF2.Value = BarF3.Value = 0;
            try
            {
                // The phases run one after another with 0, 1 and all logical processors under
                // load; each awaits the full phase time before the next starts.
                var f1 = await FaseBench(1, "en reposo", 0, BarF1, token);
                var f2 = await FaseBench(2, "un hilo a plena carga", 1, BarF2, token);
                var f3 = await FaseBench(3, "todos los hilos a plena carga", Environment.ProcessorCount, BarF3, token);
                TxtBench.Text = InformeBench(f1, f2, f3);
            }
            catch (OperationCanceledException)
            {
                // A stop in any phase discards the results of the phases that already finished.
                TxtBench.Text = "Prueba detenida. No se calculó ningún resultado.";
            }
            catch (Exception ex)
            {
                TxtBench.Text = "Error durante la prueba: " + ex.Message;
            }
            finally
            {
                // Disposing and clearing the source lets the next click start a new test.
                _ctsBench?.Dispose();
                _ctsBench = null;
                BtnBench.IsEnabled = true;
                BtnDetener.IsEnabled = false;
            }
        }

        // La carga corre en hilos aparte; las lecturas, cada segundo en el hilo de la interfaz,
        // como las del temporizador de temperaturas, que usa el mismo _pc.
        private async Task<ResultadoFase> FaseBench(int fase, string nombre, int hilos, ProgressBar barra, CancellationToken ct)
        {
            // Linked to the user's token, so either a stop request or the end of the phase
            // (fin.Cancel below) stops the load tasks.
            using var fin = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // With hilos = 0, as in phase 1, no load task is created.
            var carga = Enumerable.Range(0, hilos).Select(_ => Task.Run(() => CargaCpu(fin.Token))).ToArray();
            var lecturas = new List<LecturaCpu>();
            var sw = Stopwatch.StartNew();
            try
            {
                // Each pass waits 1 s and then reads, so a phase collects about 60 readings. Time
                // is checked only at the top of the loop, so the last pass can end slightly after
                // 60 s.
                while (sw.Elapsed.TotalSeconds < DuracionFaseSeg)
                {
                    await Task.Delay(1000, ct);
                    var l = LeerCpu();
                    lecturas.Add(l);
                    // At 30 s of 60 the bar shows 50; Math.Min keeps the last pass from passing
                    // 100.
                    barra.Value = Math.Min(100, sw.Elapsed.TotalSeconds * 100 / DuracionFaseSeg);
                    TxtBench.Text = $"Fase {fase} de 3 ({nombre}): {sw.Elapsed.TotalSeconds:0} de {DuracionFaseSeg} s\r\n" +
                                    $"Temperatura: {ConUnidad(l.Temp, "°C")}   Frecuencia media: {ConUnidad(l.Reloj, "MHz")}";
                }
            }
            finally
            {
                // Stops the load and waits for every load task to exit, on normal end and on
                // cancellation, so the next phase does not start with leftover load.
                fin.Cancel();
                await Task.WhenAll(carga);
            }
            // Flattens the per-core maps of all readings into one sequence grouped by core number;
            // a null map counts as empty.
            var nucleos = (Func<LecturaCpu, Dictionary<int, double>?> de) => lecturas
                .SelectMany(l => de(l) ?? new Dictionary<int, double>()).GroupBy(kv => kv.Key);
            // A normal end always has at least one reading, so lecturas[^1] exists. Max and
            // Average over nullable values skip nulls and give null when all are null. For the
            // earlier value, 60 readings give index 60 - 1 - 10 = 49, ten readings before the
            // last, and fewer than 11 readings clamp to 0. Per core, the result keeps the highest
            // temperature and the mean clock.
            return new ResultadoFase(
                lecturas.Max(l => l.Temp),
                lecturas[^1].Temp,
                lecturas[Math.Max(0, lecturas.Count - 1 - LecturasEn10s)].Temp,
                lecturas.Average(l => l.Reloj),
                nucleos(l => l.TempNucleos).ToDictionary(g => g.Key, g => g.Max(kv => kv.Value)),
                nucleos(l => l.RelojNucleos).ToDictionary(g => g.Key, g => g.Average(kv => kv.Value)));
        }

        // Cuentas sin fin hasta que termine la fase o se detenga la prueba.
        private static double CargaCpu(CancellationToken ct)
        {
            // Cancellation is checked only after each million iterations, so a load task stops
            // shortly after the token is cancelled, not instantly.
            double x = 1;
            while (!ct.IsCancellationRequested)
                for (int i = 0; i < 1_000_000; i++) x = Math.Sqrt(x + i) * 1.000001;
            return x;
        }

        /// <summary>
        /// Rounds to a whole number, so 3812.6 gives "3813 MHz"; null gives "N/D".
        /// </summary>
        private static string ConUnidad(double? v, string unidad) => v is double d ? $"{d:0} {unidad}" : "N/D";

        private static string InformeBench(ResultadoFase f1, ResultadoFase f2, ResultadoFase f3)
        {
            var fases = new[] { ("Fase 1 (reposo)", f1), ("Fase 2 (un hilo)", f2), ("Fase 3 (todos los hilos)", f3) };
            var sb = new StringBuilder();
            sb.AppendLine("=== RESULTADO DE LA PRUEBA DE RENDIMIENTO ===");
            sb.AppendLine();
            foreach (var (titulo, f) in fases)
                sb.AppendLine($"  {titulo,-25}: temp. máx {ConUnidad(f.TempMax, "°C")}, final {ConUnidad(f.TempFinal, "°C")}, " +
                              $"10 s antes {ConUnidad(f.TempHace10s, "°C")}, frecuencia media {ConUnidad(f.Reloj, "MHz")}");
            sb.AppendLine();
            sb.AppendLine("  Núcleo  Temp. máx (F1 / F2 / F3)       Frecuencia media (F1 / F2 / F3)");
            // The union of core numbers seen in any phase, for temperature or clock, sorted. A
            // core missing from a phase shows N/D in that column.
            var ids = fases.SelectMany(x => (x.Item2.TempNucleo?.Keys ?? Enumerable.Empty<int>())
                .Concat(x.Item2.RelojNucleo?.Keys ?? Enumerable.Empty<int>())).Distinct().OrderBy(n => n);
            foreach (int n in ids)
            {
                // Joins the three phases for core n in order, e.g. "45 / 71 / 88 °C".
                string Columna(Func<ResultadoFase, Dictionary<int, double>?> de, string unidad) => string.Join(" / ",
                    fases.Select(x => de(x.Item2)?.TryGetValue(n, out var v) == true ? $"{v:0}" : "N/D")) + " " + unidad;
                sb.AppendLine($"  #{n,-6} {Columna(f => f.TempNucleo, "°C"),-30} {Columna(f => f.RelojNucleo, "MHz")}");
            }

            sb.AppendLine();
            sb.AppendLine("OPINIÓN:");
            var opinion = new List<string>();
            // The hotter of the two loaded phases. The nullable Max skips a null phase and is null
            // only when both are null, and then neither threshold below is met.
            double? tCarga = new[] { f2.TempMax, f3.TempMax }.Max();
            // The no-sensor message appears only when all three phases lack temperature. If only
            // phase 1 has one, tCarga is null and no temperature note is added.
            if (fases.All(x => x.Item2.TempMax == null))
                opinion.Add("No hay sensor de temperatura del procesador: solo se midieron las frecuencias.");
            else if (tCarga >= 90)
                opinion.Add($"Temperatura demasiado alta bajo carga ({tCarga:0} °C): revisa el disipador, la pasta térmica y la ventilación.");
            else if (tCarga >= 80)
                opinion.Add($"Temperatura alta bajo carga ({tCarga:0} °C): conviene revisar la refrigeración.");
            // Example: 4500 MHz with one thread and 3900 with all gives 3900 < 4050, so the
            // slowdown note is added. A null clock in either phase makes the comparison false.
            if (f3.Reloj < f2.Reloj * 0.9)
                opinion.Add($"Con todos los núcleos cargados la frecuencia baja a {f3.Reloj:0} MHz (con un hilo, {f2.Reloj:0} MHz): " +
                            "el procesador se frena por un límite de temperatura o de consumo.");
            // Example: 82 °C ten seconds before the end and 85 at the end rise by 3, which is at
            // least 2, so the note says the temperature was still climbing.
            if (f3.TempFinal - f3.TempHace10s >= 2)
                opinion.Add($"La temperatura seguía subiendo al final de la fase 3 ({f3.TempHace10s:0} -> {f3.TempFinal:0} °C): " +
                            "con una carga más larga podría llegar más alto.");
            // Only when no other note was added.
            if (opinion.Count == 0)
                opinion.Add("Sin señales de problema: temperaturas y frecuencias dentro de lo esperado.");
            foreach (string o in opinion) sb.AppendLine("- " + o);
            sb.AppendLine();
            // These lines restate the thresholds used above: 90 and 80 °C, and the 0.9 clock
            // ratio.
            sb.AppendLine("Criterios orientativos de esta aplicación: bajo carga, 90 °C o más es demasiado, de 80 a 89 °C es alto;");
            sb.AppendLine("una frecuencia en la fase 3 menor al 90 % de la fase 2 indica que el procesador se frena.");
            return sb.ToString();
        }

        /* --- Escaneo de superficie --- */

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CrearArchivo(string nombre, uint acceso, uint compartir,
            IntPtr seguridad, uint creacion, uint atributos, IntPtr plantilla);

        /// <summary>
        /// VirtualAlloc returns memory that starts on a page boundary. ReadFile below always asks
        /// for 1 MB into disco.Buffer, so that buffer must hold at least 1 MB.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualAlloc(IntPtr direccion, UIntPtr tamano, uint tipo, uint proteccion);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualFree(IntPtr direccion, UIntPtr tamano, uint tipo);

        /// <summary>
        /// Called with method 0 (FILE_BEGIN), so the distance is an absolute byte offset from the
        /// start of the disk.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFilePointerEx(SafeFileHandle archivo, long distancia, out long nueva, uint metodo);

        /// <summary>
        /// With no overlapped structure the read is synchronous, which is what lets LeerBloque time
        /// it from start to end.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(SafeFileHandle archivo, IntPtr buffer, uint bytes, out uint leidos, IntPtr superpuesto);

        /// <summary>
        /// Read context for one scan, shared by the helpers below: the open handle, the read
        /// buffer, the mode, the total size and where progress goes.
        /// </summary>
        private sealed class DiscoEscaneo
        {
            public SafeFileHandle Handle;
            public IntPtr Buffer;
            public bool Rapido;
            public long Tamano;
            public IProgress<ScanInfo> Progreso;
        }

        /// <summary>
        /// Mutable totals for one scan. Estado holds the worst state of each map cell, Cambios
        /// queues cell changes until the next report, and Detalle keeps at most 10 error lines.
        /// </summary>
        private sealed class EstadoEscaneo
        {
            public int[] Estado;
            public List<(int, int)> Cambios = new();
            public List<string> Detalle = new();
            public Stopwatch Sw = new();
            public long Bytes;
            public long BytesUltimo;
            public double SumMs;
            public double MaxMs;
            /// <summary>
            /// Starts at the largest double so the first successful read always replaces it.
            /// </summary>
            public double MinMs = double.MaxValue;
            public long Lentos;
            public long MuyLentos;
            public long Errores;
            /// <summary>
            /// Seconds and bytes at the last report; InformarEscaneo uses them to throttle reports
            /// and to compute the current speed.
            /// </summary>
            public double UltimoInforme;
            public int Celdas;
            public int CeldasHechas;
        }

        // Una celda del mapa solo empeora: 1 bien, 2 lenta, 3 muy lenta o error
        private static void MarcarCelda(int celda, int nuevo, EstadoEscaneo est)
        {
            // Only a worse state is stored and queued: a cell at 2 that gets 1 stays at 2, while a
            // cell at 1 that gets 3 becomes 3.
            if (nuevo > est.Estado[celda])
            {
                est.Estado[celda] = nuevo;
                est.Cambios.Add((celda, nuevo));
            }
        }

        // Lee un bloque de 1 MB y mide lo que tarda
        private static bool LeerBloque(long idx, out double ms, out int err, DiscoEscaneo disco)
        {
            err = 0;
            // Block idx starts at idx MB, so idx 1024 is 1 GiB. The long literal keeps the product
            // from overflowing int on large disks.
            long posicion = idx * 1048576L;
            // The timing covers both the seek and the read.
            long inicio = Stopwatch.GetTimestamp();
            bool ok = SetFilePointerEx(disco.Handle, posicion, out long _, 0u)
                      && ReadFile(disco.Handle, disco.Buffer, 1048576u, out uint _, IntPtr.Zero);
            long fin = Stopwatch.GetTimestamp();
            // Timestamp ticks to milliseconds: with a Frequency of 10,000,000 ticks per second, a
            // gap of 2,500,000 ticks is 250 ms.
            ms = (fin - inicio) * 1000.0 / Stopwatch.Frequency;
            // With SetLastError = true, the runtime saves the error code when the failing call
            // returns, so the Stopwatch call in between does not change it.
            if (!ok) err = Marshal.GetLastWin32Error();
            return ok;
        }

        private static void ProcesarBloque(long idx, int celda, DiscoEscaneo disco, EstadoEscaneo est)
        {
            // A successful read adds 1 MB and its time to the totals and sorts it: 150 ms is
            // normal, 250 ms is slow, 1200 ms is very slow. A failed read adds no bytes and no
            // time.
            if (LeerBloque(idx, out double ms, out int err, disco))
            {
                est.Bytes += 1048576L;
                est.SumMs += ms;
                if (ms > est.MaxMs) est.MaxMs = ms;
                if (ms < est.MinMs) est.MinMs = ms;

                if (ms >= MuyLentoMs)
                {
                    est.MuyLentos++;
                    MarcarCelda(celda, 3, est);
                }
                else if (ms >= LentoMs)
                {
                    est.Lentos++;
                    MarcarCelda(celda, 2, est);
                }
                else
                {
                    MarcarCelda(celda, 1, est);
                }
                return;
            }

            // Each error counts and marks its cell as worst, but only the first 10 get a detail
            // line.
            est.Errores++;
            MarcarCelda(celda, 3, est);
            // The offset is given in GiB: block 2048 is at 2.00 GB from the start.
            if (est.Detalle.Count < 10)
                est.Detalle.Add($"  Bloque {idx} (a {idx * 1048576.0 / 1073741824.0:0.00} GB del inicio): {new Win32Exception(err).Message} (código {err})");
        }

        // Informa del avance como mucho cada 0,25 s, salvo que se fuerce
        private static void InformarEscaneo(double pct, bool forzar, DiscoEscaneo disco, EstadoEscaneo est)
        {
            // Reports are skipped until 0.25 s have passed since the last one, unless forzar is
            // set.
            double segundos = est.Sw.Elapsed.TotalSeconds;
            if (!forzar && segundos - est.UltimoInforme < 0.25) return;

            // Speed over the interval since the last report: 300 MB in 0.5 s gives 600 MB/s. The
            // 0.001 s floor avoids dividing by zero when a forced report follows right after
            // another.
            double mbps = (est.Bytes - est.BytesUltimo) / Math.Max(segundos - est.UltimoInforme, 0.001) / 1048576.0;
            est.BytesUltimo = est.Bytes;
            est.UltimoInforme = segundos;

            var sb = new StringBuilder();
            sb.AppendLine(disco.Rapido
                ? "Modo rápido: lectura de una muestra repartida por todo el disco"
                : "Modo completo: lectura de todo el disco");
            sb.AppendLine($"Tiempo: {Hms(segundos)}");
            if (disco.Rapido)
            {
                sb.AppendLine($"Zonas revisadas: {est.CeldasHechas} de {est.Celdas}");
            }
            else
            {
                sb.AppendLine($"Leído: {est.Bytes / 1073741824.0:0.00} GB de {disco.Tamano / 1073741824.0:0.00} GB");
                // Based on read time alone (SumMs), not wall time. Example: 10 GiB read in 100,000
                // ms gives about 107 million bytes per second, so 90 GiB left is about 900 s.
                double bytesPorSegundo = est.SumMs > 0 ? est.Bytes / (est.SumMs / 1000.0) : 0;
                if (bytesPorSegundo > 0)
                    sb.AppendLine($"Tiempo restante aprox.: {Hms((disco.Tamano - est.Bytes) / bytesPorSegundo)}");
            }
            sb.AppendLine($"Velocidad actual: {mbps:0} MB/s");
            sb.AppendLine($"Lecturas lentas: {est.Lentos}   muy lentas: {est.MuyLentos}   errores: {est.Errores}");

            // The queued changes are copied and the queue is cleared, so the list handed to Report
            // is not changed by later reads and the next report carries only new changes.
            var cambios = est.Cambios.ToList();
            est.Cambios.Clear();
            disco.Progreso.Report(new ScanInfo(sb.ToString(), pct, 0, cambios));
        }
    }
}
