/*
 * Builds the score overlay: clock, score, two team names and a ping readout, all as GUIText
 * objects created in the constructor. Each text gets a second, dark copy offset by two pixels that
 * serves as its outline. The public setters write the same string to both so the pair stays in
 * sync. Everything except ping is placed relative to the top centre of the screen.
 */
using UnityEngine;

public class GameDisplay {
	private GUIText clock;
	private GUIText score; // Current score
	private GUIText tn1; // Team 1 name
	private GUIText tn2; // Team 2 name
	private GUIText ping; // Ping
	
	// Outlines
	private GUIText clocko;
	private GUIText scoreo;
	private GUIText tn1o;
	private GUIText tn2o;
	private GUIText pingo;
	
	// Fonts
	private Font font_clock;
	private Font font_score;
	private Font font_teams;
	
	/// <summary>
	/// The parameter order is score, clock, teams, as Game passes them.
	/// </summary>
	public GameDisplay(Font f1, Font f2, Font f3) {
		font_score = f1;
		font_clock = f2;
		font_teams = f3;
		init();
	}
	
	/// <summary>
	/// Each setter updates the text and its outline together; writing only one would leave the two
	/// texts showing different values.
	/// </summary>
	public void setClock(string s) {
		clock.text = s;
		clocko.text = s;
	}
	public void setScore(string s) {
		score.text = s;
		scoreo.text = s;
	}
	public void setTeam1(string s) {
		tn1.text = s;
		tn1o.text = s;
	}
	public void setTeam2(string s) {
		tn2.text = s;
		tn2o.text = s;
	}
	public void setPing(string s) {
		ping.text = s;
		pingo.text = s;
	}
	
	/// <summary>
	/// Copies the text's current offset, font, anchor and alignment once, so init sets these before
	/// calling it; changes made later are not mirrored. The outline is black at 70 percent alpha,
	/// while the original is tinted orange.
	/// </summary>
	private GUIText makeOutline(GUIText text) {
		GameObject obj = new GameObject(text.gameObject.name + " outline");
		obj.transform.position = text.gameObject.transform.position;
		GUIText outline = obj.AddComponent<GUIText>();
		outline.text = text.text;
		outline.pixelOffset = new Vector2(text.pixelOffset.x + 2, text.pixelOffset.y + 2);
		outline.font = text.font;
		outline.anchor = text.anchor;
		outline.alignment = text.alignment;
		outline.material.color = new Color(0, 0, 0, 0.7f);
		text.material.color = new Color(1f, 0.7f, 0.2f, 0.7f);
		return outline;
	}
	
	private void init() {
		// Viewport coordinates: half the width, at the top edge.
		Vector3 pos = new Vector3(0.5f, 1, 0);
		
		GameObject obj;
		
		// Clock
		obj = new GameObject("clock");
		obj.transform.position = pos;
		clock = obj.AddComponent<GUIText>();
		clock.text = "--:--";
		clock.anchor = TextAnchor.UpperCenter;
		clock.alignment = TextAlignment.Center;
		// The clock sits 16.37 pixels below the score, which keeps a zero offset.
		clock.pixelOffset = new Vector2(0, -16.37f);
		clock.font = font_clock;
		clocko = makeOutline(clock);
		
		// Score
		obj = new GameObject("score");
		obj.transform.position = pos;
		score = obj.AddComponent<GUIText>();
		score.text = "0-0";
		score.anchor = TextAnchor.UpperCenter;
		score.alignment = TextAlignment.Center;
		score.font = font_score;
		scoreo = makeOutline(score);
		
		// Team names
		obj = new GameObject("teamname1");
		obj.transform.position = pos;
		tn1 = obj.AddComponent<GUIText>();
		tn1.anchor = TextAnchor.UpperRight;
		tn1.alignment = TextAlignment.Right;
		tn1.font = font_teams;
		// Team 1 ends 20 pixels left of centre and team 2 starts 20 pixels right, flanking the
		// score.
		tn1.pixelOffset = new Vector2(-20f, 0);
		tn1o = makeOutline(tn1);

		obj = new GameObject("teamname2");
		obj.transform.position = pos;
		tn2 = obj.AddComponent<GUIText>();
		tn2.anchor = TextAnchor.UpperLeft;
		tn2.alignment = TextAlignment.Left;
		tn2.font = font_teams;
		tn2.pixelOffset = new Vector2(20f, 0);
		tn2o = makeOutline(tn2);
		
		// Ping display
		obj = new GameObject("ping");
		// Top right corner of the screen, apart from the other texts.
		obj.transform.position = new Vector3(1f, 1f, 0);
		ping = obj.AddComponent<GUIText>();
		ping.anchor = TextAnchor.UpperRight;
		ping.alignment = TextAlignment.Left;
		ping.text = "ping";
		pingo = makeOutline(ping);
	}
}
