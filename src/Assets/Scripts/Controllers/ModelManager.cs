using DataTypes;
using TMPro;

using System.Collections.Generic;
using System.Linq;
using System.Text;

using UnityEngine;

using Leap.Unity;

using Uduino;


/// Manages all models, instantiating and adjusting settings
public class ModelManager : MonoBehaviour {
    private MQTTSender sender;

    /// Models available to instantiate
    public GameObject[] prefabs;

    /// Available presets
    public BrainPreset[] presets;

    private Vector3 startPosition;
    public GameObject[] currentObject;
    public Transform masterTransform;

    public LeapServiceProvider handProvider;

    private LeapGrab[] grabScripts;


    // ---- Color
    private Renderer[] renderers;

    public Color[] objectMainColors;

    /// Base rotation setup for master transform
    public Transform masterBaseTransform, leapBase;

    public LeapGrab leapGrabber;

    /// Local held base rotation
    private Quaternion baseRotation;

    private Transform cameraRotator;

    private Quaternion masterRotationStash;


    /// Currently selected instance by id
    private int current = 0;

    public ModelText modelDisplay;

    /// StreamDeck image data and references
    private StreamDeckComms streamDeck;
    public Texture2D streamDeckEmptyIcon;

    /// Sets default Brains
    void Start() {
        // Start assigns startPosition before InitModels because each new instance is spawned
        // there, and InitModels fills objectMainColors, which the Stream Deck loop below reads.
        streamDeck = FindObjectOfType<StreamDeckComms>();

        startPosition = masterTransform.position;
        InitModels(prefabs);

        for (int i = 0; i < prefabs.Length; i++) {
            // Init SD
            streamDeck.DisplayBrightness(objectMainColors[i].a, i);
            streamDeck.SetTitle(prefabs.ElementAt(i).name, i);
        }
        // Pads the remaining keys up to six with the empty icon and "None". With six or more
        // models this loop does not run.
        for (int i = renderers.Length; i < 6; i++) {
            streamDeck.SetImage(streamDeckEmptyIcon, i);
            streamDeck.SetTitle("None", i);
        }
        cameraRotator = Camera.main.transform.parent;
        baseRotation = Quaternion.identity;
        sender = FindObjectOfType<MQTTSender>();

        uduino = FindObjectOfType<UduinoManager>();
    }

    /// Changes opacity based on passed delta (+ or -)
    public void ModifyOpacity(float delta) {
        Color oldColor = renderers[current].material.GetColor("_MainColor");
        oldColor.a += delta;
        // Keeps alpha within 0..1, so 0.95 + 0.1 gives 1.
        oldColor.a = Mathf.Clamp01(oldColor.a);
        renderers[current].material.SetColor("_MainColor", oldColor);

        // The payload is "brain {index} {percent}", and the cast truncates, so an alpha of 0.456
        // is sent as 45.
        sender.Publish("narvibrain/" + sender.room + "/holo/brain", Encoding.UTF8.GetBytes($"brain {current} {(int)(oldColor.a * 100)}"));
        // Sent over serial only when a UduinoManager was found in Start.
        if (uduino != null) { uduino.sendCommand("brain", current, (int)(oldColor.a * 100)); }

        // Save Color
        objectMainColors[current] = oldColor;

        streamDeck.DisplayBrightnessActive(oldColor.a, current);
    }

    /// Changes to next model in the list, re-activating the last selected model if necessary
    /// By increments
    public void IncModel() {
        if (renderers.Length > current) {
            streamDeck.DisplayBrightness(renderers[current].material.GetColor("_MainColor").a, current);
        }
        // Wraps around, so with 3 models an index of 2 moves to 0. The display is 1-based.
        current = (current + 1) % renderers.Length;
        modelDisplay.text = (current + 1).ToString();
        streamDeck.DisplayBrightnessActive(renderers[current].material.GetColor("_MainColor").a, current);
    }

    /// Decrements selected model
    public void DecModel() {
        // Wraps to the last model, but only changes the index. The display and the Stream Deck
        // keep their old state.
        current = current < 1 ? renderers.Length - 1 : current - 1;
    }

    /// Selects specific model
    public void Select(int index) {
        if (renderers.Length > current) {
            streamDeck.DisplayBrightness(renderers[current].material.GetColor("_MainColor").a, current);
        }
        // An index outside the model range keeps the current selection.
        current = (index >= 0 && index < currentObject.Length) ? index : current;
        modelDisplay.text = (current + 1).ToString();
        streamDeck.DisplayBrightnessActive(renderers[current].material.GetColor("_MainColor").a, current);
    }

    /// Initialize models in conversation, destroying all predecessors
    private void InitModels(GameObject[] newPrefabs) {
        // Poses are captured before the old instances are destroyed, so a reload keeps the user's
        // placement.
        List<Vector3> oldPositions = new List<Vector3>(); 
        List<Quaternion> oldRotations = new List<Quaternion>();
        if (currentObject != null) {
            oldPositions = currentObject.Select(model => model.transform.localPosition).ToList();
            oldRotations = currentObject.Select(model => model.transform.localRotation).ToList();
        }
        // Destroy all existing objs
        foreach (GameObject model in currentObject) {
            Destroy(model);
        }
        // Clean resources
        currentObject = new GameObject[newPrefabs.Length];
        renderers = new Renderer[newPrefabs.Length];
        grabScripts = new LeapGrab[newPrefabs.Length];
        objectMainColors = new Color[newPrefabs.Length];

        for (int i = 0; i < newPrefabs.Length; i++) {
            currentObject[i] = Instantiate(newPrefabs[i], startPosition, Quaternion.identity, leapBase);
            // Every new model takes the first old model's local pose, or the origin when nothing
            // existed before.
            currentObject[i].transform.localPosition = oldPositions.Count > 0 ? oldPositions[0] : Vector3.zero;
            currentObject[i].transform.localRotation = oldRotations.Count > 0 ? oldRotations[0] : Quaternion.identity;
            renderers[i] = currentObject[i].GetComponentInChildren<Renderer>();
            objectMainColors[i] = renderers[i].material.GetColor("_MainColor");
        }

        // Make sure to center based on a new object after instantiating all
        leapGrabber.SetBaseTransforms();
        leapGrabber.masterTransform = masterTransform;
    }

    /// Loads criteria of a given preset (array of prefabs)
    /// Trigger by UI preset pressing
    public void LoadPreset(BrainPreset preset) {
        InitModels(preset.prefabs);

        for (int i = 0; i < renderers.Length; i++) {
            // Preset opacities are percentages, so 50 becomes 0.5. The array needs at least one
            // entry per prefab.
            objectMainColors[i].a = preset.opacities[i] / 100f;
            renderers[i].material.SetColor("_MainColor", objectMainColors[i]);

            // Init SD
            streamDeck.DisplayBrightness(objectMainColors[i].a, i);
            streamDeck.SetTitle(preset.prefabs[i].name, i);
        }
        for (int i = renderers.Length; i < 6; i++) {
            streamDeck.SetImage(streamDeckEmptyIcon, i);
            streamDeck.SetTitle("None", i);
        }
    }

    /// Publish all colors (TEST)
    public void PublishOpacities() {
        UduinoManager uduino = FindObjectOfType<UduinoManager>();

        for (int i = 0; i < renderers.Length; i++) {
            float opacity = renderers[i].material.GetColor("_MainColor").a;
            // Rounds instead of truncating, so 0.456 is sent as 46 here, not 45.
            sender.Publish("narvibrain/" + sender.room + "/holo/brain", Encoding.UTF8.GetBytes($"brain {i} {Mathf.RoundToInt(opacity * 100)}"));
            if (uduino != null) { uduino.sendCommand("brain", $"{i} {Mathf.RoundToInt(opacity * 100)}"); }
        }
    }

    /// Stash rotation on mainTransform and zero it
    public void StashRotation() {
        // Only a non-identity rotation is stored, so calling this twice keeps the earlier saved
        // rotation instead of replacing it with identity.
        if (masterBaseTransform.rotation != Quaternion.identity) {
            masterRotationStash = masterBaseTransform.rotation;
        }
        masterBaseTransform.rotation = Quaternion.identity;
    }

    /// Restore last un-zeroed rotation on master to pre-LM-manipulation state
    public void RestoreRotation() {
        masterBaseTransform.rotation = masterRotationStash;
    }

    /// Apply given criteria to selected model (intern messages)
    public void ApplyData(int brain, int opacity) {
        // Indices past the last model are logged and ignored.
        if (brain > currentObject.Length - 1)
        {
            Debug.Log("Not a valid instance.");
            return;
        }
        // Materials without _MainColor are left unchanged.
        if (!renderers[brain].material.HasProperty("_MainColor"))
            return;

        // Apply opacity
        Color oldColor = renderers[brain].material.GetColor("_MainColor");
        // A percentage is expected, so 75 becomes 0.75.
        oldColor.a = opacity / 100f;
        renderers[brain].material.SetColor("_MainColor", oldColor);
        objectMainColors[brain] = oldColor;


        streamDeck.DisplayBrightness(oldColor.a, brain);
    }

    /// Applies huge transformation to masterTransform and anything underneath by desired rotation
    public void ApplyTransform(Quaternion desiredRotation) {
        // The grabber is zeroed before the identity check, so even an identity input resets it.
        leapGrabber.ZeroTransform();

        Quaternion newRot = desiredRotation;
        if (newRot == Quaternion.identity)
            return;

        // Remaps the inverted input rotation: x and z swap with the new z negated, and w is
        // negated. The yaw below is multiplied on the left, so this order matters.
        newRot = Quaternion.Inverse(newRot); float oldX = newRot.x; newRot.x = newRot.z; newRot.z = -oldX; newRot.w = -newRot.w;
        newRot = Quaternion.Euler(0, -90, 0) * newRot;


        // While a base rotation is applied, the master holds baseRotation and ignores the input.
        masterTransform.localRotation = canRotate ? newRot : baseRotation;
    }

    /// Applies huge transformation to masterTransform and anything underneath by desired rotation
    public void ApplyBaseTransform(Quaternion desiredRotation) {
        Debug.Log("MBR " + desiredRotation.eulerAngles);
        masterBaseTransform.rotation = desiredRotation;
        masterTransform.localRotation = Quaternion.identity;
        // Rotation is allowed only while the base is identity. The grabber gets the same flag.
        canRotate = desiredRotation == Quaternion.identity;
        leapGrabber.canRotate = canRotate;
        Debug.Log("after applying: " + masterBaseTransform.rotation.eulerAngles);
    }

    /// Resets phone rotation base (no arguments)
    public void ResetRotation() {
        ApplyBaseTransform(Quaternion.identity);
    }

    private bool canRotate = true;

    public enum RotationType {
        None, Phone, LeapMotion
    }
    public RotationType lastRotType = RotationType.None;


    private UduinoManager uduino;

    /// Message received from Sensors
    public void OnDataReceived(string data, UduinoDevice device) {

        // Data format
        Debug.Log("Arduino message received: \"" + data + "\"");

        // Split into the substring we need
        string[] message = data.Split(" ");
        // Expects at least three space-separated tokens. The second is the model index and the
        // third the opacity percentage.
        if (message.Length < 3) {
            Debug.Log($"Arduino: Not a valid opacity command, ignoring \"{data}\"");
            return;
        }

        // Desired values
        int index = int.Parse(message[1]);
        // Heartbeats return before the brightness is parsed or anything is published.
        if (index == -1) {
            // Heartbeat
            return;
        }
        int brightness = int.Parse(message[2]);
        Debug.Log($"Setting model {index} to opacity {brightness}");

        // Publish color command via MQTT
        sender.Publish("narvibrain/" + sender.room + "/holo/brain", Encoding.UTF8.GetBytes(data));

        ApplyData(index, brightness);
    }

    // ------------ LeapMotion Controls -------------
    /// Resets timeout for left/right axis press-and-release (clearing used directions)
    public void ResetTimeout() {
        leapGrabber.ResetTimeout();
    }
    
    /// Sets controllers to work relative or absolute, according to flag
    public void SetRelAbs(bool absolute) {
        leapGrabber.absolute = absolute;
        // Looked up by name on every call, so an object named RelAbsText with a TextMeshProUGUI
        // must exist.
        GameObject.Find("RelAbsText").GetComponent<TextMeshProUGUI>().text = absolute ? "ABS" : "REL";
    }
}
