/*
 * Attaches eight draggable handles to an element, one on each corner and edge midpoint, and turns
 * handle drags into changes of the element's Width, Height and Canvas position. Each handle's
 * DragDelta calls Resize with a direction pair naming which edges it moves. Resize raises
 * ResizeChanging after every step, and each handle's DragCompleted raises ResizeCompleted once the
 * drag ends. The handles live in the adorner's own visual collection, which the two visual-child
 * overrides expose to WPF so they are arranged, drawn and receive input.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MuCompilador.Instalador.Controls
{
    /// <summary>
    /// Adorner con 8 thumbs visibles para redimensionar un control.
    /// </summary>
    public class ResizeAdorner : Adorner
    {
        private readonly VisualCollection _visuals;
        private readonly Thumb _topLeft, _topRight, _bottomLeft, _bottomRight;
        private readonly Thumb _top, _bottom, _left, _right;

        public event Action<FrameworkElement>? ResizeChanging;
        public event Action? ResizeCompleted;

        public ResizeAdorner(UIElement adornedElement) : base(adornedElement)
        {
            _visuals = new VisualCollection(this);

            _topLeft     = BuildThumb(Cursors.SizeNWSE);
            _topRight    = BuildThumb(Cursors.SizeNESW);
            _bottomLeft  = BuildThumb(Cursors.SizeNESW);
            _bottomRight = BuildThumb(Cursors.SizeNWSE);
            _top         = BuildThumb(Cursors.SizeNS);
            _bottom      = BuildThumb(Cursors.SizeNS);
            _left        = BuildThumb(Cursors.SizeWE);
            _right       = BuildThumb(Cursors.SizeWE);

            _visuals.Add(_topLeft);
            _visuals.Add(_topRight);
            _visuals.Add(_bottomLeft);
            _visuals.Add(_bottomRight);
            _visuals.Add(_top);
            _visuals.Add(_bottom);
            _visuals.Add(_left);
            _visuals.Add(_right);

            // dirX and dirY are -1 for the left or top edge, +1 for the right or bottom edge, and
            // 0 for an axis the handle does not change.
            _topLeft.DragDelta     += (_, e) => Resize(-1, -1, e);
            _topRight.DragDelta    += (_, e) => Resize(+1, -1, e);
            _bottomLeft.DragDelta  += (_, e) => Resize(-1, +1, e);
            _bottomRight.DragDelta += (_, e) => Resize(+1, +1, e);
            _top.DragDelta         += (_, e) => Resize( 0, -1, e);
            _bottom.DragDelta      += (_, e) => Resize( 0, +1, e);
            _left.DragDelta        += (_, e) => Resize(-1,  0, e);
            _right.DragDelta       += (_, e) => Resize(+1,  0, e);

            _topLeft.DragCompleted     += (_, __) => ResizeCompleted?.Invoke();
            _topRight.DragCompleted    += (_, __) => ResizeCompleted?.Invoke();
            _bottomLeft.DragCompleted  += (_, __) => ResizeCompleted?.Invoke();
            _bottomRight.DragCompleted += (_, __) => ResizeCompleted?.Invoke();
            _top.DragCompleted         += (_, __) => ResizeCompleted?.Invoke();
            _bottom.DragCompleted      += (_, __) => ResizeCompleted?.Invoke();
            _left.DragCompleted        += (_, __) => ResizeCompleted?.Invoke();
            _right.DragCompleted       += (_, __) => ResizeCompleted?.Invoke();
        }

        protected override int VisualChildrenCount => _visuals.Count;
        protected override Visual GetVisualChild(int index) => _visuals[index];

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Each thumb is centred on its anchor point, so half of it sits outside the element;
            // for example, w = 100 gives the top thumb a rect starting at (45, -5).
            const double s = 10; // tamaño del thumb
            double w = finalSize.Width, h = finalSize.Height;
            _topLeft.Arrange(new Rect(-s / 2, -s / 2, s, s));
            _topRight.Arrange(new Rect(w - s / 2, -s / 2, s, s));
            _bottomLeft.Arrange(new Rect(-s / 2, h - s / 2, s, s));
            _bottomRight.Arrange(new Rect(w - s / 2, h - s / 2, s, s));
            _top.Arrange(new Rect(w / 2 - s / 2, -s / 2, s, s));
            _bottom.Arrange(new Rect(w / 2 - s / 2, h - s / 2, s, s));
            _left.Arrange(new Rect(-s / 2, h / 2 - s / 2, s, s));
            _right.Arrange(new Rect(w - s / 2, h / 2 - s / 2, s, s));
            return finalSize;
        }

        private static Thumb BuildThumb(Cursor cursor) => new()
        {
            Cursor = cursor,
            Width = 10,
            Height = 10,
            Opacity = 0.7,
            Background = new SolidColorBrush(Colors.DeepSkyBlue),
            BorderBrush = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(1)
        };

        private void Resize(double dirX, double dirY, DragDeltaEventArgs e)
        {
            if (AdornedElement is not FrameworkElement fe) return;
            // Auto-sized elements have NaN Width and Height; fixing them to the rendered size
            // first lets the += below work.
            if (double.IsNaN(fe.Width)) fe.Width = fe.ActualWidth;
            if (double.IsNaN(fe.Height)) fe.Height = fe.ActualHeight;

            var dx = e.HorizontalChange;
            var dy = e.VerticalChange;
            const double MIN_W = 20;
            const double MIN_H = 14;

            // A step is applied only if the resulting size stays above the minimum; otherwise that
            // axis ignores the step entirely.
            if (dirY != 0 && fe.Height + dy * dirY > MIN_H)
            {
                fe.Height += dy * dirY;
                // When the top edge moves, the element grows by the upward drag and its Top moves
                // up by the same amount, so the bottom edge stays still; for example, dy = -5 on a
                // top handle adds 5 to Height and subtracts 5 from Top.
                if (dirY < 0) Canvas.SetTop(fe, Canvas.GetTop(fe) - dy * dirY);
            }
            if (dirX != 0 && fe.Width + dx * dirX > MIN_W)
            {
                fe.Width += dx * dirX;
                // Same compensation for the left edge, through the Canvas Left attached property.
                if (dirX < 0) Canvas.SetLeft(fe, Canvas.GetLeft(fe) - dx * dirX);
            }

            // Raised after every delta, even when the minimum-size check rejected both axes.
            ResizeChanging?.Invoke(fe);
        }
    }
}
