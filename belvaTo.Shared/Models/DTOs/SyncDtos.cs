/*
 * Describes a push of queued offline changes from one device to the server, and the server's
 * answer split into accepted queue ids and rejected ones with reasons.
 */
namespace belvaTo.Shared.Models.DTOs;

public record SyncChangeDto(int QueueId, string EntityType, string EntityId, string Operation, string PayloadJson, DateTime CreatedAt);

public record SyncPushRequest(string DeviceId, List<SyncChangeDto> Changes);

public class SyncPushResult
{
    public List<int> Accepted { get; set; } = [];
    /// <summary>Queue id → why the server refused that change.</summary>
    public Dictionary<int, string> Rejected { get; set; } = [];
}
