/*
 * Holds the installer project settings as mutable properties with defaults. A new instance already
 * describes a 900 by 600 window that uses the ClassicMinimal button style key and the DefaultGreen
 * progress-bar style key, while every path, name and text-file field starts empty.
 */
namespace MuCompilador.Instalador.Models;

public class InstallerProjectConfig
{
    public string ProjectName { get; set; } = "";
    public string SourceFolder { get; set; } = "";
    public string OutputFolder { get; set; } = "";
    public string BackgroundStep1Path { get; set; } = "";
    public string BackgroundStep2Path { get; set; } = "";
    public string BackgroundStep3Path { get; set; } = "";
    public string InstallerIconPath { get; set; } = "";
    public int WindowWidth { get; set; } = 900;
    public int WindowHeight { get; set; } = 600;
    public string ButtonStyleKey { get; set; } = "ClassicMinimal";
    public string ProgressBarStyleKey { get; set; } = "DefaultGreen";
    public string LicenseTextFile { get; set; } = "";
    public string PreInstallTextFile { get; set; } = "";
    public string PostInstallTextFile { get; set; } = "";
    public string InstallFolderName { get; set; } = "";
    public string ShortcutTargetRelativePath { get; set; } = "";
}
