/*
 * Moves one rink object each frame and also serves as a ListView row showing a name and a ready
 * mark. Network code feeds it through the set methods: setName decodes a flag word into ready,
 * substitute and penalty state and name styling, setLocation places it from rink coordinates, and
 * setDir turns the movement transform. Between those updates, Update moves it by speed along the
 * movement direction or by the vx/vy velocity. Substitute changes are reported to the parent
 * KiekkoNet, so setParent must run before setName, setSubstitute or Update.
 */
using UnityEngine;
using System;

public class KiekkoPhysics : MonoBehaviour, ListView.Entry {
	public float speed;
	public float vx;
	public float vy;
	public int team;
	public int id;

	public float dir;
	public float facing;
	public float sdir;
	public float slen;
	
	/// <summary>
	/// -1 means not a substitute; setSubstitute(bool) sets 0, while setSubstitute(int) can set any
	/// index.
	/// </summary>
	private int subidx = -1;
	private string plrname;
	public KiekkoHahmo hahmo;

	public GameObject stick;
	public GameObject pname;
	public GameObject body;
	public GameObject head;
	public GameObject hands;
	public GameObject legs;
	public GameObject shadow;
	public GameObject particles;
	public Transform physical;
	public Transform movementDirection;
	public Jersey jersey;

	private float flipx;
	private float flipy;
	private float flipz;

	private bool ready;
	private bool penalty;

	private KiekkoNet parent;
	private Game.GameGUI gg;

	public void Start() {
		gg = Game.getGUI();
	}

	public void setParent(KiekkoNet p) {
		parent = p;
	}

	public KiekkoNet getParent() {
		return parent;
	}
	
	public int getSubstitute() {
		return subidx;
	}
	
	public bool isSubstitute() {
		return subidx >= 0;
	}
	
	public bool isPenalty() {
		return penalty;
	}

	/// <summary>
	/// Row cells for ListView: the player name, and "r" when the ready flag is set or an empty
	/// string otherwise.
	/// </summary>
	public string[] getColumns() {
		string r = string.Empty;
		if (ready) r = "r";
		return new string[2] {plrname, r};
	}

	public string getId() {
		return String.Empty + id;
	}

	public void Update() {
		// A substitute (index 0 or above) is never moved; the lobby state also freezes movement.
		if (subidx >= 0) return; // substitute
		if (parent.getState() == GameParser.GS_LOBBY) return;

		float t = Time.smoothDeltaTime;
		if(speed != 0) {
			// A nonzero speed moves the object along movementDirection's backward axis, scaled by
			// speed times frame time over 12, so the heading from setDir decides the path.
			Vector3 v=movementDirection.TransformDirection(-Vector3.forward*speed*t/12f);
			transform.Translate(v);
		} else {
			// With zero speed, vx and vy act as a velocity; vy is negated because rink y maps to
			// negative world z, as in setLocation. While above the ice the shared puck spins at
			// the rates from flipping(), and it is squared up once at height 0 or below.
			transform.Translate(vx * t, 0, -vy * t);
			if(transform.position.y > 0) {
				gg.puck.transform.Rotate(t * new Vector3(flipx, flipy, flipz));
			} else {
				gg.puck.transform.eulerAngles = new Vector3(0, 0, 0);
			}
		}
	}

	/// <summary>
	/// Picks three random spin rates of 0 to 500 degrees per second that Update applies to the puck
	/// while it is in the air.
	/// </summary>
	public void flipping() {
		flipx = UnityEngine.Random.value * 500;
		flipy = UnityEngine.Random.value * 500;
		flipz = UnityEngine.Random.value * 500;
	}
	
	public string getName() {
		return plrname;
	}

	public bool isGoalie() {
		return (plrname == null || plrname == String.Empty);
	}

	/// <summary>
	/// Bits of flg: 32 gives a gold name and takes precedence over 8 (blue), otherwise black; 2
	/// bold; 1 ready; 4 substitute; 16 penalty. Styling is skipped when pname has no TextMesh, but
	/// the state bits are still applied.
	/// </summary>
	public void setName(string s, int flg) {
		TextMesh tx = pname.GetComponent<TextMesh>();
		if(tx != null) {
			tx.text = s;
			Material m = tx.GetComponent<Renderer>().material;
			if((flg & 32) != 0) {
				m.color=new Color(0.85490197f,0.654902f,0.12156863f);
			} else if((flg & 8) != 0) {
				m.color=new Color(0.1f,0.1f,1f);
			} else {
				m.color=new Color(0f,0f,0f);
			}
			tx.fontStyle = (flg & 2) != 0 ? FontStyle.Bold : FontStyle.Normal;
		}
		plrname = s;
		hahmo.setGoalie(plrname == string.Empty);

		ready = (flg & 1) != 0;
		setSubstitute((flg & 4) != 0);
		penalty = (flg & 16) != 0;
	}

	public void setSubstitute(int i) {
		subidx = i;
	}

	/// <summary>
	/// True keeps an existing substitute index and sets 0 only when there was none; false resets to
	/// -1. Either way the parent list is updated.
	/// </summary>
	public void setSubstitute(bool b) {
		if(b && subidx < 0) {
			subidx = 0;
		} else if(!b) {
			subidx = -1;
		}

		if(b) {
			parent.addSubstitute(this);
		} else {
			parent.removeSubstitute(this);
		}
	}

	/// <summary>
	/// Heights are clamped at 0 and halved, then the body shifts diagonally by that amount while
	/// the shadow stays on the ice: x=10, y=4, z=6 gives body (7, 3, -1) and shadow (10, 0.01, -4).
	/// </summary>
	public void setLocation(float x, float y, float z) {
		if(z < 0)
			z = 0;
		z /= 2;
		transform.position = new Vector3(x - z, z, -y + z);
		shadow.transform.position = new Vector3(x, 0.01f, -y);
	}

	/// <summary>
	/// f is in radians; it is converted to degrees and negated for the Y rotation, and the raw
	/// value is kept in dir.
	/// </summary>
	public void setDir(float f) {
		movementDirection.eulerAngles = new Vector3(0, -Mathf.Rad2Deg * f, 0);
		dir = f;
	}

	public void setFacing(float f) { facing = f; }
	public void setStickDir(float f) { sdir = f; }
	public void setStickLen(float f) { slen = f; }

	public void setTeam(int t) { team = t; }
}
