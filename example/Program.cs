/*
 * Runs a console loop over the shared World: each line's first word picks a call on the world, its
 * shop or its overlays, a rejected or unknown command reprints the usage, and every line ends with
 * one frame and a dump of the world's state.
 */
using System;
using System.Linq;
using Example;
using UnityEngine;

const string Usage = "commands: describe, open, buy N, reroll, back, details, day, gold N, pool ID..., supplier ID, daybook, save, load [ints...], quit";
using var world = new World();
Console.WriteLine(Usage);
Console.WriteLine(world.State());
for (string line; (line = Console.ReadLine()) != null;) {
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string[] rest = words.Skip(1).ToArray();
    // The number is -1 unless exactly one non-negative integer follows the command: "buy 2" gives
    // 2, while "buy", "buy 2 3" and "buy -1" give -1, which Buy and gold then reject.
    int number = rest.Length == 1 && int.TryParse(rest[0], out int parsed) && parsed >= 0 ? parsed : -1;
    bool done = true;
    switch (words[0]) {
        case "describe": Console.WriteLine(world.Shop.GetDescription()); break;
        case "open": world.Shop.Talk(); break;
        case "buy": done = world.Buy(number); break;
        case "reroll": world.Reroll(); break;
        case "back": world.Overlays.Cancel(false); break;
        case "details": world.Overlays.relicDetails.gameObject.SetActive(true); break;
        case "day": world.NextDay(); break;
        case "gold": done = number >= 0; if (done) world.Gold = number; break;
        case "pool": world.Shop.m_Options = rest.ToList(); break;
        case "supplier": done = rest.Length == 1; if (done) world.Supply(rest[0]); break;
        case "daybook": world.Daybook(); break;
        case "save": Console.WriteLine(string.Join(" ", world.Save())); break;
        case "load":
            // All() stops on the first word that is not an integer, and && then skips Load, so
            // int.Parse never sees a bad word; a bare "load" passes null, which makes Load use the
            // last save.
            done = rest.All(word => int.TryParse(word, out _)) && world.Load(rest.Length == 0 ? null : rest.Select(int.Parse).ToList());
            break;
        case "quit":
            // Destroy runs before Patched, so the count shows the patches that outlive the
            // plug-in's object.
            UnityEngine.Object.Destroy(world.Plugin);
            Console.WriteLine("plug-in destroyed; methods it still patches: " + world.Patched());
            return;
        default: done = false; break;
    }
    if (!done) Console.WriteLine(Usage);
    // The frame runs even after a rejected command, so every Update and LateUpdate has run before
    // the state is printed.
    MonoBehaviour.RunFrame();
    Console.WriteLine(world.State());
}
