/*
 * Builds the scene, then runs the engine's frames about 60 times a second on the main thread,
 * while a background thread queues each line read from standard input. At most one queued line is
 * typed per frame, and only on a frame where no key is held. Host.Type gives a line to a focused
 * TMP input field first; otherwise it goes to the Uduino manager, the Leap frame, a dump of the
 * object tree or a key press, and anything else is logged. The loop ends once input has closed,
 * the queue is empty and no key is held, and then the engine quits.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;

using Leap;
using Leap.Unity;
using TMPro;
using Uduino;
using UnityEngine;
using UnityEngine.Video;

using Object = UnityEngine.Object;

/// Starts the display: builds the scene, then runs its frames at 60 a second, taking typed lines
/// (keys, text for a focused field, the board's and the hands' lines, "scene") from standard input.
public static class Program {
    public static void Main() {
        Scene.Build();
        ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        bool ended = false;
        // Console.ReadLine blocks, so reading runs on its own background thread. ReadLine returns
        // null once input closes, which sets ended so the frame loop can stop after the queue
        // drains.
        new Thread(() => {
            string line;
            while ((line = Console.ReadLine()) != null) { lines.Enqueue(line); }
            ended = true;
        }) { IsBackground = true }.Start();

        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        for (double next = 0.0; ; ) {
            if (!Input.anyKey && lines.TryDequeue(out string line)) { Host.Type(line); }
            else if (ended && lines.IsEmpty && !Input.anyKey) { break; }
            Engine.Frame();
            // The next frame is due one sixtieth of a second after the last target, but never
            // earlier than now. If a frame ends at 0.010 s, the target 0.0167 s gives a 6.7 ms
            // sleep. A frame that overruns to 0.050 s moves the target to 0.050 s, so late frames
            // are not run back to back to catch up.
            next = Math.Max(next + 1.0 / 60.0, clock.Elapsed.TotalSeconds);
            Thread.Sleep(TimeSpan.FromSeconds(next - clock.Elapsed.TotalSeconds));
        }
        Engine.Quit();
    }
}

/// The host's keyboard and devices, driven by typed lines
public static class Host {
    public static void Type(string line) {
        // Splitting into at most two parts keeps everything after the first word together, so
        // "arduino a b" passes "a b" to the board.
        string[] words = line.Split(' ', 2);
        TMP_InputField field = Object.FindObjectsOfType<TMP_InputField>().FirstOrDefault(f => f.isFocused);
        // A focused field takes the whole line, so while one has focus no key, hand or scene line
        // acts.
        if (field != null) { field.Submit(line); }
        else if (words[0] == "arduino" && words.Length > 1) { Object.FindObjectOfType<UduinoManager>().Receive(words[1]); }
        else if (words[0] == "hand") { SetHand(line.Split(' ')); }
        else if (line == "scene") { ShowScene(); }
        else if (Enum.TryParse(line, out KeyCode key) && Enum.IsDefined(key)) { Input.Press(key); }
        else { Debug.Log("Unknown line: " + line); }
    }

    /// "hand left|right grab (x,y,z,w) (x,y,z)" puts that hand in the Leap frame; "hand" empties it
    static void SetHand(string[] words) {
        Frame frame = Object.FindObjectOfType<LeapServiceProvider>().frame;
        frame.Hands.Clear();
        if (words.Length < 5) { return; }
        // The line is split on every space, so each tuple must have none, as in "hand left 0.5
        // (0,0,0,1) (0,0.2,0)".
        float[] rotation = Numbers(words[3]), position = Numbers(words[4]);
        frame.Hands.Add(new Hand {
            IsLeft = words[1] == "left",
            GrabStrength = float.Parse(words[2], CultureInfo.InvariantCulture),
            Rotation = new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3]),
            PalmPosition = new Vector3(position[0], position[1], position[2])
        });
    }

    static float[] Numbers(string tuple) {
        return tuple.Trim('(', ')').Split(',').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
    }

    /// Writes each object with what shows of it
    static void ShowScene() {
        foreach (GameObject root in Engine.Roots()) { Show(root.transform, root.name); }
    }

    static void Show(Transform t, string path) {
        string shows = string.Concat(t.gameObject.GetComponents<Component>().Select(Describe));
        Debug.Log($"{path} [{(t.gameObject.activeSelf ? "active" : "inactive")}] {t.localPosition} {t.localRotation}{shows}");
        foreach (Transform child in t) { Show(child, path + "/" + child.gameObject.name); }
    }

    static string Describe(Component c) {
        switch (c) {
            case Renderer r:
                Material m = r.sharedMaterial;
                // A material with a _MainColor property shows that colour; any other shows its
                // main texture's name, or nothing after "texture" when it has none.
                return $" | renderer {(r.enabled ? "on" : "off")} " + (m.HasProperty("_MainColor") ? "_MainColor " + m.GetColor("_MainColor") : "texture " + m.mainTexture?.name);
            case TextMeshProUGUI text:
                return $" | text \"{text.text}\"" + (text.enabled ? "" : " (hidden)");
            case UnityEngine.UI.Text text:
                return $" | text \"{text.text}\"";
            case Camera camera:
                return " | field of view " + camera.fieldOfView + ", blits through " + string.Join(", ", Graphics.blits.Select(b => b.name + (b.HasProperty("_Flip") ? " _Flip " + b.GetFloat("_Flip") : "")));
            case VideoPlayer player:
                return $" | video {player.clip?.name} {(player.isPlaying ? "playing" : "stopped")} at {player.time}s";
            default:
                return "";
        }
    }
}
