/*
 * Flags are found by exact match in the full process argument list, and a flag's value is the next
 * argument. A flag given last, or a value that does not parse, falls back to the default.
 */
using System;
using UnityEngine;

// Reads the Player command line and starts the Core acceptance runs it asks for.
public sealed class CatProductionLauncher : MonoBehaviour
{
    public static bool HasArgument(string key) => Array.IndexOf(Environment.GetCommandLineArgs(), key) >= 0;
    public static string StringArgument(string key, string fallback)
    {
        string[] args = Environment.GetCommandLineArgs(); int i = Array.IndexOf(args, key);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
    }
    public static int IntArgument(string key, int fallback) => int.TryParse(StringArgument(key, null), out int value) ? value : fallback;

    void Start()
    {
        if (HasArgument("-validateCore") || HasArgument("-soakCore") || HasArgument("-verifyPetLayers") || HasArgument("-verifyFaceOwnership"))
            gameObject.AddComponent<CatProductionCoreAcceptance>();
        if (HasArgument("-captureCoreFrames"))
        {
            CatProductionCoreClient client = GetComponent<CatProductionCoreClient>();
            // -coreCases a,b keeps only a. Without the flag, the client's current scenario is kept
            // up to its first comma.
            client.scenario = StringArgument("-coreCases", client.scenario).Split(',')[0];
            gameObject.AddComponent<CatProductionCoreCaptureFixture>().Configure(client);
        }
    }
}
