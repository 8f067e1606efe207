// Does the host's part: a world where "Host" is the listen-server host and each argument is another
// online player; loads WeldeTor as BepInEx does; then each line of standard input is typed into the console.
using System.IO;
using UnityEngine;

StandInWorld.Join("Host", 1L, server: true);
for (int index = 0; index < args.Length; index++) StandInWorld.Connect(args[index], index + 2L);
BepInEx.Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
new GameObject("BepInEx_Manager").AddComponent<WeldeTor.Plugin>();
Time.Frame();
while (System.Console.ReadLine() is string line)
{
    System.Console.WriteLine("> " + line);
    Console.instance!.TryRunCommand(line);
    for (int frame = 0; frame < 3; frame++) Time.Frame();
}
