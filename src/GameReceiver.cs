/*
 * Callbacks through which decoded server messages reach the game, one method for each kind of
 * message. Most arrive as plain values; receivePacket passes raw bytes and receiveRoomList an
 * untyped Hashtable.
 */
using System;
using System.Collections;

/// <summary>
/// What GameParser hands on from the server's messages; KiekkoNet implements it.
/// </summary>
public interface GameReceiver {
	void receiveConnection(bool c);
	void receiveNumPlayers(int n);
	void receiveMyName(string n);
	void receivePrint(string str, int color, long sender, long ts, long hash);
	void receivePingReply(int p);
	void receiveRoom(GameMessage.Room r);
	void receiveRoomList(Hashtable rooms);
	void receiveRemoveMatch(int c);
	void receiveName(int plr, string name, int team, int pflg);
	void receiveState(int state, int score1, int score2, long flags, bool lok, bool pen, long elapsed_base, int period, int pmax);
	void receiveBoss(bool b);
	void receiveBlocking(int p, bool b);
	void receiveMyID(int id);
	void receiveTitle(string title, string team1, string team2);
	/// <summary>
	/// Each array has the same long[] shape that Jersey.setColors takes, with one ARGB value per
	/// entry.
	/// </summary>
	void receiveColors(long[] col1, long[] col2);
	void receiveLogo(String url);
	void receiveLoading(int plr, bool loading);
	void receiveOffsides(int off1, int off2);
	void receiveSfx(int sfx);
	void receiveAnimPos(int plr, byte pos);
	void receivePacket(byte[] p);
	void receivePlayerRemoved(int n);
	void receiveExitRoom();
	void receiveSpriteAttr(int plr, int attr, float value);
	void receivePuck(float px, float py, float pz, float vx, float vy);
	void receiveImSubstitute(bool b);
	void receiveImOwner(bool b);
}
