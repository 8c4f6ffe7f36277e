// Stand-in for the ModernWpfUI package (not served here), written for this project:
// CommandBar. Its content is the row of primary commands; SecondaryCommands are listed in a
// menu that the "..." button opens, each entry clicking its AppBarButton.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace ModernWpf.Controls
{
    public enum CommandBarDefaultLabelPosition
    {
        Bottom,
        Collapsed
    }

    /// <summary>
    /// Content holds the bar's own dock layout, so setting Content replaces both the command row
    /// and the "..." button. In ModernWpf, Content is a separate area shown beside the commands.
    /// </summary>
    [ContentProperty(nameof(PrimaryCommands))]
    public class CommandBar : ContentControl
    {
        public static readonly DependencyProperty DefaultLabelPositionProperty = DependencyProperty.Register(
            nameof(DefaultLabelPosition), typeof(CommandBarDefaultLabelPosition), typeof(CommandBar),
            new PropertyMetadata(CommandBarDefaultLabelPosition.Bottom, OnDefaultLabelPositionChanged));

        private readonly StackPanel primaryPanel = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly Button moreButton = new Button
        {
            Content = new SymbolIcon(Symbol.More),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 4, 8, 4),
            Visibility = Visibility.Collapsed
        };

        public CommandBar()
        {
            DockPanel dock = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(primaryPanel, Dock.Left);
            DockPanel.SetDock(moreButton, Dock.Left);
            dock.Children.Add(primaryPanel);
            dock.Children.Add(moreButton);
            Content = dock;
            moreButton.Click += MoreButton_Click;
            Loaded += (s, e) =>
            {
                // The "..." button's visibility is decided only when the bar loads. Secondary
                // commands added after that leave it hidden, and removing every one of them leaves
                // it shown.
                moreButton.Visibility = SecondaryCommands.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                UpdateLabels();
            };
        }

        public UIElementCollection PrimaryCommands => primaryPanel.Children;

        public Collection<UIElement> SecondaryCommands { get; } = new Collection<UIElement>();

        public CommandBarDefaultLabelPosition DefaultLabelPosition
        {
            get { return (CommandBarDefaultLabelPosition)GetValue(DefaultLabelPositionProperty); }
            set { SetValue(DefaultLabelPositionProperty, value); }
        }

        private static void OnDefaultLabelPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CommandBar)d).UpdateLabels();
        }

        private void UpdateLabels()
        {
            foreach (UIElement element in primaryPanel.Children)
            {
                if (element is AppBarButton button)
                {
                    button.ShowLabel(DefaultLabelPosition != CommandBarDefaultLabelPosition.Collapsed);
                }
            }
        }

        private void MoreButton_Click(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = new ContextMenu
            {
                PlacementTarget = moreButton,
                Placement = PlacementMode.Bottom
            };
            foreach (UIElement element in SecondaryCommands)
            {
                if (element is AppBarButton button && button.Visibility == Visibility.Visible)
                {
                    MenuItem item = new MenuItem { Header = button.Label, IsEnabled = button.IsEnabled };
                    if (button.Icon is SymbolIcon icon)
                    {
                        item.Icon = new SymbolIcon(icon.Symbol);
                    }
                    item.Click += (s, args) => button.PerformClick();
                    menu.Items.Add(item);
                }
            }
            menu.IsOpen = true;
        }
    }

    public class AppBarElementContainer : ContentControl
    {
    }
}
