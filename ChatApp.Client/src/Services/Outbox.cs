using System.IO;

namespace ChatApp.Client.Services;

/// <summary>Texts not yet accepted by the server, kept per user so they survive a restart.</summary>
public class Outbox
{
    public record Item(Guid Id, Guid PeerId, string Text, DateTime CreatedUtc);

    private readonly string _file;
    private readonly List<Item> _items;

    public Outbox(Guid userId)
    {
        _file = Path.Combine(AppPaths.UserDir(userId), "outbox.json");
        _items = JsonFile.Load(_file, () => new List<Item>());
    }

    public void Add(Item item)
    {
        lock (_items) _items.Add(item);
        Save();
    }

    public void Remove(Guid id)
    {
        lock (_items) if (_items.RemoveAll(i => i.Id == id) == 0) return;
        Save();
    }

    /// <summary>A copy, in the order the texts were written.</summary>
    public List<Item> All()
    {
        lock (_items) return [.. _items];
    }

    private void Save() => JsonFile.Save(_file, All());
}
