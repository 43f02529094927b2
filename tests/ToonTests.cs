/*
 * Checks the toon sample two ways. First it runs the built Player, which writes image sets and a
 * runtime check into the repository root. Then it builds the scene in-process, where panel buttons
 * switch material, background, view angle and turntable. Png reads a written file's PNG signature
 * and IHDR size, and Clean removes the output sets before and after the capture run.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;
using static Start;

public class ToonTests : IDisposable
{

    public void Dispose() => EngineLoop.Reset();

    /// <summary>
    /// Bytes 1 to 3 are the PNG signature letters. Width and height come from bytes 18–19 and
    /// 22–23, the low halves of the big-endian IHDR fields. Example: 768 is stored there as 0x03
    /// 0x00, giving 3 &lt;&lt; 8 | 0 = 768 and the text "PNG 768x768".
    /// </summary>
    static string Png(string name) { var b = File.ReadAllBytes(Path.Combine(Root, name)); return $"{(char)b[1]}{(char)b[2]}{(char)b[3]} {b[18] << 8 | b[19]}x{b[22] << 8 | b[23]}"; }

    static void Clean()
    {
        // Clean also runs in finally, so the root is left without outputs even when an assertion
        // fails midway.
        foreach (var set in new[] { "Stills", "DesktopSize", "Frames" }) if (Directory.Exists(Path.Combine(Root, set))) Directory.Delete(Path.Combine(Root, set), true);
        File.Delete(Path.Combine(Root, "runtime-check.json"));
    }

    [Fact]
    public void CaptureRunWritesTheSetsAndTheRuntimeCheck()
    {
        Clean();
        try
        {
            Assert.Equal(0, Run("toon -captureSample").code);
            // The check report must state that the source mesh is unchanged. The file count and
            // image sizes below are fixed expectations for each set.
            Assert.Contains("\"sourceMeshUnchanged\":true", File.ReadAllText(Path.Combine(Root, "runtime-check.json")));
            Assert.Equal(27, Directory.GetFiles(Path.Combine(Root, "Stills")).Length);
            Assert.Equal("PNG 768x768", Png("Stills/C_Side_bg2.png"));
            Assert.Equal("PNG 256x256", Png("DesktopSize/A_Front45_bg1.png"));
            Assert.Equal("PNG 384x384", Png("Frames/Turntable/B/0089.png"));
            Assert.Equal("PNG 384x384", Png("Frames/ExistingRootMotion/C/0089.png"));
            Assert.Equal("PNG 384x384", Png("Frames/SkinProbe/A/0044.png"));
        }
        finally { Clean(); }
    }

    [Fact]
    public void PanelSwitchesMaterialBackgroundAngleAndTurntable()
    {
        ToonScene.Build();
        EngineLoop.Frame();
        var runner = UnityEngine.Object.FindFirstObjectByType<ToonSampleRunner>();
        var eye = runner.view.transform;
        // The scene opens on variant B, the second material.
        Assert.Same(runner.variants[1], runner.skin.sharedMaterial);
        void Click(string label) { EngineLoop.Click(label); EngineLoop.Frame(); }

        Click("C");
        Assert.Same(runner.variants[2], runner.skin.sharedMaterial);
        // C turns the outline on and A turns it off.
        Assert.True(runner.outline.drawOutline);
        Click("A");
        Assert.Same(runner.variants[0], runner.skin.sharedMaterial);
        Assert.False(runner.outline.drawOutline);

        // Desktop adds a backdrop object and a dark background; Light removes the backdrop and
        // sets a light background.
        Click("Desktop");
        Assert.NotNull(GameObject.Find("Synthetic desktop backdrop"));
        Assert.Equal(new Color(0.09f, 0.12f, 0.16f), runner.view.backgroundColor);
        Click("Light");
        Assert.Null(GameObject.Find("Synthetic desktop backdrop"));
        Assert.Equal(new Color(0.95f, 0.93f, 0.88f), runner.view.backgroundColor);

        Click("Side");
        // Side puts the eye .6 m along +z at height .14.
        Assert.True(Vector3.Distance(new Vector3(0, .14f, .6f), eye.position) < .001f);
        Click("Turntable");
        Assert.Contains("toggle [x] Turntable", EngineLoop.Controls);
        EngineLoop.Frame();
        var spun = eye.position;
        EngineLoop.Frame();
        // With the turntable on, two successive frames must leave the eye in different places.
        Assert.NotEqual(spun, eye.position);
        Click("45 deg");
        EngineLoop.Frame();
        // 45 deg must put the eye at radius .6 and angle pi/4 and turn the turntable off.
        Assert.True(Vector3.Distance(new Vector3(.6f * Mathf.Cos(Mathf.PI / 4), .14f, .6f * Mathf.Sin(Mathf.PI / 4)), eye.position) < .001f);
        Assert.Contains("toggle [ ] Turntable", EngineLoop.Controls);
    }
}
