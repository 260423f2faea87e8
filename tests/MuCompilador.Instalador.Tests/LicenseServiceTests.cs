/*
 * Tests LicenseService.ValidateAsync against a loopback HTTP server that answers a single request.
 * The helper finds a free port, points the service at it through an environment variable, and
 * replies with a given body. It returns the service's result tuple and the form fields the service
 * posted, with the request path added under "path". The tests check the posted fields and that a
 * refusal, an empty body or a non-JSON body gives ok false with the expected message.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using MuCompilador.Instalador.Services;
using Xunit;

namespace MuCompilador.Instalador.Tests;

public class LicenseServiceTests
{
    [Fact]
    public async Task LoginSendsFormFieldsAndReturnsServerRefusal()
    {
        // The server answers with a JSON refusal, whose message the service must pass through
        // unchanged.
        var (result, form) = await ValidateAgainst("{\"status\":\"error\",\"message\":\"Licencia vencida\"}");

        Assert.Equal("/check_license.php", form["path"]);
        Assert.Equal("usuario", form["user"]);
        Assert.Equal("clave", form["pass"]);
        Assert.Equal("admin", form["client_type"]);
        Assert.Equal(new string('a', 64), form["hwid"]);
        Assert.False(result.ok);
        Assert.Equal("Licencia vencida", result.message);
    }

    [Theory]
    [InlineData("", "Respuesta vacía del servidor de licencias.")]
    [InlineData("<html>error</html>", "Respuesta inválida del servidor de licencias.")]
    public async Task UnusableBodyIsRefused(string body, string expectedMessage)
    {
        var (result, _) = await ValidateAgainst(body);

        Assert.False(result.ok);
        Assert.Equal(expectedMessage, result.message);
    }

    // Un servidor de un solo pedido en loopback; MUCOMPILADOR_SERVER_URL apunta a él (con "/" final, que se ignora).
    private static async Task<((bool ok, string message, string expires, string allowedDomain, string updatesFolder) result, NameValueCollection form)> ValidateAgainst(string body)
    {
        // Binding to port 0 makes the operating system pick a free port; the probe is stopped at
        // once so that HttpListener can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        // Set only once the listener is running, so the service's request finds it listening; the
        // variable is process-wide and stays set after the test.
        Environment.SetEnvironmentVariable("MUCOMPILADOR_SERVER_URL", $"http://localhost:{port}/");

        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            // The body is read as URL-encoded form data; "path" is added afterwards, so a posted
            // field with that name would be overwritten.
            var form = HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
            form["path"] = context.Request.Url!.AbsolutePath;
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            return form;
        });

        var result = await new LicenseService().ValidateAsync("usuario", "clave", new string('a', 64));
        // The server task is awaited only after the service returns, so the form is complete, and
        // any exception from the server surfaces here.
        return (result, await serve);
    }
}
