// Plays the host: loads the plug-in, starts the game's asset manager, builds a small level with a
// player, hands the swing hook to the player and runs frames on the commands read from stdin.
using System;

var host = new Host();
host.Start();
Console.WriteLine("Commands: look X Y Z, use, release, move, jump, sprint, crouch, frames N, disable, click, quit");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
    foreach (string output in host.Run(line)) { Console.WriteLine(output); }
}
