namespace DRGSMultiplayer.Net
{
    // A lobby a Steam friend is currently in, for the join list.
    public sealed class FriendLobby
    {
        public ulong FriendId;
        public string FriendName;
        public ulong LobbyId;
        public string ModVersion;
    }
}
