namespace ObneBex.Services.Chat
{
    /// <summary>
    /// The card ChatPresentationController shows over the transcript. EmptyRoom is the name the
    /// main window uses for the empty-chat card. Conversation has no card, so all three are hidden.
    /// </summary>
    internal enum ChatPresentationState
    {
        Conversation,
        EmptyChat,
        EmptyRoom = EmptyChat,
        Connection,
        FirstRoomWelcome
    }
}
