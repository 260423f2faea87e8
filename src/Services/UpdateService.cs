/*
 * Updates the running program. It fetches a version file from the license server and compares its
 * installer_compiler_version with this assembly's version. When the server's version is higher, it
 * downloads a zip, extracts it and stages the contents in a _selfupdate_pending folder next to the
 * executable. A generated cmd script, started with this process's id, waits until the process is
 * gone, or about three minutes have passed, and then copies the staged files over the program
 * folder. CheckAndUpdateAsync reports through the given UpdateWindow and returns true only once
 * that script has been started. Each step is appended to a log file that falls back through three
 * locations.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using MuCompilador.Instalador.Controls;

namespace MuCompilador.Instalador.Services;

public static class UpdateService
{
    /// <summary>
    /// The version file sits at the server root, while the zip is fetched from its updates
    /// subfolder.
    /// </summary>
    private static string VersionConfigUrl => $"{LicenseService.ServerUrl}/version_config.json";
    private const string DefaultZipName = "installer_compiler_update.zip";
    /// <summary>
    /// Three candidate log paths, tried in order by WriteLogLine: the program folder, then
    /// LocalApplicationData\MuCompilador, then the temp folder.
    /// </summary>
    private static readonly string UpdateLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer_compiler_update.log");
    private static readonly string UpdateLogFallbackPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MuCompilador", "installer_compiler_update.log");
    private static readonly string UpdateLogTempPath = Path.Combine(Path.GetTempPath(), "installer_compiler_update.log");

    /// <summary>
    /// Writes one timestamped line with the executable path, separate from any update check.
    /// </summary>
    public static void WriteBootstrapLog()
    {
        WriteLogLine($"[{DateTime.Now:O}] bootstrap | {Environment.ProcessPath}");
    }

    public static async Task<bool> CheckAndUpdateAsync(UpdateWindow window, CancellationToken cancellationToken)
    {
        try
        {
            Log("start");
            window.SetStatus("Verificando actualización...");
            window.SetProgress(0, indeterminate: true);

            // A single client with a 12 second timeout makes the version request and is then
            // passed to the download.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            Log("request_version_config", VersionConfigUrl);
            using var response = await client.GetAsync(VersionConfigUrl, cancellationToken);
            // A non-success status throws, which lands in the catch-all below and returns false.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            Log("version_config_downloaded", $"{json.Length} bytes");
            using var doc = JsonDocument.Parse(json);
            Log("version_config_parsed");
            if (!doc.RootElement.TryGetProperty("installer_compiler_version", out var versionElement))
            {
                Log("missing_version");
                return false;
            }

            var serverVersionText = versionElement.GetString() ?? "";
            Log("remote_version", serverVersionText);
            // Version.TryParse needs two to four numeric parts, so text such as "2" or "v2.1"
            // stops the update here.
            if (!Version.TryParse(serverVersionText, out var serverVersion))
            {
                Log("version_parse_failed", serverVersionText);
                return false;
            }

            // An assembly without a version is treated as 1.0.0.0. Versions are compared
            // numerically part by part, so 1.10 counts as newer than 1.9.
            var localVersion = typeof(App).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
            Log("current_version", localVersion.ToString());
            if (serverVersion <= localVersion)
            {
                Log("no_update");
                return false;
            }
            Log("update_available", serverVersion.ToString());

            // A missing or blank installer_compiler_zip keeps the default file name.
            var zipName = DefaultZipName;
            if (doc.RootElement.TryGetProperty("installer_compiler_zip", out var zipElement))
            {
                var provided = (zipElement.GetString() ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(provided))
                {
                    zipName = provided;
                }
            }

            var downloadUrl = $"{LicenseService.ServerUrl}/updates/{zipName}";
            window.SetStatus("Descargando actualización...");
            var zipPath = await DownloadSelfUpdateZipAsync(client, downloadUrl, window, cancellationToken);
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            {
                Log("download_failed");
                return false;
            }

            window.SetStatus("Preparando instalación...");
            // Each run extracts into a new GUID-named temp folder, and the third argument
            // overwrites files that already exist there.
            var extractDir = Path.Combine(Path.GetTempPath(), "mu_compilador_update_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(extractDir);
            ZipFile.ExtractToDirectory(zipPath, extractDir, true);
            Log("extract_done", extractDir);

            var installerDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // If the zip wraps everything in one top-level folder, that folder becomes the payload
            // root.
            var payloadRoot = GetExtractRoot(extractDir);
            var stagingDir = Path.Combine(installerDir, "_selfupdate_pending");
            var payloadDir = Path.Combine(stagingDir, "payload");
            // Staging left over from an earlier run is removed so that stale files are not copied
            // in with the new ones.
            if (Directory.Exists(stagingDir))
            {
                Directory.Delete(stagingDir, true);
            }
            Directory.CreateDirectory(payloadDir);
            CopyDirectory(payloadRoot, payloadDir);
            // The payload must contain a file with the running executable's name, or nothing is
            // scheduled. If ProcessPath is null, MuCompilador.Instalador.exe is the name checked.
            var currentExe = Path.GetFileName(Environment.ProcessPath ?? "MuCompilador.Instalador.exe");
            if (!File.Exists(Path.Combine(payloadDir, currentExe)))
            {
                Log("payload_missing_exe", currentExe);
                return false;
            }

            var scriptPath = Path.Combine(stagingDir, "apply_update.cmd");
            WriteSelfUpdateScript(scriptPath, installerDir, payloadDir);

            // Passing this process's id lets the script wait until this process is no longer
            // listed before it overwrites the program's files.
            StartSelfUpdateScript(scriptPath, Process.GetCurrentProcess().Id);
            Log("update_scheduled", scriptPath);
            return true;
        }
        catch (OperationCanceledException)
        {
            Log("cancelled");
            return false;
        }
        catch
        {
            Log("error", "exception");
            return false;
        }
        finally
        {
            // Every exit path returns the bar to indeterminate, including success, cancellation
            // and errors.
            window.SetProgress(0, indeterminate: true);
        }
    }

    /// <summary>
    /// Lines look like "[timestamp] step | details", and the details part is left out when blank.
    /// </summary>
    private static void Log(string step, string? details = null)
    {
        var line = $"[{DateTime.Now:O}] {step}";
        if (!string.IsNullOrWhiteSpace(details))
        {
            line += " | " + details;
        }
        WriteLogLine(line);
    }

    private static async Task<string?> DownloadSelfUpdateZipAsync(
        HttpClient client,
        string url,
        UpdateWindow window,
        CancellationToken cancellationToken)
    {
        // Up to three attempts. A non-success status moves straight to the next attempt, while an
        // exception waits 700 ms after the first attempt and 1400 ms after the second.
        const int maxAttempts = 3;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                window.SetStatus($"Descargando actualización... ({attempt}/{maxAttempts})");
                window.SetProgress(0, indeterminate: true);

                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    continue;
                }

                // Each attempt writes to a new .download file and renames it only after a
                // non-empty download, so a partial file never carries the final .zip name.
                var finalZipPath = Path.Combine(Path.GetTempPath(), "mu_compilador_update_" + Guid.NewGuid().ToString("N") + ".zip");
                var tempDownloadPath = finalZipPath + ".download";

                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                // Without a positive Content-Length, the bar stays indeterminate for the whole
                // download.
                var canReportProgress = totalBytes > 0;

                await using (var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                await using (var fileStream = new FileStream(tempDownloadPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    var buffer = new byte[81920];
                    long totalRead = 0;
                    int read;

                    while ((read = await responseStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        totalRead += read;

                        if (canReportProgress)
                        {
                            // Example: 40,960 of 81,920 bytes read gives 50. The cap at 100 covers
                            // a body longer than the header stated.
                            var progress = Math.Min(100, (totalRead * 100.0) / totalBytes);
                            window.SetProgress(progress);
                        }
                    }
                }

                var tempFile = new FileInfo(tempDownloadPath);
                // An empty or vanished download counts as a failed attempt, and its temp file is
                // deleted.
                if (!tempFile.Exists || tempFile.Length <= 0)
                {
                    try { File.Delete(tempDownloadPath); } catch { }
                    continue;
                }

                if (File.Exists(finalZipPath))
                {
                    File.Delete(finalZipPath);
                }

                File.Move(tempDownloadPath, finalZipPath);
                Log("download_ok", finalZipPath);
                return finalZipPath;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown instead of retried, so it reaches the cancelled branch
                // of CheckAndUpdateAsync.
                throw;
            }
            catch
            {
                if (attempt < maxAttempts)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(700 * attempt), cancellationToken);
                }
            }
        }

        // null after every attempt has failed; the caller logs download_failed and returns false.
        return null;
    }

    private static string GetExtractRoot(string extractDir)
    {
        var entries = Directory.GetFileSystemEntries(extractDir);
        // Example: an archive holding only app/ returns extractDir/app, while one holding app/ and
        // readme.txt returns extractDir itself.
        if (entries.Length == 1 && Directory.Exists(entries[0]))
        {
            return entries[0];
        }

        return extractDir;
    }

    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        // Directories are created first so that empty ones are kept too, and files then overwrite
        // any existing copy.
        foreach (var directory in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, directory);
            Directory.CreateDirectory(Path.Combine(targetDir, relative));
        }

        foreach (var filePath in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, filePath);
            var destination = Path.Combine(targetDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? targetDir);
            File.Copy(filePath, destination, true);
        }
    }

    private static void WriteSelfUpdateScript(string scriptPath, string targetDir, string payloadDir)
    {
        // The script takes the process id as %1 and checks it up to 180 times. tasklist filtered
        // by that id, piped into find, sets errorlevel once the process is gone, which jumps to
        // apply. Otherwise a two-echo ping waits about a second. When the loop runs out, it
        // applies anyway. xcopy copies the payload tree over the target, including subfolders,
        // without prompting, and then the payload folder is removed while the script itself
        // remains.
        var lines = new[]
        {
            "@echo off",
            "setlocal",
            "set PID=%1",
            "set TARGET=" + QuoteCmd(targetDir),
            "set PAYLOAD=" + QuoteCmd(payloadDir),
            "for /l %%i in (1,1,180) do (",
            "  tasklist /FI \"PID eq %PID%\" | find \"%PID%\" >nul",
            "  if errorlevel 1 goto apply",
            "  ping 127.0.0.1 -n 2 >nul",
            ")",
            ":apply",
            "xcopy %PAYLOAD%\\* %TARGET%\\ /E /I /Y /Q >nul",
            "rmdir /S /Q %PAYLOAD% >nul 2>nul",
            "exit /b 0"
        };

        File.WriteAllLines(scriptPath, lines);
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any quote inside it. For example, C:\Program
    /// Files\App becomes "C:\Program Files\App".
    /// </summary>
    private static string QuoteCmd(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }

    private static void StartSelfUpdateScript(string scriptPath, int currentPid)
    {
        // The script path is quoted inside /c so spaces in it survive, and the hidden process is
        // started without waiting for it.
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{scriptPath}\" {currentPid}",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        Process.Start(psi);
    }

    private static void WriteLogLine(string text)
    {
        try
        {
            // Each line is appended with its own open and close. The first location that succeeds
            // ends the method, and if every location fails the line is silently dropped.
            File.AppendAllText(UpdateLogPath, text + Environment.NewLine);
            return;
        }
        catch
        {
            // Fallback if app dir is protected.
        }

        try
        {
            var dir = Path.GetDirectoryName(UpdateLogFallbackPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.AppendAllText(UpdateLogFallbackPath, text + Environment.NewLine);
            return;
        }
        catch
        {
            // Fallback final to temp folder.
        }

        try
        {
            File.AppendAllText(UpdateLogTempPath, text + Environment.NewLine);
        }
        catch
        {
            // Ignore
        }
    }
}
