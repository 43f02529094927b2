/*
 * Keeps a local HTTP simulation server in step with the scene. It checks the health endpoint,
 * starts server.js with node if nothing answers, resets with the chosen scenario and seed, then
 * loops sending either queued commands or fixed .25 s steps. Each response is parsed as a
 * CatFrame, handed to the bridge, and its lastEventId is kept as Cursor, which later requests send
 * as after. Queued commands always go before steps, and only one request is in flight at a time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class CatWhiteboxClient : MonoBehaviour
{
    public CatPresentationBridge bridge;
    public string scenario = "empty-food";
    public int seed = 12345;
    public bool paused;
    public float speed = 1;

    const string BaseUrl = "http://127.0.0.1:43127";
    public bool Connected { get; private set; }
    public string Error { get; private set; } = "";
    public int Cursor { get; private set; }
    Queue<ActionCommand> queue = new Queue<ActionCommand>();
    /// <summary>
    /// Set only when this component started the server itself, so OnDestroy never kills a server
    /// that was already running.
    /// </summary>
    System.Diagnostics.Process ownedServer;

    [System.Serializable] class CommandBody { public float seconds; public int after; public int seed; public string scenario; public string policy; }
    class ActionCommand { public string path; public string json; public bool synchronize; }

    /// <summary>
    /// A null json makes Send build the default body at send time, so it uses the Cursor and
    /// scenario current then, not at enqueue time.
    /// </summary>
    public void Enqueue(string path, bool synchronize = false) => queue.Enqueue(new ActionCommand{path=path,synchronize=synchronize});
    public void EnqueueJson(string path, string json) => queue.Enqueue(new ActionCommand{path=path,json=json});

    /// <summary>
    /// Pending commands are dropped so nothing queued for the old scenario runs after the reset;
    /// the new scenario name goes into the reset body.
    /// </summary>
    public void ResetCase(string name)
    {
        scenario = name;
        queue.Clear();
        Enqueue("/reset", true);
    }

    IEnumerator Start()
    {
        using (var health = UnityWebRequest.Get(BaseUrl + "/health"))
        {
            health.timeout = 2;
            yield return health.SendWebRequest();
            Connected = health.result == UnityWebRequest.Result.Success;
        }
        if (!Connected)
        {
            // The script path is resolved from the folder above the Unity project; a project at
            // X/Game gives X/Tools/CatWhitebox/server.js.
            string project = System.IO.Directory.GetParent(Application.dataPath).FullName;
            string root = System.IO.Directory.GetParent(project).FullName;
            string script = System.IO.Path.Combine(root, "Tools", "CatWhitebox", "server.js");
            try
            {
                ownedServer = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("node", "\"" + script + "\"") { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true });
            }
            catch (System.Exception e) { Error = "Cannot start Core bridge: " + e.Message; yield break; }
            // Up to 40 polls .25 s apart, so roughly 10 s plus request time before giving up.
            for (int attempt = 0; attempt < 40 && !Connected; attempt++)
            {
                yield return new WaitForSecondsRealtime(.25f);
                using (var health = UnityWebRequest.Get(BaseUrl + "/health")) { health.timeout = 1; yield return health.SendWebRequest(); Connected = health.result == UnityWebRequest.Result.Success; }
            }
        }
        if (!Connected) { Error = "Core bridge unavailable. Run npm run whitebox:server in the repository."; yield break; }
        yield return Send("/reset", JsonUtility.ToJson(new CommandBody { seed = seed, scenario = scenario }), true);
        float previous = Time.realtimeSinceStartup;
        float accumulator = 0;
        while (Connected)
        {
            float now = Time.realtimeSinceStartup;
            // Real time is scaled by speed, and each frame gap is capped at .5 s, so a 3 s hitch
            // at speed 1 yields only two steps. At speed 2 a .1 s frame adds .2; two such frames
            // reach .4, send one step and keep .15.
            if (!paused) accumulator += Mathf.Min(.5f, now - previous) * speed;
            previous = now;
            if (queue.Count > 0)
            {
                var item = queue.Dequeue();
                yield return Send(item.path, item.json, item.synchronize);
                // A synchronizing command such as a reset discards time accumulated before it, so
                // no backlog of steps runs against the new state.
                if (item.synchronize) accumulator = 0;
            }
            else if (accumulator >= .25f && !paused)
            {
                accumulator -= .25f;
                yield return Send("/step", JsonUtility.ToJson(new CommandBody { seconds = .25f, after = Cursor }), false);
            }
            else yield return null;
        }
    }

    IEnumerator Send(string path, string json, bool synchronize)
    {
        if (json == null) json = JsonUtility.ToJson(new CommandBody { after = Cursor, seed = seed, scenario = scenario, policy = "ExactContinuation" });
        using (var req = new UnityWebRequest(BaseUrl + path, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 10;
            yield return req.SendWebRequest();
            // On failure, Cursor and the bridge stay unchanged, and Error holds the path, error
            // and response body until a later request succeeds.
            if (req.result != UnityWebRequest.Result.Success) { Error = path + ": " + req.error + " " + req.downloadHandler.text; yield break; }
            CatFrame frame = JsonUtility.FromJson<CatFrame>(req.downloadHandler.text);
            bridge.Apply(frame, synchronize);
            Cursor = frame.lastEventId;
            Error = "";
        }
    }

    void OnDestroy()
    {
        if (ownedServer != null)
        {
            // Any exception while killing or disposing the started process is swallowed.
            try { if (!ownedServer.HasExited) ownedServer.Kill(); ownedServer.Dispose(); }
            catch (System.Exception) { }
        }
    }
}
