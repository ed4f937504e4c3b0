using System.Linq;

using System.Collections.Concurrent;

using ChatApp.Shared;

using Microsoft.AspNetCore.SignalR;



namespace ChatApp.Server.Services;



/// <summary>

/// Tracks which users have live connections. One user may have many (one per window/tab).

/// </summary>

public class PresenceTracker

{

	/// <summary>
	/// Per-user connection set plus the away flag; guarded by locking the Entry itself.
	/// </summary>
	private sealed class Entry

	{

		public readonly Dictionary<string, HubCallerContext> Connections = new();

		public bool Away;

	}



	private readonly ConcurrentDictionary<Guid, Entry> _map = new();



	/// <summary>Returns true if this is the user's first connection.</summary>

	public bool Connect(Guid userId, HubCallerContext ctx)

	{

		while (true)
		{
			var entry = _map.GetOrAdd(userId, _ => new Entry());

			// The lock keeps the count check and insert atomic when two tabs connect at once.
			lock (entry)

			{

				// Disconnect may have removed this entry after GetOrAdd handed it out; a connection
				// added there would be lost, so start again with the map's current entry.
				if (!_map.TryGetValue(userId, out var current) || current != entry) continue;

				var first = entry.Connections.Count == 0;

				entry.Connections[ctx.ConnectionId] = ctx;

				// A fresh first connection always starts as available, clearing any leftover away
				// flag.
				if (first) entry.Away = false;

				return first;

			}
		}

	}



	/// <summary>Returns true if the user now has no connections at all.</summary>

	public bool Disconnect(Guid userId, string connectionId)

	{

		if (!_map.TryGetValue(userId, out var entry)) return false;

		lock (entry)

		{

			// An unknown connection id (already removed) returns false, so a duplicate disconnect
			// never reports the user as gone.
			if (!entry.Connections.Remove(connectionId)) return false;

			if (entry.Connections.Count > 0) return false;

			// Removing the entry means Get reports Offline and IsOnline false from here on.
			_map.TryRemove(userId, out _);

			return true;

		}

	}



	/// <summary>Other connections holding this user without the current session id.</summary>

	public List<HubCallerContext> StaleSessions(Guid userId, Guid currentSession)

	{

		if (!_map.TryGetValue(userId, out var entry)) return new();

		// Connections whose principal is null or has no session claim compare unequal and are
		// included.
		lock (entry)

			return entry.Connections.Values

				.Where(c => c.User?.SessionId() != currentSession)

				.ToList();

	}



	/// <summary>Returns true if the flag changed.</summary>

	public bool SetAway(Guid userId, bool away)

	{

		if (!_map.TryGetValue(userId, out var entry)) return false;

		lock (entry)

		{

			if (entry.Away == away) return false;

			entry.Away = away;

			return true;

		}

	}



    public Presence Get(Guid userId)

    {

        // Read without the lock; a missing entry means no live connections.
        if (!_map.TryGetValue(userId, out var entry)) return Presence.Offline;

        return entry.Away ? Presence.Away : Presence.Online;

    }

    public bool IsOnline(Guid userId) => _map.ContainsKey(userId);

    public List<Guid> OnlineUsers => _map.Keys.ToList();

    public int OnlineCount => _map.Count;



    /// <summary>Kick all connections for this user (used when banned while online).</summary>

    public void ForceDisconnect(Guid userId)

    {

        if (!_map.TryGetValue(userId, out var entry)) return;

        List<HubCallerContext> copy;

        // Copy under the lock so Abort callbacks that call Disconnect can take the lock without
        // modifying the list being enumerated.
        lock (entry) copy = entry.Connections.Values.ToList();

        foreach (var c in copy) c.Abort();

    }

}
