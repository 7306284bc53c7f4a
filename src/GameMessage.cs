using System;
using UnityEngine;

public class GameMessage {
	
	// HELPER CLASSES
	// Room data
	
	public class Room : ListView.Entry {
		public int g1, g2; // Score
		public string desc, info;
		public bool havepass, islocked;
		public int plr, plrmax, spec; // Players, max players, spectators
		public int period, maxperiod; // Period, max period
		public int duration;  // Game duration in minutes
		public int maxgoals; // Goals that end game
		public int cookie; // Arbitrary number by which we identify game server
		
		public override string ToString() {
			return "["+cookie+": "+desc+" score="+g1+"-"+g2+" plr="+plr+"/"+plrmax+"]";
		}
		
		/// <summary>
		/// Example of the columns: desc, info, "3-1", "2/3", "4/6(2)". The spectator count is added
		/// in parentheses only when it is not zero.
		/// </summary>
		public string[] getColumns() {
			string s = String.Empty;
			if (spec != 0)
				s = "("+spec+")";
			return new string[] {
				desc, info,
				String.Empty+g1+"-"+g2,
				String.Empty+period+"/"+maxperiod,
				String.Empty+plr+"/"+plrmax+s
			};
		}
		
		/// <summary>
		/// The id is the cookie as a decimal string.
		/// </summary>
		public string getId() {
			return String.Empty + cookie;
		}
	}
}
