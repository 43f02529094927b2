/*
 * Talks to a local Core bridge through HTTP POSTs and feeds each reply to the presenter and then
 * to OnFrame subscribers. Start checks health and, if nothing answers, launches a node bridge that
 * it then owns. It sends /reset and loops forever with one request at a time: /connect after a
 * silent period, else the oldest queued command, else a /step carrying the real seconds not yet
 * given to the Core. Send keeps the session, generation, frame and event cursor from each good
 * reply and sends them back with the next request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Reply shape parsed by JsonUtility; requiresSynchronization makes the client rebase its step
/// clock to now.
/// </summary>
[Serializable] public class CatProductionCoreEnvelope { public string sessionId; public string scenario; public string error; public int generation; public bool requiresSynchronization; public CatFrame frame; }

// Drives the presenter from the Core bridge's /core/... commands, stepping the Core by real elapsed time.
public class CatProductionCoreClient : MonoBehaviour
{
    public CatProductionPresenter presenter;
    public string scenario = "autonomous";

    const string BaseUrl = "http://127.0.0.1:43127";
    public bool Connected { get; private set; }
    public string Error { get; private set; } = "";
    public CatFrame Frame { get; private set; }
    public int Generation { get; private set; }
    public string SessionId { get; private set; } = "";
    public int Cursor { get; private set; }
    public event Action<CatProductionCoreEnvelope> OnFrame;
    /// <summary>
    /// Commands wait here and are sent strictly in order, ahead of any step; ResetCase drops any
    /// that are still waiting.
    /// </summary>
    readonly Queue<string> queue = new Queue<string>();
    /// <summary>
    /// steppedAt is the real time already handed to the Core; a silentUntil above zero means a
    /// simulated outage is running.
    /// </summary>
    float steppedAt, silentUntil; bool healthy;
    Process ownedServer;

    /// <summary>
    /// Every request carries elapsed seconds, the last event id as after, and the current scenario
    /// and session.
    /// </summary>
    [Serializable] class CommandBody { public float seconds; public int after; public string scenario, sessionId; }

    /// <summary>
    /// Clearing first means pets or refills queued for the previous case are not sent after the
    /// reset.
    /// </summary>
    public void ResetCase(string name) { scenario = name; queue.Clear(); queue.Enqueue("/reset"); }
    public void Pet() => queue.Enqueue("/pet");
    public void RefillFood() => queue.Enqueue("/refill-food");
    public void RefillWater() => queue.Enqueue("/refill-water");
    public void CleanLitter() => queue.Enqueue("/clean-litter");
    public void Save() => queue.Enqueue("/save");
    public void Load() => queue.Enqueue("/load");
    // Really stops talking for the given seconds, then reconnects to the same session.
    public void DisconnectForAcceptance(float seconds) { Connected = false; silentUntil = Time.realtimeSinceStartup + seconds; }

    IEnumerator Start()
    {
        yield return Health(2);
        if (!healthy)
        {
            // The repository root is taken as the directory above the folder that contains
            // dataPath.
            string root = Directory.GetParent(Directory.GetParent(Application.dataPath).FullName).FullName;
            string script = Path.Combine(root, "Tools", "CatWhitebox", "server.js");
            try { ownedServer = Process.Start(new ProcessStartInfo("node", "\"" + script + "\"") { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true }); }
            catch (Exception e) { Error = "Cannot start Core bridge: " + e.Message; yield break; }
            // Polls health up to 40 times at 0.25 s intervals, each poll with a 1 s timeout.
            for (int attempt = 0; attempt < 40 && !healthy; attempt++) { yield return new WaitForSecondsRealtime(.25f); yield return Health(1); }
        }
        if (!healthy) { Error = "Core bridge unavailable. Run npm run whitebox:server in the repository."; yield break; }
        yield return Send("/reset");
        while (true)
        {
            if (silentUntil > 0)
            {
                // Nothing is sent during a simulated outage; when it ends, /connect rejoins the
                // session and stepping resumes.
                if (Time.realtimeSinceStartup < silentUntil) { yield return null; continue; }
                silentUntil = 0; yield return Send("/connect");
            }
            else if (queue.Count > 0) yield return Send(queue.Dequeue());
            else yield return Send("/step", Time.realtimeSinceStartup - steppedAt);
        }
    }

    IEnumerator Health(int timeout)
    {
        using (var health = UnityWebRequest.Get(BaseUrl + "/health")) { health.timeout = timeout; yield return health.SendWebRequest(); healthy = health.result == UnityWebRequest.Result.Success; }
    }

    IEnumerator Send(string path, float seconds = 0)
    {
        // Advancing steppedAt by the seconds sent means each step carries only new time: with
        // steppedAt at 10.0 and now at 10.3, the step sends 0.3 s and steppedAt becomes 10.3.
        if (path == "/step") steppedAt += seconds;
        string json = JsonUtility.ToJson(new CommandBody { seconds = seconds, after = Cursor, scenario = scenario, sessionId = SessionId });
        using (var req = new UnityWebRequest(BaseUrl + "/core" + path, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 10;
            yield return req.SendWebRequest();
            CatProductionCoreEnvelope envelope = req.result == UnityWebRequest.Result.Success ? JsonUtility.FromJson<CatProductionCoreEnvelope>(req.downloadHandler.text) : null;
            // A failed or frameless reply clears Connected only on a connection error; other
            // errors keep it and just set Error.
            if (envelope == null || envelope.frame == null) { Connected &= req.result != UnityWebRequest.Result.ConnectionError; Error = path + ": " + (envelope != null ? envelope.error : req.error + " " + req.downloadHandler.text); yield break; }
            // Stays false while a silent period is pending.
            Connected = silentUntil <= 0; Error = "";
            SessionId = envelope.sessionId; Generation = envelope.generation; Frame = envelope.frame; Cursor = envelope.frame.lastEventId;
            if (envelope.requiresSynchronization) steppedAt = Time.realtimeSinceStartup;
            if (presenter && presenter.enabled) presenter.ApplyEnvelope(envelope);
            // The presenter is updated before subscribers run, so handlers read its post-envelope
            // state.
            OnFrame?.Invoke(envelope);
        }
    }

    void OnDestroy()
    {
        // Only a bridge that this client started is killed, and exceptions while killing it are
        // ignored.
        if (ownedServer == null) return;
        try { if (!ownedServer.HasExited) ownedServer.Kill(); ownedServer.Dispose(); }
        catch (Exception) { }
    }
}
