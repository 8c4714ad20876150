using System.Text.Json;

namespace belvaTo.Shared.Services.Realtime;

/// <summary>Acts on the shop's live events as the realtime hub hands them on.</summary>
public interface IRealtimeEventHandler
{
    Task HandleAsync(string eventType, JsonElement payload);
}
