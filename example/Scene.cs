/*
 * Builds in code the objects that the game's scripts look for and returns the Game component.
 * Host.Reset runs first, so the objects, components and coroutines of any earlier build are
 * dropped. Nothing here runs a script: Start and Update come later, from Host.Frame. The player is
 * a template that is kept inactive.
 */
using UnityEngine;

/// <summary>
/// What the Unity scene holds, built in code with blank placeholder art: the camera, "Game" with
/// its inspector fields filled, "Jerseys" and one object with an AudioSource for each sound.
/// </summary>
public static class Scene {
	private static readonly string[] sounds = { "lamy", "summeri", "tolppa", "verkko", "buzz", "maila", "laita", "pilli" };

	public static Game Build() {
		Host.Reset();
		GameObject cam = new GameObject("Main Camera");
		// With orthographicSize 21 and the 600-pixel screen, one pixel is 2*21/600 = 0.07 world
		// units, so the view spans 56 by 42 units around x=0, z=0.
		cam.AddComponent<Camera>().orthographicSize = 21;
		cam.transform.position = new Vector3(0, 30, 0);

		GameObject obj = new GameObject("Game");
		Game game = obj.AddComponent<Game>();
		game.font_clock = new Font();
		game.font_score = new Font();
		game.font_teams = new Font();
		game.pix_goal = new Texture2D(1, 1);
		game.pix_rink = new Texture2D(1, 1);
		game.pix_deflogo = new Texture2D(1, 1);
		game.pix_toolbar = new Texture2D(1, 1);
		game.cursor = new Texture2D(1, 1);
		game.style_printer = new GUIStyle();
		game.style_page_selected = new GUIStyle();
		game.style_page_unselected = new GUIStyle();
		game.style_row_normal = new GUIStyle();
		game.style_row_selected = new GUIStyle();
		game.style_row_header = new GUIStyle();
		Shader diffuse = Shader.Find("Diffuse");
		game.mat_meter = new Material(diffuse);
		game.mat_indicator = new Material(diffuse);
		game.mat_shadow = new Material(diffuse);
		game.mat_puck = new Material(diffuse);
		game.player_proto = makePlayer(diffuse);

		new GameObject("Jerseys").AddComponent<Jersey>();
		foreach (string s in sounds)
			new GameObject(s).AddComponent<AudioSource>();
		return game;
	}

	private static GameObject makePlayer(Shader diffuse) {
		GameObject plr = new GameObject("player");
		plr.AddComponent<MeshRenderer>().material = new Material(diffuse);
		// Instantiate repoints clone fields that lead into this tree (hahmo, pname,
		// movementDirection, shadow) at the clone's own objects.
		KiekkoPhysics physics = plr.AddComponent<KiekkoPhysics>();
		physics.hahmo = plr.AddComponent<KiekkoHahmo>();

		physics.pname = new GameObject("name");
		physics.pname.AddComponent<TextMesh>();
		// The renderer makes Host.Show list the name object with its TextMesh text; direction and
		// shadow have none, so Show never lists them.
		physics.pname.AddComponent<MeshRenderer>().material = new Material(diffuse);
		physics.pname.transform.parent = plr.transform;
		// This is set after parenting, so it is an offset from the player: 1.5 units along +z,
		// which the camera shows as screen up.
		physics.pname.transform.localPosition = new Vector3(0, 0, 1.5f);

		physics.movementDirection = new GameObject("direction").transform;
		physics.movementDirection.parent = plr.transform;
		physics.shadow = new GameObject("shadow");
		physics.shadow.transform.parent = plr.transform;
		// While inactive, the template's components get no Start, Update or OnGUI, and Show skips
		// it; cloneTree copies this flag to clones.
		plr.SetActive(false);
		return plr;
	}
}
