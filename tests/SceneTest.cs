using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using UnityEngine;
using uPLibrary.Networking.M2Mqtt;
using Xunit;

using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// The scene as the start builds it, its output, the host's lines and a client watching narvibrain/#
public abstract class SceneTest : IDisposable {
    protected const string R = "narvibrain/room00_obrazo/";
    protected const string RoomList = "narvibrain/multiuser/roomlist";
    readonly TextWriter console = Console.Out;
    readonly StringWriter output = new StringWriter();
    protected readonly MqttClient watcher = new MqttClient("localhost", 1883);
    protected readonly ConcurrentQueue<(string topic, string message)> received = new ConcurrentQueue<(string, string)>();
    protected readonly MQTTSender sender;
    protected readonly ModelManager manager;
    protected readonly MasterMQTT master;

    protected SceneTest() {
        Console.SetOut(output);
        watcher.MqttMsgPublishReceived += (s, e) => received.Enqueue((e.Topic, Encoding.UTF8.GetString(e.Message)));
        watcher.Connect(Guid.NewGuid().ToString(), "test", "");
        watcher.Subscribe(new[] { "narvibrain/#" }, new byte[] { 1 });
        Scene.Build();
        sender = Object.FindObjectOfType<MQTTSender>();
        manager = Object.FindObjectOfType<ModelManager>();
        master = Object.FindObjectOfType<MasterMQTT>();
    }

    /// Runs the scene until both MQTT clients are connected
    protected void Start() {
        Until(() => Count("Connected to ") == 2);
    }

    protected string Output => output.ToString();

    protected int Count(string text) {
        return Output.Split(text).Length - 1;
    }

    protected bool Got(string topic, string message) {
        return received.Any(m => m.topic == topic && m.message == message);
    }

    /// Runs frames until the condition holds, failing after the bound
    protected void Until(Func<bool> condition, double seconds = 5.0) {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end) {
            Engine.Frame();
            Thread.Sleep(5);
        }
        Assert.True(condition(), "Timed out. Output:\n" + string.Join("\n", Output.Split('\n').TakeLast(40)));
    }

    /// Types a line as the host does, and runs frames until its key is released
    protected void Type(string line) {
        Host.Type(line);
        Until(() => !Input.anyKey);
    }

    protected void Publish(string topic, string message, bool retain = false) {
        watcher.Publish(topic, Encoding.UTF8.GetBytes(message), 1, retain);
    }

    protected Material Model(int index) {
        return manager.currentObject[index].GetComponentInChildren<Renderer>().sharedMaterial;
    }

    protected T Find<T>(string name) {
        return GameObject.Find(name).GetComponent<T>();
    }

    protected static bool Same(Quaternion a, Quaternion b) {
        return Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w) > 0.9999f;
    }

    public void Dispose() {
        Engine.Quit();
        watcher.Disconnect();
        Console.SetOut(console);
    }
}
