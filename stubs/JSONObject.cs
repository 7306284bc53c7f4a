// Small replacement of the JSON class that Settings uses, not the original library: only the
// members Settings calls, with the parsing handed on to System.Text.Json.
using System.Collections.Generic;
using System.Text.Json;

public class JSONObject {
	public List<JSONObject> list = new List<JSONObject>();
	public List<string> keys = new List<string>();
	public string str;
	public float n;

	public JSONObject(string text, bool strict) : this(JsonDocument.Parse(text).RootElement) {}

	private JSONObject(JsonElement e) {
		switch (e.ValueKind) {
		case JsonValueKind.Array:
			foreach (JsonElement item in e.EnumerateArray())
				list.Add(new JSONObject(item));
			break;
		case JsonValueKind.Object:
			foreach (JsonProperty p in e.EnumerateObject()) {
				keys.Add(p.Name);
				list.Add(new JSONObject(p.Value));
			}
			break;
		case JsonValueKind.String:
			str = e.GetString();
			break;
		case JsonValueKind.Number:
			n = e.GetSingle();
			break;
		}
	}

	/// <summary>The value under a key of an object, or null.</summary>
	public JSONObject this[string key] {
		get {
			int i = keys.IndexOf(key);
			return i < 0 ? null : list[i];
		}
	}
}
