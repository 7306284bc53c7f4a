/*
 * Drives a client through a fake server and checks what the game screen, sounds, mouse input and
 * messages do in response. Each test starts a FakeServer, gets a Client already in a game or
 * lobby, pushes packets with deliver or send, and reads back objects, controls and output. Lines
 * the client sends are read with expect and drain. The helpers build sprite and text packets in
 * the wire layout, switch the camera to a fixed view, read Unity's private destroyed flag and pull
 * the power out of a shot line.
 */
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;
using static FakeServer;

public class GameTests {
	/// <summary>One sprite's x and y, given in rink units.</summary>
	static byte[] sprite(short id, float x, float z) {
		// The leading byte 1 is the sprite count, as the two-sprite packet in
		// EachSpriteInfoBitAddsItsFieldInOrder shows. Rink x maps to x*12+400 and z to -z*12+215,
		// truncated by the short cast: x 10 and z 0.3 give 520 and 211.
		return Wire.pack('s', (byte) 1, id, (byte) 0xC0, (short) (x * 12 + 400), (short) (-z * 12 + 215));
	}

	static byte[] print(string text, int color) {
		// The text length travels in one byte, so texts must stay within 255 characters; the same
		// layout is built by hand in the raw-packet test in NetTests.
		return Wire.pack('z', (byte) text.Length, (byte) color, 0, (short) 0, 0, text);
	}

	/// <summary>The camera back at the centre and no longer following: 1 screen pixel is 0.07 rink units.</summary>
	static void fixedCamera(Client c) {
		// Each click flips camera follow, so this assumes following starts switched on; calling it
		// twice turns following back on.
		c.type("click settings");
		c.type("click camera follow");
	}

	static bool destroyed(Object o) {
		// If the field is missing, GetField returns null and GetValue throws rather than returning
		// false.
		return (bool) typeof(Object).GetField("destroyed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
	}

	static int shotPower(FakeServer s) {
		// For a reply such as s724,215,300,2 the third field, 300, is the power.
		return int.Parse(s.expect("s").Split(',')[2]);
	}

	[Fact]
	public void TheDisplayFollowsTheGame() {
		using FakeServer s = new FakeServer();
		Client c = s.game(name(4, 2, 0, "bot"));
		// The last value is in seconds, so 125 shows as 02:05.
		s.deliver(state(1, 2, 1, 125));
		Assert.Equal("2 - 1", c.text("score"));
		Assert.Equal("02:05", c.text("clock"));
		// The sprite packs as 460 and 191, which the client turns back into x 5 and z 2.
		s.deliver(sprite(4, 5, 2), 'p', (short) 412, (short) 227, (short) 512, (short) 0, (short) 0);
		GameObject bot = (GameObject) c.gg.net.getSprites()[4];
		Assert.Equal(new Vector3(5, 0, 2), bot.transform.position);
		Assert.Equal(new Vector3(-1, 2, 1), c.gg.pucksystem.transform.position);
		// Per the assertions below, 'b' 1 sets blocking, 'd' 1 sets loading and 'A' 3 sets
		// position, all on sprite 4.
		s.deliver('b', (short) 4, (byte) 1, 'd', (short) 4, (byte) 1, 'A', (short) 4, (byte) 3);
		KiekkoHahmo figure = bot.GetComponent<KiekkoHahmo>();
		Assert.True(figure.blocking && figure.loading);
		Assert.Equal(3, figure.position);
		s.deliver('E', (short) 4);
		Assert.False(c.gg.net.getSprites().ContainsKey(4));
		Assert.Null(GameObject.Find("Player (bot)"));
		// 'X' ends the game: back to the main menu, every sprite removed and the clock reset.
		s.deliver('X');
		Assert.True(c.window("main menu"));
		Assert.Empty(c.gg.net.getSprites());
		Assert.Equal("--:--", c.text("clock"));
	}

	[Fact]
	public void TheLogoIsFetchedAsPngCircledAndScaledToItsSize() {
		using FakeServer s = new FakeServer();
		Client c = s.game();
		GameObject logo = c.gg.logo;
		// The leading 18 is the length of the name that follows.
		s.deliver('l', (byte) 18, "crest.gif?size=big");
		// The download is asynchronous, so the test polls until the scale reaches its final z
		// before checking anything else.
		c.until(() => logo.transform.localScale.z == 8, "the logo");
		Assert.Contains("downloading logo http://teamlogos.example/logo/crest.png\n", c.output.ToString());
		Assert.Equal(10, logo.transform.localScale.x);
		Texture2D tex = (Texture2D) logo.GetComponent<Renderer>().material.mainTexture;
		// A transparent corner and an opaque middle show the image was cut to a circle.
		Assert.Equal(0, tex.GetPixel(0, 0).a);
		Assert.Equal(1, tex.GetPixel(60, 48).a);
		// A name starting with '?' hides the logo again.
		s.deliver('l', (byte) 6, "?crest");
		Assert.False(logo.activeSelf);
	}

	[Fact]
	public void ShotAndRinkSoundsWaitForThePuckAndTakeItsSpeed() {
		using FakeServer s = new FakeServer();
		Client c = s.game();
		// The sound is delivered in the same batch as the puck packet, so its expected volume
		// depends on the puck values given here.
		s.deliver('x', (byte) 1, 'p', (short) 400, (short) 215, (short) 0, (short) 15360, (short) 0);
		Assert.Contains("sound lamy volume 0.70", c.output.ToString());
		// send does not wait for the client, so the test polls the output with until instead of
		// asserting at once.
		s.send('x', (byte) 7);
		c.until(() => c.output.ToString().Contains("sound laita volume 0.90"), "the rink sound");
		s.send('x', (byte) 2);
		c.until(() => c.output.ToString().Contains("sound summeri volume 1.00"), "the goal horn");
	}

	[Fact]
	public void EachSpriteInfoBitAddsItsFieldInOrder() {
		using FakeServer s = new FakeServer();
		Client c = s.game(name(4, 2, 0, "bot"), name(5, 2, 0, "cat"));
		// With 0xFE each flagged field follows in order and ends in the five values checked below;
		// sprite 5 with 0x80 carries one short, 436, which maps to x 3 on the sprite() scale.
		s.deliver('s', (byte) 2, (short) 4, (byte) 0xFE, (short) 424, (short) 191, (short) 2048, (short) 512, (short) 1024, (byte) 10, (byte) 64,
			(short) 5, (byte) 0x80, (short) 436);
		KiekkoPhysics bot = ((GameObject) c.gg.net.getSprites()[4]).GetComponent<KiekkoPhysics>();
		Assert.Equal(new[] { 2f, 2f, 1f, 2f, 90f }, new[] { bot.dir, bot.speed, bot.sdir, bot.slen, bot.facing });
		Assert.Equal(3, ((GameObject) c.gg.net.getSprites()[5]).transform.position.x);
	}

	[Fact]
	public void TheMouseMovesShootsBlocksAndCancels() {
		using FakeServer s = new FakeServer();
		Client c = s.game(name(4, 2, 0, "bot"));
		s.drain();
		Stopwatch sw = Stopwatch.StartNew();
		// The mouse x cycles through 300 to 499 so it changes on every frame for one second of
		// real time.
		for (int i = 0; sw.Elapsed.TotalSeconds < 1; i++) {
			Host.Apply("mouse " + (300 + i % 200) + " 300");
			Host.Frame();
			Thread.Sleep(5);
		}
		string[] moves = s.drain().Where(l => l.StartsWith("m")).ToArray();
		// The loop runs far more frames than this range allows, so move lines are rate-limited
		// rather than sent once per frame.
		Assert.InRange(moves.Length, 5, 11);
		Assert.Matches(@"^m-?\d+,-?\d+$", moves[0]);
		c.type("press 0");
		Assert.Equal("d1", s.expect("d"));
		c.frames(0.2);
		Assert.True(Host.Controls.Last(k => k.Kind == "texture").Rect.width > 0);
		c.type("release 0");
		Assert.Matches(@"^s-?\d+,-?\d+,\d+,0$", s.expect("s"));
		c.type("press 1");
		Assert.Equal("b1", s.expect("b"));
		c.type("release 1");
		Assert.Equal("b0", s.expect("b"));
		// Pressing button 1 while a shot is loading cancels it, which the client reports as d0.
		c.type("press 0");
		c.type("press 1");
		Assert.Equal("d0", s.expect("d0"));
	}

	[Fact]
	public void ThePowerMeterRisesFasterInItsTopHalfAndTurnsAtTheTop() {
		using FakeServer s = new FakeServer();
		Client c = s.game();
		c.type("press 0");
		// Just under 0.6 seconds lands near the top of the meter; a full second has passed the top
		// and come back down to a lower power.
		c.frames(0.59);
		c.type("release 0");
		Assert.InRange(shotPower(s), 580, 710);
		c.type("press 0");
		c.frames(1.0);
		c.type("release 0");
		Assert.InRange(shotPower(s), 170, 320);
	}

	[Fact]
	public void ThePuckOwnerPassesToTheNearestFreeTeammateOrShootsAtTheGoal() {
		using FakeServer s = new FakeServer();
		Client c = s.game(name(4, 2, 0, "rival"), name(5, 1, 0, "ann"), name(6, 1, 0, "bob"), name(7, 1, 0, ""), name(8, 1, 4, "cy"));
		fixedCamera(c);
		// Sprite 3 is the player's own; 'o' 1 gives the puck to the player.
		s.deliver(sprite(3, 0, 0), sprite(4, 10, 0.3f), sprite(5, 10, 3), sprite(6, -10, -5), sprite(7, 10, 0), sprite(8, 10, 0.2f), 'o', (byte) 1);
		// With the fixed camera, (543-400)*0.07 is about 10 rink units, next to the cluster at x
		// 10.
		c.type("mouse 543 300");
		c.type("press 1");
		c.type("release 1");
		// Nearer to that point than ann are the rival on the other team, player 7 with an empty
		// name and cy with third value 4, so ann getting the pass shows all three are passed over.
		Assert.Equal("Pann", s.expect("P"));
		s.deliver(sprite(3, 20, 0));
		c.type("mouse 786 300");
		c.type("press 1");
		c.type("release 1");
		// (786-400)*0.07 is about 27, and 27*12+400 is about 724, which the pattern accepts as 72x
		// with z 0 packed as 215.
		Assert.Matches(@"^s72\d,215,300,2$", s.expect("s"));
	}

	[Fact]
	public void ADoubleClickInTheSubstituteBoxAsksToSubstituteAndASubstituteSendsNoMoves() {
		using FakeServer s = new FakeServer();
		Client c = s.game();
		fixedCamera(c);
		Host.Advance(1);
		c.type("mouse 400 540");
		c.type("double");
		Assert.Equal("u", s.expect("u"));
		// The player's own entry now has third value 4, the same value the substitute tests use.
		s.deliver('Z', (byte) 1, name(3, 1, 4, "me"));
		s.drain();
		c.type("mouse 300 300");
		c.frames(0.2);
		Assert.DoesNotContain(s.drain(), l => l.StartsWith("m"));
	}

	[Fact]
	public void ASubstituteBeyondAFullBenchStillJoinsTheGame() {
		using FakeServer s = new FakeServer();
		Client c = s.game();
		for (short id = 10; id <= 30; id++)
			s.send(name(id, 2, 4, "sub" + id));
		c.until(() => c.gg.net.getSprites().ContainsKey(30), "the 21st substitute");
	}

	[Fact]
	public void TheWheelZoomsWithinLimitsWhenTheCameraDoesNotFollow() {
		Client c = new Client();
		c.type("click camera follow");
		// One notch down gives 18; ten notches either way stop at the limits 33 and 7.
		c.type("wheel 1");
		Assert.Equal(18, Camera.main.orthographicSize);
		c.type("wheel -10");
		Assert.Equal(33, Camera.main.orthographicSize);
		c.type("wheel 10");
		Assert.Equal(7, Camera.main.orthographicSize);
	}

	[Fact]
	public void MessagesAreColouredFadeAndScrollBack() {
		using FakeServer s = new FakeServer();
		Client c = s.lobby();
		foreach (int color in new[] { 0, 1, 2, 3, 7 })
			s.send(print("colour " + color, color));
		c.frames(0.1);
		Color32[] expected = { new Color32(230, 230, 230, 255), new Color32(30, 230, 130, 255), new Color32(0, 230, 0, 255), new Color32(255, 150, 30, 255), new Color32(230, 230, 230, 255) };
		// Colour 7 falls back to the same grey as colour 0.
		Assert.Equal(expected, new[] { 0, 1, 2, 3, 7 }.Select(k => (Color32) c.control("colour " + k).Style.normal.textColor));
		Host.Advance(25);
		Host.Frame();
		// After 25 seconds the line's text is at half alpha, 127.
		Assert.Equal(127, ((Color32) c.control("colour 0").Style.normal.textColor).a);
		Texture2D faded = c.control("colour 0").Style.normal.background;
		Host.Advance(1);
		Host.Frame();
		// One second later the old background texture is destroyed and replaced by a new one that
		// is still alive.
		Assert.True(destroyed(faded));
		Assert.False(destroyed(c.control("colour 0").Style.normal.background));
		for (int i = 0; i < 60; i++)
			s.send(print("line " + i, 0));
		c.frames(0.1);
		Assert.True(c.shows("line 59") && !c.shows("line 54"));
		Assert.False(destroyed(c.control("line 59").Style.normal.background));
		c.type("mouse 790 106");
		c.type("press 0");
		c.frames(0.05);
		Assert.True(c.shows("line 10") && c.shows("line 14") && !c.shows("line 59"));
	}

	[Fact]
	public void TheCameraFollowsThePlayersAndThePuck() {
		using FakeServer s = new FakeServer();
		Client c = s.game(name(4, 2, 0, "bot"));
		// Puck x 700 maps to 25, matching both players, so everything to follow sits to one side.
		s.deliver(sprite(3, 25, 0), sprite(4, 25, 0), 'p', (short) 700, (short) 215, (short) 0, (short) 0, (short) 0);
		float x0 = Camera.main.transform.position.x, size0 = Camera.main.orthographicSize;
		c.frames(0.5);
		// Half a second must move the camera at least 2 units toward x 25 without going past 11.2,
		// and zoom it in by at least 0.5 without going below size 15.
		Assert.InRange(Camera.main.transform.position.x, x0 + 2, 11.2f);
		Assert.InRange(Camera.main.orthographicSize, 15, size0 - 0.5f);
	}
}
