// The host's part in a game: BepInEx's chainloader loads PerfKit, then the engine runs its frames.
// The working directory is the game's folder. Argument: simulated seconds (3 when none is given).
using UnityEngine;

int seconds = args.Length > 0 ? int.Parse(args[0]) : 3;
new PerfKit.Plugin().Load();
// At 60 frames a second, three seconds make 180 frames.
for (int frame = 0; frame < seconds * 60; frame++)
    Engine.Frame(1f / 60);
