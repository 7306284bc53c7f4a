using UnityEngine;

/// <summary>
/// A flat textured quad: its object gets a Renderer whose material carries the texture and shader.
/// </summary>
public class Sprite2D : MonoBehaviour {
	private Renderer getRenderer() {
		Renderer r = GetComponent<Renderer>();
		if (r == null) {
			r = gameObject.AddComponent<MeshRenderer>();
			r.material = new Material(Shader.Find("Unlit/Transparent"));
		}
		return r;
	}

	public void setPixelData(Texture pix) {
		getRenderer().material.mainTexture = pix;
	}

	/// <summary>
	/// A null shader leaves the material's shader as it is.
	/// </summary>
	public void setShader(Shader s) {
		if (s != null)
			getRenderer().material.shader = s;
	}

	public void setMaterial(Material m) {
		getRenderer().material = m;
	}
}
