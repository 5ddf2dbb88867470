// Stand-in for the LibreHardwareMonitor library, which the package registry does not serve.
// It reads no device: its sensors come from sensores.txt beside the program, one a line
// (hardware type; hardware name; sensor type; sensor name; value), and Update() reads the
// values again, so editing the file changes the readings.
using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, Storage }

public enum SensorType { Temperature, Clock, Level, Load, Data, Throughput }

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public interface ISensor
{
    string Name { get; }
    float? Value { get; }
    SensorType SensorType { get; }
    Identifier Identifier { get; }
}

public sealed class Identifier(string ruta)
{
    public override string ToString() => ruta;
}

public sealed class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open()
    {
        Hardware.Clear();
        foreach (var l in Lineas())
        {
            var tipo = Enum.Parse<HardwareType>(l[0], true);
            if (!(tipo == HardwareType.Cpu ? IsCpuEnabled : IsStorageEnabled)) continue;
            var hw = Hardware.OfType<HardwareLeido>().FirstOrDefault(h => h.HardwareType == tipo && h.Name == l[1]);
            if (hw == null) Hardware.Add(hw = new HardwareLeido(l[1], tipo, Hardware.Count));
            hw.Agregar(Enum.Parse<SensorType>(l[2], true), l[3], l[4]);
        }
    }

    public void Close() => Hardware.Clear();

    // Each line split in its five fields; blank lines and lines starting with '#' are skipped.
    internal static IEnumerable<string[]> Lineas() =>
        File.ReadLines(System.IO.Path.Combine(AppContext.BaseDirectory, "sensores.txt"))
            .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('#'))
            .Select(l => l.Split(';', StringSplitOptions.TrimEntries))
            .Where(c => c.Length == 5);
}

internal sealed class HardwareLeido(string nombre, HardwareType tipo, int indice) : IHardware
{
    private readonly List<SensorLeido> _sensores = new();

    public string Name => nombre;
    public HardwareType HardwareType => tipo;
    public ISensor[] Sensors => _sensores.ToArray();
    public IHardware[] SubHardware => Array.Empty<IHardware>();

    internal void Agregar(SensorType tipoSensor, string nombreSensor, string valor)
    {
        var id = new Identifier($"/{tipo}/{indice}/{tipoSensor}/{_sensores.Count}".ToLowerInvariant());
        _sensores.Add(new SensorLeido(nombreSensor, tipoSensor, id) { Value = Valor(valor) });
    }

    public void Update()
    {
        foreach (var l in Computer.Lineas())
        {
            if (!l[0].Equals(tipo.ToString(), StringComparison.OrdinalIgnoreCase) || l[1] != nombre) continue;
            foreach (var s in _sensores)
                if (s.Name == l[3] && s.SensorType.ToString().Equals(l[2], StringComparison.OrdinalIgnoreCase))
                    s.Value = Valor(l[4]);
        }
    }

    // An empty or unreadable value is a sensor with no reading.
    private static float? Valor(string texto) =>
        float.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}

internal sealed class SensorLeido(string nombre, SensorType tipo, Identifier id) : ISensor
{
    public string Name => nombre;
    public float? Value { get; set; }
    public SensorType SensorType => tipo;
    public Identifier Identifier => id;
}
