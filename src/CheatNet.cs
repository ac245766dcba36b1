/*
 * Keeps cheat commands in a queue, each scheduled for a future simulation tick, so that every peer
 * runs them on the same tick and in the same order. Submit queues a command locally and, when
 * online, broadcasts it. Receive is fed by the socket patch, parses incoming packets and queues
 * them as well. RunDue is called before each simulation tick and executes the entries whose tick
 * has arrived. The epoch counter, advanced by NewLevel, discards commands from earlier levels,
 * while hello packets record which peers have the mod in modded, which Missing reports.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace KonamiCheatMenu
{
    internal static partial class CheatNet
    {
        /// <summary>
        /// Number of ticks ahead that a command is scheduled when online, leaving time for the
        /// packet to reach every peer before that tick; offline the delay is one tick.
        /// </summary>
        public const int OnlineDelay = 45;

        /// <summary>
        /// Fixed length of a hello packet: the magic, then one reply-flag byte, then zero bytes.
        /// </summary>
        private const int HelloSize = 40;

        /// <summary>
        /// Per-process counter whose low 20 bits feed each command's Seq.
        /// </summary>
        private static int seq;
        /// <summary>
        /// Level counter stamped on every command; entries from a lower epoch are dropped and
        /// entries from a higher one wait.
        /// </summary>
        private static int epoch;

        /// <summary>
        /// The two magics share their first three bytes and differ only in the fourth, which
        /// Receive uses to tell a command packet from a hello.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'K', (byte)'C', (byte)'M', 1 };
        private static readonly byte[] HelloMagic = { (byte)'K', (byte)'C', (byte)'M', 2 };
        /// <summary>
        /// Steam ids of peers that have sent any of these packets; entries are only ever added.
        /// </summary>
        private static readonly HashSet<ulong> modded = new HashSet<ulong>();
        /// <summary>
        /// Shared receive buffer; Receive rejects anything larger than its 4096 bytes.
        /// </summary>
        private static byte[] buffer = new byte[4096];

        internal sealed class Pending
        {
            public long Tick; public int Epoch; public int Sender; public int Seq; public string Text;
        }

        private static readonly List<Pending> queue = new List<Pending>();

        public static bool Online => GameLobby.isOnlineGame;
        public static int Waiting => queue.Count;

        public static void Submit(string text, int sender)
        {
            // Example: at tick 1000 an online command gets tick 1045, an offline one gets 1001, so
            // it never runs on the tick that is already in progress.
            long when = Updater.SimulationTicks + (Online ? OnlineDelay : 1);
            Pending p = new Pending
            {
                Tick = when, Epoch = epoch, Sender = sender,
                Seq = (sender << 20) ^ (seq++ & 0xfffff), Text = text
            };
            // Queued locally as well as broadcast, so the sender runs its own command on the same
            // tick as its peers.
            queue.Add(p);
            if (Online) Broadcast(p);
        }

        private static void Broadcast(Pending p)
        {
            byte[] text = System.Text.Encoding.UTF8.GetBytes(p.Text);
            // Capping the text keeps its length within the ushort field and the packet small.
            if (text.Length > 1500) Array.Resize(ref text, 1500);
            // Layout: 4 magic, 8 tick, 4 epoch, 4 sender, 4 seq, 2 text length, then the text; 22
            // header bytes, matching Header in Receive, written in the machine's byte order by
            // BitConverter.
            byte[] b = new byte[Magic.Length + 8 + 4 + 4 + 4 + 2 + text.Length];
            int i = 0;
            Array.Copy(Magic, 0, b, i, Magic.Length); i += Magic.Length;
            BitConverter.GetBytes(p.Tick).CopyTo(b, i); i += 8;
            BitConverter.GetBytes(p.Epoch).CopyTo(b, i); i += 4;
            BitConverter.GetBytes(p.Sender).CopyTo(b, i); i += 4;
            BitConverter.GetBytes(p.Seq).CopyTo(b, i); i += 4;
            BitConverter.GetBytes((ushort)text.Length).CopyTo(b, i); i += 2;
            Array.Copy(text, 0, b, i, text.Length);
            // Any padding is harmless because Receive reads only the number of text bytes given in
            // the header.
            SendAll(Padded(b));
        }

        // Never send something the game might treat as traffic it should discard.
        private static byte[] Padded(byte[] b)
        {
            int n = b.Length;
            while (n == 0x43 || n == 0x53 || n == 0x69) n++;
            // Resize fills the new bytes with zeros.
            if (n != b.Length) Array.Resize(ref b, n);
            return b;
        }

        private static void SendAll(byte[] b)
        {
            List<SteamConnection> peers =
                SteamManager.instance != null ? SteamManager.instance.connectedPlayers : null;
            // With no SteamManager nothing is sent.
            if (peers == null) return;
            foreach (SteamConnection c in peers) Send(c, b);
        }

        /// <summary>
        /// Announces that the mod is installed, to one peer or to everyone when to is null; reply
        /// marks an answer so that the receiver does not answer back and start an endless exchange.
        /// </summary>
        public static void Hello(SteamConnection to = null, bool reply = false)
        {
            if (!Online) return;
            byte[] b = new byte[HelloSize];
            Array.Copy(HelloMagic, b, HelloMagic.Length);
            b[HelloMagic.Length] = (byte)(reply ? 1 : 0);
            if (to != null) { Send(to, b); return; }
            SendAll(b);
        }

        /// <summary>
        /// Names of connected peers not yet seen in modded, using the Steam id when the name is
        /// empty; the list is always empty offline.
        /// </summary>
        public static List<string> Missing()
        {
            List<string> names = new List<string>();
            List<SteamConnection> peers =
                SteamManager.instance != null ? SteamManager.instance.connectedPlayers : null;
            if (!Online || peers == null) return names;
            foreach (SteamConnection c in peers)
                if (c != null && !modded.Contains(c.id.Value))
                    names.Add(string.IsNullOrEmpty(c.steamName) ? c.id.Value.ToString() : c.steamName);
            return names;
        }
        /// <summary>
        /// Returns true when the packet was one of these and has been consumed, so the patch skips
        /// the game's own handler; false hands it to the game. Packets shorter than 26 bytes (magic
        /// plus header) are refused, and a hello is 40.
        /// </summary>
        internal static bool Receive(ulong from, IntPtr data, int size)
        {
            const int Header = 22; // 8 + 4 + 4 + 4 + 2
            if (size < Magic.Length + Header || size > buffer.Length) return false;
            Marshal.Copy(data, buffer, 0, size);
            for (int i = 0; i < Magic.Length - 1; i++) // magic only: the version byte must differ
                if (buffer[i] != Magic[i]) return false;
            // Hello: the sender is recorded and, unless the packet was itself a reply, answered
            // with the reply flag set.
            if (buffer[3] == HelloMagic[3])
            {
                bool first = modded.Add(from);
                // If the sender is not in connectedPlayers, Find yields null and the reply goes to
                // every peer.
                if (buffer[HelloMagic.Length] == 0) Hello(SteamManager.instance?.connectedPlayers.Find(c => c != null && c.id.Value == from), true);
                if (first) Plugin.Log.LogInfo("Cheat Mode: " + from + " de mod var");
                return true;
            }
            // Any other fourth byte is left for the game.
            if (buffer[3] != Magic[3]) return false;
            // A command packet also proves that the sender has the mod.
            modded.Add(from);
            int at = Magic.Length;
            Pending p = new Pending {
                Tick = BitConverter.ToInt64(buffer, at), Epoch = BitConverter.ToInt32(buffer, at + 8),
                Sender = BitConverter.ToInt32(buffer, at + 12), Seq = BitConverter.ToInt32(buffer, at + 16)
            };
            int n = BitConverter.ToUInt16(buffer, at + 20);
            // If the declared text runs past the packet, the packet is still consumed but dropped.
            if (at + Header + n > size) return true;
            p.Text = System.Text.Encoding.UTF8.GetString(buffer, at + Header, n);
            queue.Add(p);
            CheatMenu.Print("[" + PlayerName(p.Sender) + "] " + p.Text);
            return true;
        }
        private static string PlayerName(int id) { return "player " + id; }

        /// <summary>
        /// Returns false when an executed command has started a map load; the tick prefix then
        /// skips this simulation tick, and commands after it in the same batch, already removed
        /// from the queue, are not run.
        /// </summary>
        internal static bool RunDue()
        {
            if (queue.Count == 0) return true;
            long now = Updater.SimulationTicks;
            due.Clear();
            // The loop walks backwards so that RemoveAt never shifts entries not yet visited.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                Pending p = queue[i];
                if (p.Epoch < epoch) { queue.RemoveAt(i); continue; }
                if (p.Epoch > epoch || p.Tick > now) continue;
                // Online, a command whose tick has already passed (one that arrived late) still
                // runs now, with the lateness in ticks logged.
                if (p.Tick < now && Online)
                    Plugin.Log.LogWarning(
                        "Hile komutu gec geldi (" + (now - p.Tick) + " adim): " + p.Text);
                due.Add(p);
                queue.RemoveAt(i);
            }
            if (due.Count == 0) return true;
            // Sorting by tick and then Seq gives every peer the same execution order whatever the
            // order of arrival.
            due.Sort((a, b) => a.Tick != b.Tick ? a.Tick.CompareTo(b.Tick) : a.Seq.CompareTo(b.Seq));
            foreach (Pending p in due)
                try { if (Cheats.Execute(p.Text, p.Sender)) return false; }
                catch (Exception e) { CheatMenu.Error("error: " + e.Message); Plugin.Log.LogError(e); }
            return true;
        }
        /// <summary>
        /// Called after each level preload; queued commands from the old level are removed right
        /// away.
        /// </summary>
        internal static void NewLevel()
        {
            epoch++;
            queue.RemoveAll(p => p.Epoch < epoch);
        }

        /// <summary>
        /// Scratch list reused by RunDue on every tick to avoid allocating.
        /// </summary>
        private static readonly List<Pending> due = new List<Pending>();
    }
}
