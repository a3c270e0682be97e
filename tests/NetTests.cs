// Job 3 (same-PC co-op over loopback) and the wire rules: NetManager hosting in-process with LoopbackTransport
// clients, two (three) copies of the host example as a user runs them, the overlay hotkeys, Packet and MsgType.
using System.Text.RegularExpressions;
using DRGSMultiplayer.Net;
using UnityEngine;
using Xunit;

public class NetTests
{
    // A loopback client driven by the test: says Hello, collects what the host sends.
    sealed class Client : IDisposable
    {
        public readonly LoopbackTransport T;
        readonly List<byte[]> _got = new();
        public Client(int port) { T = LoopbackTransport.Create(host: false, hostPort: port); }
        /// <summary>
        /// Every packet goes to id 1, the host, and is sent reliably. A send that fails ends the
        /// test.
        /// </summary>
        public void Say(byte[] pkt) => Assert.True(T.Send(1, pkt, true, out _));
        public void Hello(string version, string name) => Say(Packet.Build(MsgType.Hello, w => { w.Write(version); w.Write(name); }));
        public BinaryReader Expect(MsgType type, double seconds = 3)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                TestHost.Frames(1);
                // The host is id 1 on loopback, so anything from another id fails the test.
                T.Pump((from, d) => { Assert.Equal(1ul, from); _got.Add(d); });
                // Packets before the first one of the wanted type are dropped along with it. Later
                // ones stay for the next Expect.
                int i = _got.FindIndex(d => d[0] == (byte)type);
                // The reader starts after the type byte at index 0.
                if (i >= 0) { var d = _got[i]; _got.RemoveRange(0, i + 1); return new BinaryReader(new MemoryStream(d, 1, d.Length - 1)); }
                Thread.Sleep(10);
            }
            throw new TimeoutException("no " + type);
        }
        public void Dispose() => T.Close();
    }

    /// <summary>
    /// MaxMembers and LocalPort are statics shared with later tests, so the callers restore them in
    /// finally.
    /// </summary>
    static NetManager HostInProcess(int maxMembers)
    {
        TestHost.Load();
        var net = NetManager.Instance;
        LobbyManager.MaxMembers = maxMembers;
        NetManager.LocalPort = TestHost.FreePort();
        net.HostLocal();
        Assert.Equal(NetState.Hosting, net.State);
        return net;
    }

    [Fact]
    public void HostInProcess_HandshakeRosterAndHeartbeatTimeout()
    {
        var net = HostInProcess(4);
        float timeout = NetManager.TimeoutSeconds;
        try
        {
            using var a = new Client(NetManager.LocalPort);
            a.Hello("0.1.0", "A");
            var r = a.Expect(MsgType.Welcome);
            Assert.Equal(("0.1.0", "Local-Host", (byte)0), (r.ReadString(), r.ReadString(), r.ReadByte()));

            using var b = new Client(NetManager.LocalPort);
            b.Hello("0.1.0", "B");
            r = b.Expect(MsgType.Welcome);
            Assert.Equal(("0.1.0", "Local-Host", (byte)1, a.T.LocalId, "A"), (r.ReadString(), r.ReadString(), r.ReadByte(), r.ReadUInt64(), r.ReadString()));
            r = a.Expect(MsgType.PeerJoined);
            Assert.Equal((b.T.LocalId, "B"), (r.ReadUInt64(), r.ReadString()));
            Assert.Equal(new[] { a.T.LocalId, b.T.LocalId }.Order(), net.Peers.Keys.Order());
            Assert.Equal("B", net.Peers[b.T.LocalId].Name);

            // a keeps its heartbeat going, b falls silent: the host drops b and tells both.
            NetManager.TimeoutSeconds = 0.5f;
            for (int i = 0; i < 8; i++) { a.Say(Packet.Build(MsgType.Heartbeat)); TestHost.Frames(1); Thread.Sleep(100); }
            // Restored before the asserts so the remaining Expects run under the normal timeout.
            NetManager.TimeoutSeconds = timeout;
            Assert.Equal(b.T.LocalId, a.Expect(MsgType.PeerLeft).ReadUInt64());
            Assert.Equal("Timed out / left lobby", b.Expect(MsgType.Disconnect).ReadString());
            Assert.Equal(new[] { a.T.LocalId }, net.Peers.Keys);

            net.Leave();
            Assert.Equal("Left", a.Expect(MsgType.Disconnect).ReadString());
        }
        finally { NetManager.TimeoutSeconds = timeout; net.Leave(); }
    }

    [Fact]
    public void HostInProcess_RefusesAFullLobbyAndAnotherVersion()
    {
        // The host counts as a member, so with a joined a limit of 2 is full and b is refused.
        var net = HostInProcess(2);
        try
        {
            using var a = new Client(NetManager.LocalPort);
            a.Hello("0.1.0", "A");
            a.Expect(MsgType.Welcome);
            using var b = new Client(NetManager.LocalPort);
            b.Hello("0.1.0", "B");
            Assert.Equal("Lobby is full", b.Expect(MsgType.Disconnect).ReadString());

            // Raised again so that the refusal of "Old" can come only from the version check.
            LobbyManager.MaxMembers = 4;
            using var old = new Client(NetManager.LocalPort);
            old.Hello("0.0.9", "Old");
            Assert.Equal("Version mismatch (host 0.1.0, you 0.0.9)", old.Expect(MsgType.Disconnect).ReadString());
            Assert.Equal(new[] { a.T.LocalId }, net.Peers.Keys);
        }
        finally { LobbyManager.MaxMembers = 4; net.Leave(); }
    }

    [Fact]
    public void ClientInProcess_LeavesOnAHostOfAnotherVersion()
    {
        TestHost.Load();
        var net = NetManager.Instance;
        NetManager.LocalPort = TestHost.FreePort();
        // The test plays the host with a raw transport on the port that JoinLocal will use.
        var host = LoopbackTransport.Create(host: true, hostPort: NetManager.LocalPort);
        try
        {
            net.JoinLocal();
            ulong from = 0; byte[] got = null;
            // Waits up to 100 frames of 10 ms for the client's Hello.
            for (int i = 0; i < 100 && got == null; i++) { TestHost.Frames(1); host.Pump((f, d) => { from = f; got = d; }); Thread.Sleep(10); }
            Assert.Equal(((byte)MsgType.Hello, net.LocalId), (got[0], from));

            host.Send(from, Packet.Build(MsgType.Welcome, w => { w.Write("0.2.0"); w.Write("H"); w.Write((byte)0); }), true, out _);
            for (int i = 0; i < 100 && net.State != NetState.Offline; i++) { TestHost.Frames(1); Thread.Sleep(10); }
            Assert.Equal("Version mismatch (host 0.2.0, you 0.1.0)", net.LastError);
            // Two more frames after going offline must not make the receive loop log a poll error.
            TestHost.Frames(2);
            Assert.DoesNotContain("Poll error", TestHost.Log);
        }
        finally { host.Close(); net.Leave(); }
    }

    [Fact]
    public void Hotkeys_F8TogglesOverlay_F9F10HostAndLeaveOnlyWhileOverlayBroken()
    {
        TestHost.Load();
        var net = NetManager.Instance;
        // Overlay is reached by reflection. Visible and Broken are static fields, so the finally
        // puts them back for later tests.
        var overlay = typeof(DRGSMultiplayer.Plugin).Assembly.GetType("DRGSMultiplayer.UI.Overlay");
        var visible = overlay.GetField("Visible"); var broken = overlay.GetField("Broken");
        bool wasVisible = (bool)visible.GetValue(null);
        void Press(KeyCode k) { EngineHost.Press(k); TestHost.Frames(2); }
        try
        {
            Press(KeyCode.F8);
            Assert.NotEqual(wasVisible, (bool)visible.GetValue(null));
            Press(KeyCode.F8);
            Assert.Equal(wasVisible, (bool)visible.GetValue(null));

            NetManager.LocalPort = TestHost.FreePort();
            net.HostLocal();
            // While the overlay works, F10 is ignored and the host keeps Hosting. Only once Broken
            // is set do F10 and F9 act.
            Press(KeyCode.F10);
            Assert.Equal(NetState.Hosting, net.State);

            broken.SetValue(null, true);
            Press(KeyCode.F10);
            Assert.Equal(NetState.Offline, net.State);
            Press(KeyCode.F9);
            Assert.NotEqual(NetState.Offline, net.State); // Steam lobby being created
            Press(KeyCode.F10);
            Assert.Equal(NetState.Offline, net.State);
        }
        finally { broken.SetValue(null, false); visible.SetValue(null, wasVisible); net.Leave(); }
    }

    [Fact]
    public void TwoCopies_LocalHostAndJoin_PeersWithHeartbeat_Leave()
    {
        string dir = TestHost.NewFolder();
        using var host = new ExampleProcess(dir);
        host.WaitFor("loaded (overlay key: F8)");
        using var guest = new ExampleProcess(dir);
        guest.WaitFor("loaded (overlay key: F8)");

        // Each overlay is opened first, since the clicks below go to its buttons.
        foreach (var p in new[] { host, guest }) { p.Send("key F8"); p.Send("wait 0.2"); }
        host.Send("click Local Host");
        host.WaitFor("[net] hosting (loopback)");
        guest.Send("click Local Join");
        guest.WaitFor("[net] connected to host Local-Host (1)");
        host.WaitFor("[net] peer joined: Local-");

        guest.Send("wait 1.5"); guest.Send("gui");
        guest.WaitFor("State: Connected");
        guest.WaitFor(new Regex(@"Local-Host \(1\)   hb \d\.\ds"));
        host.Send("wait 0.1"); host.Send("gui");
        host.WaitFor("State: Hosting");
        string guestLine = host.WaitFor(new Regex(@"Local-\d+ \(\d+\)   hb \d\.\ds"));

        guest.Send("click Leave");
        guest.WaitFor("[net] disconnected: left");
        host.WaitFor("[net] peer left: " + Regex.Match(guestLine, @"\((\d+)\)").Groups[1].Value);
    }

    [Fact]
    public void AutoLocal_ByEnvAndByMarker_ThenHostGoneTimesOutAndTakenPortShowsInOverlay()
    {
        // A 1 s timeout in this folder's config lets the guest notice the killed host within the
        // 10 s allowed at 264.
        string dir = TestHost.NewFolder("TimeoutSeconds = 1");
        using var host = new ExampleProcess(dir, new Dictionary<string, string> { ["DRGSMP_AUTOLOCAL"] = "1" });
        host.WaitFor("[instance] this is instance 1 (AutoLocal)");
        // The guest gets AutoLocal from a marker file instead. ExampleProcess strips
        // DRGSMP_AUTOLOCAL from the inherited environment, so only the first copy got it by env.
        File.WriteAllText(Path.Combine(dir, "BepInEx", "DRGSMP_AUTOLOCAL"), "");
        using var guest = new ExampleProcess(dir);
        guest.WaitFor("[instance] this is instance 2 (AutoLocal)");
        host.WaitFor("[net] hosting (loopback)");
        guest.WaitFor("[net] connected to host Local-Host (1)");

        // A copy told to host on the same port: its overlay says why it can't.
        File.Delete(Path.Combine(dir, "BepInEx", "DRGSMP_AUTOLOCAL"));
        using var other = new ExampleProcess(dir);
        other.Send("key F8"); other.Send("wait 0.2"); other.Send("click Local Host"); other.Send("wait 0.2"); other.Send("gui");
        other.WaitFor(new Regex(@"Last error: Loopback host failed: cannot bind UDP 127\.0\.0\.1:\d+: "));

        // The host is killed without sending anything, so the guest can only find out by timing
        // out.
        host.Dispose();
        guest.WaitFor("[net] disconnected: Connection to host timed out", 10);
    }

    [Fact]
    public void Packet_RoundTrip_TypeFirstThenFields_AndBeginEndKeepsASeekBack()
    {
        byte[] data = Packet.Build(MsgType.StageEvent, w => { w.Write(42ul); w.Write((byte)7); w.Write(-3); w.Write("info"); });
        Assert.Equal((byte)MsgType.StageEvent, data[0]);
        var r = new BinaryReader(new MemoryStream(data, 1, data.Length - 1));
        Assert.Equal((42ul, (byte)7, -3, "info"), (r.ReadUInt64(), r.ReadByte(), r.ReadInt32(), r.ReadString()));
        Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
        Assert.Equal(new[] { (byte)MsgType.Heartbeat }, Packet.Build(MsgType.Heartbeat));

        var bw = Packet.Begin(MsgType.ObjectiveState);
        // countPos points at a placeholder count byte 0, written before the float.
        bw.Write((short)3); long countPos = bw.BaseStream.Position; bw.Write((byte)0); bw.Write(1.5f);
        // Seeks back to overwrite the placeholder with 9, then returns to the end so End keeps the
        // float.
        long end = bw.BaseStream.Position; bw.BaseStream.Position = countPos; bw.Write((byte)9); bw.BaseStream.Position = end;
        data = Packet.End(bw);
        // Expected bytes: type, short 3 as 3,0 little-endian, count 9, then the four float bytes.
        Assert.Equal(new byte[] { (byte)MsgType.ObjectiveState, 3, 0, 9 }.Concat(BitConverter.GetBytes(1.5f)), data);
    }

    [Fact]
    public void MsgType_ValuesFallInTheRangesTheReceiversFilter()
    {
        var all = Enum.GetValues<MsgType>();
        // No two members may share a byte value.
        Assert.Equal(all.Length, all.Select(t => (byte)t).Distinct().Count());
        var conn = new[] { MsgType.Hello, MsgType.Welcome, MsgType.Heartbeat, MsgType.Disconnect, MsgType.PeerJoined, MsgType.PeerLeft };
        foreach (var t in all) Assert.Equal(conn.Contains(t), (byte)t < 10); // NetManager hands only >= 10 to OnMessage
        // Enemy messages must fill exactly 30..44, 15 values, and Objective messages 90..92.
        Assert.Equal(Enumerable.Range(30, 15), all.Where(t => t.ToString().StartsWith("Enemy")).Select(t => (int)t).Order());
        Assert.Equal(Enumerable.Range(90, 3), all.Where(t => t.ToString().StartsWith("Objective")).Select(t => (int)t).Order());
        var world = new[] { MsgType.ZoneSpawn, MsgType.ZoneActivated, MsgType.ZoneDone, MsgType.PodUse, MsgType.PodLeave,
                            MsgType.PickupClaim, MsgType.PickupTaken, MsgType.SackTriggerReq, MsgType.SackTrigger };
        Assert.Equal(Enumerable.Range(130, 9), world.Select(t => (int)t).Order());
        // No other message lands in a range a receiver claims.
        foreach (var t in all.Except(world).Where(t => !t.ToString().StartsWith("Enemy") && !t.ToString().StartsWith("Objective")))
            Assert.False((byte)t is >= 30 and <= 44 or >= 90 and <= 92 or >= 130 and <= 138, t.ToString());
    }
}
