/*
 * Plays the second game copy in a two-player online match over loopback UDP, to test how the mod
 * syncs cheat commands. The constructor starts the game as player 1 on Port with PeerPort as its
 * peer, and binds the test's socket on PeerPort. Hello packets establish that the peer has the
 * mod, with byte 3 giving the message kind and byte 4 the answer flag. Command packets carry a
 * tick, a level epoch, a sender and a sequence number. Tests then check scheduling by tick and
 * sequence, late and stale commands, and padding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BoplFixedMath;
using KonamiCheatMenu;
using Xunit;

namespace Tests
{
    // The test is the other copy (player 2): a socket at the peer's port on loopback.
    public class NetTests : IDisposable
    {
        private const int Port = 47701, PeerPort = 47702;
        private readonly UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, PeerPort));
        private readonly IPEndPoint game = new IPEndPoint(IPAddress.Loopback, Port);

        public NetTests()
        {
            // A two-second receive timeout makes a missing message fail the test rather than hang
            // it.
            peer.Client.ReceiveTimeout = 2000;
            // Opening the console right away lets tests submit commands.
            Match.Start(1, Port, PeerPort);
            Match.Keys(Match.Konami);
        }

        public void Dispose() { peer.Dispose(); Steamworks.Loopback.Close(); }

        // The next message of a kind (1 command, 2 hello; for a hello, 1 more asks for an answer).
        private byte[] Receive(byte kind, int answer = 0)
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] b = peer.Receive(ref from);
                // Messages of other kinds, and hellos with a different answer flag, are read and
                // skipped.
                if (b[3] == kind && (kind == 1 || b[4] == answer)) return b;
            }
        }

        private static byte[] Hello(bool reply)
        {
            byte[] b = new byte[40];
            // A hello is 40 bytes, all zero after the 4-byte header and the answer flag.
            Encoding.ASCII.GetBytes("KCM\u0002").CopyTo(b, 0);
            b[4] = (byte)(reply ? 1 : 0);
            return b;
        }

        // A command as the mod sends it: magic, tick, level epoch, sender, sequence, text length, text.
        private static byte[] Command(long tick, int epoch, int sender, int seq, string text)
        {
            byte[] t = Encoding.UTF8.GetBytes(text);
            // Layout: 4-byte header, tick at offset 4 (8 bytes), epoch at 12, sender at 16,
            // sequence at 20, a 2-byte text length at 24, and text from 26.
            return Encoding.ASCII.GetBytes("KCM\u0001").Concat(BitConverter.GetBytes(tick)).Concat(BitConverter.GetBytes(epoch))
                .Concat(BitConverter.GetBytes(sender)).Concat(BitConverter.GetBytes(seq))
                .Concat(BitConverter.GetBytes((ushort)t.Length)).Concat(t).ToArray();
        }

        /// <summary>
        /// Each send is followed by one frame so the game reads the packet.
        /// </summary>
        private void Send(byte[] b) { peer.Send(b, b.Length, game); Match.Frames(1); }

        private void Handshake()
        {
            Send(Hello(false));
            // The game answers our hello with a hello flagged as an answer.
            Assert.Equal(Hello(true), Receive(2, 1));
        }

        [Fact]
        public void J12_ACommandGoesToEveryoneOnceTheyHaveTheModAndRunsOnTheTickItNames()
        {
            // The game announces itself with a plain hello as soon as it starts.
            Assert.Equal(Hello(false), Receive(2));
            // Until player 2 has been heard from, commands are refused instead of sent.
            Assert.Contains("not sent: everyone needs Cheat Mode installed. Missing: player 2 (if they have it, try again in a second)", Match.Run("god"));
            Handshake();
            long now = Updater.SimulationTicks;
            Cheats.Submit("god");
            byte[] sent = Receive(1);
            int epoch = BitConverter.ToInt32(sent, 12);
            // The command is scheduled OnlineDelay ticks ahead; only the sequence number is taken
            // from the packet, since its value is not fixed.
            Assert.Equal(Command(now + CheatNet.OnlineDelay, epoch, 1, BitConverter.ToInt32(sent, 20), "god"), sent);
            Match.Frames(CheatNet.OnlineDelay);
            // It has not run after OnlineDelay frames but has one frame later, on the tick it
            // names.
            Assert.False(CheatState.God(1));
            Match.Frames(1);
            Assert.True(CheatState.God(1));
            Match.Run("players");
            // Informational commands stay local and send nothing.
            Assert.Equal(0, peer.Available);
            Send(Command(Updater.SimulationTicks + 2, epoch, 2, 7, "god"));
            Match.Frames(3);
            // A command from player 2 runs here and is shown with its sender.
            Assert.True(CheatState.God(2));
            Assert.Contains("[player 2] god", Match.Shown());
        }

        [Fact]
        public void AHelloIsAnsweredOnceAndAnAnswerIsNot()
        {
            Receive(2);
            Handshake();
            Send(Hello(true));
            Match.Frames(2);
            // An answer is not answered again, so nothing further arrives.
            Assert.Equal(0, peer.Available);
        }

        [Fact]
        public void AMessageIsPaddedPastTheSizesTheGameDiscards()
        {
            Handshake();
            Cheats.Submit("god on" + new string(' ', 33) + "me");
            // The 41-character text plus the 26-byte header make 67 bytes, yet the message is 0x44
            // = 68 bytes long.
            Assert.Equal(0x44, Receive(1).Length);
        }

        [Fact]
        public void DueCommandsRunByTickThenSequenceAndLateOnesAtOnce()
        {
            Handshake();
            Cheats.Submit("god");
            int epoch = BitConverter.ToInt32(Receive(1), 12);
            long t = Updater.SimulationTicks;
            // Sorted by tick then sequence, they run as size 3 at t+3, size 2 at t+5, then at t+6
            // size 5 (sequence 3) before size 4 (sequence 9), so the scale ends at 4.
            Send(Command(t + 5, epoch, 2, 1, "size 2 2"));
            Send(Command(t + 3, epoch, 2, 9, "size 2 3"));
            Send(Command(t + 6, epoch, 2, 9, "size 2 4"));
            Send(Command(t + 6, epoch, 2, 3, "size 2 5"));
            Match.Frames(8);
            Assert.Equal((Fix)4L, Match.P(2).Scale);
            List<string> log = new List<string>();
            Action<string> add = log.Add;
            BepInEx.Logging.ManualLogSource.Written += add;
            // Tick 1 is long past, so the command runs on the next frame and a warning with the
            // lateness in ticks is logged.
            Send(Command(1, epoch, 2, 1, "size 2 1.5"));
            Match.Frames(1);
            BepInEx.Logging.ManualLogSource.Written -= add;
            Assert.Equal((Fix)1.5, Match.P(2).Scale);
            Assert.Contains(log, l => l.StartsWith("[Warning:Cheat Mode] Hile komutu gec geldi (") && l.EndsWith("adim): size 2 1.5"));
        }

        [Fact]
        public void ACommandForAnOldLevelIsDropped()
        {
            Handshake();
            Cheats.Submit("god");
            int epoch = BitConverter.ToInt32(Receive(1), 12);
            // Changing level advances the epoch, so the old epoch read above is now stale.
            Match.Run("map next");
            Match.Frames(CheatNet.OnlineDelay + 2);
            Send(Command(Updater.SimulationTicks + 1, epoch, 2, 1, "kill 2"));
            Match.Frames(3);
            // The kill carrying the old epoch is dropped, leaving player 2 alive and the queue
            // empty.
            Assert.True(Match.P(2).IsAlive);
            Assert.Equal(0, CheatNet.Waiting);
        }
    }
}
