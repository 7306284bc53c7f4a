/*
 * Plain record of a server's description, host, port and practice flag.
 */
using UnityEngine;

public class Server {
	private string description;
	public string host;
	public int port;
	public bool practice;
	
	public Server(string d, string h, int port, bool prac) {
		description = d;
		host = h;
		this.port = port;
		practice = prac;
	}
}
