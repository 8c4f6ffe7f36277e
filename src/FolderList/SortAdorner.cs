/*
 * Draws a small filled triangle near the right edge of a column header to show the sort direction.
 * The order is set only in the constructor, so showing a different direction needs a new adorner.
 */
using Tallenia.Utils;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Tallenia.FolderList
{
    internal class SortAdorner : Adorner
    {
        // Create the needed stream geometry
        private static readonly Geometry AscGeometry =
        Geometry.Parse("M 0 4 L 3.5 0 L 7 4 Z");

        /// <summary>
        /// Both triangles are 7 units wide and 4 high. Ascending has its apex at the top and points
        /// up; descending has its apex at the bottom and points down.
        /// </summary>
        private static readonly Geometry DescGeometry =
        Geometry.Parse("M 0 0 L 3.5 4 L 7 0 Z");

        private SortOrder sortOrder;
        public SortAdorner(UIElement element, SortOrder order) : base(element)
        {
            sortOrder = order;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Don't render the arrow if the column is too narrow
            if (AdornedElement.RenderSize.Width < 20)
            {
                return;
            }

            // Places the arrow 15 units left of the right edge and centers its 4-unit height
            // loosely. Example: a 100×25 header draws it at (85, 10).
            TranslateTransform transform = new TranslateTransform(
                AdornedElement.RenderSize.Width - 15,
                (AdornedElement.RenderSize.Height - 5) / 2);
            drawingContext.PushTransform(transform);

            Geometry drawingGeometry = AscGeometry;
            if (sortOrder == SortOrder.Descending)
            {
                drawingGeometry = DescGeometry;
            }

            var brush = FindResource("PrimaryTextColorBrush") as SolidColorBrush;

            // FindResource throws when the key is missing, so null here means the resource exists
            // but is not a SolidColorBrush.
            if (brush == null)
            {
                brush = Brushes.Black;
            }
            drawingContext.DrawGeometry(brush, null, drawingGeometry);

            // Undoes the PushTransform so later drawing on this context is not offset.
            drawingContext.Pop();
        }
    }
}
