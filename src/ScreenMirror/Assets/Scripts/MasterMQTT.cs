/*
 * MQTT client that connects to a configured broker and subscribes to one room's three opacity
 * topics and its heartbeat topic. Each opacity message is forwarded as raw bytes to the room's
 * master opacity topic. Heartbeat payloads serve as client keys whose timers Update ages each
 * frame, so numActive counts senders heard from within the last 5 seconds.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using System.Threading.Tasks;

public class MasterMQTT : M2MqttUnity.M2MqttUnityClient
{
    public string roomId;

    public string brokerHost;
    public int mqttPort;
    public string brokerUser;
    public string brokerPass;

    private int numActive;

    public Dictionary<string, float> ActiveTimes = new Dictionary<string, float>();

    void Start()
    {
        brokerAddress = brokerHost;
        brokerPort = mqttPort;
        ConnectionSucceeded +=  OnConnectionSuccess;
        // Each failure schedules another attempt, so retries continue every 5 seconds until one
        // succeeds.
        ConnectionFailed += async () => {
            // wait 5 seconds then try to reconnect again
            await Task.Delay(TimeSpan.FromSeconds(5));
            Connect();
        };
        mqttUserName = brokerUser;
        mqttPassword = brokerPass;

        Connect();
    }

    private void OnConnectionSuccess()
    {
        SubscribeRoom();
    }

    private void SubscribeRoom()
    {
        string[] listenSub = new string[] { $"narvibrain/{roomId}/model/opacity_phone", $"narvibrain/{roomId}/model/opacity_pc", $"narvibrain/{roomId}/model/opacity_vr", $"narvibrain/{roomId}/stats/heartbeat" };
        byte[] listenSubQos = new byte[] { MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE, MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE, MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE, MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE};
        client.Subscribe(listenSub, listenSubQos);
    }

    /// <summary>
    /// Topics are compared exactly against strings built from roomId.
    /// </summary>
    protected override void DecodeMessage(string topic, byte[] message)
    {
        string messageText = System.Text.Encoding.UTF8.GetString(message);
        string[] opacityTopics = new string[] { $"narvibrain/{roomId}/model/opacity_phone", $"narvibrain/{roomId}/model/opacity_pc", $"narvibrain/{roomId}/model/opacity_vr" };

        if (opacityTopics.Contains(topic))
        {
            client.Publish($"narvibrain/{roomId}/model/opacity_master", message);
        }
        else if (topic == $"narvibrain/{roomId}/stats/heartbeat")
        {
            // check the active times for the client and reset them. If they don't exist, add them
            if (!ActiveTimes.ContainsKey(messageText))
            {
                // Entries are only ever added or reset to 0, never removed.
                ActiveTimes.Add(messageText, 0f);
            }
            else
            {
                ActiveTimes[messageText] = 0;
            }
        }
    }

    protected override void Update()
    {
        // ToList takes a snapshot because the dictionary is written through its indexer inside the
        // loop. Example: a key at 4.9 s plus a 0.2 s frame becomes 5.1 and no longer counts as
        // active.
        foreach((string k,float v) in ActiveTimes.ToList())
        {
            ActiveTimes[k] = v + Time.deltaTime;
        }
        numActive = ActiveTimes.Count(pair => pair.Value < 5);
        base.Update();
    }
}
