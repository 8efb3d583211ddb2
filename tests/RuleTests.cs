using System;
using System.Linq;

using TMPro;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

using Object = UnityEngine.Object;

/// The rules, branches and error paths that the jobs rest on
public class RuleTests : SceneTest {
    static readonly Quaternion Turned = new Quaternion(0f, 0.7071068f, 0f, 0.7071068f);

    float[] Alphas() {
        return manager.currentObject.Select((m, i) => Model(i).GetColor("_MainColor").a).ToArray();
    }

    [Fact]
    public void OpacityStaysWithinZeroAndOne() {
        Start();
        Type("Alpha2");
        Type("KeypadPlus");
        Assert.Equal(1f, Alphas()[1]);
        Publish(R + "holo/brainApp", "brain 0 3");
        Until(() => Alphas()[0] == 0.03f);
        Type("Alpha1");
        Type("KeypadMinus");
        Assert.Equal(0f, Alphas()[0]);
    }

    [Fact]
    public void SelectionKeepsToTheModelsAndWraps() {
        Start();
        Type("Alpha3");
        Type("Alpha6");
        Type("KeypadMinus");
        Assert.Equal(new[] { 0.3f, 1f, 0.95f }, Alphas());
        Type("Space");
        Assert.Equal("1", manager.modelDisplay.GetComponent<TextMeshProUGUI>().text);
    }

    [Fact]
    public void InvalidOpacityCommandsAreIgnored() {
        Start();
        Publish(R + "holo/brainVR", "brain -1 0");
        Publish(R + "holo/brainApp", "garbage");
        Publish(R + "holo/brainApp", "brain 9 50");
        Until(() => Output.Contains("Not a valid instance."));
        Assert.Contains("IndexOutOfRangeException", Output);
        Type("arduino brain -1 0");
        Type("arduino brain 2");
        Assert.Contains("Arduino: Not a valid opacity command, ignoring \"brain 2\"", Output);
        Assert.Equal(new[] { 0.3f, 1f, 1f }, Alphas());
        Assert.DoesNotContain("Arduino gets: brain -1", Output);
        Publish(R + "holo/brainApp", "brain 1 30");
        Until(() => Alphas()[1] == 0.3f);
        Assert.DoesNotContain(received, m => m.topic == R + "holo/brain" && m.message.StartsWith("brain -1"));
    }

    [Fact]
    public void OpacityGoesOnWithoutAnArduino() {
        Object.Destroy(GameObject.Find("Uduino"));
        Start();
        Until(() => Got(R + "holo/brain", "brain 2 100"));
        Publish(R + "holo/brainVR", "brain 2 45");
        Until(() => Got(R + "holo/brain", "brain 2 45"));
        Type("KeypadPlus");
        Assert.Equal("0.35 active", Object.FindObjectOfType<StreamDeckComms>().brightness[0]);
        Assert.DoesNotContain("NullReferenceException", Output);
    }

    [Fact]
    public void PresenceCountsPulsesAndTheTeacherExpires() {
        const string room = "narvibrain/room007_presence/";
        sender.room = "room007_presence";
        Start();
        Publish(room + "pulse", "user1");
        Publish(room + "pulse", "user2");
        Publish(room + "pulse", "user1");
        Publish(room + "pulseTeacher", "teacher");
        Until(() => Got(room + "numConnected", "2") && Got(room + "teacherPresent", "online"));
        DateTime online = DateTime.Now;
        received.Clear();
        Until(() => Got(room + "teacherPresent", "none") && Got(room + "numConnected", "0"), 8.0);
        Assert.InRange((DateTime.Now - online).TotalSeconds, 3.0, 7.0);
    }

    [Fact]
    public void AbsoluteGrabFollowsTheHand() {
        Start();
        Publish(R + "holo/relAbs", "false");
        Until(() => manager.leapGrabber.absolute);
        Type("hand left 0.9 (0,0.7071068,0,0.7071068) (0.1,0.2,0.3)");
        Until(() => Same(manager.leapBase.rotation, Turned) && manager.leapBase.position.ToString() == "(0.10, 0.20, 0.30)");
    }

    [Fact]
    public void VisibleHandResetsThePhoneBaseRotation() {
        Start();
        Publish(R + "holo/baseRot", "(0,0.7071068,0,0.7071068)");
        Until(() => !manager.leapGrabber.canRotate);
        Type("hand right 0 (0,0,0,1) (0,0.1,0)");
        Until(() => manager.leapGrabber.canRotate && Same(manager.masterBaseTransform.rotation, Quaternion.identity));
    }

    [Fact]
    public void TransformsResetAfterTheTimeout() {
        Start();
        manager.leapGrabber.timeout = 0.5f;
        Type("hand right 0.9 (0,0,0,1) (0,0.1,0)");
        Until(() => manager.leapBase.position.y == 0.1f);
        Type("hand right 0.9 (0,0.7071068,0,0.7071068) (0,0.1,0)");
        Until(() => Same(manager.leapBase.rotation, Turned));
        Type("hand");
        Until(() => Same(manager.leapBase.localRotation, Turned));
        Until(() => Output.Contains("Interaction timeout") && Same(manager.leapBase.rotation, Quaternion.identity));
    }

    [Fact]
    public void VideoSkipsStayWithinTheClip() {
        Start();
        VideoPlayer player = sender.medMan.vidPlayer;
        Publish(R + "vr/video", "1");
        Until(() => player.isPlaying);
        Publish(R + "vr/videoCtl", "skipback");
        for (int i = 0; i < 5; i++) { Publish(R + "vr/videoCtl", "skipforward"); }
        Until(() => Output.Split("skipforward").Length == 6);
        Assert.Equal(45.0, player.time);
    }

    [Fact]
    public void SlideshowGoesOnWrapsAndEnds() {
        Start();
        Type("F1");
        Type("N");
        Material slide = sender.medMan.slideRenderer.material;
        Publish(R + "vr/video", "2");
        Until(() => Output.Contains("MQTT Got: 2 on " + R + "vr/video"));
        Assert.Equal("Slide2", slide.mainTexture.name);
        Publish(R + "vr/slideshow", "9");
        Until(() => slide.mainTexture.name == "Slide3");
        Type("N");
        Assert.Equal("Slide1", slide.mainTexture.name);
        Publish(R + "vr/slideshow", "-1");
        Until(() => !sender.medMan.slideshowInProgress && !sender.medMan.slideRenderer.enabled);
    }

    [Fact]
    public void HeartbeatKeepsAClientActive() {
        Start();
        Publish(R + "stats/heartbeat", "phone1");
        Until(() => master.ActiveTimes.TryGetValue("phone1", out float t) && t > 0.5f);
        Publish(R + "stats/heartbeat", "phone1");
        Until(() => master.ActiveTimes["phone1"] < 0.5f);
    }

    [Fact]
    public void MasterRetriesEveryFiveSecondsWithoutABroker() {
        master.mqttPort = 1;
        Until(() => Count("CONNECTION FAILED! localhost:1:") == 1);
        DateTime failed = DateTime.Now;
        Until(() => Count("CONNECTION FAILED! localhost:1:") == 2, 8.0);
        Assert.InRange((DateTime.Now - failed).TotalSeconds, 4.5, 7.0);
    }
}
