/*
 * Measures network quality with static async methods: ping latency statistics, and download and
 * upload throughput in Mbps against the server that UrlVelocidad resolves. All HTTP calls share
 * one HttpClient, and each method takes a token that cancels the test.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace MonitorPC;

public static class PruebaRed
{
    /// <summary>
    /// One shared client serves every request, and the three-minute timeout applies to each
    /// request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>
    /// Address of a speed-test request: the server is the MONITORPC_VELOCIDAD environment variable,
    /// read on each call, or the public server when it is not set.
    /// </summary>
    public static string UrlVelocidad(string ruta) =>
        (Environment.GetEnvironmentVariable("MONITORPC_VELOCIDAD") ?? "https://speed.cloudflare.com").TrimEnd('/') + ruta;

    // PING en reposo. ct permite abortar la prueba.
    public static async Task<(double? Media, double? Min, double? Max, double? Jitter, int Perdidas)> MedirPingAsync(string host, int muestras, CancellationToken ct)
    {
        var tiempos = new List<double>();
        int perdidas = 0;
        using var ping = new Ping();
        for (int i = 0; i < muestras; i++)
        {
            ct.ThrowIfCancellationRequested();
            // A reply not received within 2000 ms counts as a loss; the token is checked only
            // between samples, not during a ping.
            var r = await ping.SendPingAsync(host, 2000);
            if (r.Status == IPStatus.Success) tiempos.Add(r.RoundtripTime);
            else perdidas++;
            await Task.Delay(200, ct);
        }
        if (tiempos.Count == 0)
            return (null, null, null, null, perdidas);
        double jitter = 0;
        // Jitter is the mean absolute difference of consecutive replies: 10, 14 and 12 ms give (4
        // + 2) / 2 = 3 ms, and a single reply gives 0.
        for (int i = 1; i < tiempos.Count; i++) jitter += Math.Abs(tiempos[i] - tiempos[i - 1]);
        jitter = tiempos.Count > 1 ? jitter / (tiempos.Count - 1) : 0;
        return (tiempos.Average(), tiempos.Min(), tiempos.Max(), jitter, perdidas);
    }

    public static async Task<double> MedirBajadaAsync(long bytes, CancellationToken ct)
    {
        using var resp = await Http.GetAsync(UrlVelocidad($"/__down?bytes={bytes}"), HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        using var s = await resp.Content.ReadAsStreamAsync(ct);
        var buf = new byte[81920];
        long total = 0;
        // Timing starts after the headers arrive, so only the body transfer is measured.
        var sw = Stopwatch.StartNew();
        int n;
        while ((n = await s.ReadAsync(buf, ct)) > 0) total += n;
        sw.Stop();
        // Bits over seconds: 10,000,000 bytes in 2 s give 80 / 2 = 40 Mbps.
        return total * 8d / 1_000_000d / sw.Elapsed.TotalSeconds; // Mbps
    }

    public static async Task<double> MedirSubidaAsync(long bytes, CancellationToken ct)
    {
        var b = new byte[bytes];
        Random.Shared.NextBytes(b); // relleno aleatorio, 0 sería comprimible en cualquier tramo y midiendo menos de la verdad
        using var contenido = new ByteArrayContent(b);
        // The measured time covers sending the whole body and receiving the server's full
        // response.
        var sw = Stopwatch.StartNew();
        using var resp = await Http.PostAsync(UrlVelocidad("/__up"), contenido, ct);
        resp.EnsureSuccessStatusCode();
        sw.Stop();
        return bytes * 8d / 1_000_000d / sw.Elapsed.TotalSeconds;
    }
}
