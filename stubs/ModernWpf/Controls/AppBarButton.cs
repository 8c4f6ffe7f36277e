// Stand-in for the ModernWpfUI package (not served here), written for this project:
// AppBarButton, a flat Button that shows an icon above its label.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ModernWpf.Controls
{
    /// <summary>
    /// Only Icon and Label are defined. The ModernWpf AppBarButton also has members such as
    /// IsCompact and LabelPosition.
    /// </summary>
    public class AppBarButton : Button
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(IconElement), typeof(AppBarButton), new PropertyMetadata(null, OnIconChanged));

        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            nameof(Label), typeof(string), typeof(AppBarButton), new PropertyMetadata(null, OnLabelChanged));

        private readonly Border iconHost = new Border { HorizontalAlignment = HorizontalAlignment.Center };
        private readonly TextBlock labelText = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        private bool labelAllowed = true;

        public AppBarButton()
        {
            Background = Brushes.Transparent;
            BorderThickness = new Thickness(0);
            Padding = new Thickness(8, 4, 8, 4);
            MinWidth = 40;
            StackPanel panel = new StackPanel();
            panel.Children.Add(iconHost);
            panel.Children.Add(labelText);
            Content = panel;
        }

        public IconElement Icon
        {
            get { return (IconElement)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        /// <summary>CommandBar hides the labels when its DefaultLabelPosition is Collapsed.</summary>
        internal void ShowLabel(bool show)
        {
            labelAllowed = show;
            UpdateLabel();
        }

        /// <summary>Clicks the button from the CommandBar's overflow menu.</summary>
        internal void PerformClick()
        {
            OnClick();
        }

        private void UpdateLabel()
        {
            labelText.Text = Label;
            labelText.Visibility = labelAllowed && !string.IsNullOrEmpty(Label) ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((AppBarButton)d).iconHost.Child = (IconElement)e.NewValue;
        }

        private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((AppBarButton)d).UpdateLabel();
        }
    }
}
