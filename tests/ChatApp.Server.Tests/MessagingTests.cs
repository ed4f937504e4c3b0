/*
 * Tests messaging across the SignalR hub and the REST routes: sending and resending, delivered and
 * read receipts, the undelivered queue, conversations and paging, search, deleting, presence and
 * privacy, typing, one connection per sign-in, user search, contacts and blocks. Each test
 * registers its own users in the shared ChatFactory and opens hub connections with their tokens.
 * Event listeners are always set up with Next before the call that causes the event. One test
 * calls PresenceTracker directly from two threads.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;

namespace ChatApp.Server.Tests;

public class MessagingTests(ChatFactory app) : IClassFixture<ChatFactory>
{
    /// <summary>
    /// Bundles a user's authorized HTTP client, profile and token.
    /// </summary>
    private record Person(HttpClient Http, MeDto Me, string Token);

    private async Task<Person> PersonAsync(string name)
    {
        var (http, login) = await app.UserAsync(name);
        return new(http, login.Me, login.Token);
    }

    /// <summary>
    /// The first hub argument is the message id chosen by the client. A new one is made unless the
    /// caller passes one, for example to test a resend.
    /// </summary>
    private static Task<MessageDto> SendAsync(HubConnection hub, Guid to, string text, Guid? id = null) =>
        hub.InvokeAsync<MessageDto>("SendMessage", id ?? Guid.NewGuid(), to, text);

    [Fact]
    public async Task Send_a_text_resend_and_refusals()
    {
        var a = await PersonAsync("txa"); var b = await PersonAsync("txb");
        await using var hubA = await app.HubAsync(a.Token);
        await using var hubB = await app.HubAsync(b.Token);
        var received = hubB.Next<MessageDto>(HubEvents.MessageReceived);
        var id = Guid.NewGuid();
        // Trailing spaces are trimmed, the client's id is kept, and the time is UTC.
        var sent = await SendAsync(hubA, b.Me.Id, "hello  ", id);
        Assert.Equal(("hello", id, DateTimeKind.Utc), (sent.Text, sent.Id, sent.SentUtc.Kind));
        Assert.Equal(sent, await received);
        // A resend with the same id returns the stored message and ignores the new text.
        Assert.Equal(sent, await SendAsync(hubA, b.Me.Id, "other text", id));
        // The same id from someone else is refused.
        await Assert.ThrowsAsync<HubException>(() => SendAsync(hubB, a.Me.Id, "x", id));

        // Text that is only whitespace, text of 4001 characters and an unknown receiver are each
        // refused with a HubException.
        await Assert.ThrowsAsync<HubException>(() => SendAsync(hubA, b.Me.Id, "   "));
        var tooLong = await Assert.ThrowsAsync<HubException>(() => SendAsync(hubA, b.Me.Id, new string('x', 4001)));
        Assert.Contains("too long", tooLong.Message);
        await Assert.ThrowsAsync<HubException>(() => SendAsync(hubA, Guid.NewGuid(), "nobody"));
        (await b.Http.PostAsync($"/api/blocks/{a.Me.Id}", null)).EnsureSuccessStatusCode();
        // After b blocks a, sends from a to b are refused.
        var blocked = await Assert.ThrowsAsync<HubException>(() => SendAsync(hubA, b.Me.Id, "let me in"));
        Assert.Contains("does not accept", blocked.Message);
    }

    [Fact]
    public async Task Delivered_and_read_receipts_unless_read_receipts_are_off()
    {
        var a = await PersonAsync("rca"); var b = await PersonAsync("rcb");
        await using var hubA = await app.HubAsync(a.Token);
        await using var hubB = await app.HubAsync(b.Token);
        var m = await SendAsync(hubA, b.Me.Id, "one");
        // The listener is set up before the acknowledgement, so the receipt cannot arrive first.
        var delivered = hubA.Next<ReceiptDto>(HubEvents.MessageStatus);
        await hubB.InvokeAsync("AckDelivered", new[] { m.Id });
        // Awaiting the same completed task three times gives the same receipt each time.
        Assert.Equal((b.Me.Id, MessageState.Delivered, m.Id), ((await delivered).PeerId, (await delivered).State, (await delivered).MessageIds.Single()));
        var read = hubA.Next<ReceiptDto>(HubEvents.MessageStatus);
        await hubB.InvokeAsync("MarkRead", a.Me.Id);
        Assert.Equal(MessageState.Read, (await read).State);

        (await b.Http.PutAsJsonAsync("/api/me/privacy", new PrivacyRequest(false, false, false))).EnsureSuccessStatusCode();
        // From here on b has all three privacy flags off.
        var m2 = await SendAsync(hubA, b.Me.Id, "two");
        await hubB.InvokeAsync("MarkRead", a.Me.Id);
        var history = await a.Http.GetAsync($"/api/messages/{b.Me.Id}").ReadAsync<MessageDto[]>();
        // The sender sees no read time on any message, not even on the first one, which was read
        // before the flags changed.
        Assert.All(history, h => Assert.Null(h.ReadUtc));
        // The delivered time still reaches the sender.
        Assert.NotNull(history.Single(h => h.Id == m2.Id).DeliveredUtc);
        // The reader still sees their own read state.
        Assert.NotNull((await b.Http.GetAsync($"/api/messages/{a.Me.Id}").ReadAsync<MessageDto[]>()).Single(h => h.Id == m2.Id).ReadUtc);
    }

    [Fact]
    public async Task What_was_sent_while_offline_waits_in_undelivered()
    {
        var a = await PersonAsync("sfa"); var b = await PersonAsync("sfb");
        await using var hubA = await app.HubAsync(a.Token);
        var m = await SendAsync(hubA, b.Me.Id, "while you were out");
        await app.WithDbAsync(db =>
        {
            // 1999 more rows added straight to the database, making 2000 undelivered messages in
            // all.
            db.Messages.AddRange(Enumerable.Range(0, 1999).Select(_ => new Data.Message { Id = Guid.NewGuid(), SenderId = a.Me.Id, ReceiverId = b.Me.Id, Text = "more", SentUtc = DateTime.UtcNow }));
            return db.SaveChangesAsync();
        });
        var waiting = await b.Http.GetAsync("/api/messages/undelivered").ReadAsync<MessageDto[]>();
        // The route returns all 2000, and the first one is the message sent through the hub.
        Assert.Equal((2000, m.Id), (waiting.Length, waiting[0].Id));
        await using var hubB = await app.HubAsync(b.Token);
        // All that the route hands out is acknowledged in one call, and the sender hears of it once.
        var delivered = hubA.Next<ReceiptDto>(HubEvents.MessageStatus);
        await hubB.InvokeAsync("AckDelivered", waiting.Select(w => w.Id).ToArray());
        // Acknowledging all of them gives a single status event that lists all 2000 ids.
        Assert.Equal(2000, (await delivered).MessageIds.Length);
        Assert.Empty(await b.Http.GetAsync("/api/messages/undelivered").ReadAsync<MessageDto[]>());
    }

    [Fact]
    public async Task Conversations_and_history_paging()
    {
        var a = await PersonAsync("cva"); var b = await PersonAsync("cvb"); var c = await PersonAsync("cvc");
        await using var hubA = await app.HubAsync(a.Token);
        await using var hubB = await app.HubAsync(b.Token);
        await using var hubC = await app.HubAsync(c.Token);
        var sent = new List<MessageDto>();
        // a sends three messages to b, b replies once, and c writes to a last.
        for (var i = 0; i < 3; i++) sent.Add(await SendAsync(hubA, b.Me.Id, "a" + i));
        sent.Add(await SendAsync(hubB, a.Me.Id, "b0"));
        await SendAsync(hubC, a.Me.Id, "c0");

        var conversations = await a.Http.GetAsync("/api/conversations").ReadAsync<ConversationDto[]>();
        // Conversations come newest first, so c, whose message was last, is ahead of b.
        Assert.Equal([c.Me.Id, b.Me.Id], conversations.Select(x => x.Peer.Id));
        var withB = conversations[1];
        // For a, only b's reply is unread. For b, all three of a's messages are unread.
        Assert.Equal(("b0", 1), (withB.LastMessage.Text, withB.UnreadCount));
        Assert.Equal(3, (await b.Http.GetAsync("/api/conversations").ReadAsync<ConversationDto[]>()).Single().UnreadCount);

        var page = await a.Http.GetAsync($"/api/messages/{b.Me.Id}?take=2").ReadAsync<MessageDto[]>();
        // take=2 gives the two newest messages, oldest first.
        Assert.Equal(["a2", "b0"], page.Select(m => m.Text));
        // The oldest time in the page is written in round-trip format and escaped for the query,
        // so the next page starts strictly before it.
        var before = Uri.EscapeDataString(page[0].SentUtc.ToString("O"));
        var older = await a.Http.GetAsync($"/api/messages/{b.Me.Id}?take=50&before={before}").ReadAsync<MessageDto[]>();
        Assert.Equal(["a0", "a1"], older.Select(m => m.Text));
    }

    [Fact]
    public async Task Message_search_in_all_chats_and_one_chat()
    {
        var a = await PersonAsync("sra"); var b = await PersonAsync("srb"); var c = await PersonAsync("src");
        await using var hubA = await app.HubAsync(a.Token);
        await SendAsync(hubA, b.Me.Id, "Banana bread");
        await SendAsync(hubA, c.Me.Id, "green banana");
        await SendAsync(hubA, c.Me.Id, "apple");
        // The search ignores case, so "Banana bread" matches "banana".
        var all = await a.Http.GetAsync("/api/messages/search?q=banana").ReadAsync<MessageSearchResult[]>();
        Assert.Equal(2, all.Length);
        var one = await a.Http.GetAsync($"/api/messages/search?q=banana&peerId={c.Me.Id}").ReadAsync<MessageSearchResult[]>();
        Assert.Equal(("green banana", c.Me.Id, "src Display"), (one.Single().Message.Text, one[0].PeerId, one[0].PeerName));
        // A one-letter query returns nothing.
        Assert.Empty(await a.Http.GetAsync("/api/messages/search?q=b").ReadAsync<MessageSearchResult[]>());
        // Only the two sides' messages are searched.
        Assert.Empty(await (await PersonAsync("srd")).Http.GetAsync("/api/messages/search?q=banana").ReadAsync<MessageSearchResult[]>());
    }

    [Fact]
    public async Task Delete_for_me_and_for_everyone()
    {
        var a = await PersonAsync("dla"); var b = await PersonAsync("dlb");
        await using var hubA = await app.HubAsync(a.Token);
        await using var hubB = await app.HubAsync(b.Token);
        var mine = await SendAsync(hubA, b.Me.Id, "only mine goes");
        (await a.Http.DeleteAsync($"/api/messages/{mine.Id}")).EnsureSuccessStatusCode();
        // Deleting for me hides the message only from the one who deleted it.
        Assert.Empty(await a.Http.GetAsync($"/api/messages/{b.Me.Id}").ReadAsync<MessageDto[]>());
        Assert.Single(await b.Http.GetAsync($"/api/messages/{a.Me.Id}").ReadAsync<MessageDto[]>());

        var both = await SendAsync(hubA, b.Me.Id, "everyone");
        // Only the sender may delete for everyone.
        await b.Http.DeleteAsync($"/api/messages/{both.Id}?forAll=true").ErrorAsync(HttpStatusCode.BadRequest);
        var deletedA = hubA.Next<Guid>(HubEvents.MessageDeleted);
        var deletedB = hubB.Next<Guid>(HubEvents.MessageDeleted);
        (await a.Http.DeleteAsync($"/api/messages/{both.Id}?forAll=true")).EnsureSuccessStatusCode();
        // Both sides get the deleted message's id as an event.
        Assert.Equal((both.Id, both.Id), (await deletedA, await deletedB));
        var gone = (await b.Http.GetAsync($"/api/messages/{a.Me.Id}").ReadAsync<MessageDto[]>()).Single(m => m.Id == both.Id);
        Assert.True(gone.DeletedForAll);
        // The message stays in history, marked deleted for all and without its text.
        Assert.Null(gone.Text);

        var late = await SendAsync(hubA, b.Me.Id, "too late");
        await app.WithDbAsync(async db =>
        {
            (await db.Messages.FindAsync(late.Id))!.SentUtc = DateTime.UtcNow.AddMinutes(-61);
            await db.SaveChangesAsync();
        });
        // The message is moved back 61 minutes, just past the 60-minute window for deleting for
        // everyone.
        Assert.Contains("within 60 minutes", await a.Http.DeleteAsync($"/api/messages/{late.Id}?forAll=true").ErrorAsync(HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task Presence_online_away_offline_and_privacy_and_typing()
    {
        var a = await PersonAsync("pra"); var b = await PersonAsync("prb");
        await using var hubA = await app.HubAsync(a.Token);
        // The filter keeps presence events about other users from completing the wait.
        var online = hubA.Next<PresenceDto>(HubEvents.Presence, p => p.UserId == b.Me.Id);
        // This connection is not disposed automatically, because it is closed by hand later to
        // trigger Offline.
        var hubB = await app.HubAsync(b.Token);
        Assert.Equal(Presence.Online, (await online).Presence);

        var away = hubA.Next<PresenceDto>(HubEvents.Presence, p => p.UserId == b.Me.Id);
        await hubB.InvokeAsync("SetAway", true);
        Assert.Equal(Presence.Away, (await away).Presence);

        var typing = hubA.Next<Guid>(HubEvents.Typing);
        await hubB.InvokeAsync("Typing", a.Me.Id);
        // The typing event carries the id of the user who is typing.
        Assert.Equal(b.Me.Id, await typing);

        var offline = hubA.Next<PresenceDto>(HubEvents.Presence, p => p.UserId == b.Me.Id);
        await hubB.DisposeAsync();
        var seen = await offline;
        // Closing b's last connection announces Offline with a UTC last-seen time, and the user
        // route gives the same time.
        Assert.Equal(Presence.Offline, seen.Presence);
        Assert.Equal(DateTimeKind.Utc, seen.LastSeenUtc!.Value.Kind);
        Assert.Equal(seen.LastSeenUtc, (await a.Http.GetAsync($"/api/users/{b.Me.Id}").ReadAsync<UserDto>()).LastSeenUtc);

        var hidden = hubA.Next<PresenceDto>(HubEvents.Presence, p => p.UserId == b.Me.Id);
        (await b.Http.PutAsJsonAsync("/api/me/privacy", new PrivacyRequest(false, true, true))).EnsureSuccessStatusCode();
        // Changing privacy sends presence again, now without a last-seen time.
        Assert.Null((await hidden).LastSeenUtc);

        (await b.Http.PutAsJsonAsync("/api/me/privacy", new PrivacyRequest(true, false, true))).EnsureSuccessStatusCode();
        await using var hubB2 = await app.HubAsync(b.Token);
        // With this setting, b is connected but shown as Offline and left out of the online list.
        Assert.Equal(Presence.Offline, (await a.Http.GetAsync($"/api/users/{b.Me.Id}").ReadAsync<UserDto>()).Presence);
        Assert.DoesNotContain(await a.Http.GetAsync("/api/users/online").ReadAsync<UserDto[]>(), u => u.Id == b.Me.Id);

        // No typing across a block: the next event A gets from B is a later, unblocked one.
        (await a.Http.PostAsync($"/api/blocks/{b.Me.Id}", null)).EnsureSuccessStatusCode();
        // The listener is set up before b types, so a typing event forwarded across the block
        // would complete it.
        var next = hubA.Next<Guid>(HubEvents.Typing);
        await hubB2.InvokeAsync("Typing", a.Me.Id);
        (await a.Http.DeleteAsync($"/api/blocks/{b.Me.Id}")).EnsureSuccessStatusCode();
        var received = hubB2.Next<MessageDto>(HubEvents.MessageReceived);
        // The message round trip to b comes after the typing call and the unblock, so next is
        // checked only after both have been handled.
        await SendAsync(hubA, b.Me.Id, "after unblock");
        await received;
        Assert.False(next.IsCompleted);
    }

    /// <summary>
    /// A bare caller context with only a connection id, so PresenceTracker can be driven without a
    /// running server.
    /// </summary>
    private sealed class TabContext(string id) : HubCallerContext
    {
        public override string ConnectionId => id;
        public override string? UserIdentifier => null;
        public override System.Security.Claims.ClaimsPrincipal? User => null;
        public override IDictionary<object, object?> Items { get; } = new Dictionary<object, object?>();
        public override Microsoft.AspNetCore.Http.Features.IFeatureCollection Features { get; } = new Microsoft.AspNetCore.Http.Features.FeatureCollection();
        public override CancellationToken ConnectionAborted => default;
        public override void Abort() { }
    }

    [Fact]
    public void One_tab_opening_as_another_closes_keeps_online_and_offline_paired()
    {
        // Each first connection announces Online and each last disconnect Offline, so the two counts
        // match when a tab that opens meets one that closes.
        var tracker = new ChatApp.Server.Services.PresenceTracker();
        // Two threads connect and disconnect the same user, each with its own connection id,
        // 200,000 times each.
        var user = Guid.NewGuid();
        int online = 0, offline = 0;
        void Churn(string id)
        {
            for (var i = 0; i < 200000; i++)
            {
                // Connect returns true on the user's first connection and Disconnect on the last,
                // so the counts go up only then.
                if (tracker.Connect(user, new TabContext(id))) Interlocked.Increment(ref online);
                if (tracker.Disconnect(user, id)) Interlocked.Increment(ref offline);
            }
        }
        var other = new Thread(() => Churn("a"));
        other.Start();
        Churn("b");
        other.Join();
        Assert.Equal(online, offline);
        // Every connect was followed by its disconnect, so the user ends up offline.
        Assert.False(tracker.IsOnline(user));
    }

    [Fact]
    public async Task A_newer_sign_in_connection_pushes_out_the_older_one()
    {
        var a = await PersonAsync("one"); var peer = await PersonAsync("onepeer");
        // This connection is not disposed automatically, because the server closes it when the
        // newer sign-in connects.
        var older = await app.HubAsync(a.Token);
        // The older connection is set to Away, so the test can check that the newer connection
        // clears it.
        await older.InvokeAsync("SetAway", true);
        await using var hubPeer = await app.HubAsync(peer.Token);
        // The pushed-out connection is sent a ForceLogout reason that mentions another computer.
        var kicked = older.Next<string>(HubEvents.ForceLogout);
        var closed = new TaskCompletionSource();
        older.Closed += _ => { closed.TrySetResult(); return Task.CompletedTask; };
        // The newer connection is the first one again: it clears Away and is announced.
        var online = hubPeer.Next<PresenceDto>(HubEvents.Presence, p => p.UserId == a.Me.Id);
        var newer = await app.LoginAsync("one");
        await using var hub = await app.HubAsync(newer.Token);
        Assert.Contains("another computer", await kicked);
        Assert.Equal(Presence.Online, (await online).Presence);
        // The server closes the older connection, while the newer one stays connected and a stays
        // Online.
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(HubConnectionState.Connected, hub.State);
        Assert.Equal(Presence.Online, (await peer.Http.GetAsync($"/api/users/{a.Me.Id}").ReadAsync<UserDto>()).Presence);
    }

    [Fact]
    public async Task Users_search_online_and_by_id()
    {
        var a = await PersonAsync("finder");
        var (_, login) = await app.UserAsync("findme");
        await using var hub = await app.HubAsync(login.Token);
        (await app.RegisterAsync("phonefind", email: null, phone: "5550001111")).EnsureSuccessStatusCode();
        // Returns the user names found for a query, escaped for the URL.
        async Task<string[]> Search(string q) =>
            (await a.Http.GetAsync("/api/users/search?q=" + Uri.EscapeDataString(q)).ReadAsync<UserDto[]>()).Select(u => u.UserName).ToArray();
        // The searches match the start of a user name, the start of a display name (with its
        // space), a whole email in any case, and a phone number written with dashes and spaces.
        // Part of an email or a single letter finds nothing, and the searching user is never in
        // the results.
        Assert.Equal(["findme"], await Search("findm"));
        Assert.Equal(["findme"], await Search("findme Disp"));
        Assert.Equal(["findme"], await Search("FindMe@example.com"));
        Assert.Empty(await Search("findme@example"));
        Assert.Equal(["phonefind"], await Search("555-000 1111"));
        Assert.Empty(await Search("f"));
        Assert.DoesNotContain("finder", await Search("finde"));

        var online = await a.Http.GetAsync("/api/users/online").ReadAsync<UserDto[]>();
        // findme is online because of its open hub connection.
        Assert.Equal(Presence.Online, online.Single(u => u.UserName == "findme").Presence);
        Assert.Equal("findme", (await a.Http.GetAsync($"/api/users/{login.Me.Id}").ReadAsync<UserDto>()).UserName);
        // An unknown id gives NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await a.Http.GetAsync($"/api/users/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Contacts_and_blocks()
    {
        var a = await PersonAsync("cta"); var b = await PersonAsync("ctb");
        (await a.Http.PostAsync($"/api/contacts/{b.Me.Id}", null)).EnsureSuccessStatusCode();
        (await a.Http.PostAsync($"/api/contacts/{b.Me.Id}", null)).EnsureSuccessStatusCode();
        // Adding the same contact twice still leaves a single contact.
        var contact = (await a.Http.GetAsync("/api/contacts").ReadAsync<UserDto[]>()).Single();
        Assert.True(contact.IsContact);
        // Adding yourself as a contact gives NotFound.
        await a.Http.PostAsync($"/api/contacts/{a.Me.Id}", null).ErrorAsync(HttpStatusCode.NotFound);
        (await a.Http.DeleteAsync($"/api/contacts/{b.Me.Id}")).EnsureSuccessStatusCode();
        Assert.Empty(await a.Http.GetAsync("/api/contacts").ReadAsync<UserDto[]>());

        await using var hubA = await app.HubAsync(a.Token);
        await using var hubB = await app.HubAsync(b.Token);
        // The listener is set up before the block, because blocking sends b a presence event about
        // a.
        var hiddenFromB = hubB.Next<PresenceDto>(HubEvents.Presence, p => p.UserId == a.Me.Id);
        (await a.Http.PostAsync($"/api/blocks/{b.Me.Id}", null)).EnsureSuccessStatusCode();
        // To the blocked user, a now looks Offline, both as a pushed event and through the user
        // route, and b's messages to a are refused.
        Assert.Equal(Presence.Offline, (await hiddenFromB).Presence);
        Assert.True((await a.Http.GetAsync($"/api/users/{b.Me.Id}").ReadAsync<UserDto>()).IsBlockedByMe);
        Assert.Equal(Presence.Offline, (await b.Http.GetAsync($"/api/users/{a.Me.Id}").ReadAsync<UserDto>()).Presence);
        await Assert.ThrowsAsync<HubException>(() => SendAsync(hubB, a.Me.Id, "hello?"));

        var shownToB = hubB.Next<PresenceDto>(HubEvents.Presence, p => p.UserId == a.Me.Id);
        (await a.Http.DeleteAsync($"/api/blocks/{b.Me.Id}")).EnsureSuccessStatusCode();
        // Unblocking announces a as Online to b again, and b can send to a once more.
        Assert.Equal(Presence.Online, (await shownToB).Presence);
        await SendAsync(hubB, a.Me.Id, "hello again");
    }
}
