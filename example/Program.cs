// The example host: plays the engine's part for the game root. It creates the root GameObject with
// ValeguardGame, sends the engine messages in Unity's order with Time advancing by a fixed step,
// and prints as text what a player's screen would show.
using System;
using UnityEngine;

namespace Pritanor.Example {
    public static class Program {
        public static int Main(string[] args) {
            int frames = args.Length > 0 ? int.Parse(args[0]) : 600;
            StandInEngine.Reset();
            var root = new GameObject("Valeguard");
            ValeguardGame game = root.AddComponent<ValeguardGame>();
            string message = null, battleMessage = null;
            for (int frame = 0; frame < frames; frame++) {
                StandInEngine.Frame(1f / 30f);
                if (game.Council.LastMessage != message) { message = game.Council.LastMessage; Console.WriteLine("[council] " + message); }
                if (game.Battle.EventMessage != battleMessage) { battleMessage = game.Battle.EventMessage; Console.WriteLine("[battle] " + battleMessage); }
            }
            StandInEngine.Quit();
            Console.WriteLine("Ran " + frames + " frames.");
            return 0;
        }
    }
}
