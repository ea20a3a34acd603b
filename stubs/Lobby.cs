// Stand-in for the game's server: a lobby shared through one folder by every game process on this machine.
// Each player is a file "player-SMALLID" holding its platform id and name, and reads its messages from "inbox-SMALLID".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;

namespace LabFusion.Network
{
    public sealed class Lobby
    {
        private readonly string _folder;
        private int _sequence;

        // Joins with the first free small id; the first to join (small id 0) hosts.
        public Lobby(string folder, ulong platformId, string name)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
            byte smallId = 0;
            FileStream file;
            while (true)
            {
                try
                {
                    file = new FileStream(PlayerFile(smallId), FileMode.CreateNew);
                    break;
                }
                catch (IOException) when (File.Exists(PlayerFile(smallId)))
                {
                    smallId++;
                }
            }
            using (file)
            {
                if (Directory.Exists(Inbox(smallId)))
                    Directory.Delete(Inbox(smallId), true);
                Directory.CreateDirectory(Inbox(smallId));
                file.Write(Encoding.UTF8.GetBytes($"{platformId}\n{name}"));
            }
            Local = new PlayerID(platformId, smallId);
            Refresh();
        }

        public PlayerID Local { get; }

        public bool IsHost => Local.SmallID == 0;

        public List<NetworkPlayer> Players { get; private set; } = new();

        // One frame: reads who is in the lobby and hands each message addressed here to its handler.
        public void Poll()
        {
            Refresh();
            foreach (ReceivedMessage message in Take())
                ModuleMessageManager.Handle(message);
        }

        public List<ReceivedMessage> Take()
        {
            var messages = new List<ReceivedMessage>();
            foreach (string path in Directory.GetFiles(Inbox(Local.SmallID), "*.msg").OrderBy(path => path, StringComparer.Ordinal))
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                    messages.Add(new ReceivedMessage(reader.ReadString(), reader.ReadBytes((int)reader.BaseStream.Length)));
                File.Delete(path);
            }
            return messages;
        }

        public void Send(Type handler, INetSerializable data, MessageRoute route)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(handler.FullName!);
                data.Serialize(new NetSerializer(writer));
            }
            byte[] message = stream.ToArray();
            foreach (NetworkPlayer player in Players)
            {
                byte smallId = player.PlayerID.SmallID;
                bool addressed = route.Type == RelayType.ToOtherClients ? smallId != Local.SmallID : smallId == route.Target;
                if (!addressed || !Directory.Exists(Inbox(smallId)))
                    continue;
                string path = Path.Combine(Inbox(smallId), $"{DateTime.UtcNow.Ticks:D19}-{Local.SmallID:D3}-{_sequence++:D9}");
                File.WriteAllBytes(path + ".tmp", message);
                File.Move(path + ".tmp", path + ".msg");
            }
        }

        public void Leave()
        {
            File.Delete(PlayerFile(Local.SmallID));
            Directory.Delete(Inbox(Local.SmallID), true);
            Players = new List<NetworkPlayer>();
            if (NetworkLayerManager.Layer == this)
                NetworkLayerManager.Layer = null;
        }

        private void Refresh()
        {
            var players = new List<NetworkPlayer>();
            foreach (string path in Directory.GetFiles(_folder, "player-*"))
            {
                string[] lines;
                try
                {
                    lines = File.ReadAllText(path).Split('\n');
                }
                catch (IOException)
                {
                    continue; // left while being read
                }
                if (lines.Length == 2 && ulong.TryParse(lines[0], out ulong platformId) &&
                    byte.TryParse(Path.GetFileName(path).Substring("player-".Length), out byte smallId))
                    players.Add(new NetworkPlayer(new PlayerID(platformId, smallId), lines[1]));
            }
            Players = players;
        }

        private string PlayerFile(byte smallId) => Path.Combine(_folder, $"player-{smallId}");

        private string Inbox(byte smallId) => Path.Combine(_folder, $"inbox-{smallId}");
    }
}
