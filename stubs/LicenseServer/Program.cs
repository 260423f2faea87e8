// Stand-in for the licence and update server of MuCompilador.Instalador (not the real server).
// POST /check_license.php always refuses; any GET serves the file at that path under the folder
// (version_config.json, updates/*.zip). Arguments: port (default 8080), folder (default the current one).
using System.Net;
using System.Text;

var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
var root = Path.GetFullPath(args.Length > 1 ? args[1] : Directory.GetCurrentDirectory());

using var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"Servidor de licencias (sustituto) en http://localhost:{port}/, archivos de {root}");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var response = context.Response;
    var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
    var file = Path.Combine(root, path.TrimStart('/'));
    byte[] body;

    if (request.HttpMethod == "POST" && path == "/check_license.php")
    {
        response.ContentType = "application/json";
        body = Encoding.UTF8.GetBytes("{\"status\":\"error\",\"message\":\"Licencia no válida: este servidor sustituto rechaza todas las licencias.\"}");
    }
    else if (request.HttpMethod == "GET" && File.Exists(file))
    {
        body = await File.ReadAllBytesAsync(file);
    }
    else
    {
        response.StatusCode = 404;
        body = [];
    }

    response.ContentLength64 = body.Length;
    await response.OutputStream.WriteAsync(body);
    response.Close();
}
