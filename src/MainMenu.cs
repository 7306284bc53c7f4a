/*
 * Runs the draggable main menu window for picking a room to join or spectate. Rooms arrive through
 * setList, setRow and removeRow and are sorted into five tab pages by the letters in their info
 * string, with each page kept in pagerows. Only the current page's rooms are copied into the
 * ListView, which is reloaded when the tab changes. Join and Spectate send the selected room id to
 * the server behind a one-letter prefix.
 */
using System;
using System.Collections;
using UnityEngine;

public class MainMenu : MonoBehaviour {
	private const int ROOMPAGES = 5;
	private const int WIN_MAINMENU = 1;
	
	private static String[] labels = new string[] {
		"Title", "Info", "Score", "Period", "Players"
	};
	
	private static float[] widths = new float[] {
		200, 50, 50, 50, 50, 20
	};

	/// <summary>
	/// Holds only the selected page's rooms; pagerows holds all of them.
	/// </summary>
	private ListView roomlist;
	private Game.GameGUI gg;
	private GUIStyle[] tabstyles;
	public GUIStyle winstyle;
	
	private Rect mainwin;
	private float scrw, scrh;
	
	private Hashtable[] pagerows;

	private float left = 30, top = 50, height = 350, width = 680;
	public float textheight = 20;
	/// <summary>
	/// Stays -1 until the first window frame, which then selects the training tab.
	/// </summary>
	private int page = -1;

	public MainMenu() {
	}
	
	void Start() {
		gg = Game.getGUI();
		
		roomlist = gameObject.AddComponent<ListView>();
		roomlist.labels = labels;
		roomlist.widths = widths;
		roomlist.rowheight = 20;
		roomlist.styles = gg.lvstyles;
		pagerows = new Hashtable[ROOMPAGES];
		for(int i=0; i<ROOMPAGES; i++) {
			pagerows[i] = new Hashtable();
		}
		tabstyles = new GUIStyle[ROOMPAGES];
	}
	
	public void setPosition(float x, float y, float w, float h) {
		left = x;
		top = y;
		width = w;
		height = h;
	}

	void makeWindow(int id) {
		GUI.DragWindow(new Rect(0,0, 10000, 20));
		
		GUILayout.BeginHorizontal();

		GUILayout.BeginVertical();
		if(GUILayout.Button("Join"))
			gg.net.send("J" + roomlist.getSelectedId());
		if(GUILayout.Button("Spectate"))
			gg.net.send("S" + roomlist.getSelectedId());
		GUILayout.EndVertical();
		
		
		GUILayout.BeginVertical();
		GUILayout.BeginHorizontal();
		for(int i=0; i<ROOMPAGES; i++) {
			if(page == i) {
				tabstyles[i] = gg.lvstyles.page_selected;
			} else {
				tabstyles[i] = gg.lvstyles.page_unselected;
			}
		}
		int op = page;
		// A page of -1 also selects training, so the list gets filled on the first frame.
		if(GUILayout.Button("training", tabstyles[0]) || page == -1) {
			page = 0;
		}
		if(GUILayout.Button("public", tabstyles[1])) {
			page = 1;
		}
		if(GUILayout.Button("autoplay", tabstyles[2])) {
			page = 2;
		}
		if(GUILayout.Button("practice", tabstyles[3])) {
			page = 3;
		}
		if(GUILayout.Button("team", tabstyles[4])) {
			page = 4;
		}
		GUILayout.EndHorizontal();
		
		// Comparing against the page from before the buttons reloads the list once per tab change
		// rather than every frame.
		if(op != page && roomlist != null) {
			roomlist.setList(pagerows[page]);
		}
		
		if(roomlist != null)
			roomlist.makeGUI(null);
		
		GUILayout.EndVertical();

	    GUILayout.EndHorizontal();
	}
	
	private void doLayout() {
		float w = 600, h = 300;
		scrw = Screen.width;
		scrh = Screen.height;
		// Centres a 600 by 300 window. GUILayout.Window returns the dragged rectangle, so a drag
		// lasts until the screen size changes and doLayout centres the window again.
		mainwin = new Rect(scrw/2 - w/2, scrh/2 - h/2, w, h);
	}

	void OnGUI() {
		if(Screen.width != scrw || Screen.height != scrh) {
			doLayout();
		}
		mainwin = GUILayout.Window(WIN_MAINMENU, mainwin, makeWindow, "main menu");
	}
	
	private int whichpage(GameMessage.Room room) {
		// Letters are checked in this order and the first match wins: info "Pa" goes to practice
		// (3), not autoplay, and info with none of these letters goes to public (1).
		int page = 1;		// public
		string s = room.info;
		if(s.IndexOf('t') != -1) {
			page=4;		// team
		} else if(s.IndexOf('T') != -1) {
			page=4;		// private team
		} else if(s.IndexOf('P') != -1) {
			page=3;		// practice
		} else if(s.IndexOf('a') != -1) {
			page=2;		// autoplay
		} else if(s.IndexOf('A') != -1) {
			page=0;		// private autoplay (STAFF)
		}
		return page;
	}
	
	public void setList(Hashtable list) {
		clear();
		foreach(DictionaryEntry de in list) {
			GameMessage.Room r = (GameMessage.Room) de.Value;
			setRow(r);
		}
		// Before the first window frame page is still -1; that frame fills the list from pagerows.
		if(page >= 0)
			roomlist.setList(pagerows[page]);
	}
	
	public void setRow(GameMessage.Room data) {
		int pg = whichpage(data);
		// Stored by id, so a repeated room replaces the earlier entry on that page.
		pagerows[pg][data.getId()] = data;
		if(page == pg) {
			roomlist.setRow(data);
		}       
	}
	
	public void removeRow(string id) {
		// Stops at the first page that holds the id, and removes the room from the page that
		// whichpage gives for it.
		for(int i=0; i<ROOMPAGES; i++) {
			GameMessage.Room cur = (GameMessage.Room) pagerows[i][id];
			if(cur == null) continue;
			int pg = whichpage(cur);
			pagerows[pg].Remove(id);
			if(pg == page) {
				roomlist.removeRow(id);
			}
			break;
		}
	}
	
	public void clear() {
		for(int i=0; i<ROOMPAGES; i++) {
			pagerows[i].Clear();
		}
		roomlist.clear();
	}
}
