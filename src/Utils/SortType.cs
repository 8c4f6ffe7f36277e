/*
 * Sort keys and sort directions, each with None for no sorting.
 */
namespace Tallenia.Utils
{
    public enum SortType
    {
        None,
        Name,
        DateModified,
        Type,
        Size,
    }
    public enum SortOrder
    {
        None,
        Ascending,
        Descending,
    }
}
