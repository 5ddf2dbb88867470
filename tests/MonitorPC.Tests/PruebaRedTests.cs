/*
 * Checks ping measurement against loopback and download and upload measurement against a local
 * speed server. The ServidorLocal fixture is built once before the VelocidadTests tests run: it
 * starts the server and publishes its address in an environment variable.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MonitorPC.Tests;

public class PruebaRedTests
{
    [Fact]
    public async Task Ping_a_loopback_no_pierde_y_ordena_min_media_max()
    {
        var ping = await PruebaRed.MedirPingAsync("127.0.0.1", 4, CancellationToken.None);

        Assert.Equal(0, ping.Perdidas);
        Assert.NotNull(ping.Jitter);
        // Media must lie between Min and Max; if any of them is null, the null-forgiving access
        // throws and the test fails.
        Assert.InRange(ping.Media!.Value, ping.Min!.Value, ping.Max!.Value);
    }

    [Fact]
    public async Task Ping_cancelado_se_detiene()
    {
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the call, so passing requires the method to honour
        // cancellation instead of completing four pings.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => PruebaRed.MedirPingAsync("127.0.0.1", 4, cts.Token));
    }
}

// One server for the speed tests, on a free loopback port that MONITORPC_VELOCIDAD points at.
public sealed class ServidorLocal : IDisposable
{
    private readonly ServidorVelocidad _servidor;

    public ServidorLocal()
    {
        // Port 0 makes the OS pick a free port, and stopping the listener releases that port so
        // the server can bind it.
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        _servidor = new ServidorVelocidad("127.0.0.1", puerto);
        Environment.SetEnvironmentVariable("MONITORPC_VELOCIDAD", $"http://127.0.0.1:{puerto}");
    }

    /// <summary>
    /// xUnit disposes the fixture after every test in the class has finished.
    /// </summary>
    public void Dispose() => _servidor.Dispose();
}

public class VelocidadTests : IClassFixture<ServidorLocal>
{
    [Fact]
    public async Task Bajada_y_subida_dan_mbps_positivos()
    {
        Assert.True(await PruebaRed.MedirBajadaAsync(4_000_000, CancellationToken.None) > 0);
        Assert.True(await PruebaRed.MedirSubidaAsync(4_000_000, CancellationToken.None) > 0);
    }

    [Fact]
    public async Task Bajada_con_tamano_negativo_falla_en_el_estado_http()
    {
        // A size of -1 must come back as status 400, which appears as an HttpRequestException that
        // carries StatusCode.
        var error = await Assert.ThrowsAsync<HttpRequestException>(
            () => PruebaRed.MedirBajadaAsync(-1, CancellationToken.None));
        Assert.Equal(HttpStatusCode.BadRequest, error.StatusCode);
    }
}
