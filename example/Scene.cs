/*
 * Builds the display's scene in code: the camera with its OIT passes and post-processing profile,
 * the Leap, Uduino and Stream Deck objects, four brain part prefabs and the presets that combine
 * them, and the media, text and MQTT objects, all wired together through their public fields.
 * AddComponent sends Awake at once, so fields filled in after it are first seen from Start on. A
 * component that needs a sibling in its Awake must therefore be added after that sibling. Each
 * helper below makes one object, or one asset with its fields set.
 */
using System.Linq;

using DataTypes;
using Leap.Unity;
using TMPro;
using Uduino;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Video;

/// The display's scene, as its Unity scene and inspector would hold it, built in code.
/// Art is missing here: shaders are names with their properties, clips and slides are blank.
public static class Scene {
    public static void Build() {
        // This comes before any object is made, as every Object registers itself with the engine
        // when constructed.
        Engine.Reset();
        // A shader here is a name plus the property names its materials have. Describe prints the
        // _MainColor of diffuse materials and the texture name of unlit ones.
        Shader diffuse = new Shader("RE/DiffuseOIT", "_MainColor");
        Shader resolveShader = new Shader("RE/OIT_Resolve", "_Flip", "_ScreenWidth");
        Shader unlit = new Shader("Unlit/Texture");
        new Shader("Hidden/Flip");

        // Camera with the OIT passes and the post effects
        GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.AddComponent<Camera>();
        RE_OIT oit = cameraObject.AddComponent<RE_OIT>();
        RE_OIT_Resolve resolver = cameraObject.AddComponent<RE_OIT_Resolve>();
        resolver.OITComponent = oit;
        resolver.OITResolve = resolveShader;
        PostProcessProfile profile = ScriptableObject.CreateInstance<PostProcessProfile>();
        // The layer renders each settings entry through the renderer named on its PostProcess
        // attribute. The same profile object is later given to the sender.
        profile.AddSettings<PostFlip>();
        cameraObject.AddComponent<PostProcessLayer>().profile = profile;

        // Devices
        LeapServiceProvider provider = new GameObject("LeapManager") { tag = "LeapManager" }.AddComponent<LeapServiceProvider>();
        UduinoManager uduino = new GameObject("Uduino").AddComponent<UduinoManager>();
        new GameObject("StreamDeck").AddComponent<StreamDeckComms>();

        // Brain part prefabs: a root with a mesh child
        GameObject[] parts = {
            Part("Cortex", diffuse, new Color(1f, 0.8f, 0.7f, 0.3f)),
            Part("Ventricles", diffuse, new Color(0.2f, 0.4f, 1f, 1f)),
            Part("Thalamus", diffuse, new Color(1f, 0.9f, 0.2f, 1f)),
            Part("Cerebellum", diffuse, new Color(0.8f, 0.3f, 0.3f, 0.6f))
        };

        ModelManager manager = new GameObject("ModelManager").AddComponent<ModelManager>();
        // The hierarchy is MasterBase, then Master, then Pivot, then LeapBase, with Marker and
        // LaserPoint also placed under Master.
        Transform masterBase = Child("MasterBase", null), master = Child("Master", masterBase);
        Transform leapBase = Child("LeapBase", Child("Pivot", master));
        // Only Cortex, Ventricles and Thalamus are the manager's prefabs; Cerebellum is reached
        // only through presets.
        manager.prefabs = parts.Take(3).ToArray();
        // Each preset pairs indices into parts with opacities in percent, matched by position, so
        // the second preset shows Cortex at 50 and Thalamus at 100.
        manager.presets = new[] {
            Preset(parts, new[] { 0, 1, 2 }, new[] { 20, 100, 100 }),
            Preset(parts, new[] { 0, 2 }, new[] { 50, 100 }),
            Preset(parts, new[] { 0, 3 }, new[] { 30, 80 }),
            Preset(parts, new[] { 0, 1, 2, 3 }, new[] { 20, 60, 100, 100 }),
            Preset(parts, new[] { 1, 2 }, new[] { 100, 50 }),
            Preset(parts, new[] { 0 }, new[] { 100 })
        };
        manager.currentObject = new GameObject[0];
        manager.masterBaseTransform = masterBase;
        manager.masterTransform = master;
        manager.leapBase = leapBase;
        manager.leapGrabber = leapBase.gameObject.AddComponent<LeapGrab>();
        manager.handProvider = provider;
        manager.streamDeckEmptyIcon = new Texture2D { name = "Empty" };
        ModelText modelText = Text("ModelText").gameObject.AddComponent<ModelText>();
        modelText.duration = 2f;
        manager.modelDisplay = modelText;
        // Lines typed as "arduino ..." reach UduinoManager.Receive, which raises this event, so
        // they land in ModelManager.OnDataReceived.
        uduino.OnDataReceived += manager.OnDataReceived;

        // Media: the display, a video player on a screen mesh that hides when not playing, and the slides
        MediaMan media = new GameObject("MediaMan").AddComponent<MediaMan>();
        media.displayRenderer = Surface("Display", unlit);
        MeshRenderer videoScreen = Surface("VideoScreen", unlit);
        media.vidPlayer = videoScreen.gameObject.AddComponent<VideoPlayer>();
        videoScreen.gameObject.AddComponent<HideWhenNotPlaying>().meshRenderer = videoScreen;
        media.slideRenderer = Surface("SlideScreen", unlit);
        media.slideAudio = media.slideRenderer.gameObject.AddComponent<AudioSource>();

        // Texts
        Text("RoomText");
        Text("RelAbsText");
        // The UI.Text is added before FPS_OIT, so it is already on the object when FPS_OIT's Awake
        // runs.
        new GameObject("FPS_OIT").AddComponent<UnityEngine.UI.Text>().gameObject.AddComponent<FPS_OIT>();
        FPSDisplay fps = Text("FPSDisplay").gameObject.AddComponent<FPSDisplay>();
        fps.smoothed = true;
        fps.smoothingWindow = 30;

        MQTTSender sender = new GameObject("MQTTSender").AddComponent<MQTTSender>();
        sender.fpsDisplay = fps;
        sender.postProfile = profile;
        sender.OITResolver = resolver;
        sender.roomNameInput = new GameObject("RoomNameInput").AddComponent<TMP_InputField>();
        // The field is made inactive; Host.Type hands a line to an input field only while that
        // field reports focus.
        sender.roomNameInput.gameObject.SetActive(false);
        sender.markerObject = Child("Marker", master);
        sender.laserPointObject = Child("LaserPoint", master);
        // These clips carry only a name and a length in seconds.
        sender.videos = new[] { Clip("Intro", 30.0), Clip("Anatomy", 45.0) };
        sender.demoVideos = new[] { Clip("Demo1", 20.0), Clip("Demo2", 25.0) };
        sender.medMan = media;
        sender.slideshow = new[] { new Texture2D { name = "Slide1" }, new Texture2D { name = "Slide2" }, new Texture2D { name = "Slide3" } };

        MasterMQTT masterMqtt = new GameObject("MasterMQTT").AddComponent<MasterMQTT>();
        masterMqtt.roomId = "room00_obrazo";
        masterMqtt.brokerHost = "localhost";
        masterMqtt.mqttPort = 1883;
        masterMqtt.brokerUser = "master";
        masterMqtt.brokerPass = "";
    }

    static GameObject Part(string name, Shader shader, Color color) {
        GameObject part = Engine.Prefab(name);
        GameObject mesh = new GameObject(name + "Mesh");
        // Parent and mesh both start at the origin unrotated, so keeping the world position
        // changes nothing.
        mesh.transform.SetParent(part.transform);
        mesh.AddComponent<MeshFilter>().mesh = new Mesh { name = name };
        mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader);
        mesh.GetComponent<MeshRenderer>().sharedMaterial.SetColor("_MainColor", color);
        return part;
    }

    static MeshRenderer Surface(string name, Shader shader) {
        MeshRenderer renderer = new GameObject(name).AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(shader);
        return renderer;
    }

    static BrainPreset Preset(GameObject[] parts, int[] indices, int[] opacities) {
        BrainPreset preset = ScriptableObject.CreateInstance<BrainPreset>();
        // Indices are checked only when ToArray runs, so an index past the four parts throws here.
        // Opacities are not checked against the number of indices.
        preset.prefabs = indices.Select(i => parts[i]).ToArray();
        preset.opacities = opacities;
        return preset;
    }

    static Transform Child(string name, Transform parent) {
        Transform child = new GameObject(name).transform;
        // A null parent leaves the object at the scene root.
        child.SetParent(parent);
        return child;
    }

    static TextMeshProUGUI Text(string name) {
        return new GameObject(name).AddComponent<TextMeshProUGUI>();
    }

    static VideoClip Clip(string name, double length) {
        return new VideoClip { name = name, length = length };
    }
}
