/*
 * Immutable value pairing a follower task type with a structure id, both set once by the
 * constructor.
 */
namespace FollowerTalk;

internal readonly struct FollowerActivity
{
    public FollowerActivity(FollowerTaskType task, int structureId)
    {
        Task = task;
        StructureId = structureId;
    }

    public FollowerTaskType Task { get; }
    public int StructureId { get; }
}
