using System;
using System.Linq;

using TMPro;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

using Object = UnityEngine.Object;

/// One test a job, through the scene as the start builds it
public class JobTests : SceneTest {
    [Fact]
    public void StartUpShowsModelsAndPublishesTheFallbackRoomList() {
        Publish(RoomList, "", true);
        received.Clear();
        Start();
        Assert.Equal(new[] { "Cortex(Clone)", "Ventricles(Clone)", "Thalamus(Clone)" }, manager.leapBase.Cast<Transform>().Select(t => t.gameObject.name));
        StreamDeckComms deck = Object.FindObjectOfType<StreamDeckComms>();
        Assert.Equal(new[] { "Cortex", "Ventricles", "Thalamus", "None", "None", "None" }, deck.titles);
        Assert.Equal(new[] { "0.30", "1.00", "1.00" }, deck.brightness.Take(3));
        Assert.Equal(new[] { null, null, null, "Empty", "Empty", "Empty" }, deck.images);
        string fallback = "\"name\":\"obrazo\",\"id\":\"00\"";
        Until(() => received.Any(m => m.topic == RoomList && m.message.Contains(fallback) && m.message.Contains(Environment.MachineName)), 6.0);
        received.Clear();
        watcher.Subscribe(new[] { RoomList }, new byte[] { 1 });
        Until(() => received.Any(m => m.topic == RoomList && m.message.Contains(fallback)));
    }

    [Fact]
    public void StatusIsPublished() {
        Start();
        Until(() => Got(R + "holo/numModels", "3") && Got(R + "holo/brain", "brain 2 100"));
        Assert.Contains(received, m => m.topic == R + "holo/fps" && float.Parse(m.message) > 0f);
        Assert.True(Got(R + "holo/modelDetails", "Cortex\nVentricles\nThalamus\n"));
        Assert.True(Got(R + "holo/ver", Application.version));
        Assert.True(Got(R + "holo/modelCols", "RGBA(1.000, 0.800, 0.700, 0.300)\nRGBA(0.200, 0.400, 1.000, 1.000)\nRGBA(1.000, 0.900, 0.200, 1.000)"));
        Assert.True(Got(R + "holo/brain", "brain 0 30") && Got(R + "holo/brain", "brain 1 100"));
        Assert.Contains("Arduino gets: brain 0 30", Output);
        Assert.DoesNotContain(received, m => m.topic.EndsWith("/numConnected"));
    }

    [Fact]
    public void KeysSelectAndFadeModels() {
        Start();
        manager.modelDisplay.duration = 0.3f;
        Type("Alpha1");
        Type("KeypadPlus");
        Assert.Equal(0.35f, Model(0).GetColor("_MainColor").a, 3);
        Until(() => Got(R + "holo/brain", "brain 0 35"));
        Assert.Contains("Arduino gets: brain 0 35", Output);
        Assert.Equal("0.35 active", Object.FindObjectOfType<StreamDeckComms>().brightness[0]);
        TextMeshProUGUI shown = manager.modelDisplay.GetComponent<TextMeshProUGUI>();
        Assert.Equal("1", shown.text);
        Type("Space");
        Type("DownArrow");
        Assert.Equal("2", shown.text);
        Assert.True(Model(1).GetColor("_MainColor").a < 1f);
        Assert.True(shown.enabled);
        Until(() => !shown.enabled);
    }

    [Fact]
    public void PresetReplacesModels() {
        Start();
        GameObject old = manager.currentObject[0];
        old.transform.localPosition = new Vector3(1f, 2f, 3f);
        Type("Keypad4");
        Assert.False(old);
        Assert.Equal(new[] { "Cortex(Clone)", "Ventricles(Clone)", "Thalamus(Clone)", "Cerebellum(Clone)" }, manager.leapBase.Cast<Transform>().Select(t => t.gameObject.name));
        Assert.All(manager.currentObject, m => Assert.Equal(2f, m.transform.localPosition.y));
        Assert.Equal(new[] { 0.2f, 0.6f, 1f, 1f }, manager.currentObject.Select((m, i) => Model(i).GetColor("_MainColor").a));
        Assert.Equal("Cerebellum", Object.FindObjectOfType<StreamDeckComms>().titles[3]);
        Until(() => Got(R + "holo/numModels", "4") && Got(R + "holo/brain", "brain 3 100"));
        Assert.Contains(received, m => m.topic == R + "holo/modelCols" && m.message.EndsWith("RGBA(0.800, 0.300, 0.300, 1.000)"));
    }

    [Fact]
    public void RemoteOpacityFromAppAndVR() {
        Start();
        Publish(R + "holo/brainApp", "brain 1 30");
        Publish(R + "holo/brainVR", "brain 2 45");
        Until(() => Model(2).GetColor("_MainColor").a == 0.45f);
        Assert.Equal(0.3f, Model(1).GetColor("_MainColor").a);
        Assert.Contains("Arduino gets: brain 1 30", Output);
        Assert.Equal("0.30", Object.FindObjectOfType<StreamDeckComms>().brightness[1]);
        Until(() => Got(R + "holo/brain", "brain 2 45"));
        Assert.False(Got(R + "holo/brain", "brain 1 30"));
    }

    [Fact]
    public void ArduinoSetsOpacity() {
        Start();
        Type("arduino brain 2 40");
        Assert.Equal(0.4f, Model(2).GetColor("_MainColor").a);
        Assert.Contains("Arduino message received: \"brain 2 40\"", Output);
        Until(() => Got(R + "holo/brain", "brain 2 40"));
    }

    [Fact]
    public void PhoneTurnsZoomsAndSetsRelAbs() {
        Start();
        Quaternion turned = new Quaternion(0f, 0.7071068f, 0f, 0.7071068f);
        Publish(R + "holo/rot", "rot 0 (0,0.3826834,0,0.9238795)");
        Until(() => Same(manager.masterTransform.localRotation, Quaternion.Euler(0f, -45f, 0f)));
        Publish(R + "holo/zoom", "0.4");
        Until(() => Camera.main.fieldOfView == 50f);
        Publish(R + "holo/baseRot", "(0,0.7071068,0,0.7071068)");
        Until(() => Same(manager.masterBaseTransform.rotation, turned));
        Assert.True(Same(manager.masterTransform.localRotation, Quaternion.identity));
        Publish(R + "holo/calib", "(0,0.7071068,0,0.7071068)");
        Until(() => Same(manager.masterBaseTransform.rotation, Quaternion.Inverse(turned)));
        Publish(R + "holo/relAbs", "false");
        Until(() => manager.leapGrabber.absolute && Find<TextMeshProUGUI>("RelAbsText").text == "ABS");
        Publish(R + "holo/relAbs", "true");
        Until(() => !manager.leapGrabber.absolute && Find<TextMeshProUGUI>("RelAbsText").text == "REL");
    }

    float Flip() {
        return Graphics.blits.Single(m => m.shader.name == "RE/OIT_Resolve").GetFloat("_Flip");
    }

    [Fact]
    public void MirrorTogglesFlip() {
        Start();
        Assert.Equal(1f, Flip());
        Type("F");
        Assert.Equal(0f, Flip());
        Publish(R + "holo/mirror", "mirror");
        Until(() => Flip() == 1f);
        Publish(R + "holo/mirror", "other");
        Until(() => Output.Contains("ignoring \"other\""));
        Assert.Equal(1f, Flip());
    }

    [Fact]
    public void CustomRoomIsCreatedAndRemoved() {
        string host = Environment.MachineName;
        Publish(RoomList, "{\"lastChanged\":\"1\",\"rooms\":[{\"name\":\"obrazo\",\"id\":\"00\",\"created\":\"1\",\"host\":\"" + host + "\"},"
            + "{\"name\":\"chem\",\"id\":\"004\",\"created\":\"1\",\"host\":\"elsewhere\"},{\"name\":\"old\",\"id\":\"002\",\"created\":\"1\",\"host\":\"" + host + "\"}]}", true);
        Start();
        Type("R");
        Type("physics");
        Until(() => sender.room == "room005_physics");
        Until(() => received.Any(m => m.topic == RoomList && m.message.Contains("\"chem\"") && m.message.Contains("{\"name\":\"physics\",\"id\":\"005\"") && !m.message.Contains("\"old\"")));
        Publish("narvibrain/room005_physics/pulse", "user1");
        Until(() => sender.roomText.text == "room005_physics [1 active]");
        sender.RemoveOwnRoom();
        Until(() => sender.room == "room00_obrazo");
        Until(() => received.Any(m => m.topic == RoomList && m.message.Contains("\"chem\"") && !m.message.Contains("physics")));
    }

    [Fact]
    public void VRMarkerAndLaserArePlaced() {
        Start();
        Publish(R + "vr/marker", "(6,12,18)- (0,0,0,1)");
        Publish(R + "vr/laser", "(6,12,18)- (0,0.7071068,0,0.7071068)");
        Until(() => Same(sender.laserPointObject.localRotation, new Quaternion(0f, 0.7071068f, 0f, 0.7071068f)));
        Assert.Equal("(1.00, 2.00, 3.00)", sender.markerObject.localPosition.ToString());
        Assert.Equal("(1.00, 2.00, 3.00)", sender.laserPointObject.localPosition.ToString());
    }

    [Fact]
    public void VideosAndSlideshowPlay() {
        Start();
        VideoPlayer player = sender.medMan.vidPlayer;
        Publish(R + "vr/video", "0");
        Until(() => player.isPlaying && player.clip.name == "Intro");
        Publish(R + "vr/videoCtl", "skipforward");
        Publish(R + "vr/videoCtl", "playpause");
        Until(() => !player.isPlaying && player.time == 10.0 && !player.GetComponent<MeshRenderer>().enabled);
        Publish(R + "vr/video", "0");
        Until(() => !sender.medMan.isPlaying);
        Publish(R + "vr/video", "1");
        Until(() => player.isPlaying);
        Type("F1");
        Assert.False(player.isPlaying || sender.medMan.isPlaying);
        Material slide = sender.medMan.slideRenderer.material;
        Assert.Equal("Slide1", slide.mainTexture.name);
        Type("N");
        Assert.Equal("Slide2", slide.mainTexture.name);
        Type("M");
        Type("M");
        Assert.Equal("Slide3", slide.mainTexture.name);
        Publish(R + "vr/slideshow", "1");
        Until(() => slide.mainTexture.name == "Slide2");
        Publish(R + "demo", "demo");
        Publish(R + "vr/video", "1");
        Until(() => player.isPlaying && player.clip.name == "Demo2");
    }

    [Fact]
    public void GrabbingHandTurnsAndMovesModels() {
        Start();
        Transform pivot = manager.leapBase.parent;
        Type("hand right 0.9 (0,0,0,1) (0,0.1,0)");
        Until(() => pivot.position.y == 0.1f);
        Type("hand right 0.9 (0,0.7071068,0,0.7071068) (0,0.2,0)");
        Until(() => Same(pivot.rotation, new Quaternion(0f, 0.7071068f, 0f, 0.7071068f)) && pivot.position.y == 0.2f);
        Type("hand right 0.1 (0,0.7071068,0,0.7071068) (0,0.2,0)");
        Until(() => Same(pivot.rotation, Quaternion.identity));
        Assert.True(Same(manager.leapBase.rotation, new Quaternion(0f, 0.7071068f, 0f, 0.7071068f)));
        Type("hand");
    }

    [Fact]
    public void OITBuffersAreBoundAndResolved() {
        Start();
        Material[] models = Resources.FindObjectsOfTypeAll<Material>().Where(m => m.shader.name == "RE/DiffuseOIT").ToArray();
        Assert.Contains(models, m => m == Model(0));
        Assert.All(models, m => Assert.Equal(640 * 480 * 4, m.GetBuffer("OITBuffer").count));
        Assert.All(models, m => Assert.Equal(640 * 480, m.GetBuffer("StartBuffer").count));
        Material resolve = Graphics.blits.Single(m => m.shader.name == "RE/OIT_Resolve");
        Assert.Equal(640, resolve.GetInt("_ScreenWidth"));
        Assert.Equal(0f, Shader.GetGlobalFloat("_BlendMode"));
        ComputeBuffer before = Model(0).GetBuffer("OITBuffer");
        UnityEngine.Screen.width = 800;
        Until(() => Model(0).GetBuffer("OITBuffer").count == 800 * 480 * 4 && resolve.GetInt("_ScreenWidth") == 800);
        Assert.True(before.released);
        Assert.Same(Model(0).GetBuffer("CountBuffer"), resolve.GetBuffer("CountBuffer"));
        GameObject mesh = manager.currentObject[0].transform.Cast<Transform>().Single().gameObject;
        Assert.Same(Model(0), RE_OIT.GetMaterial(mesh));
        Mesh other = new Mesh();
        RE_OIT.SetMesh(mesh, other);
        Assert.Same(other, RE_OIT.GetMesh(mesh));
    }

    [Fact]
    public void FPSIsDisplayed() {
        Start();
        Until(() => Find<UnityEngine.UI.Text>("FPS_OIT").text?.StartsWith("FPS ") == true, 3.0);
        Assert.Matches(@"^FPS: \d+\.\d$", sender.fpsDisplay.GetComponent<TextMeshProUGUI>().text);
    }

    [Fact]
    public void FlipEffectRendersEachFrame() {
        Start();
        Assert.Contains("Flip is null False", Output);
        Assert.Contains(Graphics.blits, m => m.shader.name == "Hidden/Flip");
    }

    [Fact]
    public void MasterRelaysOpacityAndCountsHeartbeats() {
        Start();
        Publish(R + "model/opacity_phone", "brain 1 20");
        Publish(R + "model/opacity_vr", "brain 2 70");
        Publish(R + "stats/heartbeat", "phone1");
        Until(() => Got(R + "model/opacity_master", "brain 1 20") && Got(R + "model/opacity_master", "brain 2 70"));
        Until(() => master.ActiveTimes.ContainsKey("phone1"));
        Assert.InRange(master.ActiveTimes["phone1"], 0f, 5f);
    }
}
