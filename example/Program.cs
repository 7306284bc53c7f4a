using System;
using UnityEngine;

/// <summary>
/// The start: does what Unity's scene loading does, then runs the host's frame loop on the typed
/// input.
/// </summary>
public static class Program {
	public static void Main(string[] args) {
		Scene.Build();
		Host.Run(Console.In);
	}
}
