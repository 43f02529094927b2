/*
 * Runs the built Player's production acceptance modes as separate processes and checks the JSON
 * reports and images they leave in a per-test temporary folder. Every run first writes a contact
 * spec whose source hash is read from an in-process production scene. It then passes that spec and
 * the folder on the command line. Tests read reports back with Report and turn JSON arrays into
 * string arrays with Texts. Dispose resets EngineLoop and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static Start;
using V = CatProductionValidation;

// The built Player's production acceptance runs, each given a contact spec for the placeholder's four feet.
public class AcceptanceTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class anew for each test, so every test gets its own temporary
    /// directory. The spec and all reports land here, and Dispose removes it recursively.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("acceptance").FullName;

    public void Dispose() { EngineLoop.Reset(); Directory.Delete(dir, true); }

    (int code, string output) Run(string args, string input = "")
    {
        // The scene is built here only to read the asset source hash that the spec carries. The
        // spec names one IdleStand case with one contact window per foot.
        var spec = new V.ContactSpec { sourceHash = ProductionScene.Build().GetComponent<CatProductionGallery>().assets.sourceSha256, feet = new V.ContactFoot[4], cases = new[] { new V.ContactCase { clip = "IdleStand", windows = new V.ContactWindow[4] } } };
        // Reset clears the scene just built, so nothing from it remains while the Player runs as a
        // separate process.
        EngineLoop.Reset();
        // Feet F0 to F3 take one vertex each, 12 to 15, and a .03 m foot length. Each window names
        // its foot and ends at 2.
        for (int i = 0; i < 4; i++) { spec.feet[i] = new V.ContactFoot { name = "F" + i, vertices = new[] { 12 + i }, footLengthMeters = .03f }; spec.cases[0].windows[i] = new V.ContactWindow { foot = "F" + i, end = 2 }; }
        File.WriteAllText(Path.Combine(dir, "spec.json"), JsonUtility.ToJson(spec));
        // The spec path and the evidence folder follow the mode flags, so every report and image
        // these tests read is written under dir.
        return Start.Run($"production {args} -contactSpec {dir}/spec.json -evidenceOutput {dir}", input);
    }

    /// <summary>
    /// Report names are relative to dir and may include a subfolder, as in
    /// MixedPetLayers/mixed-pet-layers.json.
    /// </summary>
    JObject Report(string name) => JObject.Parse(File.ReadAllText(Path.Combine(dir, name)));
    static string[] Texts(JToken list) => list.ToObject<string[]>();

    [Fact]
    public void ValidateCoreRunsTheGivenCaseThenReconnectsAndWakesTheCat()
    {
        // Exit code 0 means success. The core report must list the requested empty-food case
        // first, followed by two further scenarios in that order.
        Assert.Equal(0, Run("-validateCore -coreCases empty-food").code);
        var report = Report("core-runtime-30fps-real-time_1x_Core_scenarios.json");
        Assert.Equal("RUNTIME_PASS", (string)report["status"]);
        Assert.Equal(new[] { "empty-food", "actual-tcp-disconnect-recovery", "sleep-pet-legal-interrupt" }, Texts(report["scenarios"]));
        Assert.Contains("FoodRefilled", Texts(report["semanticEvents"]));
        Assert.Equal("RUNTIME_PASS", (string)Report("live-presenter-contacts.json")["status"]);
        Assert.True(File.Exists(Path.Combine(dir, "live-litter-tray.json")) && File.Exists(Path.Combine(dir, "presentation-playback-rates.json")));
        Assert.True(File.Exists(Path.Combine(dir, "ActualView", "empty-food_generation2.png")));
    }

    [Fact]
    public void PetLayersSampleIrritatedInEveryPoseAndFailOnlyOnStillArt()
    {
        // Exit code 1 is the expected result here. Every failure message must match one of the two
        // still-art patterns.
        Assert.Equal(1, Run("-verifyPetLayers").code);
        var report = Report("MixedPetLayers/mixed-pet-layers.json");
        Assert.Equal(new[] { "pet", "pet-sit", "sleep-pet", "eat-pet" }, Texts(report["cases"]));
        // Every result row must carry exactly three samples.
        Assert.All(report["results"], c => Assert.Equal(3, c["samples"].Count()));
        Assert.All(Texts(report["failures"]), f => Assert.Matches("warning motion missing|shape channel mismatch", f));
    }

    [Fact]
    public void FaceOwnershipHasItsWriterAndFailsOnlyOnBlankBlinks()
    {
        // This run is expected to fail with 1. The failures list must hold exactly one entry, the
        // blink overlap message, while every wake status starts with TECH_PASS.
        Assert.Equal(1, Run("-verifyFaceOwnership").code);
        var report = Report("FaceOwnership/face-ownership.json");
        Assert.True((bool)report["independentFaceWriter"]);
        Assert.All(report["wakes"], w => Assert.StartsWith("TECH_PASS", (string)w["status"]));
        Assert.Equal(new[] { "idle-micro-face-ownership: actual active micro/positive Body blink overlap not observed" }, Texts(report["failures"]));
    }

    [Fact]
    public void SoakRunsAutonomouslyUntilAStopRequest()
    {
        string stop = Path.Combine(dir, "stop");
        // This task is not awaited. After about 8 seconds the stop file appears at the path given
        // by -acceptanceStopFile. That stop must end the soak with exit code 2 and INTERRUPTED
        // status.
        Task.Delay(8000).ContinueWith(_ => File.WriteAllText(stop, ""));
        Assert.Equal(2, Run("-soakCore -acceptanceStopFile " + stop).code);
        var report = Report("core-runtime-30fps-real-time_1x_autonomous_soak.json");
        Assert.Equal("INTERRUPTED", (string)report["status"]);
        Assert.True((int)report["actualMeshSamples"] > 0);
        Assert.Contains("INTERRUPTED_BY_STOP_REQUEST", Texts(report["failures"]));
    }

    [Fact]
    public void ValidateCoreQuitsWithAFailureWhenTheCoreNeverConnects()
    {
        // Something that is not the bridge holds its port and answers no Core frame.
        using var other = new HttpListener { Prefixes = { "http://127.0.0.1:43127/" } };
        other.Start();
        // Answers every request with an empty JSON object while the listener runs. The using
        // declaration stops the listener when the test ends.
        Task.Run(() => { while (other.IsListening) { var c = other.GetContext(); using (c.Response) c.Response.OutputStream.Write("{}"u8); } });
        // Standard input asks the Player to wait 40 and then quit. With the port held, the run
        // must end with exit code 1, and its first failure must name the connect timeout.
        Assert.Equal(1, Run("-validateCore", "wait 40\nquit\n").code);
        Assert.Contains("Core launch/connect timeout", Texts(Report("core-runtime-30fps-failed.json")["failures"])[0]);
    }

    [Fact]
    public void CaptureFixtureRefillsTheFirstCase()
    {
        // The screen command prints the controls. Seeing the Eat goal and EatLoop shows that the
        // first of the two cases, empty-food, got food during the wait.
        var (code, output) = Run("-captureCoreFrames -coreCases empty-food,pet", "wait 12\nscreen\nquit\n");
        Assert.Equal(0, code);
        Assert.Contains("label Eat / EatLoop", output);
    }
}
