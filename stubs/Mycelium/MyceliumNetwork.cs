// Stand-in for MyceliumNetworking (MyceliumNetworking.dll): a Steam-lobby RPC layer; the host or test plays the lobby and carries sent RPCs between peers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Steamworks;

namespace MyceliumNetworking
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CustomRPCAttribute : Attribute
    {
    }

    public enum ReliableType
    {
        Unreliable,
        Reliable
    }

    public struct RPCInfo
    {
        public CSteamID SenderSteamID;

        public RPCInfo(CSteamID senderSteamID)
        {
            SenderSteamID = senderSteamID;
        }
    }

    // An RPC that left this peer for other lobby members; Target is CSteamID.Nil for a broadcast.
    public class SentRpc
    {
        public uint ModId;
        public string Method;
        public CSteamID Target;
        public object[] Args;
        public CSteamID Sender;

        public override string ToString()
        {
            return Method + "(" + string.Join(", ", Args) + ")" + (Target == CSteamID.Nil ? " to all" : " to " + Target);
        }
    }

    public static class MyceliumNetwork
    {
        private sealed class Registration
        {
            public object Target;
            public uint ModId;
            public int Mask;
            public Dictionary<string, MethodInfo> Methods;
        }

        private static readonly List<Registration> Registrations = new List<Registration>();
        private static readonly ManualLogSource Log = new ManualLogSource("MyceliumNetworking");

        public static bool InLobby { get; private set; }
        public static CSteamID LobbyHost { get; private set; }
        public static CSteamID LocalSteamID { get; private set; }
        public static List<CSteamID> Players { get; } = new List<CSteamID>();
        public static List<SentRpc> Sent { get; } = new List<SentRpc>();

        public static event Action LobbyCreated;
        public static event Action LobbyEntered;
        public static event Action LobbyLeft;
        public static event Action<CSteamID> PlayerEntered;

        // Collects the object's [CustomRPC] methods by name.
        public static void RegisterNetworkObject(object obj, uint modId, int mask = 0)
        {
            Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
            for (Type type = obj.GetType(); type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.IsDefined(typeof(CustomRPCAttribute), false) && !methods.ContainsKey(method.Name))
                    {
                        methods.Add(method.Name, method);
                    }
                }
            }
            Registrations.Add(new Registration { Target = obj, ModId = modId, Mask = mask, Methods = methods });
        }

        public static void DeregisterNetworkObject(object obj, uint modId, int mask = 0)
        {
            Registrations.RemoveAll(r => ReferenceEquals(r.Target, obj) && r.ModId == modId && r.Mask == mask);
        }

        // To every lobby member: run here at once, and kept in Sent for the others.
        public static void RPC(uint modId, string methodName, ReliableType reliable, params object[] parameters)
        {
            if (!InLobby)
            {
                Log.LogError("Cannot send RPC " + methodName + " when not in a lobby.");
                return;
            }
            // The reliable argument is ignored and nothing is transmitted. MyceliumNetworking
            // sends an RPC over Steam networking and uses ReliableType to choose reliable or
            // unreliable delivery.
            Sent.Add(new SentRpc { ModId = modId, Method = methodName, Target = CSteamID.Nil, Args = parameters, Sender = LocalSteamID });
            Receive(modId, methodName, LocalSteamID, parameters);
        }

        // To one lobby member: run here when it is this peer, else kept in Sent.
        public static void RPCTarget(uint modId, string methodName, CSteamID target, ReliableType reliable, params object[] parameters)
        {
            if (!InLobby)
            {
                Log.LogError("Cannot send RPC " + methodName + " when not in a lobby.");
                return;
            }
            if (target == LocalSteamID)
            {
                Receive(modId, methodName, LocalSteamID, parameters);
                return;
            }
            // Here too, reliable is ignored and the RPC is only recorded in Sent, where
            // MyceliumNetworking would send it to the target over Steam networking.
            Sent.Add(new SentRpc { ModId = modId, Method = methodName, Target = target, Args = parameters, Sender = LocalSteamID });
        }

        // An RPC arriving at this peer from sender: each registered object with that method runs it, RPCInfo appended.
        public static void Receive(uint modId, string methodName, CSteamID sender, params object[] args)
        {
            args ??= Array.Empty<object>();
            bool found = false;
            foreach (Registration registration in Registrations.ToArray())
            {
                if (registration.ModId != modId || !registration.Methods.TryGetValue(methodName, out MethodInfo method))
                {
                    continue;
                }
                if (registration.Target is UnityEngine.Object unityObject && unityObject == null)
                {
                    continue;
                }
                found = true;
                ParameterInfo[] parameters = method.GetParameters();
                object[] call = args;
                if (parameters.Length == args.Length + 1 && parameters[parameters.Length - 1].ParameterType == typeof(RPCInfo))
                {
                    call = args.Append(new RPCInfo(sender)).ToArray();
                }
                if (call.Length != parameters.Length)
                {
                    Log.LogError($"RPC {methodName}: {args.Length} arguments for {parameters.Length} parameters.");
                    continue;
                }
                try
                {
                    method.Invoke(registration.Target, call);
                }
                catch (Exception e)
                {
                    Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    Log.LogError($"RPC {methodName} failed: {inner}");
                }
            }
            if (!found)
            {
                Log.LogError($"RPC {methodName} (mod {modId}) has no registered receiver.");
            }
        }

        // Host/test: this peer joins the lobby of host (creating it when self == host).
        public static void JoinLobby(CSteamID self, CSteamID host)
        {
            LocalSteamID = self;
            LobbyHost = host;
            InLobby = true;
            Players.Clear();
            Players.Add(host);
            if (self != host)
            {
                Players.Add(self);
            }
            if (self == host)
            {
                LobbyCreated?.Invoke();
            }
            LobbyEntered?.Invoke();
        }

        // Host/test: another member enters the lobby.
        public static void AddPlayer(CSteamID player)
        {
            if (!Players.Contains(player))
            {
                Players.Add(player);
            }
            PlayerEntered?.Invoke(player);
        }

        public static void LeaveLobby()
        {
            InLobby = false;
            LobbyHost = CSteamID.Nil;
            Players.Clear();
            LobbyLeft?.Invoke();
        }

        // Host/test: forget the lobby, the sent RPCs, the registrations and every event subscriber.
        public static void Reset()
        {
            InLobby = false;
            LobbyHost = CSteamID.Nil;
            LocalSteamID = CSteamID.Nil;
            Players.Clear();
            Sent.Clear();
            Registrations.Clear();
            LobbyCreated = null;
            LobbyEntered = null;
            LobbyLeft = null;
            PlayerEntered = null;
        }
    }
}
