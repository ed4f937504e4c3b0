using System.Net;
using ChatApp.Shared;
using Microsoft.AspNetCore.SignalR.Client;

namespace ChatApp.Client.Services;

/// <summary>
/// The SignalR connection to {server}/hubs/chat. Start keeps trying until it is connected and
/// connects again after a drop; Connected is raised on every connection so the caller can re-sync.
/// </summary>
public sealed class ChatConnection : IAsyncDisposable
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private readonly HubConnection _hub;
    private readonly CancellationTokenSource _stop = new();

    public event Action? Connected;
    public event Action? Disconnected;
    public event Action<MessageDto>? MessageReceived;
    public event Action<ReceiptDto>? MessageStatus;
    public event Action<Guid>? MessageDeleted;
    public event Action<PresenceDto>? Presence;
    public event Action<Guid>? Typing;
    public event Action<string>? ForceLogout;
    public event Action<ProfileChangedDto>? ProfileChanged;

    public bool IsConnected => _hub.State == HubConnectionState.Connected;

    public ChatConnection(string baseUrl, string token)
    {
        _hub = new HubConnectionBuilder()
            .WithUrl(baseUrl.TrimEnd('/') + "/hubs/chat", o => o.AccessTokenProvider = () => Task.FromResult<string?>(token))
            .Build();
        _hub.On<MessageDto>(HubEvents.MessageReceived, m => MessageReceived?.Invoke(m));
        _hub.On<ReceiptDto>(HubEvents.MessageStatus, r => MessageStatus?.Invoke(r));
        _hub.On<Guid>(HubEvents.MessageDeleted, id => MessageDeleted?.Invoke(id));
        _hub.On<PresenceDto>(HubEvents.Presence, p => Presence?.Invoke(p));
        _hub.On<Guid>(HubEvents.Typing, id => Typing?.Invoke(id));
        _hub.On<string>(HubEvents.ForceLogout, reason => ForceLogout?.Invoke(reason));
        _hub.On<ProfileChangedDto>(HubEvents.ProfileChanged, p => ProfileChanged?.Invoke(p));
        _hub.Closed += error =>
        {
            if (_stop.IsCancellationRequested) return Task.CompletedTask;
            Disconnected?.Invoke();
            _ = ConnectAsync();
            return Task.CompletedTask;
        };
    }

    public void Start() => _ = ConnectAsync();

    private async Task ConnectAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await _hub.StartAsync(_stop.Token);
                Connected?.Invoke();
                return;
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The token was voided (another sign-in, a reset or a block): trying again won't help.
                ForceLogout?.Invoke("Your session has ended. Please sign in again.");
                return;
            }
            catch (Exception ex) { Log.Info("Hub connect failed: " + ex.Message); }
            try { await Task.Delay(RetryDelay, _stop.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    public Task<MessageDto> SendMessageAsync(Guid id, Guid peerId, string text) =>
        _hub.InvokeAsync<MessageDto>("SendMessage", id, peerId, text);

    public Task AckDeliveredAsync(Guid[] messageIds) => SendAsync("AckDelivered", messageIds);
    public Task MarkReadAsync(Guid peerId) => SendAsync("MarkRead", peerId);
    public Task TypingAsync(Guid peerId) => SendAsync("Typing", peerId);
    public Task SetAwayAsync(bool away) => SendAsync("SetAway", away);

    /// <summary>
    /// Dropped while offline: on the next connection MainViewModel acknowledges what is waiting,
    /// marks the open chat read and sends the away state again.
    /// </summary>
    private async Task SendAsync(string method, object arg)
    {
        if (!IsConnected) return;
        try { await _hub.SendAsync(method, arg); }
        catch (Exception ex) { Log.Info($"{method} not sent: {ex.Message}"); }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _hub.DisposeAsync();
    }
}
