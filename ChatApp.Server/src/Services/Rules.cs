using ChatApp.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace ChatApp.Server.Services;

public static class Rules
{
    /// <summary>Null when from may message to; otherwise the reason to show the sender.</summary>
    public static async Task<string?> CannotMessageReason(ChatDbContext db, Guid from, Guid to)
    {
        var receiver = await db.Users.FindAsync(to);
        if (receiver is null) return "This user does not exist.";
        if (receiver.IsBlocked) return "This account has been blocked by the administrator.";
        if (await db.Blocks.AnyAsync(b => b.BlockerId == from && b.BlockedId == to))
            return "You blocked this user. Unblock them to send messages.";
        if (await db.Blocks.AnyAsync(b => b.BlockerId == to && b.BlockedId == from))
            return "This user does not accept your messages.";
        return null;
    }
}
