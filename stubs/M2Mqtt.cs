// Stand-in for M2Mqtt's MqttClient, handing on to MQTTnet, and for M2MqttUnity's client base
// (M2MqttUnityClient), which connects off the main thread and hands messages on in Update.
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using MQTTnet;
using MQTTnet.Protocol;
using UnityEngine;
using MqttClient = uPLibrary.Networking.M2Mqtt.MqttClient;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt.Messages {
    public class MqttMsgBase {
        public const byte QOS_LEVEL_AT_MOST_ONCE = 0;
        public const byte QOS_LEVEL_AT_LEAST_ONCE = 1;
    }

    public class MqttMsgPublishEventArgs : EventArgs {
        public string Topic;
        public byte[] Message;
    }
}

namespace uPLibrary.Networking.M2Mqtt {
    public class MqttClient {
        readonly IMqttClient mqtt = new MqttClientFactory().CreateMqttClient();
        readonly string host;
        readonly int port;

        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;

        public MqttClient(string brokerHostName, int brokerPort) {
            host = brokerHostName;
            port = brokerPort;
            mqtt.ApplicationMessageReceivedAsync += e => {
                MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs { Topic = e.ApplicationMessage.Topic, Message = e.ApplicationMessage.Payload.ToArray() });
                return Task.CompletedTask;
            };
        }

        public string ClientId { get; private set; }

        /// <summary>
        /// Blocks until the connection is made and returns nothing, where M2Mqtt's Connect returns
        /// the broker's connect return code as a byte.
        /// </summary>
        public void Connect(string clientId, string username, string password) {
            ClientId = clientId;
            Wait(mqtt.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(host, port).WithClientId(clientId).WithCredentials(username, password).Build()));
        }

        public void Disconnect() {
            Wait(mqtt.DisconnectAsync());
        }

        public void Subscribe(string[] topics, byte[] qosLevels) {
            MqttClientSubscribeOptionsBuilder options = new MqttClientSubscribeOptionsBuilder();
            for (int i = 0; i < topics.Length; i++) { options.WithTopicFilter(topics[i], (MqttQualityOfServiceLevel)qosLevels[i]); }
            Wait(mqtt.SubscribeAsync(options.Build()));
        }

        public void Unsubscribe(string[] topics) {
            MqttClientUnsubscribeOptionsBuilder options = new MqttClientUnsubscribeOptionsBuilder();
            foreach (string topic in topics) { options.WithTopicFilter(topic); }
            Wait(mqtt.UnsubscribeAsync(options.Build()));
        }

        public void Publish(string topic, byte[] message) {
            Publish(topic, message, MqttMsgBase.QOS_LEVEL_AT_MOST_ONCE, false);
        }

        /// <summary>
        /// Returns nothing, where M2Mqtt's Publish returns the message id as a ushort.
        /// </summary>
        public void Publish(string topic, byte[] message, byte qosLevel, bool retain) {
            Wait(mqtt.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(message)
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qosLevel).WithRetainFlag(retain).Build()));
        }

        static void Wait(Task task) {
            task.GetAwaiter().GetResult();
        }
    }
}

namespace M2MqttUnity {
    public class M2MqttUnityClient : MonoBehaviour {
        public string brokerAddress = "localhost";
        public int brokerPort = 1883;
        /// <summary>
        /// This stub never reads the flag and always connects over plain TCP, whereas M2MqttUnity
        /// passes it on so the client connects over TLS.
        /// </summary>
        public bool isEncrypted;
        public string mqttUserName;
        public string mqttPassword;
        public bool autoConnect;
        protected MqttClient client;

        public event Action ConnectionSucceeded;
        public event Action ConnectionFailed;

        readonly ConcurrentQueue<Action> mainThread = new ConcurrentQueue<Action>();

        protected virtual void Awake() {
        }

        protected virtual void Start() {
            if (autoConnect) { Connect(); }
        }

        /// Hands what was received since the last frame to the main thread
        protected virtual void Update() {
            while (mainThread.TryDequeue(out Action action)) { action(); }
        }

        protected virtual void SubscribeTopics() {
        }

        protected virtual void DecodeMessage(string topic, byte[] message) {
        }

        /// Connects off the main thread; may be called from any thread
        public void Connect() {
            string host = brokerAddress, user = mqttUserName, password = mqttPassword;
            int port = brokerPort;
            Debug.Log($"Connecting to broker on {host}:{port}...");
            Task.Run(() => {
                MqttClient connecting = new MqttClient(host, port);
                connecting.MqttMsgPublishReceived += (sender, e) => mainThread.Enqueue(() => DecodeMessage(e.Topic, e.Message));
                try {
                    connecting.Connect(Guid.NewGuid().ToString(), user, password);
                } catch (Exception e) {
                    mainThread.Enqueue(() => {
                        Debug.Log($"CONNECTION FAILED! {host}:{port}: {e.Message}");
                        ConnectionFailed?.Invoke();
                    });
                    return;
                }
                mainThread.Enqueue(() => {
                    client = connecting;
                    Debug.Log($"Connected to {host}:{port} as {client.ClientId}");
                    SubscribeTopics();
                    ConnectionSucceeded?.Invoke();
                });
            });
        }

        protected virtual void OnApplicationQuit() {
            client?.Disconnect();
        }
    }
}
