/*
 * Draws the preview that follows the pointer during a drag: a semi-transparent box with an
 * optional thumbnail, an item count and a description line. The content comes from static
 * properties, so it is shared by every instance and must be set before a render. Colors follow the
 * current theme, and the box grows wider to fit a long description.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Tallenia.DAO.Model;
using Tallenia.Utils;

namespace Tallenia.FolderList
{
    public class DraggableAdorner : Adorner
    {
        private const Double DEFAULT_WIDTH = 100;
        /// <summary>
        /// Static, so values set for one drag stay until overwritten, and every adorner draws the
        /// same content.
        /// </summary>
        public static Int32 NumberOfItems { get; set; }
        public static String Description { get; set; }
        public static ImageSource Thumbnail { get; set; }
        /// <summary>
        /// Instance state that only grows: once a long description widens the box, later renders of
        /// the same adorner keep that width.
        /// </summary>
        private double width = DEFAULT_WIDTH;
        private double height = 70;

        public DraggableAdorner(UIElement view)
            : base(view)
        {
            // Not hit-testable, so drag-and-drop hit testing reaches the elements under the
            // preview instead of the adorner itself.
            this.IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            ThemeStyle ts = ThemeUtil.GetCurrentTheme();
            SolidColorBrush brush = null;
            SolidColorBrush backgroundBrush = null;
            if (ts == ThemeStyle.Dark)
            {
                brush = new SolidColorBrush(Colors.White);
                backgroundBrush = new SolidColorBrush(Colors.DarkGray);
            }
            else
            {
                brush = new SolidColorBrush(Colors.Black);
                backgroundBrush = new SolidColorBrush(Colors.AliceBlue);
            }
            backgroundBrush.Opacity = 0.8;
            Typeface typeface = new Typeface("Verdana");
            double fontSize = 12;
            FormattedText formattedText = null;
            if (Description != null)
            {
                double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

                // Create the initial formatted text string.
                formattedText = new FormattedText(Description,
                    System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                    typeface, fontSize, brush, pixelsPerDip);

                // Text width plus 4 for padding; the box widens only past the 100 default, e.g. a
                // 150-wide description makes it 154.
                double formattedTextWidth = formattedText.WidthIncludingTrailingWhitespace + 4;
                if (formattedTextWidth > DEFAULT_WIDTH)
                {
                    width = formattedTextWidth;
                }
            }
            drawingContext.DrawRectangle(backgroundBrush, null, new Rect(0.0, 0.0, width, height));
            float thumbnailWidth = 40;
            if (Thumbnail != null)
            {
                drawingContext.DrawImage(Thumbnail, new Rect(5, 5, thumbnailWidth, thumbnailWidth));
            }

            if (NumberOfItems > 0)
            {
                String name = null;
                // A single item uses the "folder_item" string and anything more uses
                // "photo_library_items"; the count is drawn at (47, 25), right of the 40-unit
                // thumbnail.
                if (NumberOfItems > 1)
                {
                    name = String.Format("{0} {1}", NumberOfItems, LocalizationUtil.GetString("photo_library_items"));
                }
                else
                {
                    name = String.Format("{0} {1}", NumberOfItems, LocalizationUtil.GetString("folder_item"));
                }
                double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                FormattedText countText = new FormattedText(name, 
                    System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, 
                    typeface, fontSize, brush, pixelsPerDip);

                drawingContext.DrawText(countText, new Point(thumbnailWidth + 7, thumbnailWidth / 2 + 5));
            }

            if (formattedText != null)
            {
                // The description sits 20 units above the bottom edge, starting 2 in from the
                // left.
                drawingContext.DrawText(formattedText, new Point(2, height - 20));
            }
        }
    }
}
