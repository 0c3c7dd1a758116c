// Stand-in for Photon PUN 2 (views, RPCs, room, players, properties): one local client, no network; RPCs run locally.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    // A missing key reads as null, as in Photon.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }

        // Merges into CustomProperties; a null value removes the key.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            foreach (var kv in propertiesToSet)
            {
                if (kv.Value == null) CustomProperties.Remove(kv.Key);
                else CustomProperties[kv.Key] = kv.Value;
            }
            return true;
        }
    }

    public class Room
    {
        public int PlayerCount => Pun.PhotonNetwork.PlayerList.Length;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public readonly PhotonView photonView;
        public Player Sender { get; }
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; photonView = view; }
    }

    public static class PhotonNetwork
    {
        private static Player[] players = { new Player(1, "Player 1") };
        private static Room room;
        private static bool master = true;

        public static bool OfflineMode { get; set; }
        public static bool InRoom => room != null;
        public static Room CurrentRoom => room;
        public static Player LocalPlayer => players[0];
        public static Player[] PlayerList => (Player[])players.Clone();
        public static bool IsMasterClient => OfflineMode || (InRoom && master);

        // Stub-only: players > 0 puts the local client in a room with that many players (actor numbers 1..n,
        // the local one first); players <= 0 goes back to single player, out of any room.
        public static void StubMultiplayer(int players, bool localIsMaster = true)
        {
            PhotonNetwork.players = new[] { LocalPlayer }.Concat(Enumerable.Range(2, Math.Max(0, players - 1))
                .Select(i => new Player(i, "Player " + i))).ToArray();
            room = players > 0 ? new Room() : null;
            master = players <= 0 || localIsMaster;
        }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        private static int lastViewID = 1000;
        public int ViewID { get; set; }

        // Every view that comes alive (also an instantiated copy) gets a fresh id above 1000.
        private void Awake() => ViewID = ++lastViewID;

        // Runs the [PunRPC] method of that name on every component of this object that has one. There are no
        // remote clients: targets that include this client run here at once, "Others" runs nowhere.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            if (target == RpcTarget.MasterClient && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            bool found = false;
            foreach (var mb in GetComponents<UnityEngine.MonoBehaviour>())
            {
                var m = FindRpc(mb.GetType(), methodName);
                if (m == null) continue;
                found = true;
                var args = parameters ?? new object[0];
                var ps = m.GetParameters();
                if (ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                    args = args.Append(new PhotonMessageInfo(PhotonNetwork.LocalPlayer, 0, this)).ToArray();
                try { m.Invoke(mb, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
            if (!found) Console.WriteLine($"[Error  :PUN] RPC method '{methodName}' not found on object '{name}'.");
        }

        private static MethodInfo FindRpc(Type t, string methodName)
        {
            for (; t != null && t != typeof(UnityEngine.MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == methodName && m.IsDefined(typeof(PunRPC), false)) return m;
            return null;
        }
    }
}
