// Stand-in for the Stream Deck link: no device here; the six keys' titles, images and brightness are
// kept and written out.
using System.Globalization;

using UnityEngine;

public class StreamDeckComms : MonoBehaviour {
    public readonly string[] titles = new string[6], images = new string[6], brightness = new string[6];

    public void SetTitle(string title, int key) {
        titles[key] = title;
        Show(key);
    }

    public void SetImage(Texture2D image, int key) {
        images[key] = image.name;
        Show(key);
    }

    public void DisplayBrightness(float value, int key) {
        brightness[key] = value.ToString("0.00", CultureInfo.InvariantCulture);
        Show(key);
    }

    public void DisplayBrightnessActive(float value, int key) {
        brightness[key] = value.ToString("0.00", CultureInfo.InvariantCulture) + " active";
        Show(key);
    }

    void Show(int key) {
        Debug.Log($"Stream Deck key {key}: \"{titles[key]}\" image {images[key]} brightness {brightness[key]}");
    }
}
