/*
 * Checks a license by posting the user, password and hardware id to the license server and reading
 * the JSON reply. ValidateAsync returns a tuple whose ok flag is true only when the reply's status
 * equals "ok", ignoring case. Every failure path returns a message and "updates" as the updates
 * folder. On success, the domain and the updates folder are each taken from the first of several
 * alternative JSON keys whose value normalizes to something non-blank. ServerUrl supplies the base
 * address for this check, for the login panel link and for UpdateService.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace MuCompilador.Instalador.Services;

public class LicenseService
{
    /// <summary>
    /// Built on each access from ServerUrl, so a change to the environment variable takes effect on
    /// the next call.
    /// </summary>
    private static string ApiUrl => $"{ServerUrl}/check_license.php";

    public async Task<(bool ok, string message, string expires, string allowedDomain, string updatesFolder)> ValidateAsync(
        string user,
        string pass,
        string hwid)
    {
        using var client = new HttpClient();
        // client_type is always sent as admin, and the other three values go out as ordinary
        // URL-encoded POST fields.
        var requestData = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            { "user", user },
            { "pass", pass },
            { "client_type", "admin" },
            { "hwid", hwid }
        });

        // The body is read whatever the HTTP status is, and the checks below decide the outcome.
        var response = await client.PostAsync(ApiUrl, requestData);
        var body = await response.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(body))
        {
            return (false, "Respuesta vacía del servidor de licencias.", "", "", "updates");
        }

        // A body that is not JSON, or JSON whose root is an array or a plain value, yields null
        // here and the invalid-reply message.
        var json = TryParseJsonObject(body);
        if (json == null)
        {
            return (false, "Respuesta inválida del servidor de licencias.", "", "", "updates");
        }

        // A missing status counts as error and a missing message gets a generic text, so a reply
        // of {} fails with "Error desconocido".
        var status = json["status"]?.ToString() ?? "error";
        var message = json["message"]?.ToString() ?? "Error desconocido";

        if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
        {
            return (false, message, "", "", "updates");
        }

        // expires_at is passed on as text without any date parsing; if it is missing, an empty
        // string is returned.
        var expires = json["expires_at"]?.ToString() ?? "";
        var allowedDomain = ResolveLicenseDomainFromResponse(json);
        var updatesFolder = ResolveUpdatesFolderFromResponse(json);
        return (true, message, expires, allowedDomain, updatesFolder);
    }

    private static JObject? TryParseJsonObject(string body)
    {
        try
        {
            return JToken.Parse(body) as JObject;
        }
        catch
        {
            return null;
        }
    }

    private static string ResolveUpdatesFolderFromResponse(JObject json)
    {
        // Keys are tried in this order, and a key whose value normalizes to nothing is skipped.
        // For example, {"updates_folder":"//","updates_path":"files/upd"} yields files/upd.
        var keys = new[] { "updates_folder", "updatesFolder", "update_folder", "updates_path", "updates_dir" };
        foreach (var key in keys)
        {
            var value = NormalizeUpdatesFolderPath(json[key]?.ToString());
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "updates";
    }

    private static string NormalizeUpdatesFolderPath(string? value)
    {
        // Backslashes become slashes first, so " \dl\patch\ " ends up as dl/patch.
        var raw = (value ?? string.Empty).Trim().Replace("\\", "/");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            {
                raw = uri.AbsolutePath ?? "";
            }
        }

        // Each segment loses every character other than letters, digits, dot, underscore and
        // hyphen, and segments left empty are dropped. For example, "my folder/v2!" gives
        // myfolder/v2.
        var segments = raw.Trim('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(segment => System.Text.RegularExpressions.Regex.Replace(segment, @"[^a-zA-Z0-9._-]", ""))
            .Where(segment => !string.IsNullOrWhiteSpace(segment))
            .ToList();
        if (segments.Count == 0)
        {
            return "";
        }

        return string.Join("/", segments);
    }

    private static string ResolveLicenseDomainFromResponse(JObject json)
    {
        var canonicalKeys = new[]
        {
            "license_domain",
            "licenseDomain",
            "domain",
            "allowed_domain",
            "launcher_domain",
            "host"
        };

        // The first key whose value yields a host wins, and later keys are not read.
        foreach (var key in canonicalKeys)
        {
            var raw = json[key]?.ToString() ?? "";
            var normalized = NormalizeDomainHost(raw);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }
        }

        return "";
    }

    private static string NormalizeDomainHost(string value)
    {
        var raw = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        // Acepta formatos: dominio.com, https://dominio.com, dominio.com/ruta
        if (!raw.Contains("://", StringComparison.Ordinal))
        {
            raw = "https://" + raw;
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            return "";
        }

        // Mantener puerto solo si viene explícito y no es el puerto por defecto.
        var host = uri.Host.ToLowerInvariant();
        if (!uri.IsDefaultPort)
        {
            return $"{host}:{uri.Port}";
        }

        return host;
    }

    public static string LicensePanelUrl => $"{ServerUrl}/login.php";

    /// <summary>Dirección del servidor de licencias y actualizaciones; la variable MUCOMPILADOR_SERVER_URL la reemplaza.</summary>
    public static string ServerUrl
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("MUCOMPILADOR_SERVER_URL");
            return (string.IsNullOrWhiteSpace(configured) ? "https://license-server.example" : configured.Trim()).TrimEnd('/');
        }
    }

}
