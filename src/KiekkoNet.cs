/*
 * A Unity client for a networked hockey game that turns server callbacks into scene changes and
 * local mouse input into short text commands sent back to the server. Player GameObjects sit in
 * the sprites table keyed by server player id, and most receive methods look them up there; myid,
 * mouse and mx/my tie input handling to the local player. Start must run first because it fetches
 * the shared GUI object (gg) that nearly every method uses. Each frame Update steers the camera,
 * handles mouse buttons and movement, advances the power meter and refreshes the clock every
 * eighth frame, while OnGUI draws the meter.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;


public class KiekkoNet : GameParser, GameReceiver
{
	// send a new mouse position at most once in this many seconds
	const float MOUSE_INTERVAL = 0.1f;

	// desired cursor size
	const int CURSORW = 12, CURSORH = 12;
	/// <summary>
	/// Squared distances, compared against squared horizontal offsets so no square root is needed:
	/// 12 units from player to goal and 2 units from cursor to goal for a wrist shot.
	/// </summary>
	const float MAX_WRIST_PLAYER_DIST2 = 12 * 12;
	const float MAX_WRIST_CURSOR_DIST2 = 4;
	const int MAX_SUBSTITUTES = 20;

	/// <summary>
	/// Screen-space box that accepts a double click to send the substitute command; it spans x
	/// 214..586 and y 0..23, extended to 73 when the local player is a substitute.
	/// </summary>
	const int subx = 214, suby = 0, subw = 372, subh = 23;

	Game.GameGUI gg;
	GameDisplay gd;
	/// <summary>
	/// Maps a server player id to that player's GameObject; only players on team 1 or 2 are added
	/// here.
	/// </summary>
	Hashtable sprites;
	bool inroom;
	float lastmouse;
	bool blocking, passing, owner, nopass;
	// mouse coords
	int mx = 0, my = 0;
	bool[] mouseb = new bool[2]; // true = mouse button down
	float[] downtime = new float[2];
	/// <summary>
	/// Indexed as [team-1][slot], with MAX_SUBSTITUTES slots per team; a null slot is free.
	/// </summary>
	KiekkoPhysics[][] substitutes;
	float zoomv;
	bool showCursor;
	float last_sub;
	int tick;

	Rect mbg, mrec;
	Texture2D tex_bg, tex_red, tex_yellow, tex_green;
	/// <summary>
	/// Shot power meter value in the range 0..300, advanced by updateMeter while the left button is
	/// held.
	/// </summary>
	float level;
	float sm_start;
	/// <summary>
	/// Meter direction: 1 while rising, -1 while falling back; sm_start is when the current sweep
	/// began.
	/// </summary>
	int sm_dir;
	float pass_started;
	// last time 'B' (blocking) was sent
	float last_block_time;
	KiekkoPhysics passTarget;
	bool substitute;
	bool admin;

	/// <summary>
	/// Elapsed game seconds reported by the last state message, paired with the local time it
	/// arrived so updateClock can extrapolate.
	/// </summary>
	int elapsed_base;
	float elapsed_base_time;
	int gstate;

	WWW logodl;

	public KiekkoNet()
	{
		sprites = new Hashtable();
		receiver = this;
		policyport = 843;
	}

	int myid = -1;
	public string myname = string.Empty;
	bool im_spectator = true;
	bool wristEnabled = true;
	public bool cameraFollow = true;

	static int proto = 0;

	public void Start()
	{
		gg = Game.getGUI();
		server = null;
		base.Start();
		clearSubstitutes();

		updateCursor();
		gg.pucksystem.GetComponent<KiekkoPhysics>().setParent(this);
		gd = gg.gd;
	}

	public void toggleFullScreen()
	{
		Screen.fullScreen = !Screen.fullScreen;
		if (!Screen.fullScreen) {
			Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, true);
		}
	}

	void clear()
	{
		foreach (DictionaryEntry e in sprites) {
			GameObject go = (GameObject)e.Value;
			if(go != null) {
				UnityEngine.Object.Destroy(go);
			}
		}
			// The puck object stays in the scene, so only its velocity is reset rather than
			// destroying it.
			KiekkoPhysics ph = gg.pucksystem.GetComponent<KiekkoPhysics>();
			ph.vx = 0;
			ph.vy = 0;

		clearSubstitutes();
		sprites = new Hashtable();
	}

	public bool getWristEnabled()
	{
		return wristEnabled;
	}

	public void setWristEnabled(bool b)
	{
		wristEnabled = b;
	}

	static KiekkoPhysics getPhysics(GameObject go)
	{
		return go.GetComponent<KiekkoPhysics>(); 
	}

	public void setWantUDP(bool b)
	{
		want_udp = b;
		setUDP(b);
	}

	KiekkoPhysics getPhysics(int plr)
	{
		GameObject go = (GameObject) sprites[plr];
		if(go == null) {
			return null;
		}
		return getPhysics(go);
	}

	/// <summary>
	/// Puts ph into the first free slot of its team, or leaves it in the slot it already holds, and
	/// tells ph its slot index. The team must be 1 or 2 to index the array. If all 20 slots are
	/// taken by others, i reaches 20 and nothing is stored.
	/// </summary>
	public void addSubstitute(KiekkoPhysics ph)
	{
		int i;
		int team = ph.team-1;
		for(i = 0; i!=MAX_SUBSTITUTES; i++) {
			if(substitutes[team][i] == null || substitutes[team][i] == ph) {
				substitutes[team][i] = ph;
				ph.setSubstitute(i);
				break;
			}
		}
		// just in case we were already in the list
		for(i++; i<MAX_SUBSTITUTES; i++) {
			if(substitutes[team][i] == ph) {
				substitutes[team][i] = null;
			}
		}
	}

	public void removeSubstitute(KiekkoPhysics ph)
	{
		int i;
		int team = ph.team-1;
		for(i = 0; i!=MAX_SUBSTITUTES; i++) {
			if(substitutes[team][i] == ph) {
				substitutes[team][i] = null;
			}
		}
	}

	void clearSubstitutes()
	{
		substitutes = new KiekkoPhysics[2][];
		substitutes[0] = new KiekkoPhysics[MAX_SUBSTITUTES];
		substitutes[1] = new KiekkoPhysics[MAX_SUBSTITUTES];
	}

	/// <summary>
	/// Spawns at a random point within 0..5 on x and z; SA_X and SA_Y updates in receiveSpriteAttr
	/// overwrite that position later.
	/// </summary>
	GameObject makePlayer(int team, string name, int flg, int id)
	{
		float x = UnityEngine.Random.value*5;
		float z = UnityEngine.Random.value*5;
		GameObject go = (GameObject)UnityEngine.Object.Instantiate(gg.player, new Vector3(x, 0, z), Quaternion.identity);
		if(go == null) {
			UnityEngine.Debug.Log("can't instantiate player");
			return null;
		}
		KiekkoPhysics p = getPhysics(go);
		p.setParent(this);
		p.jersey = jersey;
		go.name = "Player ("+name+")";
		p.id = id;
		p.setTeam(team);
		p.setName(name, flg);
		go.SetActive(true);
		return go;
	}

	void updatePlayer(GameObject plr, int team, string name, int flg)
	{
		KiekkoPhysics p = getPhysics(plr);
		p.setTeam(team);
		p.setName(name, flg);
	}

	void updateCursor()
	{
		// showCursor true means a menu or toolbar wants the normal system cursor; otherwise the
		// game cursor is set with its hotspot at (16,16).
		if(showCursor) {
			Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
		} else {
			Cursor.SetCursor(gg.cursor, new Vector2(16,16), CursorMode.Auto);
		}
	}

	public void OnGUI()
	{
		bool s = showCursor;
		showCursor = gg.toolbar.hasCursor() || gg.mainmenu.enabled || gg.roomlobby.isVisible();
		if(s != showCursor) {
			updateCursor();
		}

		// A double click inside the substitute box toggles substitution; last_sub limits this to
		// one request per second.
		if(Event.current.clickCount > 1 && inSubstituteBox(substitute, mx, my) &&
				Time.time-last_sub > 1) {
			send("u");
			last_sub = Time.time;
		}
		drawMeter();
	}

	bool inSubstituteBox(bool wide, int x, int y)
	{
		int h2 = wide ? 50 : 0;
		
		if (x<subx || y<suby ||
		    x>subx+subw || y>suby+subh+h2) {
			return false;
		}
		return true;
	}

	public static void circlify(Texture2D tex)
	{
		Color32 pixel = new Color32(0, 0, 0, 0);
		try {
			for(int x=0; x!=tex.width; x++) {
				for(int y=0; y!=tex.height; y++) {
					float dx = x-tex.width/2f + .5f;
					float dy = y-tex.height/2f + .5f;
					// Clears every pixel whose squared distance from the texture centre exceeds
					// 3721, i.e. outside a 61-pixel radius, leaving a round logo.
					if(dx*dx + dy*dy > 3721) {
						tex.SetPixel(x,y,pixel);
					}
				}
			}
			tex.Apply();
		} catch(Exception ex) {
			UnityEngine.Debug.Log("failed to circlify logo: "+ex);
		}
	}

	void rollCamera()
	{
		float s = Camera.main.orthographicSize;
		float w = Input.GetAxis("Mouse ScrollWheel");
		// Each scroll unit changes the orthographic size by 3, clamped to 7..33; larger size shows
		// more of the rink.
		if(w != 0 ) {
			s -= w*3;
			if(s < 7) {
				s = 7;
			} else if(s > 33) {
				s = 33;
			}
			Camera.main.orthographicSize = s;
		}
	}

	public void resetCamera()
	{
		Camera.main.transform.position = new Vector3(0, 30, 0);
		Camera.main.orthographicSize = 21;
		// Clearing the velocities stops followCamera from continuing an old drift after the reset.
		camv = new Vector3(0,0,0);
		zoomv = 0;
	}

	/// <summary>
	/// Aims the camera at a weighted average of skater positions and the puck and zooms to fit
	/// their spread. dir is the side of the puck, or 0 while it is within 5 units of centre; since
	/// Mathf.Sign returns 1 or -1, never 0, every player then counts at half weight and goalies are
	/// skipped.
	/// </summary>
	void followCamera()
	{
		Vector3 pos = new Vector3(0,0,0);
		float c = 0;
		float xmin = 10000.0f;
		float zmin = xmin;
		float xmax = -xmin;
		float zmax = xmax;
		bool posside = (getState() == GS_GAME_ON);
		{
			Vector3 ppos = gg.pucksystem.transform.position;
			float px = ppos.x;
			float dir = 0;
			if(Mathf.Abs(px) > 5) {
				dir = Mathf.Sign(px);
			}
			foreach (DictionaryEntry e in sprites) {
				float weight = 1;
				GameObject plr = (GameObject)e.Value;
				if(plr == gg.pucksystem || plr == gg.puck) {
					UnityEngine.Debug.Log("puck: "+e.Key);
				}
				KiekkoPhysics p = getPhysics(plr);
				if(p.isSubstitute()) {
					continue;
				}
				Vector3 ppos2 = plr.transform.position;
				// Goalies count only during play and only at the end where the puck is.
				if(p.isGoalie() && (!posside || Mathf.Sign(ppos2.x) != dir)) {
					continue;
				}
				if(Mathf.Sign(ppos2.x) != dir) {
					weight *= 0.5f;
				}
				pos += weight*ppos2;
				c += weight;
				if(ppos2.x < xmin) xmin = ppos2.x;
				if(ppos2.x > xmax) xmax = ppos2.x;
				if(ppos2.z < zmin) zmin = ppos2.z;
				if(ppos2.z > zmax) zmax = ppos2.z;
			}
		}

		// During play the puck counts as two players, keeping it near the centre of view.
		if(posside) {
			Vector3 ppos = gg.pucksystem.transform.position;
			pos += ppos*2;
			c += 2;
			if(ppos.x < xmin) xmin = ppos.x;
			if(ppos.x > xmax) xmax = ppos.x;
			if(ppos.z < zmin) zmin = ppos.z;
			if(ppos.z > zmax) zmax = ppos.z;
		}

		// Adds five units of weight at the origin, pulling the view toward centre ice; with no
		// players and no puck the target becomes the origin.
		c += 5;

		pos /= c;
		// The camera stays put while the left button is held so the aim point does not slide
		// during a shot.
		if(!mouseb[0]) {
			moveCamera(pos);
		}

		// The larger of the x and z spread, clamped to 20..35, gives a target size of 15..18.75
		// before screen scaling.
		float zoom = zmax-zmin > xmax-xmin ? zmax-zmin : xmax-xmin;
		if(zoom < 20) {
			zoom = 20;
		} else if(zoom > 35) {
			zoom = 35;
		}
		zoomCamera(10+zoom/4);

	}

	void zoomCamera(float z)
	{
		float m = Mathf.Min(Screen.width, Screen.height);
		// Scales the target for the smaller screen side: 15 on a 1080-pixel-high screen becomes
		// 15*600/1080, about 8.3.
		z *= 600/m;
		float dt = Time.smoothDeltaTime;
		float s = Camera.main.orthographicSize;
		// The zoom rate is the remaining gap capped at 2.5 units per second, so large changes ease
		// in.
		zoomv = Mathf.Sign(z-s) * Mathf.Min(2.5f, Mathf.Abs(z-s));
		Camera.main.orthographicSize = s + dt*zoomv;
	}

	Vector3 camv = new Vector3(0,0,0);
	void moveCamera(Vector3 pos)
	{
		Vector3 epos = Camera.main.transform.position;
		float dt = Time.smoothDeltaTime;

		// Per-axis velocity equals the remaining distance capped at 10 units per second; height is
		// never changed.
		camv.x = Mathf.Sign(pos.x-epos.x) * Mathf.Min(10, Mathf.Abs(pos.x-epos.x));
		camv.z = Mathf.Sign(pos.z-epos.z) * Mathf.Min(10, Mathf.Abs(pos.z-epos.z));
		camv.y = 0;
		camv *= 1-dt*.001f;

		epos += dt*camv;
		Camera.main.transform.position = epos;
	}

	public void Update()
	{
		base.Update();

		if(cameraFollow) {
			followCamera();
		} else {
			rollCamera();
		}
		// Input and the meter run only with a known player id and no menu or lobby open.
		if(myid != -1 && !gg.mainmenu.enabled && !gg.roomlobby.isVisible()) {
			updateMouse();
			updateMeter();
		}
		if((tick++&7) == 0) {
			updateClock();
		}

		// Applies the downloaded logo once finished; scale is pixels/12, so a 128-pixel texture is
		// about 10.7 units wide.
		if(logodl != null && logodl.isDone) {
			gg.logo.SetActive(true);
			if (gg.logo.GetComponent<Renderer>() != null) {
				Texture2D tex = logodl.texture;
				logodl = null;
				circlify(tex);
				gg.logo.GetComponent<Renderer>().material.mainTexture = tex;
				gg.logo.transform.localScale = new Vector3(tex.width/12f, 0, tex.height/12f);
			}
		}
	}

	void updateClock()
	{
		if(gstate != GS_GAME_ON) {
			return;
		}
		// Example: elapsed_base 125 plus 10 seconds since the state message gives 135 s, shown as
		// "02:15".
		int s = elapsed_base + (int)(Time.time-elapsed_base_time);
		int m = s/60;
		s -= m*60;
		gd.setClock(string.Format("{0:00}:{1:00}", m, s));
	}
	
	public void print(string s)
	{
		gg.printer.print(s);
    }

	/// <summary>
	/// Rises at 350 per second; past 150 the excess counts double, e.g. 0.5 s gives 175, then 200.
	/// Falling, l gains up to 75 extra, e.g. 0.2 s gives 70+70=140, so level 160. On reaching 300
	/// or 0 it clamps and reverses.
	/// </summary>
	void updateMeter()
	{
		if(mouseb[0]) {
			float now = Time.time;
			float dt = now-sm_start;
			float l = dt*350;
			if(sm_dir == 1) {
				if(l > 150) {
					l += l-150;
				}
			} else {
				float l2 = l;
				if(l2 > 75) {
					l2 = 75;
				}
				l += l2;
			}
			if(sm_dir == -1) {
				l = 300-l;
			}
			if(l > 300) {
				l = 300;
				sm_dir = -1;
				sm_start = now;
			} else if(l < 0) {
				l = 0;
				sm_dir = 1;
				sm_start = now;
			}
			level = l;
		}
	}

	void drawMeter()
	{
		// Textures and rectangles are built on first call only, so the meter keeps the screen size
		// it had at that time.
		if(tex_bg == null) {
			tex_bg = new Texture2D(1,1);
			tex_green = new Texture2D(1,1);
			tex_yellow = new Texture2D(1,1);
			tex_red = new Texture2D(1,1);
			tex_bg.SetPixel(0,0,new Color(0,0,0,.3f));
			tex_green.SetPixel(0,0,new Color(0,1,0,.6f));
			tex_yellow.SetPixel(0,0,new Color(1,1,0,.6f));
			tex_red.SetPixel(0,0,new Color(1,0,0,.6f));
			tex_bg.Apply();
			tex_green.Apply();
			tex_yellow.Apply();
			tex_red.Apply();
			mbg = new Rect(Screen.width/2-75, Screen.height-40,150,15);
			mrec = mbg;
			mrec.x += 2;
			mrec.y += 2;
			mrec.width -= 4;
			mrec.height -= 4;
		}
		// Bar width follows level over the inner 146 pixels: level 150 gives 73; above 100 it
		// turns yellow and above 250 red.
		mrec.width = 146*level/300;
		Texture2D tx;
		if(level > 250) {
			tx = tex_red;
		} else if(level > 100) {
			tx = tex_yellow;
		} else {
			tx = tex_green;
		}
		GUI.depth = 10;
		GUI.DrawTexture(mbg, tex_bg);
		GUI.DrawTexture(mrec, tx);
		GUI.depth = 0;
	}
	
	void updateMouseButtons()
	{
		for(int b=0; b<2; b++) {
			if(Input.GetMouseButtonDown(b) && !gg.toolbar.hasCursor()) {
				mouseb[b] = true;
				downtime[b] = Time.time;
				if(b == 0) {
					leftDown();
				} else {
					rightDown();
				}
			}
			if(Input.GetMouseButtonUp(b)) {
				mouseb[b] = false;
				if(b == 0) {
					leftUp();
				} else {
					rightUp();
				}
			}
		}
		
		// tick was already incremented in Update, so this offset falls on a different frame than
		// the clock.
		if(((tick+3)&7) == 0 && passing) { // every 8th tick, but not on the clock tick
			updatePass();
		}
	}

	void sendPush(bool b)
	{
	}

	/// <summary>
	/// Pressing left resets the meter and cancels blocking or passing first; only when neither is
	/// active and right is up does it send "d1".
	/// </summary>
	void leftDown()
	{
		setLevel(1);
		if(blocking) {
			sendPush(false);
		} else if(passing) {
			setPassing(false);
		} else if(!mouseb[1]) {
			send("d1");
		}
	}

	void leftUp()
	{
		if(!mouseb[1]) {
			// Power scales the meter by 2.4: level 300 sends 720, a quick click with level 1 sends
			// 2.
			shootTo(mx,my,(int)(getLevel()*2.4), 0);
		}
		setLevel(1);
	}

	/// <summary>
	/// Left already held turns the right press into "d0" and restarts the meter; otherwise right
	/// starts blocking and, when owner is set, passing.
	/// </summary>
	void rightDown()
	{
		if(mouseb[0]) { // push
			if(owner) {
				sendPush(true);
			}
			send("d0");
			setLevel(1);
		} else {
			setBlocking(true);
				if(owner) {
					setPassing(true);
				}
		}
	}

	void rightUp()
	{
		// Releasing right ends blocking; a pass or wrist shot is sent only if passing was active
		// and nopass is not set.
		setBlocking(false);
		if(passing && !nopass) {
			passTo();
		}
		setPassing(false);
	}

	/// <summary>
	/// Tries a wrist shot first: player within 12 units of the goal object for its team and cursor
	/// within 2 units of it sends a shot with power 300 and last field 2. Otherwise it passes to
	/// passTarget by name, sending nothing if there is no target or the name is empty.
	/// </summary>
	void passTo()
	{
		if(wristEnabled) {
			GameObject plro;
			if((plro = (GameObject)sprites[myid]) != null) {
				// plr<->goal distance < 12
				KiekkoPhysics plr = getPhysics(plro);
				GameObject goalo = plr.team == 1 ? gg.goal1 : gg.goal2;
				Vector3 v = goalo.transform.position-plro.transform.position;
				if(v.x*v.x + v.z*v.z < MAX_WRIST_PLAYER_DIST2) {
					// mouse<->goal distance < 2
					Vector3 v2 = goalo.transform.position-mouse;
					if(v2.x*v2.x + v2.z*v2.z < MAX_WRIST_CURSOR_DIST2) {
						send("s"+mx+","+my+",300,2");
						return;
					}
				}
			}
		}
		if(passTarget == null) {
			return;
		}
		string name = passTarget.getName();
		if(name == null || name == string.Empty) {
			return;
		}
		send("P"+name);
	}

	void setLevel(int i)
	{
		level = i;
		sm_start = Time.time;
		sm_dir = 1;
	}

	float getLevel()
	{
		return level;
	}


	/// <summary>
	/// Sends "b1" or "b0" only when the state changes, so repeated calls cost no traffic.
	/// </summary>
	void setBlocking(bool b)
	{
		if(blocking == b) {
			// no statechange
			return;
		}
		// state changed
		if(b) {
			last_block_time = Time.time;
		}
		send(b ? "b1" : "b0");
		blocking = b;
	}

	void setPassing(bool b)
	{
		if(b) {
			pass_started = Time.time;
		}
		passing = b;
		if(b) {
			updatePass();
		}
	}

	/* update the current passing target */
	void updatePass()
	{
		GameObject me = (GameObject)sprites[myid];
		if(me == null) {
			return;
		}

		// Picks the nearest teammate to the cursor, excluding the local player and goalies.
		GameObject go = getNearestSprite(mouse, getPhysics(me).team, me, false);
		if(go == null) {
			passTarget = null;
		} else {
			passTarget = getPhysics(go);
		}
	}

	/// <summary>
	/// Returns the closest sprite of the given team by squared 3D distance, skipping except,
	/// substitutes, penalized players and, unless acceptGoalie, goalies; null when none qualify.
	/// </summary>
	GameObject getNearestSprite(Vector3 pos, int team, GameObject except, bool acceptGoalie)
	{
		float d = 1e9f;
		GameObject bestgo = null;
		foreach (DictionaryEntry e in sprites) {
			GameObject go = (GameObject)e.Value;
			if(go == except) {
				continue;
			}
			KiekkoPhysics p = getPhysics(go);
			if(p.team != team) {
				continue;
			}
			if(p.isSubstitute()) {
				continue;
			}
			if(p.isPenalty()) {
				continue;
			}
			if(!acceptGoalie && p.isGoalie()) {
				continue;
			}
			Vector3 v = pos-go.transform.position;
			float d2 = v.x*v.x + v.y*v.y + v.z*v.z;
			if(d2 < d) {
				d = d2;
				bestgo = go;
			}
		}
		return bestgo;
	}

	void push()
	{
	}

	void shootTo(int x, int y, int pw, int low)
	{
		/* server distinguishes between shot & shortpass by pw value */
		send("s"+x+","+y+","+pw+","+low); // shot
	}

	Vector3 mouse = Vector3.zero;
	void updateMouse()
	{
		updateMouseButtons();

		Vector3 m = Input.mousePosition;
		if (!m.Equals(rawmouse)) {
			mouseMoved(m);
			rawmouse = m;
		}
	}
	
	Vector3 rawmouse = Input.mousePosition;
	void mouseMoved(Vector3 m)
	{
		Ray ray = Camera.main.ScreenPointToRay(m);
		float d;
		Plane rink = new Plane(Vector3.up, gg.rink.transform.position);

		if(rink.Raycast(ray, out d)) {
			mouse = ray.GetPoint(d);
			// Maps rink coordinates to server units, with z inverted: rink point x=2.5, z=-1 gives
			// mx=430, my=227.
			mx = (int)(mouse.x*12.0 + 400.0);
			my = (int)(-mouse.z*12.0 + 215.0);
			// Moves are throttled to one per MOUSE_INTERVAL (0.1 s), about ten a second; the local
			// cursor position still updates every frame.
			if(Time.time-lastmouse > MOUSE_INTERVAL) {
				lastmouse = Time.time;
				moveTo(mx,my);
			}
		}
	}

	void moveTo(int x, int y)
	{
		if(substitute) {
			return;
		}
		if(im_spectator){
		    return;
		}

		// Over UDP the coordinates go as little-endian 16-bit values: x=430 gives bytes 174 and 1.
		if(udp_works) {
		    byte[] p = new byte[5];
		    p[0] = (byte)'m';
		    p[1] = (byte)(x&0xff);
		    p[2] = (byte)(x>>8);
		    p[3] = (byte)(y&0xff);
		    p[4] = (byte)(y>>8);
		    sendUDP(p);
		} else {
		    send("m"+mx+","+my);
		}
	}

	public void receiveRoom(GameMessage.Room r)
	{
		gg.mainmenu.setRow(r);
	}
	
	public void receiveRoomList(Hashtable rooms)
	{
		gg.mainmenu.setList(rooms);
	}
	
	public void receiveRemoveMatch(int c)
	{
		gg.mainmenu.removeRow(string.Empty+c);
	}

	public void receiveNumPlayers(int n)
	{
		gg.roomlobby.needRebuild = true;
	}

	public void receivePlayerRemoved(int n)
	{
		// Substitute slots are cleared before the sprite is removed so no slot keeps the destroyed
		// player.
		GameObject plr = (GameObject)sprites[n];
		if(plr == null) {
			return;
		}
		KiekkoPhysics kp = plr.GetComponent<KiekkoPhysics>();
		if(kp.isSubstitute()) {
			removeSubstitute(kp);
		}
		if(plr != null) {
			sprites.Remove(n);
			UnityEngine.Object.Destroy(plr);
		}
	}

	public void receiveConnection(bool c)
	{
		string s = (c ? string.Empty : "dis") + "connected";
		if(!c) {
			inroom = false;
			// -1 means no player, so Update's mouse handling stops after a disconnect.
			myid = -1;
		}
		print("*** "+s);
		gd.setPing(s);
		if(!c) {
			// Disconnecting also leaves the room, which destroys all sprites and resets the clock.
			receiveExitRoom();
		}
		gg.mainmenu.enabled = c;
		gg.settings.enabled = !c;
	}
	
	public void receiveBlocking(int p, bool b)
	{
		KiekkoPhysics plr = this.getPhysics(p);
		if(plr == null || plr.hahmo == null) {
			return;
		}
		plr.hahmo.setBlocking(b);
	}

	public void receiveMyName(string n)
	{
		myname = n;
		// In practice mode, receiving the name triggers a "C" request right away.
		if(server.practice) {
			send("C");
		}
	}

	public void receiveImOwner(bool b)
	{
		owner = b;
	}

	public void receiveMyID(int id)
	{
		myid = id;
		KiekkoPhysics p = getPhysics(myid);
		if(p != null) {
			// The spectator flag is set here only when this player's sprite already exists;
			// receiveName also updates it.
			im_spectator = (p.team == 0);
		}
	}

	public void receiveImSubstitute(bool b)
	{
		substitute = b;
	}

	public void receivePrint(string str, int color, long sender, long ts, long hash)
	{
		gg.printer.print(color, str);
	}

	public void receiveBoss(bool b)
	{
		admin = b;
	}

	public void receivePingReply(int p)
	{
		// Subtracts half a frame's time in milliseconds from the reply, e.g. 8 at 60 frames per
		// second.
		p -= (int)(500*Time.smoothDeltaTime);
		gd.setPing(""+p);
		// In practice mode "C" is re-sent on each ping until a non-empty title marks the client as
		// in a room.
		if(server.practice && !inroom) {
			send("C");
		}
	}
	
	string[] titles = new string[] { String.Empty, String.Empty, String.Empty };
	public void receiveTitle(string title, string team1, string team2)
	{
		// A non-empty title is what sets inroom; an empty one leaves the flag unchanged.
		if(title != null && title != String.Empty) {
			inroom = true;
		}
		titles[0] = title;
		titles[1] = team1;
		titles[2] = team2;
		gd.setTeam1(team1);
		gd.setTeam2(team2);
	}
	
	public string[] getTitles()
	{
		return titles;
	}
	
	public void receiveOffsides(int off1, int off2)
	{
	}
	
	public void receiveColors(long[] col1, long[] col2)
	{
		gg.jersey.setColors(col1, col2);
	}

	public void receiveAnimPos(int plr, byte pos)
	{
		KiekkoPhysics p = getPhysics(plr);
		if(p == null) {
			return;
		}
		p.hahmo.setPosition(pos);
	}

	public int getState()
	{
		return gstate;
	}

	public void receiveState(int state, int score1, int score2,
			long flags, bool lok, bool pen,
		long elapsed_base, int period, int pmax)
	{
		gg.mainmenu.enabled = false;
		/* state == 0: lobby, 1: ingame, 2: go to lobby, 3: intermission */
		if(state == GS_LOBBY) {
			gg.roomlobby.setVisible(true);
		} else {
			gg.roomlobby.setVisible(false);
		}
		// Stored with the local arrival time so updateClock can count forward between state
		// messages.
		this.elapsed_base = (int)elapsed_base;
		this.elapsed_base_time = Time.time;
		this.gstate = state;
		gd.setScore(string.Empty+score1+" - "+score2);
	}
	
	public void receiveExitRoom()
	{
		gg.mainmenu.enabled = true;
		gg.roomlobby.setVisible(false);
		gstate = GS_LOBBY;
		gd.setClock("--:--");
		clear();
	}
	
	public void receiveLoading(int plr, bool loading)
	{
		KiekkoPhysics p = getPhysics(plr);
		if(p == null || p.hahmo == null) {
			return;
		}
		p.hahmo.setLoading(loading);
	}
	
	public Hashtable getSprites()
	{
		return sprites;
	}
	
	public void receiveName(int plr, string name, int team, int pflg)
	{
		// Team 0 means spectator: no sprite is created, and an existing one is not removed here.
		if(team == 0) {
			if(plr == myid) {
				im_spectator = true;
			}
			return;
		}

		if(plr == myid) {
			im_spectator = false;
		}

		if(!sprites.ContainsKey(plr)) {
			GameObject go = makePlayer(team, name, pflg, plr);
			sprites.Add(plr, go);
		} else {
			updatePlayer((GameObject)sprites[plr], team, name, pflg);
		}
		gg.roomlobby.needRebuild = true;
	}
	
	public void receivePuck(float px, float py, float pz, float vx, float vy)
	{
		if(gg.pucksystem == null) {
			return;
		}
		KiekkoPhysics kp = getPhysics(gg.pucksystem);
		kp.setLocation(px, py, pz);
		kp.vx = vx;
		kp.vy = vy;
	}
	
	public void receiveDescription(long flags, string desc, string key)
	{
		
	}

	public void receiveLogo(String url)
	{
		if(url == null || url == string.Empty) {
			gg.logo.SetActive(false);
			return;
		}
		int i = url.IndexOf('?');
		// A '?' at the start leaves no name, so the logo is hidden as for an empty url.
		if(i == 0) {
			receiveLogo(null);
			return;
		}
		if(i > 0) {
			url = url.Substring(0,i);
		}
		// A name with no '.' is kept whole.
		i = url.LastIndexOf('.');
		// Any query is dropped and the extension replaced by .png, e.g. "abc.jpg?x=1" becomes
		// "abc.png".
		url = (i < 0 ? url : url.Substring(0, i))+".png";
		String logo = "http://teamlogos.example/logo/"+url;
		UnityEngine.Debug.Log("downloading logo "+logo);
		logodl = new WWW(logo);
	}

	public void receiveSfx(int sfx)
	{
		float vol = 1;
		if(sfx == SFX_SHOT || sfx == SFX_RINK) {
			KiekkoPhysics kp = gg.pucksystem.GetComponent<KiekkoPhysics>();
			kp.flipping();
			// Volume follows puck speed: speed 20 gives 0.6, plus 0.3 for a rink hit or 0.1 for a
			// shot, clamped to 0..1. Other sounds play at full volume.
			float speed = Mathf.Sqrt(kp.vx*kp.vx + kp.vy*kp.vy);
			vol = speed/25 - .2f;
			if(sfx == SFX_RINK) {
				vol += .3f;
			}
			if(sfx == SFX_SHOT) {
				vol += .1f;
			}
			if(vol > 1) {
				vol = 1;
			} else if(vol < 0) {
				vol = 0;
			}
		}
		AudioSource au = gg.sfx[sfx].GetComponent<AudioSource>();
		if(au != null) {
			// The goal horn and the game-end buzzer play from the origin; the rest play from the puck.
			if(sfx == SFX_GOAL || sfx == SFX_GAME_END) {
				au.transform.position = new Vector3(0,0,0);
			} else {
				au.transform.position = gg.pucksystem.transform.position;
			}
			au.volume = vol;
			au.Play();
		}
	}

	public void receivePacket(byte[] p)
	{
		UnityEngine.Debug.Log("packet "+p[0]);
	}
	
	public void receiveSpriteAttr(int plr, int attr, float value)
	{
		GameObject sprite = (GameObject)sprites[plr];
		if(sprite == null)
			return;

		KiekkoPhysics kp = sprite.GetComponent<KiekkoPhysics>();
		switch(attr) {
		case SA_X:
			// Server x maps to world x directly; both this and SA_Y set the world height to 0.
			sprite.transform.position = new Vector3(value, 0,
					sprite.transform.position.z);
			break;
		case SA_Y:
			// Server y is negated into world z, matching the inverted z in mouseMoved.
			sprite.transform.position = new Vector3(sprite.transform.position.x,
					0, -value);
			break;
		case SA_DIR:
			kp.setDir(value);
			break;
		case SA_SDIR:
			kp.setStickDir(value);
			break;
		case SA_SLEN:
			kp.setStickLen(value);
			break;
		case SA_SPEED:
			kp.speed = value;
			break;
		case SA_FACING:
			kp.setFacing(value);
			break;
		default:
			UnityEngine.Debug.Log("receiveSpriteAttr: unknown attr "+attr);
			break;
		}
	}
}
