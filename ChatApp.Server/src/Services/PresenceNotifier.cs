/*
 * Pushes a user's presence and profile changes to connected SignalR clients. BroadcastAsync reads
 * the user and their block list from a fresh database scope. It builds the status others may see
 * from the live PresenceTracker state and the user's privacy flags. It sends that status to each
 * other online user the user has not blocked, then sends the unfiltered state to the user's own
 * connections.
 */
using Microsoft.EntityFrameworkCore;

using ChatApp.Server.Data;

using ChatApp.Server.Hubs;

using ChatApp.Shared;

using Microsoft.AspNetCore.SignalR;

using Microsoft.Extensions.DependencyInjection;



namespace ChatApp.Server.Services;



/// <summary>

/// Centralised presence broadcasting. Status is sent to online watchers

/// who are not blocked by the user.

/// </summary>

public class PresenceNotifier

{

	private readonly IHubContext<ChatHub> _hub;

	private readonly PresenceTracker _tracker;

	private readonly IServiceScopeFactory _scopes;



	public PresenceNotifier(IHubContext<ChatHub> hub, PresenceTracker tracker, IServiceScopeFactory scopes)

	{

		_hub = hub;

		_tracker = tracker;

		_scopes = scopes;

	}



	public async Task BroadcastAsync(Guid userId)

	{

		// A scope is created for each call, so the ChatDbContext is disposed when the broadcast
		// ends.
		using var scope = _scopes.CreateScope();

		var db = scope.ServiceProvider.GetRequiredService<ChatDbContext>();

		var user = await db.Users.FindAsync(userId);

		if (user == null) return;



		var blockedByUser = await db.Blocks.Where(b => b.BlockerId == userId).Select(b => b.BlockedId).ToListAsync();

		PresenceDto presence;

		// A hidden status masks both presence and last-seen; otherwise last-seen is exposed only
		// when the tracker reports Offline and HideLastSeen is off.
		if (user.HideStatus)

			presence = new PresenceDto(userId, Presence.Offline, null);

		else

		{

			var current = _tracker.Get(userId);

			presence = new PresenceDto(userId, current,

				current == Presence.Offline && !user.HideLastSeen ? user.LastSeenUtc : null);

		}



		// fan out to online users this user has not blocked (skip self)

		var targets = _tracker.OnlineUsers

			.Where(id => id != userId && !blockedByUser.Contains(id))

			.Select(id => id.ToString()).ToList();

		if (targets.Count > 0)

			await _hub.Clients.Users(targets).SendAsync("Presence", presence);



		// own sessions always need their own state

		await _hub.Clients.User(userId.ToString()).SendAsync("Presence",

			new PresenceDto(userId, _tracker.Get(userId), user.LastSeenUtc));

	}



	public async Task ProfileChangedAsync(User user)

	{

		var dto = new ProfileChangedDto(user.Id, user.DisplayName, user.StatusLine, user.HasAvatar);

		// Profile changes go to every online user, without the block filter that BroadcastAsync
		// applies.
		var targets = _tracker.OnlineUsers.Select(id => id.ToString()).ToList();

		if (targets.Count > 0)

			await _hub.Clients.Users(targets).SendAsync("ProfileChanged", dto);

	}

}
