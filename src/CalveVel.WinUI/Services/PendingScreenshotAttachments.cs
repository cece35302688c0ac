/*
 * Holds, in memory and in order, the PNG byte arrays waiting to be attached. Add ignores null or
 * empty input, RemoveLast drops the newest and returns false when the list is empty, and Snapshot
 * copies the list so a later Clear leaves the copy unchanged.
 */
namespace CalveVel.WinUI.Services;

public sealed class PendingScreenshotAttachments
{
    private readonly List<byte[]> _items = new();

    public IReadOnlyList<byte[]> Items => _items;

    public int Count => _items.Count;

    public bool HasAny => _items.Count > 0;

    public void Add(byte[] png)
    {
        if (png is null || png.Length == 0)
            return;
        _items.Add(png);
    }

    public bool RemoveLast()
    {
        if (_items.Count == 0)
            return false;
        _items.RemoveAt(_items.Count - 1);
        return true;
    }

    public void Clear() => _items.Clear();

    public byte[][] Snapshot() => _items.ToArray();
}
