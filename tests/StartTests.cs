/*
 * Checks what a new Client sets up before any game: default clock, score and ping texts, the puck,
 * logo and printer, the server list fetched from the lobby, the fonts and the settings toggles.
 * The fake lobby answers with the JSON set in Client.lobby.list before each client is built, and
 * the list arrives asynchronously.
 */
using UnityEngine;
using Xunit;

public class StartTests {
	[Fact]
	public void StartBuildsTheDisplayAndFillsTheServerListFromTheLobby() {
		// Each entry's name_en becomes an option in the server list, in the order given.
		Client.lobby.list = "[{\"name_en\":\"north\",\"host\":\"127.0.0.1\",\"port\":7001},{\"name_en\":\"practice\",\"host\":\"127.0.0.1\",\"port\":7002}]";
		Client c = new Client();
		Assert.Equal("--:--", c.text("clock"));
		Assert.Equal("0-0", c.text("score"));
		Assert.Equal("ping", c.text("ping"));
		Assert.False(c.control("create room").Enabled);
		Assert.NotNull(c.gg.printer);
		Assert.NotNull(GameObject.Find("thepuck"));
		Assert.NotNull(GameObject.Find("logo").GetComponent<Renderer>());
		c.until(() => c.control("north") != null, "the server list");
		Assert.Equal(new[] { "north", "practice" }, c.control("north").Options);
		Assert.Equal("settings", c.control("north").Window);
		Assert.Equal("http://lobby.example/API/server/list", Client.lobby.lastPath);
	}

	[Fact]
	public void ConnectBeforeTheServerListHasArrivedDoesNothing() {
		Client.lobby.list = "[{\"name_en\":\"north\",\"host\":\"127.0.0.1\",\"port\":7001}]";
		Client c;
		// The click is made while the lock on Client.lobby is held, the case the test name calls
		// the list not having arrived yet; the client must neither throw nor pick a server.
		lock (Client.lobby) {
			c = new Client();
			c.type("click connect");
		}
		Assert.DoesNotContain("Exception", c.output.ToString());
		Assert.Null(c.gg.net.server);
	}

	[Fact]
	public void TheClockAndTheScoreAreDrawnInTheirOwnFonts() {
		Client c = new Client();
		Assert.Same(c.game.font_clock, GameObject.Find("clock").GetComponent<GUIText>().font);
		Assert.Same(c.game.font_score, GameObject.Find("score").GetComponent<GUIText>().font);
	}

	[Fact]
	public void EachSettingsToggleTakesEffect() {
		Client c = new Client();
		// The size is set to 30 first, so the 21 checked below is a value the toggles produced and
		// not the starting one.
		Camera.main.orthographicSize = 30;
		foreach (string t in new[] { "UDP", "sync", "wrist", "highlight", "large", "classic graphics", "classic stick", "camera follow", "fullscreen" })
			c.type("click " + t);
		// want_udp is private, so it is read through reflection.
		Assert.False((bool) typeof(GameParser).GetField("want_udp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(c.gg.net));
		Assert.Equal(0, QualitySettings.vSyncCount);
		Assert.False(c.gg.net.getWristEnabled());
		Assert.False(c.gg.puckhl.activeSelf);
		Assert.Equal(1.25f, c.gg.pucksystem.transform.localScale.x);
		Assert.True(c.gg.jersey.classic);
		Assert.True(c.gg.jersey.classicStick);
		Assert.False(c.gg.net.cameraFollow);
		Assert.Equal(21, Camera.main.orthographicSize);
		Assert.True(Screen.fullScreen);
		// Closing settings disables the window, and its controls are no longer found.
		c.type("click x");
		Assert.False(c.gg.settings.enabled);
		Assert.Null(c.control("UDP"));
	}
}
