/*
 * Shows a scrolling, fading message log in a fixed screen rectangle. print appends lines to a
 * buffer of 50 and drops the oldest when it is full; it also scrolls to the newest line unless the
 * user moved the scrollbar in the last frame. OnGUI draws the visible lines and fades each one by
 * age, rebuilding its background texture to match. setPosition and setStyle must run before Start,
 * which derives the visible line count and the background texture from them.
 */
using UnityEngine;

public class KiekkoPrinter : MonoBehaviour {
	/// <summary>
	/// Visible line count; Start recomputes it as height divided by line height.
	/// </summary>
	private int MAX_LINES=1;
	private const int SCROLLBUF_LINES=50;
	private const int BG_ALPHA=130;
	
	private GUIStyle style;
	private string[] lines;
	private GUIStyle[] styles;
	private float[] times;
	
	private float left;
	private float top;
	private float width;
	private float height;
	private float ztop;
	
	private Rect pos;
	private Rect sbpos;
	private int nlines;
	private Texture2D linebg;
	private Color[] printcolors;
	
	private Game.GameGUI gg;

	private float sbval;
	private float prevw;
	private float prevh;
	private bool didscroll;

	public void setPosition(float x, float y, float w, float h) {
		left = x;
		top = y;
		width = w;
		height = h;
	}
	
	public void setStyle(GUIStyle s) {
		style = s;
	}
	
	private void Start() {
		gg = Game.getGUI();
		MAX_LINES = (int) (height / style.lineHeight);
		lines = new string[SCROLLBUF_LINES];
		styles = new GUIStyle[SCROLLBUF_LINES];
		times = new float[SCROLLBUF_LINES];
		nlines = 0;
		linebg = makeBackground(BG_ALPHA);
		style.normal.background = linebg;
		printcolors = new Color[4];
		
		printcolors[0] = new Color32(230,230,230,255);
		printcolors[1] = new Color32(30,230,130,255);
		printcolors[2] = new Color32(0,230,0,255);
		printcolors[3] = new Color32(255,150,30,255);
		
		doLayout();
	}
	
	public void doLayout() {
		prevw = Screen.width;
		prevh = Screen.height;
		// A negative top is measured up from the screen bottom and then above the toolbar: top
		// -200 on an 800-pixel screen with a 40-pixel toolbar gives 560.
		ztop = top;
		if(ztop < 0) {
			ztop = Screen.height + ztop;
			ztop -= gg.toolbar.height;
		}
		
		pos = new Rect(left, ztop, width, height);
		sbpos = new Rect(Screen.width-15,ztop, 15,height);
	}
	
	private Texture2D makeBackground(float f) {
		// One line-high strip of a single dark colour with alpha f.
		Color32[] cs = new Color32[(int) (width * style.lineHeight)];
		Color32 c = new Color32(0,0,30,(byte) f);
		
		for(int i=0; i<cs.Length; i++) {
			cs[i] = c;
		}
		
		Texture2D t = new Texture2D((int) width, (int) style.lineHeight);
		t.SetPixels32(cs);
		t.Apply();
		return t;
	}

	public void print(string s) {
		print(0, s);
	}

	public void print(int col, string s) {
		if(col < 0 || col >= printcolors.Length) {
			col = 0;
		}
		
		int k;
		// When the buffer is full, every line shifts up one slot and the new text takes the last
		// one. An out-of-range colour index falls back to 0.
		if(nlines < SCROLLBUF_LINES) {
			k = nlines++;
		} else {
			for(int i=0; i<(nlines-1); i++) {
				lines[i] = lines[i+1];
				styles[i] = styles[i+1];
				times[i] = times[i+1];
			}
			k = nlines-1;
		}
		
		lines[k] = s;
		
		styles[k] = new GUIStyle(style);
		styles[k].normal.textColor = printcolors[col];
		
		times[k] = Time.time;
		if(!didscroll) {
			sbval = k - MAX_LINES + 1;
		}
	}
	
	private void realpha(int i, int age) {
		// Lines stay fully opaque for 20 seconds and then fade over 10: age 25 gives 127, and age
		// 30 or more gives 0.
		int newAlpha = (255 * (30-age)) / 10;
		
		if(newAlpha < 0)
			newAlpha = 0;
		else if(newAlpha > 255)
			newAlpha = 255;
		
		Color32 c = styles[i].normal.textColor;
		c.a = (byte) newAlpha;
		styles[i].normal.textColor = c;
		
		// A new background texture is built per fade step so its alpha follows the text; the one it
		// replaces is destroyed, unless it is the line background that new lines share.
		if(styles[i].normal.background != linebg)
			Destroy(styles[i].normal.background);
		styles[i].normal.background = makeBackground(BG_ALPHA * newAlpha / 255);
	}
	
	private void OnGUI() {
		if(Screen.width != prevw || Screen.height != prevh) {
			doLayout();
		}
		GUI.BeginGroup(pos);
		float ry = 0;
		float now = Time.time;
		float prev = now - Time.deltaTime;
		for(int i=0; i<MAX_LINES; i++) {
			int idx = i + ((int)sbval);
			if(idx < 0 || idx >= SCROLLBUF_LINES || lines[idx] == null) {
				ry += style.lineHeight;
				continue;
			}
			GUI.Label(new Rect(0, ry, width, style.lineHeight), lines[idx], styles[idx]);

			// Ages are in whole seconds, and realpha runs only when a line's age ticks over
			// between the previous frame and this one, so each visible line's texture is rebuilt
			// about once a second.
			int old_age = (int) (prev-times[idx]);
			if(didscroll) {
				// scrollbar was just updated; reset all times, so that text doesn't disappear
				times[idx] = now;
				old_age=-1;
			}

			int new_age = (int) (now-times[idx]);
			if(old_age != new_age) {
				realpha(idx, new_age);
			}
			ry += style.lineHeight;
		}
		GUI.EndGroup();
		float oldsb = sbval;
		GUI.color=new Color(1,1,1,0.5f);
		// The scrollbar runs from -MAX_LINES to nlines with a thumb of MAX_LINES lines. Any change
		// sets didscroll, which stops auto-scroll and refreshes the visible lines' times on the
		// next frame.
		sbval = GUI.VerticalScrollbar(sbpos, sbval, MAX_LINES, -MAX_LINES, nlines);
		didscroll = sbval != oldsb;
	}
}
