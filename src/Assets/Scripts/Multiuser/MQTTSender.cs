/*
 * Runs a networked 3D viewer that connects to an MQTT broker, sends the viewer's status and
 * receives remote control commands for one named room. Start sets the connection fields and
 * schedules repeating publishers. Update turns keyboard input into ModelManager calls and counts
 * down the per-user and teacher liveness timers. DecodeMessage routes each incoming topic to
 * ModelManager, the media manager, the marker and laser transforms or the Uduino board. The shared
 * room list is a retained JSON message, and three coroutines read, edit and republish it one at a
 * time, using createRoomLock and the lastMQTTRoomLayout field that DecodeMessage fills. The same
 * file holds the Room/RoomData JSON shapes and a full-screen flip post-process effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Video;
using M2MqttUnity;
using Unity.VisualScripting;
using uPLibrary.Networking.M2Mqtt.Messages;
using Uduino;

#region Data

/// <summary>
/// One entry of the room list JSON; JsonUtility serializes the public fields, so these field names
/// are the JSON keys.
/// </summary>
[Serializable]
public class Room {
	public string name;
	public string id;
	public string created;
	public string host;
}

/// <summary>
/// Top-level object of the room list payload; the coroutines write lastChanged as Unix seconds in
/// string form.
/// </summary>
[Serializable]
public class RoomData {
	public string  lastChanged;
	public Room[] rooms;
}

#endregion

/// <summary>
/// Has no parameters of its own; the attribute registers the effect with the post-process stack to
/// run after the stack, and PostFlipRenderer does the drawing.
/// </summary>
[Serializable]
[PostProcess(typeof(PostFlipRenderer), PostProcessEvent.AfterStack, "Custom/Flip", true)]
public sealed class PostFlip : PostProcessEffectSettings {

}

public sealed class PostFlipRenderer : PostProcessEffectRenderer<PostFlip>
{
	public override void Render(PostProcessRenderContext context)
	{
		// The shader is looked up by name on every render, so it must be included in the build for
		// Shader.Find to return it.
		var sheet = context.propertySheets.Get(Shader.Find("Hidden/Flip"));
		// Copies source to destination through pass 0 of that shader.
		RuntimeUtilities.BlitFullscreenTriangle(context.command, context.source, context.destination, sheet, 0);
	}
}

/// <summary>
/// Overrides Start, Awake, SubscribeTopics and DecodeMessage of the base client; Update calls
/// base.Update() last, so the inherited per-frame client work still runs.
/// </summary>
public class MQTTSender : M2MqttUnityClient {

	private M2MqttUnityClient mqtt;
	public float FadeSpeed = 1.0f;
	public FPSDisplay fpsDisplay;
	public PostProcessProfile postProfile;
	/// <summary>
	/// Starts true; Start calls FlipRendering(true), then flipScreen toggles this to false and
	/// passes !false, so rendering stays flipped while the field reads false.
	/// </summary>
	private bool flipped = true;
	public PostFlip flip;
	public RE_OIT_Resolve OITResolver;
	private ModelManager manager;

	private (string, byte[]) lastMessageSent = ("foo", new byte[1]);
	private RectTransform fpsRect;

	private Uduino.UduinoManager uduino;

	/// <summary>
	/// Every per-room topic is "narvibrain/" + room + suffix; PubUsers skips this default value,
	/// and RemoveRoomRoutine restores it.
	/// </summary>
	public string room = "room00_obrazo";

	/// <summary>
	/// Holds the latest room list JSON from the roomlist topic; the coroutines set it to "" and
	/// wait for it to change, so "" means nothing has arrived yet.
	/// </summary>
	private string lastMQTTRoomLayout =
		"{\"lastChanged\" : \"1686638876\"," +
		" \"rooms\" : [ { \"name\": \"obrazo\", \"id\": " + "\"00\"" + ", " +
		"\"created\": \"1686638876\", \"host\": \"" +
		"workstation01.example" +
		"\"} ] }";


	/// <summary>
	/// The connection fields are set before base.Start() so the inherited client picks them up when
	/// it starts.
	/// </summary>
	protected override void Start() {
		brokerAddress = "broker.example";
		mqttUserName = "<MQTT_USER>";
		mqttPassword = "<MQTT_PASSWORD>";
		isEncrypted = false;
		autoConnect = true;

		// Must be found before base.Start and the scheduled publishers, all of which dereference
		// manager.
		manager = FindObjectOfType<ModelManager>();
		base.Start();
		// TryGetSettings leaves flip null when the profile lacks the effect, which the next log
		// shows.
		postProfile.TryGetSettings<PostFlip>(out flip);
		Debug.Log("Flip is null " + (flip == null));
		// Invoked by method name: FPS every 0.2 s, the others every 5 s, all after a 1 s delay;
		// renaming a target method stops its schedule without an error.
		InvokeRepeating("pubFPS", 1f, 0.2f);
		InvokeRepeating("pubNumModels", 1f, 5f);
		InvokeRepeating("pubVersion", 1f, 5f);
		InvokeRepeating("pubColors", 1f, 5f);
		Invoke("PubAllBrain", 1f);

		OITResolver.FlipRendering(flipped);

		uduino = FindObjectOfType<UduinoManager>();
		Debug.Log("Uduino found: " + (!uduino.IsUnityNull()));

		manager.ApplyTransform(Quaternion.identity);
		manager.ApplyBaseTransform(Quaternion.identity);
		flipScreen();
		// The coroutine runs up to its first wait right away and takes createRoomLock, so room
		// creation or removal waits for it.
		StartCoroutine(VerifyRoomInfo());
		InvokeRepeating("PubUsers", 1f, 1f);
		// Created before the first Update, which counts these entries down every frame.
		usersInRoom = new Dictionary<string, float>();
		// Found by object name, which replaces any inspector assignment.
		roomText = GameObject.Find("RoomText").GetComponent<TextMeshProUGUI>();

		// OBRAZO Slideshow stuff
		IEnumerable<DataTypes.ScreenMedia> fullMedia = videos.Select((VideoClip clip) => new DataTypes.ScreenMedia {
			slideshow = new DataTypes.Slideshow(),
			Type = DataTypes.ScreenMediaType.Video,
			video = clip
		}).Append(new DataTypes.ScreenMedia {
			Type = DataTypes.ScreenMediaType.Slideshow,
			video = null,
			slideshow = new DataTypes.Slideshow { Autoplay = false, delays = null, Loop = true, slides = slideshow }
		});

		// Entries follow the clip order, with the slideshow added last; with 3 videos, indices 0–2
		// play videos and index 3 shows the slideshow, which F1 picks through Last().
		media = fullMedia.ToArray();
		// Same layout built from demoVideos, sharing the same slide textures.
		demoMedia = demoVideos.Select((VideoClip clip) => new DataTypes.ScreenMedia {
			slideshow = new DataTypes.Slideshow(),
			Type = DataTypes.ScreenMediaType.Video,
			video = clip
		}).Append(new DataTypes.ScreenMedia {
			Type = DataTypes.ScreenMediaType.Slideshow,
			video = null,
			slideshow = new DataTypes.Slideshow { Autoplay = false, delays = null, Loop = true, slides = slideshow }
		}).ToArray();
	} // Start

	/// <summary>
	/// Uses client.Publish directly; the count covers only users whose pulse timer has not run out.
	/// </summary>
	private void PubUsers() {
		if (room ==  "room00_obrazo") { return; }
		client.Publish("narvibrain/" + room + "/numConnected",
			      System.Text.Encoding.UTF8.GetBytes(usersInRoom.Keys.Count.ToString()));
		client.Publish("narvibrain/" + room + "/teacherPresent",
			      System.Text.Encoding.UTF8.GetBytes(teacherTTL >= 0f ? "online" : "none"));
		Debug.Log("Teacher online: " + (teacherTTL >= 0f));
	}
	
	/// <summary>
	/// "{0:.0}" gives one decimal in the current culture, e.g. 59.94 becomes "59.9".
	/// </summary>
	private void pubFPS() {
		double fps = fpsDisplay.currentFramerate;
		Publish("narvibrain/" + room + "/holo/fps", System.Text.Encoding.UTF8.GetBytes(
				string.Format("{0:.0}",fps)));
	}
	
	private void PubAllBrain() {
		manager.PublishOpacities();
	}
	/// <summary>
	/// Publishes the number of current objects, then every prefab name followed by a newline.
	/// </summary>
	private void pubNumModels() {
		Publish("narvibrain/" + room + "/holo/numModels", System.Text.Encoding.UTF8.GetBytes(
				string.Format("{0}",manager.currentObject.Length)));
		string details = "";
		foreach (GameObject g in manager.prefabs) { details = details + g.name + "\n"; }
		Publish("narvibrain/" + room + "/holo/modelDetails", System.Text.Encoding.UTF8.GetBytes(
				string.Format("{0}",details)));
	}

	private void pubVersion() {
		string ver = Application.version;
		Publish("narvibrain/" + room + "/holo/ver", System.Text.Encoding.UTF8.GetBytes(""+ver));
	}

	private void pubColors() {
		string colors = "";
		foreach (var m in manager.objectMainColors) {
			colors += m.ToString() + "\n";
		}
		// Drops the newline the loop adds after the last color.
		colors = colors.Substring(0, colors.Length - 1);
		Publish("narvibrain/" + room + "/holo/modelCols", System.Text.Encoding.UTF8.GetBytes(colors));
	}

	protected override void Awake() {
		base.Awake();
	}
	
	private int _framesPassed = 0;
	
	/// <summary>
	/// Set on F down and cleared on F up.
	/// </summary>
	private bool isToggling = false;

	private double lastValue = 0.0;

	public TMP_InputField roomNameInput;
	/// <summary>
	/// True while the room name field is open; it blocks most hotkeys so typing does not trigger
	/// them, and Update keeps the field focused.
	/// </summary>
	public bool typeLock;
	private bool createRoomLock = false;
	/// <summary>
	/// Maps a user id to its remaining seconds: a pulse sets it to 5, Update subtracts deltaTime,
	/// and the entry is removed once it goes below zero.
	/// </summary>
	private Dictionary<string, float> usersInRoom;
	private string teacherId;
	/// <summary>
	/// Counts down like a user entry; PubUsers reports "online" while it is non-negative.
	/// </summary>
	private float teacherTTL;
	public TextMeshProUGUI roomText;
	/// <summary>
	/// Subtracted from incoming marker and laser positions before they are scaled down by 6.
	/// </summary>
	public Vector3 positionCorrection;
	public Quaternion rotationCorrection;

	public Transform markerObject;
	public Transform laserPointObject;
	
	public VideoClip[] videos;
	public VideoClip[] demoVideos;
	public MediaMan medMan;
	public Texture2D[] slideshow;
	private DataTypes.ScreenMedia[] media;
	private DataTypes.ScreenMedia[] demoMedia;
	// in demo mode, replaces the slideshow and videos with their own media
	public bool demoMode = false;

	private void Update() {
		if (typeLock) { roomNameInput.ActivateInputField(); }
		if (Input.GetKeyDown(KeyCode.F) && !typeLock) {
			if (isToggling) {
				return;
			}
			isToggling = true;
			flipScreen();
		}
		
		if (Input.GetKeyUp(KeyCode.F) && !typeLock) {
			isToggling = false;
		}
		
		// Keypad 1–6 load presets 0–5, and each load then republishes models, colors and opacities
		// so remote clients match the new preset.
		KeyCode[] keyCodes = {
			KeyCode.Keypad1,
			KeyCode.Keypad2,
			KeyCode.Keypad3,
			KeyCode.Keypad4,
			KeyCode.Keypad5,
			KeyCode.Keypad6,
		};
		
		for (var i = 0; i < keyCodes.Length; i++) {
			var keyCode = keyCodes[i];
			if (!Input.GetKeyDown(keyCode) || typeLock) continue;
			manager.LoadPreset(manager.presets[i]);
			pubNumModels();
			pubColors();
			manager.PublishOpacities();
		}

		// F1, N and M ignore typeLock.
		if (Input.GetKeyDown(KeyCode.F1)) { medMan.currentMedia = media.Last(); }
		if      (Input.GetKeyDown(KeyCode.N)) { medMan.NextSlide(); }
		else if (Input.GetKeyDown(KeyCode.M)) { medMan.PrevSlide(); }

		KeyCode[] numbers =
		{
			KeyCode.Alpha1,
			KeyCode.Alpha2,
			KeyCode.Alpha3,
			KeyCode.Alpha4,
			KeyCode.Alpha5,
			KeyCode.Alpha6,
		};
		// Alpha1–6 select indices 0–5.
		for (int i = 0; i < numbers.Length; i++) {
			if      (Input.GetKeyDown(numbers[i]) && !typeLock) { manager.Select(i); }
		}

		// Keypad plus and minus step by 0.05, while the arrow keys fade continuously at FadeSpeed
		// per second; FadeSpeed 1 at 60 fps gives about 0.0167 per frame.
		if (Input.GetKeyDown(KeyCode.KeypadPlus) && !typeLock) {
			manager.ModifyOpacity(0.05f);
		}

		if (Input.GetKeyDown(KeyCode.KeypadMinus) && !typeLock) {
			manager.ModifyOpacity(-0.05f);
		}

		if (Input.GetKeyDown(KeyCode.Space) && !typeLock) {
			manager.IncModel();
		}

		if (Input.GetKey(KeyCode.UpArrow) && !typeLock) {
			manager.ModifyOpacity(FadeSpeed * Time.deltaTime);
		}

		if (Input.GetKey(KeyCode.DownArrow) && !typeLock) {
			manager.ModifyOpacity(-FadeSpeed * Time.deltaTime);
		}

		// The typeLock check keeps typing "r" into the field from reopening it.
		if (Input.GetKeyDown("r") && !typeLock) { CustomRoom(); }

		// Expired ids are collected first and removed afterwards, because a dictionary cannot
		// change while it is being enumerated; ToList copies the keys so the in-loop value writes
		// are allowed.
		var disconnectedUsers = new List<string>();
		foreach (string uid in usersInRoom.Keys.ToList()) {
			usersInRoom[uid] -= Time.deltaTime;
			if (usersInRoom[uid] < 0.0f) { disconnectedUsers.Add(uid); }
		}

		foreach (string uid in disconnectedUsers) {
			usersInRoom.Remove(uid);
		}

		// Decreases every frame; the id is cleared once the timer goes below zero.
		teacherTTL -= Time.deltaTime;
		if (teacherTTL < 0f) { teacherId = ""; }
		
		roomText.text = room + " [" + usersInRoom.Count + " active]";
		base.Update();
	} // Update

	/// <summary>
	/// Shows the field and sends its submit event to CustomRoomSubmitted.
	/// </summary>
	private void CustomRoom() {
		Debug.Log("Getting room name from user...");
		typeLock = true;
		roomNameInput.gameObject.SetActive(true);
		roomNameInput.ActivateInputField();
		roomNameInput.onSubmit.AddListener(CustomRoomSubmitted);
		roomNameInput.onValueChanged.AddListener((string s) => { Debug.Log("value in IF changed: is now " + s); });
	}

	/// <summary>
	/// CreateRoom only starts a coroutine, so the field hides and typeLock is released before the
	/// room switch finishes.
	/// </summary>
	public void CustomRoomSubmitted(string inputText) {
		CreateRoom(inputText);
		roomNameInput.gameObject.SetActive(false);
		typeLock = false;
	}
	
	/// <summary>
	/// Cancels the four status publishers by name.
	/// </summary>
	void OnDestroy() {
		CancelInvoke("pubFPS");
		CancelInvoke("pubNumModels");
		CancelInvoke("pubVersion");
		CancelInvoke("pubColors");
	} // OnDestroy

	/// <summary>
	/// Room topics use QoS 2 and the room list QoS 1; the names come from the current room, so the
	/// old ones must be unsubscribed before room changes, as the room coroutines do.
	/// </summary>
	protected override void SubscribeTopics() {
		client.Subscribe(new string[]{"narvibrain/" + room + "/holo/brainApp"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/holo/brainVR"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/holo/mirror"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/holo/rot"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/holo/calib"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/holo/baseRot"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/holo/zoom"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/holo/relAbs"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/multiuser/roomlist"}, new byte[] {1});
		client.Subscribe(new string[]{"narvibrain/" + room + "/pulse"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/pulseTeacher"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/vr/marker"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/vr/laser"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/vr/video"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/vr/slideshow"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/demo"}, new byte[] {2});
		client.Subscribe(new string[]{"narvibrain/" + room + "/vr/videoCtl"}, new byte[] {2});
	}

	/// <summary>
	/// Matches exact topic strings, and every branch returns; brainApp, brainVR and any other
	/// unmatched topic fall through to the brain-pattern parse at the end. ResetTimeout runs for
	/// each message.
	/// </summary>
	protected override void DecodeMessage(String topic, byte[] message) {
		manager.ResetTimeout();
		var msg = System.Text.Encoding.UTF8.GetString(message);
		Debug.Log("MQTT Got: " + msg + " on " + topic);

		// Split on single spaces; only the rot branch and the final brain branch use these parts.
		var parts = msg.Split(" ");
		if (topic == "narvibrain/" + room + "/holo/mirror") {
			if (msg != "mirror") { Debug.Log("Arduino: Not a valid mirror command, ignoring \"" + msg + "\""); return; }
			if (postProfile != null) { flipScreen(); }
			else { Debug.Log("Could not flip screen."); }
			return;
		}

		// The payload is one whole "(x,y,z,w)" quaternion; the base rotation is applied, then the
		// live rotation is reset to identity.
		if (topic == "narvibrain/" + room + "/holo/baseRot") {
			Quaternion q = parseQuaternion(msg);
			Debug.Log("New base rot: " + q);
			manager.ApplyBaseTransform(q);
			manager.ApplyTransform(Quaternion.identity);
			return;
		}

		// The quaternion is the third space-separated token, e.g. "a b (0,0,0,1)" gives parts[2] =
		// "(0,0,0,1)".
		if (topic == "narvibrain/" + room + "/holo/rot") {
			manager.RestoreRotation();
			manager.ApplyTransform(parseQuaternion(parts[2]));
			manager.lastRotType = ModelManager.RotationType.Phone;
			return;
		}

		if (topic == "narvibrain/" + room + "/holo/zoom") {
			// en-US parsing expects "." as the decimal point; the value maps linearly, so 0 gives
			// 60°, 0.4 gives 50° and 1 gives 35°.
			Camera.main.fieldOfView = 60 - 25 * float.Parse(msg, new CultureInfo("en-US"));
			return;
		}
		
		if (topic == "narvibrain/" + room + "/holo/calib") {
			Debug.Log("Calibrating for device rotation " + msg);
			Quaternion q = parseQuaternion(msg);
			
			// Multiplying by the inverse of identity leaves q unchanged, so after the next line
			// the base rotation is the inverse of q.
			Quaternion diff = q * Quaternion.Inverse(Quaternion.identity);

			diff = Quaternion.Inverse(diff);

			manager.masterBaseTransform.rotation = diff;
			manager.StashRotation();
			manager.RestoreRotation();
			manager.ApplyTransform(q);

			return;
		}

		if (topic == "narvibrain/" + room + "/holo/relAbs") {
			Debug.Log("Relative: " + msg);
			// The flag is inverted, so "true" calls SetRelAbs(false); bool.Parse ignores case.
			manager.SetRelAbs(!bool.Parse(msg));
			return;
		}

		if (topic == "narvibrain/multiuser/roomlist") {
                        lastMQTTRoomLayout = msg;
                        return;
                }

		// The payload is the user id; each pulse refreshes that user to 5 seconds.
		if (topic == "narvibrain/" + room + "/pulse") {
			if (usersInRoom.ContainsKey(msg)) usersInRoom[msg] = 5.0f;
			else usersInRoom.Add(msg, 5.0f);
			return;
		}

		if (topic == "narvibrain/" + room + "/pulseTeacher") {
			teacherId = msg;
			teacherTTL = 5.0f;
			return;
		}

		// The payload is a position and a rotation split by "- ", e.g. "(6,12,0)- (0,0,0,1)"; with
		// zero correction the position becomes (1,2,0), and the rotation is used as is.
		if (topic == "narvibrain/" + room + "/vr/marker") {
			var poseParts = msg.Split("- ");
			var pos = ParseVector3(poseParts[0]);
			pos -= positionCorrection;
			pos /= 6.0f;
			markerObject.localPosition = pos;
			var rot = parseQuaternion(poseParts[1]);
			markerObject.localRotation = rot;
			return;
		}

		// Same format and scaling as the marker.
		if (topic == "narvibrain/" + room + "/vr/laser") {
			var poseParts = msg.Split("- ");
			var pos = ParseVector3(poseParts[0]);
			pos -= positionCorrection;
			pos /= 6.0f;
			laserPointObject.localPosition = pos;
			var rot = parseQuaternion(poseParts[1]);
			laserPointObject.localRotation = rot;
			return;
		}

		// Indexes demoMedia or media by demoMode; if the same entry is already playing, the
		// message stops it, if the same slideshow is already showing, it does nothing, and
		// otherwise it selects the entry.
		if (topic == "narvibrain/" + room + "/vr/video") {
			int index = int.Parse(msg);
			if (medMan.isPlaying) { if (medMan.currentMedia.Equals((demoMode ? demoMedia : media)[index])) { medMan.vidPlayer.Stop(); medMan.isPlaying = false; return; } }
			if (medMan.slideshowInProgress) { if (medMan.currentMedia.Equals((demoMode ? demoMedia : media)[index])) { return; } }
			medMan.currentMedia = (demoMode ? demoMedia : media)[index];
			return;
		}

		if (topic == "narvibrain/" + room + "/vr/slideshow") {
			int n = int.Parse(msg);
			medMan.GoToSlide(n);
			return;
		}
		
		if (topic == "narvibrain/" + room + "/demo") {
			// Any payload other than "demo" leaves demo mode.
			demoMode = msg == "demo";
			return;
		}
		
		if (topic == "narvibrain/" + room + "/vr/videoCtl") {
			// Unknown commands are ignored.
			switch(msg) {
				case "playpause":
					medMan.PauseResume();
					break;
				case "skipback":
					medMan.Skip(-10);
					break;
				case "skipforward":
					medMan.Skip(10);
					break;
			}
			return;
		}
		
		// The payload needs at least three space-separated tokens, e.g. "x 3 80" gives pattern 3
		// and intensity 80; a pattern of -1 is ignored, and only brainVR input is republished
		// unchanged on holo/brain.
		bool pub = topic == "narvibrain/" + room + "/holo/brainVR";

		int brainPattern = int.Parse(parts[1]);
		if (brainPattern == -1) { return; }

		int intensity = int.Parse(parts[2]);

		manager.ApplyData(brainPattern, intensity);
		if (uduino != null) { uduino.sendCommand("brain", brainPattern, intensity); }

		if (pub) {
			client.Publish("narvibrain/" + room + "/holo/brain", message);
		}
	} // DecodeMessage

	/// <summary>
	/// Strips the first and last character (the brackets), then parses the four comma-separated
	/// values with en-US rules, e.g. "(0, 0.7071, 0, 0.7071)"; the result is not normalized.
	/// </summary>
	private Quaternion parseQuaternion(string source) {
		Quaternion q = new Quaternion();
		var parts = source.Substring(1, source.Length - 2).Split(",");
		var culture = new CultureInfo("en-US");
		q.x = float.Parse(parts[0], culture);
		q.y = float.Parse(parts[1], culture);
		q.z = float.Parse(parts[2], culture);
		q.w = float.Parse(parts[3], culture);
		return q;
	}

	/// <summary>
	/// Same bracketed, comma-separated format as parseQuaternion, with three components.
	/// </summary>
	private Vector3 ParseVector3(string source) {
		Vector3 v = new Vector3();
		var parts = source.Substring(1, source.Length - 2).Split(",");
		var culture = new CultureInfo("en-US");
		v.x = float.Parse(parts[0], culture);
		v.y = float.Parse(parts[1], culture);
		v.z = float.Parse(parts[2], culture);
		return v;
	}

	public void Publish(String topic, byte[] content) {
		client.Publish(topic, content);
	}

	/// <summary>
	/// Toggles the flag and passes its negation; the first call also caches fpsDisplay's
	/// RectTransform and logs any exception instead of throwing.
	/// </summary>
	public void flipScreen() {
		flipped = !flipped;
		Debug.Log("MQTTSender: Flipping...");
		OITResolver.FlipRendering(!flipped);
		if (fpsRect == null) {
			try {
				fpsRect = fpsDisplay.GetComponent<RectTransform>();
			} catch (Exception e) {
				Debug.LogException(e);
			}
		}
	}

	/// <summary>
	/// Waits until the client exists, then listens on the room list for 2 s; if no message arrives,
	/// it publishes a retained QoS 1 layout holding only room "00" hosted by this machine.
	/// </summary>
	private IEnumerator VerifyRoomInfo() {
		createRoomLock = true;
		yield return new WaitUntil(() => client != null);
		lastMQTTRoomLayout = "";
		client.Subscribe(new string[]{"narvibrain/multiuser/roomlist"}, new byte[] {2});
		yield return new WaitForSeconds(2f);
		client.Unsubscribe(new string[]{"narvibrain/multiuser/roomlist"});
		if (lastMQTTRoomLayout == "") {
			var fallback = new RoomData();
			fallback.lastChanged = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
			fallback.rooms = new Room[] { new Room() {
				created = fallback.lastChanged,
				host = Environment.MachineName,
				name = "obrazo",
				id = "00"
			} };
			var fallbackJSON = JsonUtility.ToJson(fallback);
			client.Publish("narvibrain/multiuser/roomlist",
				       System.Text.Encoding.UTF8.GetBytes(fallbackJSON),
				       1, true);
		}
		createRoomLock = false;
		yield break;
	}

	public void CreateRoom(string roomName) {
		StartCoroutine(CreateRoomRoutine(roomName));
	}

	/// <summary>
	/// Waits, with no time limit, for the lock and then for a room list. It drops this host's
	/// earlier rooms except "00", and the next id is the highest numeric id plus one, padded to
	/// three digits ("00" and "004" give "005"). It then publishes an empty non-retained message
	/// and the new retained QoS 2 list, and moves to topic prefix "room005_name".
	/// </summary>
	private IEnumerator CreateRoomRoutine(string roomName) {
		yield return new WaitUntil(() => !createRoomLock);
		createRoomLock = true;
		lastMQTTRoomLayout = "";
		client.Subscribe(new string[]{"narvibrain/multiuser/roomlist"}, new byte[] {2});
		yield return new WaitUntil( () => lastMQTTRoomLayout != "" );
		
		var oldLayout = JsonUtility.FromJson<RoomData>(lastMQTTRoomLayout);
		var newRoom = new Room();
		newRoom.host = Environment.MachineName;
		oldLayout.rooms = oldLayout.rooms.Where(
			(Room r) => r.host != newRoom.host || r.id == "00").ToArray();
		var lastID = oldLayout.rooms.OrderBy((Room r) => int.Parse(r.id)).Last().id;
		newRoom.id = (int.Parse(lastID)+1).ToString("D3");
		newRoom.name = roomName;
		newRoom.created = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
		oldLayout.rooms = oldLayout.rooms.Concat(new Room[]{newRoom}).ToArray();
		oldLayout.lastChanged = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
		var newLayout = JsonUtility.ToJson(oldLayout);
		Debug.Log("New layout: \n " + newLayout);
		roomText.text = "Room: " + roomName + " (" + newRoom.id + ")";

		client.Unsubscribe(new string[]{"narvibrain/multiuser/roomlist"});
		client.Publish("narvibrain/multiuser/roomlist", new byte[] {}, 2, false);
		client.Publish("narvibrain/multiuser/roomlist",
				       System.Text.Encoding.UTF8.GetBytes(newLayout),
				       2, true);
		lastMQTTRoomLayout = "";
		// Must run while room still holds the old name, before the reassignment below.
		client.Unsubscribe(new string[]{"narvibrain/" + room + "/holo/brainApp",
			"narvibrain/" + room + "/holo/mirror",
			"narvibrain/" + room + "/holo/rot",
			"narvibrain/" + room + "/holo/calib",
			"narvibrain/" + room + "/holo/baseRot",
			"narvibrain/" + room + "/holo/zoom",
			"narvibrain/" + room + "/holo/relAbs",
			"narvibrain/" + room + "/con",
			"narvibrain/" + room + "/discon",
			"narvibrain/" + room + "/holo/brainVR",
			"narvibrain/" + room + "/pulse",
			"narvibrain/" + room + "/pulseTeacher",
			"narvibrain/" + room + "/vr/marker",
			"narvibrain/" + room + "/vr/laser",
			"narvibrain/" + room + "/vr/video",
			"narvibrain/" + room + "/vr/slideshow",
			"narvibrain/" + room + "/demo",
			"narvibrain/" + room + "/vr/videoCtl"});
		room = "room" + newRoom.id + "_" + newRoom.name;
		SubscribeTopics();
		usersInRoom = new Dictionary<string, float>();
		createRoomLock = false;
		yield break;
	}

	/// <summary>
	/// Subscribes the con and discon topics of the current room at QoS 2.
	/// </summary>
	private void SubscribeConDecon() {
		client.Subscribe(new string[]{"narvibrain/" + room + "/con", "narvibrain/" + room + "/discon"},
				new byte[]{2, 2});
	}

	public void RemoveOwnRoom() {
		StartCoroutine(RemoveRoomRoutine());
	}

	/// <summary>
	/// Uses the same lock and room list fetch as room creation, removes every room hosted by this
	/// machine except "00", republishes the list, unsubscribes the current room's topics and
	/// returns to the default room.
	/// </summary>
	private IEnumerator RemoveRoomRoutine() {
		yield return new WaitUntil(() => !createRoomLock);
		createRoomLock = true;
		lastMQTTRoomLayout = "";
		client.Subscribe(new string[]{"narvibrain/multiuser/roomlist"}, new byte[] {2});
		yield return new WaitUntil( () => lastMQTTRoomLayout != "" );
		client.Unsubscribe(new string[]{"narvibrain/multiuser/roomlist"});
		var oldLayout = JsonUtility.FromJson<RoomData>(lastMQTTRoomLayout);
		lastMQTTRoomLayout = "";
		oldLayout.rooms = oldLayout.rooms.Where(
			(Room r) => r.id == "00" || r.host != Environment.MachineName).ToArray();
		oldLayout.lastChanged = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
		var newLayout = JsonUtility.ToJson(oldLayout);
		client.Publish("narvibrain/multiuser/roomlist", new byte[] {}, 2, false);
		client.Publish("narvibrain/multiuser/roomlist",
				       System.Text.Encoding.UTF8.GetBytes(newLayout),
				       2, true);
		client.Unsubscribe(new string[]{
				"narvibrain/" + room + "/holo/brainApp",
					"narvibrain/" + room + "/holo/mirror",
					"narvibrain/" + room + "/holo/rot",
					"narvibrain/" + room + "/holo/calib",
					"narvibrain/" + room + "/holo/baseRot",
					"narvibrain/" + room + "/holo/zoom",
					"narvibrain/" + room + "/holo/relAbs",
					"narvibrain/" + room + "/holo/brainVR",
					"narvibrain/" + room + "/pulse",
					"narvibrain/" + room + "/pulseTeacher",
					"narvibrain/" + room + "/vr/marker",
					"narvibrain/" + room + "/vr/laser",
					"narvibrain/" + room + "/vr/video",
					"narvibrain/" + room + "/vr/slideshow",
					"narvibrain/" + room + "/demo",
					"narvibrain/" + room + "/vr/videoCtl"
				});
		room = "room00_obrazo";
		SubscribeTopics();
		createRoomLock = false;
		yield break;
	}
} // MQTTSender
