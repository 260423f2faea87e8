/*
 * Edits an installer project held in memory. A canvas previews one of three layers by drawing that
 * layer's background image and one button per layout on the layer. Clicking a button attaches a
 * resize adorner, and when a resize completes, the rounded position and size are written back into
 * that layout. Opening a file replaces the project only after it deserializes and every colour
 * string parses; saving writes it as indented JSON. The colour buttons change the selected layout
 * through a palette dialog and then redraw, and every redraw clears the selection first.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MuCompilador.Instalador.Controls;
using MuCompilador.Instalador.Models;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace MuCompilador.Instalador
{
    public partial class MainWindow : Window
    {
        private const string ProjectFileFilter = "Proyecto del instalador (*.json)|*.json";
        /// <summary>
        /// The only project being edited; opening a file replaces it whole.
        /// </summary>
        private InstallerEditorProjectFile _project = new InstallerEditorProjectFile();
        /// <summary>
        /// Set together with the adorner by SelectElement and cleared together by ClearSelection;
        /// while null, the colour buttons do nothing.
        /// </summary>
        private PreviewElementLayout? _selectedLayout;
        private ResizeAdorner? _selectedAdorner;

        public MainWindow(LicenseSession session)
        {
            InitializeComponent();
            TxtSession.Text = $"Usuario: {session.User} | Dominio: {session.LicenseDomain} | Expira: {session.ExpirationDate}";
            ShowProject();
        }

        private void ShowProject()
        {
            // Layers are numbered 1 to 3 but combo indices start at 0, so layer 2 selects index 1.
            // A resulting SelectionChanged returns early because the index already matches, so
            // only the RenderPreview call here draws.
            CmbPreviewLayer.SelectedIndex = _project.ActivePreviewLayer - 1;
            RenderPreview();
        }

        private void CmbPreviewLayer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // ShowProject ya dibuja la capa del proyecto; aquí solo la elección del usuario.
            if (CmbPreviewLayer.SelectedIndex + 1 == _project.ActivePreviewLayer)
                return;

            // Store the 1-based layer before redrawing, because RenderPreview picks the background
            // and filters the layouts by it.
            _project.ActivePreviewLayer = CmbPreviewLayer.SelectedIndex + 1;
            RenderPreview();
        }

        private void RenderPreview()
        {
            ClearSelection();
            PreviewCanvas.Children.Clear();

            var config = _project.Config;
            PreviewCanvas.Width = config.WindowWidth;
            PreviewCanvas.Height = config.WindowHeight;

            // Layers 2 and 3 have their own backgrounds; any other value, including 1, uses the
            // step 1 image.
            var backgroundPath = _project.ActivePreviewLayer switch
            {
                2 => config.BackgroundStep2Path,
                3 => config.BackgroundStep3Path,
                _ => config.BackgroundStep1Path
            };
            // A null or missing path leaves the canvas without a background instead of throwing; a
            // relative path is resolved against the current directory.
            PreviewCanvas.Background = File.Exists(backgroundPath)
                ? new ImageBrush(new BitmapImage(new Uri(Path.GetFullPath(backgroundPath)))) { Stretch = Stretch.Fill }
                : null;

            foreach (var layout in _project.PreviewLayouts.Where(l => l.Layer == _project.ActivePreviewLayer))
            {
                // Colours are parsed again here, so a hex string that BrushConverter rejects
                // throws during the redraw. A preset name that is not a resource gives a null
                // Style, which leaves the default button look.
                var element = new Button
                {
                    Content = layout.Text,
                    FontSize = layout.FontSize,
                    FontWeight = layout.Bold ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = (Brush)new BrushConverter().ConvertFromString(layout.ForegroundHex)!,
                    Background = (Brush)new BrushConverter().ConvertFromString(layout.BackgroundHex)!,
                    Width = layout.Width,
                    Height = layout.Height,
                    Style = TryFindResource(layout.ButtonPreset) as Style
                };
                Canvas.SetLeft(element, layout.X);
                Canvas.SetTop(element, layout.Y);
                // The lambda captures this button and its layout, so a click selects exactly the
                // pair it was built from.
                element.Click += (_, _) => SelectElement(element, layout);
                PreviewCanvas.Children.Add(element);
            }
        }

        private void SelectElement(FrameworkElement element, PreviewElementLayout layout)
        {
            ClearSelection();
            _selectedLayout = layout;
            // If the button has no adorner layer, nothing is shown, but the layout still counts as
            // selected.
            _selectedAdorner = new ResizeAdorner(element);
            _selectedAdorner.ResizeCompleted += () =>
            {
                // Canvas positions and sizes are doubles and are rounded before being stored as
                // ints. Math.Round rounds half to even, so 12.5 becomes 12 and 13.5 becomes 14.
                layout.X = (int)Math.Round(Canvas.GetLeft(element));
                layout.Y = (int)Math.Round(Canvas.GetTop(element));
                layout.Width = (int)Math.Round(element.Width);
                layout.Height = (int)Math.Round(element.Height);
            };
            AdornerLayer.GetAdornerLayer(element)?.Add(_selectedAdorner);
        }

        private void ClearSelection()
        {
            // Removal goes through the adorned element's layer; when that layer is gone, the
            // null-conditional skips the call.
            if (_selectedAdorner != null)
                AdornerLayer.GetAdornerLayer(_selectedAdorner.AdornedElement)?.Remove(_selectedAdorner);

            _selectedAdorner = null;
            _selectedLayout = null;
        }

        private void BtnOpenProject_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = ProjectFileFilter };
            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                // Empty text or a JSON null deserializes to null; it is turned into an exception
                // so that it reaches the same message box.
                var project = JsonConvert.DeserializeObject<InstallerEditorProjectFile>(File.ReadAllText(dialog.FileName))
                    ?? throw new InvalidDataException("El archivo está vacío.");
                // Each colour is parsed only so that a bad hex value throws here, inside the try,
                // rather than later in RenderPreview; the brushes are discarded.
                foreach (var layout in project.PreviewLayouts)
                {
                    new BrushConverter().ConvertFromString(layout.ForegroundHex);
                    new BrushConverter().ConvertFromString(layout.BackgroundHex);
                }
                // Assigned only after every check passes, so a failed open keeps the current
                // project.
                _project = project;
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir el proyecto:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            ShowProject();
        }

        private void BtnSaveProject_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Filter = ProjectFileFilter };
            // ShowDialog returns a nullable bool; cancelling gives false and nothing is written.
            if (dialog.ShowDialog(this) == true)
                File.WriteAllText(dialog.FileName, JsonConvert.SerializeObject(_project, Formatting.Indented));
        }

        private void BtnForegroundColor_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens without a selection or when the palette is cancelled. The redraw
            // applies the new colour but also drops the selection.
            if (_selectedLayout != null && PickColor(_selectedLayout.ForegroundHex) is string hex)
            {
                _selectedLayout.ForegroundHex = hex;
                RenderPreview();
            }
        }

        private void BtnBackgroundColor_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedLayout != null && PickColor(_selectedLayout.BackgroundHex) is string hex)
            {
                _selectedLayout.BackgroundHex = hex;
                RenderPreview();
            }
        }

        private string? PickColor(string currentHex)
        {
            var palette = new ColorPaletteWindow(currentHex) { Owner = this };
            // SelectedHex is read only when the dialog is accepted; cancelling or closing returns
            // null.
            return palette.ShowDialog() == true ? palette.SelectedHex : null;
        }
    }
}
