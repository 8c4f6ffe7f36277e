/*
 * Whether app bar buttons show an icon with text or an icon only.
 */
namespace Tallenia.Utils
{
    public enum AppBarStyle
    {
        IconAndText,
        IconOnly,
    }
}
