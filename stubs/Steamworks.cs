// Stand-in for the Steam client library: the ids that name a lobby's owner.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public SteamId(ulong value) => Value = value;
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId id) => Id = id;
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public Friend Owner { get; set; }
        public Lobby(Friend owner) => Owner = owner;
    }
}
