/*
 * Tracks this client's Steam lobby, and the lobbies friends are in, through Steam's flat
 * matchmaking API. Host and Join only start an asynchronous Steam call and record it in _call and
 * _pending. Poll must then be called repeatedly with a rising time value. Each Poll checks the
 * pending call, decodes its result struct from raw bytes, sets LobbyId and raises Entered or
 * Failed. On the same ticks it refreshes the member list once per 1.0 of that time value, and the
 * friends' lobby list once per 2.0.
 */
using System;
using System.Collections.Generic;

namespace DRGSMultiplayer.Net
{
    // Steam lobby handling: create/join/leave, member list and friends' lobbies.
    public sealed class LobbyManager
    {
        /// <summary>
        /// The host writes this lobby data key with Plugin.Version as its value. Joiners compare it
        /// with their own version and leave on a mismatch; an empty value is reported as a lobby
        /// not made by this mod.
        /// </summary>
        public const string DataKey = "drgsmp";
        /// <summary>
        /// Static and writable, and read only when Host starts the create call, so a change affects
        /// only lobbies created afterwards.
        /// </summary>
        public static int MaxMembers = 4;

        private const string NoLobbyStatus = "Not in a lobby";
        /// <summary>
        /// Byte sizes passed to GetAPICallResult for each result struct. ResultBufferSize is both
        /// the stack buffer size and the size used for the retry.
        /// </summary>
        private const int LobbyCreatedSize = 16;
        private const int LobbyEnterSize = 24;
        private const int ResultBufferSize = 64;
        private const int GameInfoSize = 48;

        private enum Pending
        {
            None = 0,
            Create = 1,
            Join = 2,
        }

        /// <summary>
        /// _pending and _call describe the single asynchronous call in flight. Busy blocks any new
        /// Host or Join while it is set.
        /// </summary>
        private Pending _pending;
        private ulong _call;
        private ulong _joinTarget;
        /// <summary>
        /// Both deadlines start at 0, so the first Poll refreshes members (if in a lobby) and
        /// friends' lobbies at once.
        /// </summary>
        private double _nextMemberPoll;
        private double _nextFriendPoll;
        /// <summary>
        /// Lobby ids whose data has already been requested. Nothing removes entries, so each id is
        /// requested at most once per manager.
        /// </summary>
        private readonly HashSet<ulong> _requestedData = new HashSet<ulong>();

        public readonly List<ulong> Members = new List<ulong>();
        public readonly List<FriendLobby> FriendLobbies = new List<FriendLobby>();

        public ulong LobbyId { get; private set; }
        public ulong OwnerId { get; private set; }
        public string LastError { get; private set; }
        public string Status { get; private set; } = NoLobbyStatus;

        public bool InLobby => LobbyId != 0;
        public bool Busy => _pending != Pending.None;
        /// <summary>
        /// OwnerId is updated only by RefreshMembers, so a change of owner shows here only after
        /// the next member refresh.
        /// </summary>
        public bool IsOwner => InLobby && OwnerId == SteamCtx.LocalId;

        public event Action MembersRefreshed;
        public event Action<bool> Entered;
        public event Action<string> Failed;

        public void Host()
        {
            // Returns silently when it can't start; the outcome of a started call is reported only
            // later, through Poll.
            if (!SteamCtx.Ready || Busy || InLobby) return;
            LastError = null;
            _call = SteamNative.SteamAPI_ISteamMatchmaking_CreateLobby(SteamCtx.Matchmaking, SteamNative.LobbyTypeFriendsOnly, MaxMembers);
            _pending = Pending.Create;
            Status = "Creating lobby...";
            Plugin.Log.LogInfo("[lobby] CreateLobby call " + _call);
        }

        public void Join(ulong lobbyId)
        {
            if (!SteamCtx.Ready || Busy || lobbyId == 0) return;
            // Leaving first clears the old lobby's state, so the join result is applied to a clean
            // manager.
            if (InLobby) Leave();
            LastError = null;
            _joinTarget = lobbyId;
            _call = SteamNative.SteamAPI_ISteamMatchmaking_JoinLobby(SteamCtx.Matchmaking, lobbyId);
            _pending = Pending.Join;
            Status = "Joining lobby " + lobbyId + "...";
            Plugin.Log.LogInfo("[lobby] JoinLobby " + lobbyId + " call " + _call);
        }

        public void Leave()
        {
            // Errors from the native leave call are swallowed, so the local state below is reset
            // regardless.
            if (SteamCtx.Ready && LobbyId != 0)
            {
                try
                {
                    SteamNative.SteamAPI_ISteamMatchmaking_LeaveLobby(SteamCtx.Matchmaking, LobbyId);
                }
                catch
                {
                }
            }
            LobbyId = 0;
            OwnerId = 0;
            Members.Clear();
            // Clearing _pending stops Poll from ever reading the result of a call still in flight.
            _pending = Pending.None;
            _call = 0;
            Status = NoLobbyStatus;
        }

        /// <summary>
        /// Asks Steam directly rather than reading Members, so it reflects joins and leaves before
        /// the next one-second refresh.
        /// </summary>
        public bool IsMember(ulong id)
        {
            if (LobbyId == 0 || !SteamCtx.Ready) return false;
            int count = SteamNative.SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(SteamCtx.Matchmaking, LobbyId);
            for (int i = 0; i < count; i++)
            {
                if (SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(SteamCtx.Matchmaking, LobbyId, i) == id)
                    return true;
            }
            return false;
        }

        public string GetData(ulong lobby, string key)
        {
            return SteamNative.Str(SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyData(SteamCtx.Matchmaking, lobby, key));
        }

        public void Poll(double now)
        {
            if (!SteamCtx.Ready) return;
            if (_pending != Pending.None) PollPending();

            if (LobbyId != 0 && now >= _nextMemberPoll)
            {
                _nextMemberPoll = now + 1.0;
                RefreshMembers();
            }
            if (now >= _nextFriendPoll)
            {
                _nextFriendPoll = now + 2.0;
                RefreshFriendLobbies();
            }
        }

        private unsafe void PollPending()
        {
            // Until Steam reports completion this returns with _pending still set, and the next
            // Poll checks again.
            if (!SteamNative.SteamAPI_ISteamUtils_IsAPICallCompleted(SteamCtx.Utils, _call, out bool failed)) return;

            Pending kind = _pending;
            // Cleared before handling, so Busy is false when Failed or Entered handlers run, and
            // they may start a new Host or Join.
            _pending = Pending.None;

            if (failed)
            {
                int reason = SteamNative.SteamAPI_ISteamUtils_GetAPICallFailureReason(SteamCtx.Utils, _call);
                Fail($"{kind} call failed (reason {reason})");
                return;
            }

            byte* buf = stackalloc byte[ResultBufferSize];
            // Zeroed so that any field Steam doesn't write reads as 0, which the checks below
            // treat as failure.
            for (int i = 0; i < ResultBufferSize; i++) buf[i] = 0;

            bool create = kind == Pending.Create;
            int callback = create ? SteamNative.CbLobbyCreated : SteamNative.CbLobbyEnter;
            int size = create ? LobbyCreatedSize : LobbyEnterSize;

            // Asks first with the exact struct size; only if that is refused does it retry with
            // the whole 64-byte buffer.
            bool ok = SteamNative.SteamAPI_ISteamUtils_GetAPICallResult(SteamCtx.Utils, _call, buf, size, callback, out failed);
            if (!ok)
                ok = SteamNative.SteamAPI_ISteamUtils_GetAPICallResult(SteamCtx.Utils, _call, buf, ResultBufferSize, callback, out failed);
            if (!ok || failed)
            {
                Fail($"{kind}: GetAPICallResult failed");
                return;
            }

            if (create)
            {
                // LobbyCreated_t: EResult at 0, lobby id at 8.
                int result = *(int*)buf;
                ulong created = *(ulong*)(buf + 8);
                // 1 is EResult OK; a nonzero result with a zero id also fails.
                if (result != 1 || created == 0)
                {
                    Fail($"CreateLobby failed (EResult {result})");
                    return;
                }

                LobbyId = created;
                // Version and host name are published before the lobby is made joinable.
                SteamNative.SteamAPI_ISteamMatchmaking_SetLobbyData(SteamCtx.Matchmaking, created, DataKey, Plugin.Version);
                SteamNative.SteamAPI_ISteamMatchmaking_SetLobbyData(SteamCtx.Matchmaking, created, "host_name", SteamCtx.LocalName);
                SteamNative.SteamAPI_ISteamMatchmaking_SetLobbyJoinable(SteamCtx.Matchmaking, created, true);
                Status = "Hosting lobby " + created;
                Plugin.Log.LogInfo("[lobby] created " + created);
                // Members and OwnerId are filled before Entered(true), so handlers see a current
                // list and IsOwner.
                RefreshMembers();
                Entered?.Invoke(true);
                return;
            }

            // LobbyEnter_t: lobby id at 0, enter response at 16.
            ulong joined = *(ulong*)buf;
            uint response = *(uint*)(buf + 16);
            // 1 means success in EChatRoomEnterResponse; any other code gets a readable name from
            // EnterResponseText.
            if (response != 1 || joined == 0)
            {
                Fail($"JoinLobby failed (EChatRoomEnterResponse {response}: {EnterResponseText(response)})");
                return;
            }

            // Set before the version check so that Leave below actually calls LeaveLobby on this
            // lobby.
            LobbyId = joined;
            string hostVersion = GetData(joined, DataKey);
            // For example, a lobby with no drgsmp data gives "" here. That differs from the
            // version, is reported as not a mod lobby, and the client leaves.
            if (hostVersion != Plugin.Version)
            {
                string msg = string.IsNullOrEmpty(hostVersion)
                    ? "That lobby is not a DRGS Multiplayer lobby"
                    : "Mod version mismatch (host " + hostVersion + ", you " + Plugin.Version + ")";
                Leave();
                Fail(msg);
                return;
            }

            Status = "In lobby " + joined;
            Plugin.Log.LogInfo("[lobby] joined " + joined);
            RefreshMembers();
            Entered?.Invoke(false);
        }

        /// <summary>
        /// Text for EChatRoomEnterResponse codes 2 to 11; any other code, including 1, gives
        /// "unknown".
        /// </summary>
        private static string EnterResponseText(uint r)
        {
            switch (r)
            {
                case 2: return "doesn't exist";
                case 3: return "not allowed";
                case 4: return "full";
                case 5: return "error";
                case 6: return "banned";
                case 7: return "limited user";
                case 8: return "clan disabled";
                case 9: return "community ban";
                case 10: return "member blocked you";
                case 11: return "you blocked a member";
                default: return "unknown";
            }
        }

        private void Fail(string msg)
        {
            _pending = Pending.None;
            LastError = msg;
            // If already in a lobby, for example when hosting and a later call fails, the current
            // Status is kept.
            if (!InLobby) Status = NoLobbyStatus;
            Plugin.Log.LogWarning("[lobby] " + msg);
            Failed?.Invoke(msg);
        }

        /// <summary>
        /// Rebuilt from scratch in Steam's member index order, then OwnerId is re-read before
        /// listeners are told.
        /// </summary>
        private void RefreshMembers()
        {
            if (LobbyId == 0) return;
            Members.Clear();
            int count = SteamNative.SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(SteamCtx.Matchmaking, LobbyId);
            for (int i = 0; i < count; i++)
                Members.Add(SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(SteamCtx.Matchmaking, LobbyId, i));
            OwnerId = SteamNative.SteamAPI_ISteamMatchmaking_GetLobbyOwner(SteamCtx.Matchmaking, LobbyId);
            MembersRefreshed?.Invoke();
        }

        private unsafe void RefreshFriendLobbies()
        {
            // Rebuilt in full on every call, so a friend who leaves a lobby drops off within one
            // refresh.
            FriendLobbies.Clear();
            int friendCount = SteamNative.SteamAPI_ISteamFriends_GetFriendCount(SteamCtx.Friends, SteamNative.FriendFlagImmediate);
            byte* info = stackalloc byte[GameInfoSize];
            for (int i = 0; i < friendCount; i++)
            {
                ulong friend = SteamNative.SteamAPI_ISteamFriends_GetFriendByIndex(SteamCtx.Friends, i, SteamNative.FriendFlagImmediate);
                // Cleared for each friend so fields left over from the previous friend can't be
                // read.
                for (int j = 0; j < GameInfoSize; j++) info[j] = 0;
                if (!SteamNative.SteamAPI_ISteamFriends_GetFriendGamePlayed(SteamCtx.Friends, friend, info)) continue;

                // FriendGameInfo_t: game id at 0 (app id in the low 24 bits), lobby id at 16.
                long gameId = *(long*)info;
                ulong lobby = *(ulong*)(info + 16);
                // Keeps only friends in this game, in a lobby, and not in our own lobby. For
                // example, a game id whose low 24 bits equal AppId passes, whatever its upper bits
                // hold.
                if ((uint)(gameId & 0xFFFFFF) != SteamCtx.AppId || lobby == 0 || lobby == LobbyId) continue;

                // Data is requested only the first time an id is seen. ModVersion can be empty
                // until Steam delivers the data, and a later refresh picks it up.
                if (_requestedData.Add(lobby))
                    SteamNative.SteamAPI_ISteamMatchmaking_RequestLobbyData(SteamCtx.Matchmaking, lobby);

                FriendLobbies.Add(new FriendLobby
                {
                    FriendId = friend,
                    FriendName = SteamCtx.NameOf(friend),
                    LobbyId = lobby,
                    ModVersion = GetData(lobby, DataKey),
                });
            }
        }
    }
}
