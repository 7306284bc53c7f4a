/*
 * Checks the client's network side against a fake server: connecting and disconnecting, ping
 * replies, the UDP channel, the room lists and the room lobby. Each test gets a Client at a chosen
 * stage from the server (connect, lobby, joined), then feeds packets and compares the lines the
 * client sends and the controls it shows. rowOf gathers every control on one display line so a
 * whole table row can be compared at once.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static FakeServer;

public class NetTests {
	[Fact]
	public void ConnectShowsTheMainMenuAndDisconnectBringsBackTheSettings() {
		using FakeServer s = new FakeServer();
		Client c = s.lobby();
		// The output and the control dump are the failure message, so a failed check shows what
		// was on screen.
		Assert.True(c.shows("*** connected"), c.output + Host.Show());
		Assert.True(c.window("main menu"), c.output + Host.Show());
		Assert.False(c.window("settings"));
		c.type("click settings");
		c.type("click disconnect");
		c.frames(0.05);
		Assert.True(c.shows("*** disconnected"));
		Assert.Equal("disconnected", c.text("ping"));
		Assert.True(c.shows("connect"));
		Assert.False(c.window("main menu"));
	}

	[Fact]
	public void AfterADisconnectAClickStartsNoShot() {
		using FakeServer s = new FakeServer();
		Client c = s.lobby();
		c.type("click settings");
		c.type("click disconnect");
		c.type("press 0");
		c.frames(0.2);
		Assert.Equal(0, Host.Controls.Last(k => k.Kind == "texture").Rect.width);
	}

	[Fact]
	public void APingIsAnsweredAndKeysTheNextLines() {
		using FakeServer s = new FakeServer();
		Client c = s.lobby();
		s.send('P', 0x1234567);
		// 0x1234567 is 19088743 in decimal, so the reply echoes the ping value.
		Assert.StartsWith("p19088743,", s.expect("p"));
		s.send('P', 777);
		Assert.StartsWith("p777,", s.expect("p"));
		s.deliver('r', (short) 42);
		// A delay of 42 must show as a ping between 1 and 42.
		Assert.InRange(int.Parse(c.text("ping")), 1, 42);
	}

	[Fact]
	public void UdpCarriesMovesPuckAndPlayersUntilTurnedOff() {
		using FakeServer s = new FakeServer();
		Client c = s.connect();
		// On connect the client asks for UDP with U1.
		Assert.Equal("U1", s.expect("U"));
		s.welcome(3, room(6, "open ice", ""));
		s.deliver('w', (short) 77);
		c.until(() => s.udp.Available > 0, "the cookie datagram");
		// After the 'w' packet the client sends the value 77 back in a datagram holding 77 and the
		// text w77.
		Assert.Equal(Wire.pack((short) 77, "w77"), s.udp.Receive(ref s.udpPeer));
		s.sendUDP('P', 12345);
		Assert.Equal(Wire.pack("p12345"), s.receiveUDP());
		s.join(name(3, 1, 0, "me"), name(4, 2, 0, "bot"));
		s.deliver(state(1, 0, 0, 0));
		c.type("mouse 500 400");
		byte[] m = s.receiveUDP();
		// Once in a game, mouse moves go over UDP as five-byte datagrams starting with 'm'.
		Assert.Equal(5, m.Length);
		Assert.Equal((byte) 'm', m[0]);
		// The two sprite datagrams carry different fields, x 436 then z 191; x 3 must survive the
		// second update, which only sets z 2.
		s.sendUDP('p', (short) 424, (short) 215, (short) 0, (short) 0, (short) 0, 's', (byte) 1, (short) 4, (byte) 0x80, (short) 436);
		s.sendUDP('s', (byte) 1, (short) 4, (byte) 0x40, (short) 191);
		c.frames(0.1);
		Assert.Equal(2, c.gg.pucksystem.transform.position.x, 2);
		Vector3 bot = ((GameObject) c.gg.net.getSprites()[4]).transform.position;
		Assert.Equal(3, bot.x, 2);
		Assert.Equal(2, bot.z, 2);
		c.type("click settings");
		c.type("click UDP");
		Assert.Equal("U0", s.expect("U"));
	}

	[Fact]
	public void RoomsGoToTheirTabsAndFollowUpdatesAndRemovals() {
		using FakeServer s = new FakeServer();
		Client c = s.connect();
		s.welcome(3, room(1, "team game", "t"), room(2, "private team", "T"), room(3, "drills", "P"),
			room(4, "bots", "a"), room(5, "staff", "A"), room(6, "open ice", "", 3, 1, 4, 2));
		// The first tab shows the room flagged A, while the unflagged open ice only appears under
		// public.
		Assert.True(c.shows("staff"));
		Assert.False(c.shows("open ice"));
		c.type("click public");
		Assert.Equal(new[] { "open ice", " ", "3-1", "2/3", "4/6(2)" }, rowOf(c, "open ice"));
		c.type("click autoplay");
		Assert.True(c.shows("bots"));
		c.type("click practice");
		Assert.True(c.shows("drills"));
		c.type("click team");
		Assert.True(c.shows("team game") && c.shows("private team") && !c.shows("drills"));
		// 'R' replaces room 1's entry, so its score column changes to 2-0.
		s.deliver('R', room(1, "", "t", 2, 0));
		Assert.Equal("2-0", rowOf(c, "team game")[2]);
		// 'c' removes room 2 from the list.
		s.deliver('c', (short) 2);
		Assert.False(c.shows("private team"));
	}

	static string[] rowOf(Client c, string desc) {
		// Throws if no control has this text; every control sharing its line is returned in
		// display order.
		GuiControl first = c.control(desc);
		return Host.Controls.Where(k => k.Line == first.Line).Select(k => k.Text).ToArray();
	}

	[Fact]
	public void JoinOpensTheRoomLobbyWithBothTeams() {
		using FakeServer s = new FakeServer();
		Client c = s.joined("Join", name(3, 1, 0, "me"), name(4, 2, 0, "bot"));
		Assert.True(c.shows("Hawks") && c.shows("Owls") && c.shows("me") && c.shows("bot"));
		Assert.False(c.window("main menu"));
		// Joining team 1 gives that team blue as its second jersey colour.
		Assert.Equal(new Color(0, 0, 1, 1), c.gg.jersey.team1[1]);
	}

	[Fact]
	public void SpectateOpensTheRoomLobbyWithoutThePlayerInATeam() {
		using FakeServer s = new FakeServer();
		Client c = s.joined("Spectate", name(3, 0, 0, "me"), name(4, 1, 0, "bot"), name(5, 2, 0, "bot2"));
		Assert.True(c.shows("bot") && c.shows("bot2"));
		// A player with team 0 is a spectator and is left out of both team lists.
		Assert.False(c.shows("me"));
	}

	[Fact]
	public void CreateRoomOnAPlainServerLandsInTheNewRoom() {
		using FakeServer s = new FakeServer();
		Client c = s.lobby();
		c.type("click settings");
		c.type("click create room");
		// The five-digit field may change between runs, so only its form is checked.
		Assert.Matches(@"^Cunity,\d{5},3,99,0,2048,-1645056/-16726016/-16777216/0,-1/-16776961/-16777216/0$", s.expect("C"));
		s.send('R', room(9, "unity", ""));
		s.join(name(3, 1, 0, "me"));
		c.until(() => c.window("Friday game"), "the new room");
	}

	[Fact]
	public void APracticeServerAsksForARoomByItself() {
		using FakeServer s = new FakeServer();
		// On a server named practice the client sends a bare C without being asked, sends it again
		// after a 'r' packet, and disables create room.
		Client c = s.lobby("practice");
		Assert.Equal("C", s.expect("C"));
		s.deliver('r', (short) 10);
		Assert.Equal("C", s.expect("C"));
		c.type("click settings");
		Assert.False(c.control("create room").Enabled);
	}

	[Fact]
	public void TheRoomLobbyTogglesReadyAndChangesTeam() {
		using FakeServer s = new FakeServer();
		Client c = s.joined("Join", name(3, 1, 0, "me"), name(4, 2, 1, "bot"));
		Assert.Equal(new[] { "bot", "r" }, rowOf(c, "bot"));
		c.type("click ready");
		Assert.Equal("r1", s.expect("r"));
		s.deliver(name(3, 1, 1, "me"));
		Assert.Equal(new[] { "me", "r" }, rowOf(c, "me"));
		c.type("click change team");
		Assert.Equal("c", s.expect("c"));
		s.deliver(name(3, 2, 1, "me"));
		// After the team change, the player's row appears after the Owls heading.
		Assert.True(Host.Controls.IndexOf(c.control("me")) > Host.Controls.IndexOf(c.control("Owls")));
		s.deliver(state(1, 0, 0, 0));
		// A game state packet closes the room lobby window.
		Assert.False(c.window("Friday game"));
	}

	[Fact]
	public void RawPacketsOfBothLengthFormsAreSkippedAndParsingGoesOn() {
		using FakeServer s = new FakeServer();
		Client c = s.lobby();
		byte[] big = new byte[133];
		big[0] = 7;
		// Each raw packet's first body byte is the number printed for it, 7 and 9, and the 'z'
		// text after both must still show.
		s.deliver((byte) 0xC5, (byte) 2, big, (byte) 0x83, (byte) 9, (byte) 0, (byte) 0, 'z', (byte) 5, (byte) 2, 0, (short) 0, 0, "hello");
		Assert.Contains("packet 7", c.output.ToString());
		Assert.Contains("packet 9", c.output.ToString());
		Assert.True(c.shows("hello"));
	}
}
