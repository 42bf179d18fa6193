/*
 * Immutable value types for a conversation: a turn records whether the player spoke it and its
 * text, and a decision bundles a reply with string-valued action, request, faith, emotion, memory,
 * grievance and leave fields plus an end flag.
 */
namespace FollowerTalk;

internal readonly struct ConversationTurn
{
    public ConversationTurn(bool player, string text)
    {
        Player = player;
        Text = text;
    }

    public bool Player { get; }
    public string Text { get; }
}

internal readonly struct ConversationDecision
{
    /// <summary>
    /// Every field is set here once and never changes afterwards.
    /// </summary>
    public ConversationDecision(string reply, string action, string request, bool endConversation, string faithEffect, string emotion, string memoryNote, string grievanceEffect, string leaveIntent)
    {
        Reply = reply;
        Action = action;
        Request = request;
        EndConversation = endConversation;
        FaithEffect = faithEffect;
        Emotion = emotion;
        MemoryNote = memoryNote;
        GrievanceEffect = grievanceEffect;
        LeaveIntent = leaveIntent;
    }

    public string Reply { get; }
    public string Action { get; }
    public string Request { get; }
    public bool EndConversation { get; }
    public string FaithEffect { get; }
    public string Emotion { get; }
    public string MemoryNote { get; }
    public string GrievanceEffect { get; }
    public string LeaveIntent { get; }
}
