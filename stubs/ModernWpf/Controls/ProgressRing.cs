// Stand-in for the ModernWpfUI package (not served here), written for this project:
// ProgressRing, a spinning arc drawn while IsActive is true and nothing otherwise.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ModernWpf.Controls
{
    public class ProgressRing : Control
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(ProgressRing),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIsActiveChanged));

        private readonly RotateTransform rotation = new RotateTransform();

        public ProgressRing()
        {
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
            IsHitTestVisible = false;
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = rotation;
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(Math.Min(32, constraint.Width), Math.Min(32, constraint.Height));
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return arrangeBounds;
        }

        /// <summary>
        /// The ring is drawn straight into the render output as a half circle, two clockwise
        /// quarter arcs from top through right to bottom, and turned by the rotation; ModernWpf's
        /// ProgressRing gets its look from a control template instead.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!IsActive)
            {
                return;
            }
            double size = Math.Min(ActualWidth, ActualHeight);
            double thickness = Math.Max(2, size / 10);
            double radius = (size - thickness) / 2;
            if (radius <= 0)
            {
                return;
            }
            Point center = new Point(ActualWidth / 2, ActualHeight / 2);
            StreamGeometry arc = new StreamGeometry();
            using (StreamGeometryContext context = arc.Open())
            {
                context.BeginFigure(new Point(center.X, center.Y - radius), false, false);
                context.ArcTo(new Point(center.X + radius, center.Y), new Size(radius, radius), 0, false,
                    SweepDirection.Clockwise, true, false);
                context.ArcTo(new Point(center.X, center.Y + radius), new Size(radius, radius), 0, false,
                    SweepDirection.Clockwise, true, false);
            }
            Pen pen = new Pen(Foreground, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            drawingContext.DrawGeometry(null, pen, arc);
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ProgressRing ring = (ProgressRing)d;
            if ((bool)e.NewValue)
            {
                DoubleAnimation spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                ring.rotation.BeginAnimation(RotateTransform.AngleProperty, spin);
            }
            else
            {
                ring.rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            }
        }
    }
}
