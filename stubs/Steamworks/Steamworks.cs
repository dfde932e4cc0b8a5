// Stand-in for Steamworks.NET: the calls, callbacks and value types the plugin and the game use,
// answered by the in-memory Steam world (SteamWorld.cs). A call made before SteamAPI.Init throws
// InvalidOperationException.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool Equals(CSteamID other) { return m_SteamID == other.m_SteamID; }
        public override bool Equals(object obj) { return obj is CSteamID other && Equals(other); }
        public override int GetHashCode() { return m_SteamID.GetHashCode(); }
        public override string ToString() { return m_SteamID.ToString(); }
        public static bool operator ==(CSteamID a, CSteamID b) { return a.m_SteamID == b.m_SteamID; }
        public static bool operator !=(CSteamID a, CSteamID b) { return a.m_SteamID != b.m_SteamID; }
    }

    public struct SteamAPICall_t
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong call) { m_SteamAPICall = call; }
        public override bool Equals(object obj) { return obj is SteamAPICall_t other && other.m_SteamAPICall == m_SteamAPICall; }
        public override int GetHashCode() { return m_SteamAPICall.GetHashCode(); }
        public static bool operator ==(SteamAPICall_t a, SteamAPICall_t b) { return a.m_SteamAPICall == b.m_SteamAPICall; }
        public static bool operator !=(SteamAPICall_t a, SteamAPICall_t b) { return a.m_SteamAPICall != b.m_SteamAPICall; }
    }

    public struct AppId_t
    {
        public uint m_AppId;
        public AppId_t(uint id) { m_AppId = id; }
    }

    public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }
    public struct LobbyDataUpdate_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDMember; public byte m_bSuccess; }
    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
    public struct LobbyChatMsg_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDUser; public byte m_eChatEntryType; public uint m_iChatID; }

    public enum ELobbyType { k_ELobbyTypePrivate, k_ELobbyTypeFriendsOnly, k_ELobbyTypePublic, k_ELobbyTypeInvisible }
    public enum ELobbyDistanceFilter { k_ELobbyDistanceFilterClose, k_ELobbyDistanceFilterDefault, k_ELobbyDistanceFilterFar, k_ELobbyDistanceFilterWorldwide }
    public enum ELobbyComparison { k_ELobbyComparisonEqual = 0 }
    public enum EChatEntryType { k_EChatEntryTypeInvalid = 0, k_EChatEntryTypeChatMsg = 1 }

    /// <summary>Receives every posted T until disposed.</summary>
    public sealed class Callback<T> : IDisposable
    {
        private readonly Action<T> handler;
        private Callback(Action<T> handler) { this.handler = handler; }
        public static Callback<T> Create(Action<T> func) { var callback = new Callback<T>(func); SteamWorld.Listeners.Add(callback); return callback; }
        internal void Dispatch(T value) { handler(value); }
        public void Dispose() { SteamWorld.Listeners.Remove(this); }
    }

    /// <summary>Receives the one result of the call it was Set with.</summary>
    public sealed class CallResult<T> : IDisposable
    {
        private readonly Action<T, bool> handler;
        private SteamAPICall_t call = SteamAPICall_t.Invalid;
        private CallResult(Action<T, bool> handler) { this.handler = handler; }
        public static CallResult<T> Create(Action<T, bool> func) { return new CallResult<T>(func); }
        public void Set(SteamAPICall_t hAPICall) { Cancel(); call = hAPICall; SteamWorld.Listeners.Add(this); }
        public void Cancel() { SteamWorld.Listeners.Remove(this); call = SteamAPICall_t.Invalid; }
        public void Dispose() { Cancel(); }

        internal static void Complete(SteamAPICall_t call, T value)
        {
            foreach (var result in SteamWorld.Listeners.OfType<CallResult<T>>().Where(x => x.call == call).ToArray()) { result.Cancel(); result.handler(value, false); }
        }
    }

    public static class SteamAPI
    {
        /// <summary>
        /// Init always succeeds here. Steamworks.NET returns false when it cannot reach a running
        /// Steam client.
        /// </summary>
        public static bool Init() { SteamWorld.Initialized = true; return true; }
        public static void Shutdown() { SteamWorld.Initialized = false; }
        public static void RunCallbacks() { SteamWorld.Ready(); SteamWorld.RunDue(); }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() { SteamWorld.Ready(); return new AppId_t(SteamWorld.AppId); }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() { SteamWorld.Ready(); return new CSteamID(SteamWorld.LocalUser); }
        public static bool BLoggedOn() { SteamWorld.Ready(); return SteamWorld.LoggedOn; }
    }

    public static class SteamFriends
    {
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            SteamWorld.Ready();
            return SteamWorld.Names.TryGetValue(steamIDFriend.m_SteamID, out string name) ? name : "[unknown]";
        }
    }

    public static class SteamMatchmaking
    {
        /// <summary>Filters for the next RequestLobbyList only.</summary>
        private static readonly List<Func<SteamLobby, bool>> filters = new List<Func<SteamLobby, bool>>();
        private static int resultCount = 50;
        private static List<ulong> matches = new List<ulong>();

        private static SteamLobby Lobby(CSteamID id) { SteamWorld.Ready(); return SteamWorld.Find(id.m_SteamID); }
        /// <summary>Only the lobby's owner changes its settings; false for anyone else.</summary>
        private static bool AsOwner(CSteamID id, Action<SteamLobby> change)
        {
            var lobby = Lobby(id);
            if (lobby == null || lobby.Owner != SteamWorld.LocalUser) return false;
            change(lobby);
            return true;
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) { return new CSteamID(Lobby(steamIDLobby)?.Owner ?? 0); }
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) { return Lobby(steamIDLobby)?.Members.Count ?? 0; }
        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) { return Lobby(steamIDLobby)?.Limit ?? 0; }

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers) { return AsOwner(steamIDLobby, lobby => lobby.Limit = cMaxMembers); }

        public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType) { return AsOwner(steamIDLobby, lobby => lobby.Type = eLobbyType); }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            return Lobby(steamIDLobby) is SteamLobby lobby && lobby.Data.TryGetValue(pchKey, out string value) ? value : "";
        }

        /// <summary>
        /// Setting data here posts no LobbyDataUpdate_t. Steam notifies every lobby member of the
        /// change with one.
        /// </summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) { return AsOwner(steamIDLobby, lobby => lobby.Data[pchKey] = pchValue); }

        /// <summary>Every lobby is in one place here, so each distance takes them all.</summary>
        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter) { SteamWorld.Ready(); }

        public static void AddRequestLobbyListResultCountFilter(int cMaxResults) { SteamWorld.Ready(); resultCount = cMaxResults; }

        public static void AddRequestLobbyListFilterSlotsAvailable(int nSlotsAvailable) { SteamWorld.Ready(); filters.Add(x => x.Limit - x.Members.Count >= nSlotsAvailable); }

        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
        {
            SteamWorld.Ready();
            filters.Add(x => x.Data.TryGetValue(pchKeyToMatch, out string value) && value == pchValueToMatch);
        }

        /// <summary>After the Steam delay: the public lobbies that pass every filter, at most the result count.</summary>
        public static SteamAPICall_t RequestLobbyList()
        {
            SteamWorld.Ready();
            var pass = filters.ToArray(); int count = resultCount;
            filters.Clear(); resultCount = 50;
            var call = SteamWorld.NewCall();
            SteamWorld.Later(() =>
            {
                // Only public lobbies are listed here. Steam's search also returns invisible
                // lobbies.
                matches = SteamWorld.Lobbies.Where(x => x.Type == ELobbyType.k_ELobbyTypePublic && pass.All(filter => filter(x))).Take(count).Select(x => x.Id).ToList();
                CallResult<LobbyMatchList_t>.Complete(call, new LobbyMatchList_t { m_nLobbiesMatching = (uint)matches.Count });
            }, SteamWorld.Delay);
            return call;
        }

        public static CSteamID GetLobbyByIndex(int iLobby) { SteamWorld.Ready(); return iLobby >= 0 && iLobby < matches.Count ? new CSteamID(matches[iLobby]) : CSteamID.Nil; }

        /// <summary>After the Steam delay: the lobby's LobbyDataUpdate_t, failed when it is gone.</summary>
        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            SteamWorld.Ready();
            ulong id = steamIDLobby.m_SteamID;
            SteamWorld.Later(() => SteamWorld.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = id, m_ulSteamIDMember = id, m_bSuccess = (byte)(SteamWorld.Find(id) == null ? 0 : 1) }, 0), SteamWorld.Delay);
            return true;
        }

        /// <summary>After the Steam delay: a LobbyEnter_t with Steam's response code.</summary>
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            SteamWorld.Ready();
            ulong id = steamIDLobby.m_SteamID;
            SteamWorld.Later(() => SteamWorld.Post(new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = SteamWorld.Enter(id, SteamWorld.LocalUser) }, 0), SteamWorld.Delay);
            // The handle returned here is a fresh call that never completes, so a
            // CallResult<LobbyEnter_t> set on it never fires. Only the LobbyEnter_t callback is
            // posted, whereas Steam delivers the result both ways.
            return SteamWorld.NewCall();
        }

        public static void LeaveLobby(CSteamID steamIDLobby) { SteamWorld.Ready(); SteamWorld.Leave(steamIDLobby.m_SteamID, SteamWorld.LocalUser); }

        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
        {
            SteamWorld.Ready();
            return SteamWorld.Say(steamIDLobby.m_SteamID, SteamWorld.LocalUser, pvMsgBody.Take(cubMsgBody).ToArray());
        }

        /// <summary>Copies the message's bytes into pvData and gives its sender and type.</summary>
        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            var lobby = Lobby(steamIDLobby);
            pSteamIDUser = CSteamID.Nil; peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
            if (lobby == null || iChatID < 0 || iChatID >= lobby.Chat.Count) return 0;
            var entry = lobby.Chat[iChatID];
            pSteamIDUser = new CSteamID(entry.Sender); peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
            int size = Math.Min(entry.Bytes.Length, cubData);
            Array.Copy(entry.Bytes, pvData, size);
            return size;
        }
    }
}
