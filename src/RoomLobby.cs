/*
 * Runs the room lobby window: two team lists side by side, a ready toggle and a change-team
 * button. While needRebuild is set, each window frame rebuilds both lists from the network's
 * sprites and takes the window title and team headers from getTitles. setVisible shows or hides
 * the whole GameObject and clears the lists when hiding.
 */
using System;
using System.Collections;
using UnityEngine;

public class RoomLobby : MonoBehaviour {
	private const int WIN_LOBBY=2;
	
	private Game.GameGUI gg;
	public ListView[] players;

	private bool visible;
	private float scrw;
	private float scrh;
	private Rect lobbywin;
	private bool prevready;
	private String title="";
	public bool needRebuild;

	public RoomLobby() {
	}

	private void Start() {
		gg = Game.getGUI();

		players = new ListView[2];
		// A name column plus a narrow column for the ready mark from KiekkoPhysics.getColumns.
		float[] widths = new float[] { 100, 15 };
		
		for(int i=0; i<2; i++) {
			ListView lv = (players[i] = gameObject.AddComponent<ListView>());
			lv.labels = new string[2];
			lv.labels[0] = String.Format("team {0}", (i+1));
			lv.labels[1] = "";
			lv.rowheight = 25;
			lv.styles = gg.lvstyles;
			lv.widths = widths;
		}
	}

	private void doLayout() {
		float w = 600, h = 300;
		scrw = Screen.width;
		scrh = Screen.height;
		lobbywin = new Rect(scrw/2 - w/2, scrh/2 - h/2, w, h);
	}

	void OnGUI() {
		if(Screen.width != scrw || Screen.height != scrh) {
			doLayout();
		}
		lobbywin = GUILayout.Window(WIN_LOBBY, lobbywin, makeWindow, title);
	}
	
	private void makeWindow(int id) {
		if(needRebuild)
			buildLists(gg.net.getSprites());
		
		GUILayout.BeginVertical();

		GUILayout.BeginHorizontal();
		GUILayoutOption[] opt = new GUILayoutOption[] {
			GUILayout.MinHeight(300), 
			GUILayout.MinWidth(300)
		};
		players[0].makeGUI(opt);
		players[1].makeGUI(opt);
		GUILayout.EndHorizontal();


		GUILayout.BeginHorizontal();
		// Sends "r1" or "r0" only when the toggle changes, not on every frame.
		bool br = GUILayout.Toggle(prevready, "ready");
		if(br != prevready) {
			gg.net.send("r" + (br ? "1" : "0"));
			prevready = br;
		}
		
		if(GUILayout.Button("change team")) {
			gg.net.send("c");
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	
		GUILayout.EndVertical();
	}
	
	private void buildLists(Hashtable spr) {
		if(players == null || players.Length != 2)
			return;
		
		players[0].clear();
		players[1].clear();
		
		// titles[0] is the window title, and titles[1] and titles[2] are the team headers.
		String[] titles = gg.net.getTitles();
		title = titles[0];
		String[] team1 = new String[] { titles[1], "" };
		String[] team2 = new String[] { titles[2], "" };

		players[0].labels = team1;
		players[1].labels = team2;
		
		foreach(DictionaryEntry de in spr) {
			GameObject go = (GameObject) de.Value;
			KiekkoPhysics kp = go.GetComponent<KiekkoPhysics>();
			if(kp == null) continue;
			// Only teams 1 and 2 are listed; other team numbers and sprites without KiekkoPhysics
			// are skipped.
			if(kp.team == 1) {
				players[0].setRow(kp);
			} else if(kp.team == 2) {
				players[1].setRow(kp);
			}
		}

	}

	public void setVisible(bool b) {
		visible = b;
		gameObject.SetActive(b);
		if(!b && players != null && players.Length == 2) {
			players[0].clear();
			players[1].clear();
		}
		// The ready toggle starts unchecked again after any show or hide.
		prevready = false;
	}
	
	public bool isVisible() {
		return visible;
	}
}
