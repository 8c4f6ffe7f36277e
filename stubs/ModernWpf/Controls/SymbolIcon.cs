// Stand-in for the ModernWpfUI package (not served here), written for this project:
// IconElement and SymbolIcon. A symbol is drawn as its Segoe MDL2 Assets glyph in a TextBlock;
// a symbol name given as a XAML string (Icon="Add") becomes a SymbolIcon through the converter.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ModernWpf.Controls
{
    /// <summary>The symbols the app names; each value is its Segoe MDL2 Assets code point.</summary>
    public enum Symbol
    {
        Previous = 0xE892,
        Next = 0xE893,
        Play = 0xE768,
        Pause = 0xE769,
        Add = 0xE710,
        Cancel = 0xE711,
        Setting = 0xE713,
        More = 0xE712,
        Find = 0xE721,
        Forward = 0xE72A,
        Back = 0xE72B,
        Refresh = 0xE72C,
        Share = 0xE72D,
        ContactInfo = 0xE779,
        Contact = 0xE77B,
        NewWindow = 0xE78B,
        Admin = 0xE7EF,
        Download = 0xE896,
        Help = 0xE897,
        TwoPage = 0xE89A,
        ViewAll = 0xE8A9,
        Audio = 0xE8D6,
        DockLeft = 0xE90C,
        List = 0xEA37
    }

    /// <summary>
    /// IconElement has no Foreground property of its own in this stub, unlike ModernWpf's
    /// IconElement; the glyph TextBlock takes its colour only through the inherited text
    /// foreground.
    /// </summary>
    [TypeConverter(typeof(IconElementConverter))]
    public abstract class IconElement : FrameworkElement
    {
        private readonly UIElement child;

        protected IconElement(UIElement child)
        {
            this.child = child;
            AddVisualChild(child);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => child;

        protected override Size MeasureOverride(Size availableSize)
        {
            child.Measure(availableSize);
            return child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            child.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }

    public class SymbolIcon : IconElement
    {
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
            nameof(Symbol), typeof(Symbol), typeof(SymbolIcon), new PropertyMetadata(Symbol.More, OnSymbolChanged));

        private readonly TextBlock glyph;

        public SymbolIcon() : this(new TextBlock())
        {
        }

        public SymbolIcon(Symbol symbol) : this()
        {
            Symbol = symbol;
        }

        private SymbolIcon(TextBlock glyph) : base(glyph)
        {
            this.glyph = glyph;
            glyph.FontFamily = new FontFamily("Segoe MDL2 Assets");
            glyph.FontSize = 16;
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            glyph.Text = char.ConvertFromUtf32((int)Symbol);
        }

        public Symbol Symbol
        {
            get { return (Symbol)GetValue(SymbolProperty); }
            set { SetValue(SymbolProperty, value); }
        }

        private static void OnSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SymbolIcon icon = (SymbolIcon)d;
            icon.glyph.Text = char.ConvertFromUtf32((int)(Symbol)e.NewValue);
        }
    }

    /// <summary>Turns a symbol name such as "Add" into a SymbolIcon.</summary>
    public class IconElementConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string name)
            {
                return new SymbolIcon((Symbol)Enum.Parse(typeof(Symbol), name.Trim(), true));
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
