// Stand-in for the ModernWpfUI package (not served here), written for this project:
// MenuFlyout (a menu shown below a target, held in a WPF ContextMenu), FlyoutService.Flyout
// (opens the flyout when its button is clicked) and DropDownButton.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using ModernWpf.Controls.Primitives;

namespace ModernWpf.Controls
{
    [ContentProperty(nameof(Items))]
    public class MenuFlyout : FlyoutBase
    {
        private readonly ContextMenu menu = new ContextMenu();

        public MenuFlyout()
        {
            menu.Opened += (s, e) => Opened?.Invoke(this, e);
        }

        public event EventHandler<object> Opened;

        public ItemCollection Items => menu.Items;

        public override void ShowAt(FrameworkElement placementTarget)
        {
            menu.PlacementTarget = placementTarget;
            // The menu always opens below its target here, whatever the flyout's Placement
            // property holds; ModernWpf positions the flyout by that property.
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    public static class FlyoutService
    {
        public static readonly DependencyProperty FlyoutProperty = DependencyProperty.RegisterAttached(
            "Flyout", typeof(FlyoutBase), typeof(FlyoutService), new PropertyMetadata(null, OnFlyoutChanged));

        public static FlyoutBase GetFlyout(DependencyObject element)
        {
            return (FlyoutBase)element.GetValue(FlyoutProperty);
        }

        public static void SetFlyout(DependencyObject element, FlyoutBase value)
        {
            element.SetValue(FlyoutProperty, value);
        }

        private static void OnFlyoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ButtonBase button)
            {
                button.Click -= Button_Click;
                if (e.NewValue != null)
                {
                    button.Click += Button_Click;
                }
            }
        }

        private static void Button_Click(object sender, RoutedEventArgs e)
        {
            ButtonBase button = (ButtonBase)sender;
            GetFlyout(button)?.ShowAt(button);
        }
    }

    public class DropDownButton : Button
    {
        public static readonly DependencyProperty FlyoutProperty = DependencyProperty.Register(
            nameof(Flyout), typeof(FlyoutBase), typeof(DropDownButton));

        public FlyoutBase Flyout
        {
            get { return (FlyoutBase)GetValue(FlyoutProperty); }
            set { SetValue(FlyoutProperty, value); }
        }

        protected override void OnClick()
        {
            base.OnClick();
            Flyout?.ShowAt(this);
        }
    }
}
