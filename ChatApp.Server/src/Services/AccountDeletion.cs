using ChatApp.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace ChatApp.Server.Services;

public static class AccountDeletion
{
    /// <summary>Removes the user with their avatar, contacts and blocks both ways, codes, messages and files.</summary>
    public static async Task DeleteAsync(ChatDbContext db, FileStorage storage, Guid userId)
    {
        var files = db.Files.Where(f => f.SenderId == userId || f.ReceiverId == userId);
        var fileIds = await files.Select(f => f.Id).ToListAsync();
        await db.Messages.Where(m => m.SenderId == userId || m.ReceiverId == userId).ExecuteDeleteAsync();
        await files.ExecuteDeleteAsync();
        foreach (var id in fileIds) storage.Delete(id);
        await db.Avatars.Where(a => a.UserId == userId).ExecuteDeleteAsync();
        await db.Contacts.Where(c => c.OwnerId == userId || c.ContactUserId == userId).ExecuteDeleteAsync();
        await db.Blocks.Where(b => b.BlockerId == userId || b.BlockedId == userId).ExecuteDeleteAsync();
        await db.Codes.Where(c => c.UserId == userId).ExecuteDeleteAsync();
        await db.Users.Where(u => u.Id == userId).ExecuteDeleteAsync();
    }
}
