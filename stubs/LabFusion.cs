// Stand-in for LabFusion, the game's multiplayer library: players, message routing and serialisation over the stand-in Lobby.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using MelonLoader;

namespace LabFusion.Player
{
    public sealed class PlayerID
    {
        public PlayerID(ulong platformId, byte smallId)
        {
            PlatformID = platformId;
            SmallID = smallId;
        }

        public ulong PlatformID { get; }
        public byte SmallID { get; }
    }

    public static class PlayerIDManager
    {
        public static ulong LocalPlatformID { get; set; }

        public static List<PlayerID> PlayerIDs =>
            Network.NetworkLayerManager.Layer?.Players.Select(player => player.PlayerID).ToList() ?? new List<PlayerID>();

        public static PlayerID? GetPlayerID(ulong platformId) => PlayerIDs.FirstOrDefault(id => id.PlatformID == platformId);

        public static bool HasPlayerID(ulong platformId) => GetPlayerID(platformId) != null;
    }
}

namespace LabFusion.Entities
{
    public sealed class NetworkPlayer
    {
        public NetworkPlayer(Player.PlayerID playerId, string username)
        {
            PlayerID = playerId;
            Username = username;
        }

        public Player.PlayerID PlayerID { get; }
        public string Username { get; }
    }

    public static class NetworkPlayerManager
    {
        public static bool TryGetPlayer(byte smallId, out NetworkPlayer? player)
        {
            player = Network.NetworkLayerManager.Layer?.Players.FirstOrDefault(item => item.PlayerID.SmallID == smallId);
            return player != null;
        }
    }
}

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        void SerializeValue(ref ulong value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref float value);
        void SerializeValue(ref string value);
        void SerializeValue(ref string[] value);
    }

    // Writes values to a stream, or reads them back in the same order.
    internal sealed class NetSerializer : INetSerializer
    {
        private readonly BinaryReader? _reader;
        private readonly BinaryWriter? _writer;

        public NetSerializer(BinaryReader reader) => _reader = reader;

        public NetSerializer(BinaryWriter writer) => _writer = writer;

        public void SerializeValue(ref ulong value)
        {
            if (_reader != null) value = _reader.ReadUInt64(); else _writer!.Write(value);
        }

        public void SerializeValue(ref bool value)
        {
            if (_reader != null) value = _reader.ReadBoolean(); else _writer!.Write(value);
        }

        public void SerializeValue(ref float value)
        {
            if (_reader != null) value = _reader.ReadSingle(); else _writer!.Write(value);
        }

        public void SerializeValue(ref string value)
        {
            if (_reader != null) value = _reader.ReadString(); else _writer!.Write(value ?? string.Empty);
        }

        public void SerializeValue(ref string[] value)
        {
            if (_reader != null) value = new string[_reader.ReadInt32()]; else _writer!.Write(value.Length);
            for (int index = 0; index < value.Length; index++)
                SerializeValue(ref value[index]);
        }
    }
}

namespace LabFusion.Network
{
    public enum NetworkChannel { Reliable }

    public enum RelayType { ToOtherClients, ToTarget }

    public readonly struct MessageRoute
    {
        public MessageRoute(RelayType type, NetworkChannel channel)
        {
            Type = type;
            Target = 0;
        }

        public MessageRoute(byte target, NetworkChannel channel)
        {
            Type = RelayType.ToTarget;
            Target = target;
        }

        public RelayType Type { get; }
        public byte Target { get; }
    }

    public static class NetworkLayerManager
    {
        // The lobby this process is in; null outside a lobby.
        public static Lobby? Layer { get; set; }
    }

    public static class MessageRelay
    {
        public static void RelayModule<THandler, TData>(TData data, MessageRoute route)
            where THandler : ModuleMessageHandler
            where TData : INetSerializable
            => NetworkLayerManager.Layer?.Send(typeof(THandler), data, route);
    }

    public sealed class ReceivedMessage
    {
        private readonly byte[] _data;

        public ReceivedMessage(string handler, byte[] data)
        {
            Handler = handler;
            _data = data;
        }

        public string Handler { get; }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var value = new T();
            using var reader = new BinaryReader(new MemoryStream(_data));
            value.Serialize(new NetSerializer(reader));
            return value;
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected internal abstract void OnHandleMessage(Network.ReceivedMessage received);
    }

    public static class ModuleMessageManager
    {
        private static readonly Dictionary<string, ModuleMessageHandler> Handlers = new();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new()
        {
            string name = typeof(T).FullName!;
            if (Handlers.ContainsKey(name))
                throw new InvalidOperationException($"{name} is already registered.");
            Handlers.Add(name, new T());
        }

        internal static void Handle(Network.ReceivedMessage message)
        {
            if (Handlers.TryGetValue(message.Handler, out ModuleMessageHandler? handler))
                handler.OnHandleMessage(message);
            else
                MelonLogger.Warning($"No handler is registered for {message.Handler}.");
        }
    }
}
