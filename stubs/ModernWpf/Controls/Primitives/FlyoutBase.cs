// Stand-in for the ModernWpfUI package (not served here), written for this project:
// the flyout base type and its placement, as the app's code and XAML use them.
using System.Windows;

namespace ModernWpf.Controls.Primitives
{
    public enum FlyoutPlacementMode
    {
        Bottom
    }

    public abstract class FlyoutBase : DependencyObject
    {
        public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register(
            nameof(Placement), typeof(FlyoutPlacementMode), typeof(FlyoutBase), new PropertyMetadata(FlyoutPlacementMode.Bottom));

        public FlyoutPlacementMode Placement
        {
            get { return (FlyoutPlacementMode)GetValue(PlacementProperty); }
            set { SetValue(PlacementProperty, value); }
        }

        public abstract void ShowAt(FrameworkElement placementTarget);
    }
}
