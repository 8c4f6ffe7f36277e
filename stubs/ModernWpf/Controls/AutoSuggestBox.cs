// Stand-in for the ModernWpfUI package (not served here), written for this project:
// AutoSuggestBox as a text box with a placeholder and a query button. Typing raises
// TextChanged; Enter or the query button raises QuerySubmitted with the text. The app gives
// no suggestion list, so SuggestionChosen is only declared.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ModernWpf.Controls
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>
    /// ModernWpf's TextChanged arguments carry a Reason that tells user input from a programmatic
    /// change. These arguments are empty. Setting Text from code pushes the value into the inner
    /// TextBox, whose TextChanged handler raises this event too, so a handler cannot tell typing
    /// from code.
    /// </summary>
    public class AutoSuggestBoxTextChangedEventArgs : EventArgs
    {
    }

    public class AutoSuggestBoxSuggestionChosenEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The ModernWpf arguments also have ChosenSuggestion. Here only QueryText exists, since no
    /// suggestion can be chosen.
    /// </summary>
    public class AutoSuggestBoxQuerySubmittedEventArgs : EventArgs
    {
        internal AutoSuggestBoxQuerySubmittedEventArgs(string queryText)
        {
            QueryText = queryText;
        }

        public string QueryText { get; }
    }

    public class AutoSuggestBox : ContentControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(AutoSuggestBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
            nameof(PlaceholderText), typeof(string), typeof(AutoSuggestBox), new PropertyMetadata(null, OnPlaceholderTextChanged));

        public static readonly DependencyProperty QueryIconProperty = DependencyProperty.Register(
            nameof(QueryIcon), typeof(IconElement), typeof(AutoSuggestBox), new PropertyMetadata(null, OnQueryIconChanged));

        private readonly TextBox textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        private readonly TextBlock placeholder = new TextBlock
        {
            Foreground = Brushes.Gray,
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        private readonly Button queryButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 0, 6, 0),
            Visibility = Visibility.Collapsed
        };

        public AutoSuggestBox()
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(queryButton, 1);
            grid.Children.Add(textBox);
            grid.Children.Add(placeholder);
            grid.Children.Add(queryButton);
            Content = grid;

            textBox.TextChanged += (s, e) =>
            {
                Text = textBox.Text;
                placeholder.Visibility = string.IsNullOrEmpty(textBox.Text) ? Visibility.Visible : Visibility.Collapsed;
                TextChanged?.Invoke(this, new AutoSuggestBoxTextChangedEventArgs());
            };
            textBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    SubmitQuery();
                }
            };
            queryButton.Click += (s, e) => SubmitQuery();
        }

        public event TypedEventHandler<AutoSuggestBox, AutoSuggestBoxTextChangedEventArgs> TextChanged;

#pragma warning disable CS0067
        public event TypedEventHandler<AutoSuggestBox, AutoSuggestBoxSuggestionChosenEventArgs> SuggestionChosen;
#pragma warning restore CS0067

        public event TypedEventHandler<AutoSuggestBox, AutoSuggestBoxQuerySubmittedEventArgs> QuerySubmitted;

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string PlaceholderText
        {
            get { return (string)GetValue(PlaceholderTextProperty); }
            set { SetValue(PlaceholderTextProperty, value); }
        }

        public IconElement QueryIcon
        {
            get { return (IconElement)GetValue(QueryIconProperty); }
            set { SetValue(QueryIconProperty, value); }
        }

        private void SubmitQuery()
        {
            QuerySubmitted?.Invoke(this, new AutoSuggestBoxQuerySubmittedEventArgs(Text));
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AutoSuggestBox box = (AutoSuggestBox)d;
            string text = (string)e.NewValue ?? string.Empty;
            if (box.textBox.Text != text)
            {
                box.textBox.Text = text;
            }
        }

        private static void OnPlaceholderTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((AutoSuggestBox)d).placeholder.Text = (string)e.NewValue;
        }

        private static void OnQueryIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AutoSuggestBox box = (AutoSuggestBox)d;
            box.queryButton.Content = e.NewValue;
            box.queryButton.Visibility = e.NewValue != null ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
