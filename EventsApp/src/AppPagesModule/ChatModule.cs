/*
 * Turns the hub's ChatMessage pushes into per-room observables and keeps the hub joined to the
 * rooms that currently have subscribers. Init must run first. It stores the hub, feeds every
 * pushed message into one shared subject, and rejoins every room still counted whenever
 * caller.OnConnected emits. Messages counts subscribers per room, joining on the first and leaving
 * after the last. Every hub call goes through invoke.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using AppCore.Interfaces;
using Hubs;
using Microsoft.AspNetCore.SignalR.Client;

namespace AppPagesModule
{
    /// <summary>
    /// Chat messages pushed by the realtime hub ("ChatMessage"). A room is joined on the hub
    /// ("JoinRoom"/"LeaveRoom") while someone listens to it, and joined again after a reconnect.
    /// </summary>
    public class ChatModule : IAppModule, ISignalRHubInstance
    {
        private readonly ISubject<Message> _messages = Subject.Synchronize(new Subject<Message>());
        /// <summary>
        /// Maps a room id to its live subscription count; only these keys are rejoined on connect.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _rooms = new ConcurrentDictionary<string, int>();
        private HubConnection _hub;

        public IAppCoreContext Context { get; set; }

        public void Init(SignalrHubModule caller)
        {
            _hub = caller["RealtimeHub"];
            _hub.On<Message>("ChatMessage", message => _messages.OnNext(message));
            caller.OnConnected("RealtimeHub").Subscribe(async _ =>
            {
                foreach (var room in _rooms.Keys)
                    await invoke("JoinRoom", room);
            });
        }

        public IObservable<Message> Messages(string roomId)
        {
            return Observable.Create<Message>(observer =>
            {
                // AddOrUpdate returns the new count, so only a room's first subscriber (count 1)
                // sends JoinRoom, and the call is not awaited.
                if (_rooms.AddOrUpdate(roomId, 1, (_, n) => n + 1) == 1)
                    _ = invoke("JoinRoom", roomId);
                var subscription = _messages.Where(m => m.RoomId == roomId).Subscribe(observer);
                return Disposable.Create(() =>
                {
                    subscription.Dispose();
                    // With two listeners, 2→1 keeps the room, and 1→0 removes it and leaves.
                    // TryRemove lets only one disposal send LeaveRoom.
                    if (_rooms.AddOrUpdate(roomId, 0, (_, n) => n - 1) <= 0 && _rooms.TryRemove(roomId, out _))
                        _ = invoke("LeaveRoom", roomId);
                });
            });
        }

        private async Task invoke(string method, string roomId)
        {
            // While disconnected nothing is sent: the next connect joins the listened rooms.
            if (_hub?.State != HubConnectionState.Connected)
                return;
            try
            {
                await _hub.InvokeAsync(method, roomId);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"{method} {roomId}: {ex.Message}");
            }
        }
    }
}
