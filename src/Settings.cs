/*
 * Runs the settings window, which holds client options, server selection and connect, and room
 * creation. Start launches loadServers, which fills servers and serverNames from a JSON list
 * fetched over the web and falls back to one built-in entry when the reply is empty. Each toggle
 * compares against its old value and pushes a change to the network object, quality settings, puck
 * or jersey only when the value differs. The close button disables the component, which stops
 * OnGUI and hides the window.
 */
using System;
using System.Collections;
using UnityEngine;

public class Settings : MonoBehaviour {
	private const int WIN_SETTINGS = 5;
	private const string green_team = "-1645056/-16726016/-16777216/0";
	private const string blue_team = "-1/-16776961/-16777216/0";

	private Game.GameGUI gg;

	private Rect settwin;

	private bool want_udp = true;
	private bool wrist;
	private bool vsync = true;

	private int server;
	public bool puckhl=true;
	public int pucksz;
	private static string[] pucksizes = { "normal", "large" };
	private bool classic;
	
	private Server[] servers;
	private string[] serverNames;
	private int servi;

	/// <summary>
	/// In a web player the socket policy is prefetched first. Each list entry becomes a Server
	/// built from name_en, host and port, and is flagged as practice when the name contains "prac".
	/// </summary>
	private IEnumerator loadServers() {
		string list_json=null;

		String url = "http://lobby.example/API/server/list";
		if(Application.isWebPlayer) {
			print("prefetching socket policy for server list");
			bool pf = Security.PrefetchSocketPolicy("lobby.example", 843, 3000);
			yield return pf;
			print("prefetch=" + pf);
		}
		
		WWW www = new WWW(url);
		yield return www;
		list_json = www.text;
		
		Debug.Log("list_json=" + list_json);
		
		if(list_json == null || list_json == String.Empty) {
			// The fallback is written with single quotes and becomes valid JSON once they are
			// swapped for double quotes.
			list_json = "[{'name_en':'default','host':'203.0.113.51','port':9010}]";
			list_json = list_json.Replace('\'', '"');
		}
		JSONObject json = new JSONObject(list_json, false);
		
		int len = json.list.Count;
		servers = new Server[len];
		serverNames = new string[len];

		for(int i=0; i<len; i++) {
			JSONObject s = json.list[i];
			String name = s["name_en"].str;
			bool prac = name.Contains("prac");
			servers[i] = new Server(name, s["host"].str, (int)s["port"].n, prac);
			serverNames[i] = name;
		}
	}

	private void Start() {
		gg = Game.getGUI();
		wrist = gg.net.getWristEnabled();
		// Matches the initial true value of the vsync toggle.
		QualitySettings.vSyncCount=1;
		StartCoroutine("loadServers");
	}
	
	private void Update() {
	}


	public void setPosition(float x, float y, float w, float h) {
		settwin = new Rect(x, y, w, h);
	}

	void OnGUI() {
		settwin = GUILayout.Window(WIN_SETTINGS, settwin, makeWindow, "settings");
	}

	/// <summary>
	/// Valid only after loadServers has filled servers.
	/// </summary>
	public Server getDefaultServer() {
		return servers[0];
	}

	private void makeWindow(int id) {
		if(GUI.Button(new Rect(3,3,18,18), "x")) {
			enabled=false;
			return;
		}
		GUI.DragWindow(new Rect(0,0, 10000, 20));

		bool tmp = want_udp;
		want_udp = GUILayout.Toggle(want_udp, "UDP");
		if(tmp != want_udp) {
			gg.net.setWantUDP(want_udp);
		}
		tmp = vsync;
		vsync = GUILayout.Toggle(vsync, "sync");
		if(vsync!=tmp) {
			QualitySettings.vSyncCount=vsync?1:0;
		}
		tmp = wrist;
		wrist = GUILayout.Toggle(wrist, "wrist");
		if(wrist != tmp) {
			gg.net.setWristEnabled(wrist);
		}
		GUILayout.BeginHorizontal();
		GUILayout.Label("puck");
		tmp = puckhl;
		puckhl = GUILayout.Toggle(puckhl, "highlight");
		if(puckhl != tmp) {
			gg.puckhl.SetActive(puckhl);
		}
		int pst = pucksz;
		pucksz = GUILayout.SelectionGrid(pucksz, pucksizes, pucksizes.Length);
		if(pucksz != pst) {
			// Normal size is scale 1 and large is 1.25.
			float s = (pucksz == 0) ? 1f : (1f + 1f/4);
			gg.pucksystem.transform.localScale = new Vector3(s,s,s);
		}
		GUILayout.EndHorizontal();
		
		// The server choice is locked while connected.
		GUI.enabled = !gg.net.connected;
		GUILayout.Label("Server selection");
		if(servers != null)
			servi = GUILayout.SelectionGrid(servi, serverNames, 2);

		GUILayout.BeginHorizontal();
		GUI.enabled = true;
		if(GUILayout.Button(gg.net.connected ? "disconnect" : "connect")) {
			if(gg.net.connected) {
				// Passing null to setServer disconnects.
				gg.net.setServer(null);
			} else if(servers != null) {
				// servers stays null until loadServers completes; until then connect does nothing.
				gg.net.setServer(servers[servi]);
			}
		}
		// Rooms can be created only while connected to a non-practice server. The room number is
		// random from 10000 to 99998, because Range excludes its upper bound for integers.
		GUI.enabled = gg.net.connected && !gg.net.server.practice;
		if(GUILayout.Button("create room")) {
			int flags = 2048;
			int rnd = UnityEngine.Random.Range(10000, 99999);
			gg.net.send("Cunity," + rnd + ",3,99,0," + flags + "," + green_team + "," + blue_team);
		}
		GUI.enabled = true;
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();

		tmp=classic;
		classic = GUILayout.Toggle(classic, "classic graphics");
		if(tmp!=classic) {
			gg.jersey.setClassic(classic);
		}
		gg.jersey.classicStick = GUILayout.Toggle(gg.jersey.classicStick, "classic stick");
		tmp = gg.net.cameraFollow;
		gg.net.cameraFollow = GUILayout.Toggle(tmp, "camera follow");
		// Turning camera follow on or off resets the camera.
		if(gg.net.cameraFollow != tmp)
			gg.net.resetCamera();

		GUILayout.BeginHorizontal();
		if(GUILayout.Button("fullscreen")) gg.net.toggleFullScreen();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	}
}
