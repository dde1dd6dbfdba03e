/*
 * Program entry point: creates the game, runs it, then disposes it when Main exits.
 */
using Buildaria;

class Program {
	static void Main(string[] args) {
		using var game = new Game1();
		game.Run();
	}
}
