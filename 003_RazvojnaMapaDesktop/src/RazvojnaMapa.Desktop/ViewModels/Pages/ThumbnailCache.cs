using System;
using System.Collections.Generic;
using Avalonia.Media.Imaging;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>
/// Keeps the decoded thumbnails the gallery has released so scrolling back costs nothing.
/// <para>
/// Bounded and least-recently-used: once more than <see cref="Capacity"/> bitmaps are parked, the
/// oldest is disposed.
/// </para>
/// </summary>
internal sealed class ThumbnailCache(int capacity)
{
    /// <summary>
    /// The first node is the most recently parked and the last is the next to evict.
    /// </summary>
    readonly LinkedList<(Guid Id, Bitmap Bitmap)> _order = [];
    /// <summary>
    /// Ids map to their nodes, so removing one from the list needs no search.
    /// </summary>
    readonly Dictionary<Guid, LinkedListNode<(Guid Id, Bitmap Bitmap)>> _items = [];

    internal int Count => _items.Count;

    internal int Capacity { get; } = capacity;

    /// <summary>
    /// Stores a bitmap the caller has surrendered back. Storing the same instance again refreshes
    /// its recency instead of disposing a bitmap it still references.
    /// </summary>
    internal void Park(Guid id, Bitmap bitmap)
    {
        if (_items.Remove(id, out var node))
        {
            _order.Remove(node);
            // A different bitmap under the same id replaces the old one, which is disposed. The
            // same instance is never disposed.
            if (!ReferenceEquals(node.Value.Bitmap, bitmap)) node.Value.Bitmap.Dispose();
        }

        _items[id] = _order.AddFirst((id, bitmap));

        // Capacity 2, parking A, B, C: A is disposed. With capacity 0, the bitmap just parked is
        // evicted and disposed at once.
        while (_items.Count > Capacity && _order.Last is { } evicted)
        {
            _order.RemoveLast();
            _items.Remove(evicted.Value.Id);
            evicted.Value.Bitmap.Dispose();
        }
    }

    /// <summary>
    /// Hands a bitmap back to the tile reusing it, so ownership crosses exactly once and the cached
    /// reference never aliases a tile's live one.
    /// </summary>
    internal Bitmap? Take(Guid id)
    {
        // Removing the entry hands ownership to the caller, who must dispose it or park it again.
        if (!_items.Remove(id, out var node)) return null;
        _order.Remove(node);
        return node.Value.Bitmap;
    }

    /// <summary>
    /// Drops and disposes the entries for the given ids, so the gallery decodes them afresh.
    /// </summary>
    internal void Forget(IEnumerable<Guid> ids)
    {
        // Ids not in the cache are skipped.
        foreach (var id in ids) Take(id)?.Dispose();
    }

    internal void Clear()
    {
        foreach (var (_, bitmap) in _order) bitmap.Dispose();
        _order.Clear();
        _items.Clear();
    }
}
