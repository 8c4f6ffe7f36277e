/*
 * Defines the app's WPF routed commands for menus and key bindings to reference. Each command gets
 * display text from LocalizationUtil, and the refresh and clipboard commands also get a Ctrl-key
 * gesture. The commands hold no logic: command bindings elsewhere decide what runs and whether it
 * is enabled.
 */
using Tallenia.Utils;
using System.Text;
using System.Windows.Input;

namespace Tallenia
{
    /// <summary>
    /// The display text is looked up only once, when these static fields are initialized.
    /// </summary>
    class Commands
    {
        /// <summary>
        /// No input gesture is given, so this command and the grid view command fire only from UI
        /// elements bound to them, not from the keyboard.
        /// </summary>
        public readonly static RoutedUICommand ListViewCommand =
            new RoutedUICommand(
                LocalizationUtil.GetString("menu_list_view"),
                "ListViewCommand",
                typeof(Commands)
            );

        public readonly static RoutedUICommand GridViewCommand =
            new RoutedUICommand(
                LocalizationUtil.GetString("menu_grid_view"),
                "GridViewCommand",
                typeof(Commands)
            );

        /// <summary>
        /// Because of this gesture collection, Ctrl+R raises the command wherever an enclosing
        /// element has a binding for it.
        /// </summary>
        public readonly static RoutedUICommand RefreshCommand =
            new RoutedUICommand(
                LocalizationUtil.GetString("menu_refresh"),
                "RefreshCommand",
                typeof(Commands),
                new InputGestureCollection()
                {
                    new KeyGesture(Key.R, ModifierKeys.Control)
                }
            );

        public readonly static RoutedUICommand CopyCommand =
            new RoutedUICommand(
                LocalizationUtil.GetString("menu_copy"),
                "CopyCommand",
                typeof(Commands),
                new InputGestureCollection()
                {
                    new KeyGesture(Key.C, ModifierKeys.Control)
                }
            );

        public readonly static RoutedUICommand CutCommand =
            new RoutedUICommand(
                LocalizationUtil.GetString("menu_cut"),
                "CutCommand",
                typeof(Commands),
                new InputGestureCollection()
                {
                    new KeyGesture(Key.X, ModifierKeys.Control)
                }
            );

        public readonly static RoutedUICommand PasteCommand =
            new RoutedUICommand(
                LocalizationUtil.GetString("menu_paste"),
                "PasteCommand",
                typeof(Commands),
                new InputGestureCollection()
                {
                    new KeyGesture(Key.V, ModifierKeys.Control)
                }
            );
    }
}
