/*
 * Starts the scene named by the first argument, or prints usage and returns 2. It then hands
 * EngineLoop.Run a callback that replays commands from standard input. A background thread only
 * enqueues lines. The callback dequeues them, dispatches them to EngineLoop's input hooks, and
 * returns false on quit and true otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine;

public static class Program
{
    static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    public static int Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : "")
        {
            case "whitebox": WhiteboxScene.Build(false); break;
            case "whitebox-validation": WhiteboxScene.Build(true); break;
            case "production": ProductionScene.Build(); break;
            case "toon": ToonScene.Build(); break;
            default: Console.Error.WriteLine("usage: Player whitebox|whitebox-validation|production|toon [arguments...]"); return 2;
        }
        var input = new ConcurrentQueue<string>();
        // A background thread, so one blocked in ReadLine does not keep the process alive; it
        // stops at end of input, when ReadLine gives null.
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) input.Enqueue(line); }) { IsBackground = true }.Start();
        float held = 0;
        return EngineLoop.Run(() =>
        {
            // Time is checked before dequeuing, so while a wait holds, no line is taken and the
            // rest stay queued for later calls. For example, wait 1.5 at t = 10 holds later
            // commands until t reaches 11.5.
            while (Time.realtimeSinceStartup >= held && input.TryDequeue(out var line))
            {
                var p = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (p.Length > 0 ? p[0] : "")
                    {
                        case "click": EngineLoop.Click(string.Join(" ", p[1..])); break;
                        case "type": EngineLoop.Type(int.Parse(p[1]), string.Join(" ", p[2..])); break;
                        case "slide": EngineLoop.Slide(int.Parse(p[1]), F(p[2])); break;
                        // mouse passes its one point as both start and end, so the press and
                        // release happen in place.
                        case "mouse": EngineLoop.Mouse(int.Parse(p[1]), F(p[2]), F(p[3]), F(p[2]), F(p[3])); break;
                        case "drag": EngineLoop.Mouse(int.Parse(p[1]), F(p[2]), F(p[3]), F(p[4]), F(p[5])); break;
                        case "wait": held = Time.realtimeSinceStartup + F(p[1]); break;
                        case "screen": Console.WriteLine(string.Join(Environment.NewLine, EngineLoop.Controls)); break;
                        case "quit": return false;
                        case "": break;
                        default: throw new FormatException();
                    }
                }
                catch (Exception) { Console.Error.WriteLine("bad command: " + line); }
            }
            return true;
        });
    }
}
