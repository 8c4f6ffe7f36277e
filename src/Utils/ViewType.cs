/*
 * File view layouts and the app theme choices.
 */
namespace Tallenia.Utils
{
    public enum ViewType
    {
        ListView,
        GridView
    }

    public enum ThemeStyle
    {
        Auto,
        Light,
        Dark
    }
}
