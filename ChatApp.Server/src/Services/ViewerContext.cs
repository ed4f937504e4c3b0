/*
 * Resolves how other users appear to one viewer. LoadAsync fetches the viewer's contacts and both
 * directions of blocking in three queries. PresenceOf and ToDto then answer from those sets and
 * the live PresenceTracker without further database access.
 */
using ChatApp.Server.Data;

using ChatApp.Shared;

using Microsoft.EntityFrameworkCore;



namespace ChatApp.Server.Services;



/// <summary>Privacy-resolved view of other users from one viewer's perspective.</summary>

public class ViewerContext

{

	public Guid ViewerId { get; init; }

	public HashSet<Guid> Contacts { get; set; } = new();

	public HashSet<Guid> BlockedByMe { get; set; } = new(); // viewer blocked them

	public HashSet<Guid> BlockedMe { get; set; } = new(); // they blocked viewer



	public static async Task<ViewerContext> LoadAsync(ChatDbContext db, Guid viewer)

	{

		var ctx = new ViewerContext { ViewerId = viewer };

		ctx.Contacts = (await db.Contacts.Where(c => c.OwnerId == viewer).Select(c => c.ContactUserId).ToListAsync()).ToHashSet();

		ctx.BlockedByMe = (await db.Blocks.Where(b => b.BlockerId == viewer).Select(b => b.BlockedId).ToListAsync()).ToHashSet();

		ctx.BlockedMe = (await db.Blocks.Where(b => b.BlockedId == viewer).Select(b => b.BlockerId).ToListAsync()).ToHashSet();

		return ctx;

	}



	public PresenceDto PresenceOf(User u, PresenceTracker tracker)

	{

		// Being blocked by the user looks the same as the user hiding their status: Offline with
		// no last-seen.
		if (BlockedMe.Contains(u.Id) || u.HideStatus) return new(u.Id, Presence.Offline, null);

		var p = tracker.Get(u.Id);

		return new(u.Id, p, p == Presence.Offline && !u.HideLastSeen ? u.LastSeenUtc : null);

	}



	public UserDto ToDto(User u, PresenceTracker tracker)

	{

		var presence = PresenceOf(u, tracker);

		// The contact and blocked flags come from the viewer's own sets; BlockedMe is not exposed,
		// only its effect on presence.
		return new(u.Id, u.UserName, u.DisplayName, u.StatusLine,

			u.HasAvatar, presence.Presence, presence.LastSeenUtc, Contacts.Contains(u.Id), BlockedByMe.Contains(u.Id));

	}

}
