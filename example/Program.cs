// The host's part: BepInEx's chainloader loads the plug-ins beside the program, the game starts a
// world, and each line of standard input runs on the game's console, one frame passing after it.
BepInEx.Bootstrap.Chainloader.Start();
World.Start();
for (var line = System.Console.ReadLine(); line != null; line = System.Console.ReadLine())
{
    Console.instance.TryRunCommand(line);
    UnityEngine.Time.Step(0.1f);
}
World.End();
