/*
 * Sets up the game scene once, in Start, and publishes the created objects through a static
 * GameGUI that any code reaches with getGUI. Start fills GameGUI in a fixed order: printer, shader
 * lookup, score display, rink with goals, puck, jerseys and logo, toolbar, menu windows, network
 * and finally the sound objects. Everything is built from the assets assigned to the public
 * fields, so those must be set on the component before the scene starts. GameGUI is shared state
 * with no reset, so a second Game running Start would replace it.
 */
using UnityEngine;

public class Game : MonoBehaviour {
	
	public Font font_clock;
	public Font font_score;
	public Font font_teams;
	public Texture pix_goal;
	public Texture pix_rink;
	public Texture2D pix_deflogo;
	public GUIStyle style_printer;
	public GUIStyle style_page_selected;
	public GUIStyle style_page_unselected;
	public GUIStyle style_row_normal;
	public GUIStyle style_row_selected;
	public GUIStyle style_row_header;
	public Texture pix_toolbar;
	public Material mat_meter;
	public Material mat_indicator;
	public Material mat_shadow;
	public Material mat_puck;
	public Texture2D cursor;
	public GameObject player_proto;
	private Shader diffuse;
	
	/// <summary>
	/// Index 0 is null on purpose, so sound indices in gg.sfx run from 1 to 8 and slot 0 stays null
	/// after initSfx.
	/// </summary>
	private static string[] sfxname = new string[]{ null, // Not used
		"lamy", "summeri", "tolppa", "verkko", "buzz", "maila", "laita", "pilli" // Used
	};
	
	public class GameGUI {
		public GameObject goal1;
		public GameObject goal2;
		public GameObject rink;
		public GameObject puck;
		public GameObject pucksystem;
		public GameObject puckhl;
		public GameObject player;
		public Jersey jersey;
		public GameObject logo;
		public KiekkoPrinter printer;
		public Toolbar toolbar;
		public KiekkoNet net;
		public GameDisplay gd;
		public MainMenu mainmenu;
		public RoomLobby roomlobby;
		public Settings settings;
		public Texture2D cursor;
		public ListViewStyles lvstyles;
		public GameObject[] sfx; // The GameObjects containing a sound
	}
	
	public class ListViewStyles {
		public GUIStyle page_selected;
		public GUIStyle page_unselected;
		public GUIStyle row_normal;
		public GUIStyle row_selected;
		public GUIStyle row_header;
	}
	
	/// <summary>
	/// Stays null until Start runs; getGUI throws rather than return null, so callers that run
	/// before Start fail loudly.
	/// </summary>
	private static GameGUI gg = null;
	
	public static GameGUI getGUI() {
		if (gg == null)
			throw new System.Exception("GameGUI not initialized yet!");
		return gg;
	}

	/// <summary>
	/// gg must be created first because every init step writes into it, and diffuse must be found
	/// before initRink, which passes it to the rink sprite.
	/// </summary>
	void Start () {
		gg = new GameGUI();
		gg.cursor = cursor;
		gg.player = player_proto;
		initPrinter();
		
		diffuse = Shader.Find("Diffuse");
		gg.gd = initDisplay();
		initRink();
		initGUI();
		initWindows();
		initNet();
		initSfx();
	}
	
	private void initSfx()
	{
		// The sounds are not embedded like pix and other resources; they are
		// GameObjects (with sound) that are looked up from the scene by name.
		gg.sfx = new GameObject[sfxname.Length];
		for (int i = 0; i < sfxname.Length; ++i) {
			if (sfxname[i] == null)
				continue;
			// GameObject.Find returns null when no active object has that name, so any slot here
			// may still be null afterwards.
			gg.sfx[i] = GameObject.Find(sfxname[i]);
		}
	}
	
	private void initPrinter()
	{
		GameObject obj = new GameObject("KiekkoPrinter");
		gg.printer = obj.AddComponent<KiekkoPrinter>();
		gg.printer.setPosition(3, -90, 800, 90);
		gg.printer.setStyle(style_printer);
	}
	
	private void initWindows()
	{
		GameObject obj;
		
		obj = new GameObject("main menu");
		gg.mainmenu = obj.AddComponent<MainMenu>();
		gg.mainmenu.textheight = 20;
		gg.mainmenu.setPosition(100, 50, 680, 400);
		// The menu exists but starts disabled, the lobby's whole GameObject is inactive, and only
		// settings start enabled.
		gg.mainmenu.enabled = false;
		
		gg.lvstyles = new ListViewStyles();
		gg.lvstyles.page_selected = style_page_selected;
		gg.lvstyles.page_unselected = style_page_unselected;
		gg.lvstyles.row_normal = style_row_normal;
		gg.lvstyles.row_selected = style_row_selected;
		gg.lvstyles.row_header = style_row_header;
		
		obj = new GameObject("room lobby");
		gg.roomlobby = obj.AddComponent<RoomLobby>();
		obj.SetActive(false);
		
		obj = new GameObject("settings");
		gg.settings = obj.AddComponent<Settings>();
		// Settings gets zero width and height here, unlike the menu's 680 by 400.
		gg.settings.setPosition(100, 50, 0, 0);
		gg.settings.enabled = true;
	}
	
	private void initNet()
	{
		// Added to this Game's own GameObject rather than a new one, so it shares that object's
		// lifetime.
		gg.net = gameObject.AddComponent<KiekkoNet>();
	}
	
	private void initRink()
	{
		gg.rink = makeSprite("rink", pix_rink, diffuse);
		gg.rink.transform.position = new Vector3(0, -0.5f, 0);
		// The rink spans 85 by 50 and sits half a unit below the origin, under the goals at height
		// 1 and x of plus or minus 27.
		gg.rink.transform.localScale = new Vector3(85, 1, 50);
		
		gg.goal1 = makeSprite("goal1", pix_goal);
		gg.goal1.transform.position = new Vector3(27, 1, 0);
		gg.goal1.transform.localScale = new Vector3(1.166666f, 1, 2.16666f);
		// Turning 180 degrees about Y makes goal1 mirror goal2 across the centre line.
		gg.goal1.transform.Rotate(new Vector3(0, 180, 0));

		gg.goal2 = makeSprite("goal2", pix_goal);
		gg.goal2.transform.position = new Vector3(-27, 1, 0);
		gg.goal2.transform.localScale = new Vector3(1.166666f, 1, 2.166666f);
		
		makePuck();
		
		// If no object named Jerseys exists, Find returns null and GetComponent throws, aborting
		// the rest of Start.
		gg.jersey = GameObject.Find("Jerseys").GetComponent<Jersey>();
		
		gg.logo = makeSprite("logo", pix_deflogo, Shader.Find("Transparent/Diffuse"));
		// Zero Y scale flattens the logo onto the horizontal plane.
		gg.logo.transform.localScale = new Vector3(10, 0, 10);
		gg.logo.SetActive(true);
	}
	
	private void makePuck()
	{
		// The highlight, shadow and puck are children of this object, so moving it moves all three
		// together.
		GameObject obj = new GameObject("puck system");
		KiekkoPhysics physics = obj.AddComponent<KiekkoPhysics>();
		obj.transform.position = new Vector3(6, 0.8f, 0);
		
		// Zero height makes a flat disc; the highlight's radius of 2 is eight times the puck's
		// 0.25.
		GameObject highlight = makeCylinder("puck highlight", 2, 0);
		highlight.transform.parent = obj.transform;
		MeshRenderer rend = highlight.GetComponent<MeshRenderer>();
		rend.material = mat_indicator;
		// Raising it 0.001 keeps the flat highlight from sharing exactly the puck system's height.
		highlight.transform.localPosition = new Vector3(0, 0.001f, 0);
		
		GameObject shadow = makeCylinder("puck shadow", 0.25f, 0);
		shadow.transform.parent = obj.transform;
		rend = shadow.GetComponent<MeshRenderer>();
		rend.material = mat_shadow;
		
		GameObject puck = makeCylinder("thepuck", 0.25f, 0.05f);
		puck.transform.parent = obj.transform;
		puck.transform.localPosition = new Vector3(0, 0, 0);
		rend = puck.GetComponent<MeshRenderer>();
		rend.material = mat_puck;
		
		// The shadow's position is not set here; KiekkoPhysics gets its reference through this
		// field.
		physics.shadow = shadow;
		gg.pucksystem = obj;
		gg.puck = puck;
		gg.puckhl = highlight;
	}
	
	private GameObject makeCylinder(string name, float r, float h) {
		GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
		obj.name = name;
		obj.transform.localScale = new Vector3(r, h, r);
		// Removes the collider that CreatePrimitive adds, so these cylinders never collide in
		// Unity physics; Destroy takes effect at the end of the frame.
		Destroy( obj.GetComponent<Collider>() );
		return obj;
	}
	
	private GameObject makeSprite(string name, Texture pix) {
		return makeSprite(name, pix, null);
	}
	private GameObject makeSprite(string name, Texture pix, Shader shader) {
		GameObject obj = new GameObject(name);
		Sprite2D comp = obj.AddComponent<Sprite2D>();
		comp.setPixelData(pix);
		comp.setShader(shader);
		return obj;
	}
	
	/// <summary>
	/// Reads the diffuse field, so it is only usable after Start has set it.
	/// </summary>
	private GameObject makeSprite(string name, Material mat) {
		GameObject obj = new GameObject(name);
		Sprite2D comp = obj.AddComponent<Sprite2D>();
		comp.setMaterial(mat);
		comp.setShader(diffuse);
		return obj;
	}
	
	private void initGUI()
	{
		GameObject obj = new GameObject("Toolbar");
		GUITexture bar = obj.AddComponent<GUITexture>();
		bar.texture = pix_toolbar;
		bar.pixelInset = new Rect(0, 0, 600, 20);
		// Zero scale makes the GUITexture draw at its pixelInset size, 600 by 20 pixels, instead
		// of stretching over the screen.
		obj.transform.localScale = new Vector3(0, 0, 0);
		
		gg.toolbar = obj.AddComponent<Toolbar>();
		gg.toolbar.height = 25;
	}
	
	private GameDisplay initDisplay()
	{
		// The arguments follow GameDisplay's constructor order, score then clock then teams.
		return new GameDisplay(font_score, font_clock, font_teams);
	}
}
