/*
 * Draws a table with a header line and remembers the id of the row last clicked. Rows are Entry
 * objects stored under their getId value, so setRow with an existing id replaces that row. makeGUI
 * must be called from inside an OnGUI pass.
 */
using System;
using System.Collections;
using UnityEngine;

public class ListView : MonoBehaviour {
	public string[] labels;
	public float[] widths;
	public float rowheight=25;

	private Vector2 scrollPos = Vector2.zero;
	private string selected = null;
	public GUIStyle normalRow;
	public GUIStyle selectedRow;
	public GUIStyle headerRow;

	public Game.ListViewStyles styles;

	private Hashtable rows;

	public ListView() {
		rows = new Hashtable();
	}

	public string getSelectedId() {
		return selected;
	}

	private void Start() {
		if(styles != null) {
			normalRow = styles.row_normal;
			selectedRow = styles.row_selected;
			headerRow = styles.row_header;
		}
	}

	public interface Entry {
		string[] getColumns();
		string getId();
	}

	public void makeGUI(GUILayoutOption[] opt) {
		if(rows == null) return;

		DictionaryEntry[] rowsa = new DictionaryEntry[rows.Values.Count];
		// Rows come out in Hashtable order, not in insertion order.
		rows.CopyTo(rowsa, 0);

		if(opt != null) {
			GUILayout.BeginVertical(opt);
		} else {
			GUILayout.BeginVertical();
		}
		
		// Index -1 is the header built from labels; the scroll view opens at the first data row
		// and is closed only when such a row exists.
		for(int i=-1; i<rowsa.Length; i++) {
			string[] cols;
			string id = null;
			if(i == -1) {
				cols = labels;
			} else {
				Entry ent = (Entry) rowsa[i].Value;
				cols = ent.getColumns();
				id = ent.getId();
			}
			if(i == 0) {
				scrollPos = GUILayout.BeginScrollView(scrollPos);
			}
			GUILayout.BeginHorizontal();
			
			// The column count follows labels; missing cells show "<OUT>" and missing widths use
			// 10.
			for(int j=0; j<labels.Length; j++) {
				GUIStyle s = normalRow;
				if(selected == id) {
					s = selectedRow;
				}
				if(i == -1) {
					s = headerRow;
				}

				string txt;
				if(cols.Length <= j) {
					txt = "<OUT>";
				} else {
					txt = cols[j];
				}

				float w;
				if(widths.Length <= j) {
					w = 10;
				} else {
					w = widths[j];
				}
				
				// A click on any cell selects that row; a click on the header sets the selection
				// to null.
				if(GUILayout.Button(txt, s, GUILayout.Width(w))) {
					selected = id;
				}
			}
			
			GUILayout.EndHorizontal();
		}
		if(rowsa.Length > 0) GUILayout.EndScrollView();
		GUILayout.EndVertical();
	}

	public void setList(Hashtable list) {
		clear();
		foreach(DictionaryEntry de in list) {
			setRow((Entry) de.Value);
		}
	}
	
	public void setRow(Entry data) {
		// insert or update
		rows[data.getId()] = data;
	}
	
	public void removeRow(string id) {
		rows.Remove(id);
	}
	
	public void clear() {
		rows = new Hashtable();
	}
}
