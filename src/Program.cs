using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Net.Http;
using System.Text.Json;
using Buildaria;

class Program {
	static void Main(string[] args) {
		// Disposed after Run returns, releasing the window and graphics resources.
		using var game = new Game1();
		// Blocks until the game exits.
		game.Run();
	}
}
