/*
 * Modal color picker in which the hex text box holds the chosen color, swatch buttons built from a
 * fixed list write into it, and a preview rectangle is repainted whenever the text parses. Apply
 * checks the text again, stores it upper-cased with a leading '#' in SelectedHex and closes with
 * DialogResult true. Cancel closes with false and leaves SelectedHex untouched.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MuCompilador.Instalador.Controls
{
    public partial class ColorPaletteWindow : Window
    {
        /// <summary>
        /// Ten shades per row, grouped by hue; some values repeat, and RenderPalette drops the
        /// repeats before creating buttons.
        /// </summary>
        private static readonly string[] PaletteColors = new[]
        {
            "#FFFFFF","#F8FAFC","#E2E8F0","#CBD5E1","#94A3B8","#64748B","#334155","#1E293B","#0F172A","#020617",
            "#FEE2E2","#FCA5A5","#EF4444","#DC2626","#B91C1C","#991B1B","#7F1D1D","#450A0A","#FECACA","#F87171",
            "#FFEDD5","#FDBA74","#FB923C","#F97316","#EA580C","#C2410C","#9A3412","#7C2D12","#FED7AA","#FDBA74",
            "#FEF3C7","#FCD34D","#FBBF24","#F59E0B","#D97706","#B45309","#92400E","#78350F","#FFD700","#B8860B",
            "#DCFCE7","#86EFAC","#4ADE80","#22C55E","#16A34A","#15803D","#166534","#14532D","#48FF80","#2CE37A",
            "#CCFBF1","#5EEAD4","#2DD4BF","#14B8A6","#0D9488","#0F766E","#115E59","#134E4A","#10F7B7","#00C6FF",
            "#DBEAFE","#93C5FD","#60A5FA","#3B82F6","#2563EB","#1D4ED8","#1E40AF","#1E3A8A","#5FD6FF","#2CC8FF",
            "#E0E7FF","#A5B4FC","#818CF8","#6366F1","#4F46E5","#4338CA","#3730A3","#312E81","#8E2DE2","#4A00E0",
            "#F5D0FE","#F0ABFC","#E879F9","#D946EF","#C026D3","#A21CAF","#86198F","#701A75","#FF4D9A","#26F0FF",
            "#FFE4E6","#FDA4AF","#FB7185","#F43F5E","#E11D48","#BE123C","#9F1239","#881337","#FFD56A","#FF8C00"
        };

        /// <summary>
        /// Stays "#FFFFFF" until Apply succeeds, so callers should read it only when ShowDialog
        /// returned true.
        /// </summary>
        public string SelectedHex { get; private set; } = "#FFFFFF";

        public ColorPaletteWindow(string? initialHex = null)
        {
            InitializeComponent();
            // The initial value is normalized but not checked here; if it does not parse,
            // UpdatePreview below leaves the preview fill unchanged.
            TxtHexColor.Text = string.IsNullOrWhiteSpace(initialHex) ? "#FFFFFF" : NormalizeHex(initialHex);
            RenderPalette();
            UpdatePreview();

            // Subscribed after the initial text is set, so that assignment does not trigger it;
            // the explicit UpdatePreview call above covers the first render.
            TxtHexColor.TextChanged += (_, _) => UpdatePreview();
        }

        private void RenderPalette()
        {
            PaletteGrid.Children.Clear();

            foreach (var hex in PaletteColors.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var btn = new Button
                {
                    Width = 32,
                    Height = 28,
                    Margin = new Thickness(2),
                    Tag = hex,
                    BorderBrush = Brushes.WhiteSmoke,
                    BorderThickness = new Thickness(1),
                    Background = CreateBrush(hex)!
                };

                // The lambda captures this iteration's hex, so each button writes its own color
                // into the text box.
                btn.Click += (_, _) =>
                {
                    TxtHexColor.Text = hex;
                    UpdatePreview();
                };

                PaletteGrid.Children.Add(btn);
            }
        }

        private void UpdatePreview()
        {
            var brush = CreateBrush(TxtHexColor.Text);
            if (brush != null)
                RectPreview.Fill = brush;
        }

        private static SolidColorBrush? CreateBrush(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            var normalized = NormalizeHex(hex);
            try
            {
                // ColorConverter throws on text it cannot parse; the catch turns that into null,
                // which UpdatePreview and BtnApply_Click treat as invalid input.
                var color = (Color)ColorConverter.ConvertFromString(normalized)!;
                return new SolidColorBrush(color);
            }
            catch
            {
                return null;
            }
        }

        private static string NormalizeHex(string value)
        {
            // Example: " 1e40af " becomes "#1E40AF"; a value that already starts with '#' is only
            // trimmed and upper-cased.
            var raw = (value ?? "").Trim();
            if (!raw.StartsWith("#")) raw = "#" + raw;
            return raw.ToUpperInvariant();
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            var brush = CreateBrush(TxtHexColor.Text);
            if (brush == null)
            {
                MessageBox.Show("Ingresa un color válido en formato HEX.", "Selector de color", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SelectedHex = NormalizeHex(TxtHexColor.Text);
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
