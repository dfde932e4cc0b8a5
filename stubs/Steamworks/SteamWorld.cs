// Stand-in for the Steam client and its servers: an in-memory world of users and lobbies, with the
// callbacks that Steam delivers through SteamAPI.RunCallbacks after its delay.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Steamworks
{
    internal sealed class SteamLobby
    {
        public ulong Id, Owner;
        public int Limit;
        public ELobbyType Type;
        public readonly List<ulong> Members = new List<ulong>();
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        public readonly List<(ulong Sender, byte[] Bytes)> Chat = new List<(ulong, byte[])>();
    }

    internal static class SteamWorld
    {
        public const uint AppId = 4001890;
        public static bool Initialized, LoggedOn;
        /// <summary>Seconds Steam takes to answer a lobby search, a lobby-data request or an entry.</summary>
        public static float Delay;
        public static ulong LocalUser;
        public static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        public static readonly List<SteamLobby> Lobbies = new List<SteamLobby>();
        /// <summary>Callback and CallResult objects that are listening.</summary>
        public static readonly List<object> Listeners = new List<object>();
        private static readonly List<(float Due, Action Run)> queue = new List<(float, Action)>();
        private static ulong lastLobby, lastCall;

        public static void Reset(ulong user, string name)
        {
            Initialized = false; LoggedOn = true; Delay = 0.2f; LocalUser = user;
            Names.Clear(); Names[user] = name;
            Lobbies.Clear(); Listeners.Clear(); queue.Clear();
            lastLobby = 109775241000000000; lastCall = 0;
        }

        public static void Ready() { if (!Initialized) throw new InvalidOperationException("Steamworks is not initialized."); }

        public static SteamLobby Find(ulong id) { return Lobbies.FirstOrDefault(x => x.Id == id); }

        public static SteamAPICall_t NewCall() { return new SteamAPICall_t(++lastCall); }

        public static void Later(Action run, float delay) { queue.Add((Time.unscaledTime + delay, run)); }

        public static void Post<T>(T value, float delay) { Later(() => { foreach (var listener in Listeners.OfType<Callback<T>>().ToArray()) listener.Dispatch(value); }, delay); }

        public static void RunDue()
        {
            for (int i = 0; i < queue.Count;)
                if (queue[i].Due <= Time.unscaledTime) { var run = queue[i].Run; queue.RemoveAt(i); run(); }
                else i++;
        }

        public static ulong CreateLobby(ulong owner, ELobbyType type, int limit)
        {
            var lobby = new SteamLobby { Id = ++lastLobby, Owner = owner, Limit = limit, Type = type };
            lobby.Members.Add(owner);
            Lobbies.Add(lobby);
            return lobby.Id;
        }

        /// <summary>Steam's entry response: 1 entered, 2 no such lobby, 4 full.</summary>
        public static uint Enter(ulong id, ulong user)
        {
            var lobby = Find(id);
            if (lobby == null) return 2;
            if (lobby.Members.Contains(user)) return 1;
            if (lobby.Members.Count >= lobby.Limit) return 4;
            lobby.Members.Add(user);
            return 1;
        }

        /// <summary>An owner who leaves hands the lobby to the next member; the last one out ends it.</summary>
        public static void Leave(ulong id, ulong user)
        {
            var lobby = Find(id);
            if (lobby == null || !lobby.Members.Remove(user)) return;
            if (lobby.Members.Count == 0) Lobbies.Remove(lobby);
            else if (lobby.Owner == user) lobby.Owner = lobby.Members[0];
        }

        /// <summary>A member's chat message; members see it at the next RunCallbacks, the sender too.</summary>
        public static bool Say(ulong id, ulong sender, byte[] bytes)
        {
            var lobby = Find(id);
            if (lobby == null || !lobby.Members.Contains(sender)) return false;
            lobby.Chat.Add((sender, bytes));
            if (lobby.Members.Contains(LocalUser))
                Post(new LobbyChatMsg_t { m_ulSteamIDLobby = id, m_ulSteamIDUser = sender, m_eChatEntryType = (byte)EChatEntryType.k_EChatEntryTypeChatMsg, m_iChatID = (uint)(lobby.Chat.Count - 1) }, 0);
            return true;
        }
    }
}
