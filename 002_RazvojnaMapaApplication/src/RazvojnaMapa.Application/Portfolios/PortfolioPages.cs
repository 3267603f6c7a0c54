/*
 * Edits a document's page list in place, locating pages by Id.
 */
namespace RazvojnaMapa.Application.Portfolios;

public static class PortfolioPages
{
    /// <summary>
    /// The index is clamped, so -3 inserts at the front and 99 on a four-page document appends.
    /// </summary>
    public static void Insert(PortfolioDocument document, int index, DocumentPage page)
        => document.Pages.Insert(Math.Clamp(index, 0, document.Pages.Count), page);

    public static bool Move(PortfolioDocument document, Guid page, int offset)
    {
        var index = document.Pages.FindIndex(item => item.Id == page);
        var target = index + offset;
        // A missing page or a target outside the list leaves the document unchanged. Example: the
        // page at index 1 with offset 2 in four pages ends at index 3.
        if (index < 0 || target < 0 || target >= document.Pages.Count) return false;
        var item = document.Pages[index];
        document.Pages.RemoveAt(index);
        document.Pages.Insert(target, item);
        return true;
    }

    public static DocumentPage? Duplicate(PortfolioDocument document, Guid page)
    {
        var index = document.Pages.FindIndex(item => item.Id == page);
        if (index < 0) return null;
        // The copy goes through PortfolioJson. The page and every element then get new ids so none
        // collide with the source page, and the copy is inserted directly after it.
        var copy = PortfolioJson.CopyPages([document.Pages[index]])[0];
        copy.Id = Guid.NewGuid();
        foreach (var element in copy.Elements) element.Id = Guid.NewGuid();
        document.Pages.Insert(index + 1, copy);
        return copy;
    }

    /// <summary>
    /// Removes every page with that id; returns true if at least one was removed.
    /// </summary>
    public static bool Remove(PortfolioDocument document, Guid page) => document.Pages.RemoveAll(item => item.Id == page) > 0;
}
