// Stand-in for the internet speed-test server that PruebaRed and the Red tab measure against
// (MONITORPC_VELOCIDAD points them at it): GET /__down?bytes=N answers N bytes, POST /__up reads
// the whole body and answers 200. It serves the loopback address and port its caller gives.
using System.Net;

namespace MonitorPC;

public sealed class ServidorVelocidad : IDisposable
{
    private readonly HttpListener _oyente = new();

    public ServidorVelocidad(string direccion, int puerto)
    {
        _oyente.Prefixes.Add($"http://{direccion}:{puerto}/");
        _oyente.Start();
        _ = Task.Run(AtenderAsync);
    }

    private async Task AtenderAsync()
    {
        while (_oyente.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _oyente.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => ResponderAsync(ctx));
        }
    }

    private static async Task ResponderAsync(HttpListenerContext ctx)
    {
        var pedido = ctx.Request;
        var respuesta = ctx.Response;
        try
        {
            string ruta = pedido.Url!.AbsolutePath;
            if (pedido.HttpMethod == "GET" && ruta == "/__down")
            {
                if (!long.TryParse(pedido.QueryString["bytes"], out long n) || n < 0)
                    respuesta.StatusCode = 400;
                else
                {
                    respuesta.ContentLength64 = n;
                    var trozo = new byte[65536];
                    for (long falta = n; falta > 0; falta -= trozo.Length)
                        await respuesta.OutputStream.WriteAsync(trozo.AsMemory(0, (int)Math.Min(falta, trozo.Length)));
                }
            }
            else if (pedido.HttpMethod == "POST" && ruta == "/__up")
                await pedido.InputStream.CopyToAsync(Stream.Null);
            else
                respuesta.StatusCode = 404;
        }
        catch (HttpListenerException) { } // el cliente cortó la conexión
        finally { respuesta.Close(); }
    }

    public void Dispose() => _oyente.Close();
}
