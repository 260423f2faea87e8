using System.Collections.Generic;

namespace MuCompilador.Instalador.Models;

/// <summary>Archivo de proyecto del asistente: configuración + disposición de elementos en la vista previa.</summary>
public class InstallerEditorProjectFile
{
    /// <summary>
    /// Format version of the saved project file. New files start at 1.
    /// </summary>
    public int Version { get; set; } = 1;

    public InstallerProjectConfig Config { get; set; } = new();

    public List<PreviewElementLayout> PreviewLayouts { get; set; } = new();

    public int ActivePreviewLayer { get; set; } = 1;
}
