namespace MuCompilador.Instalador.Models;

/// <summary>Posición/tamaño de un elemento del editor en el lienzo de vista previa (píxeles lógicos).</summary>
public class PreviewElementLayout
{
    /// <summary>
    /// Coordinates and sizes are whole logical pixels on the preview canvas. Layer says which layer
    /// the element is drawn on.
    /// </summary>
    public int Layer { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public bool Bold { get; set; }

    public string Name { get; set; } = "";

    public string Text { get; set; } = "";

    public double FontSize { get; set; } = 16;

    /// <summary>
    /// Colours are kept as hex text, not parsed colour values.
    /// </summary>
    public string ForegroundHex { get; set; } = "#FFFFFF";

    public string BackgroundHex { get; set; } = "#1E293B";

    public string ButtonPreset { get; set; } = "RuntimeDark";
}
