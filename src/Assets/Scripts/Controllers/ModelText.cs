using TMPro;

using UnityEngine;

/// Models text dialog, adjusting for changes and fading in/out
public class ModelText : MonoBehaviour
{
    /// Duration for text to remain enabled
    public float duration;
    /// <summary>
    /// Starts at zero, so the text stays hidden until it is first assigned.
    /// </summary>
    private float timePassed;
    private string _text;
    /// Desired text property with outside setter
    public string text {
        get { return _text; }
        set {
            _text = value;
            if (ownTMP != null) {
                ownTMP.text = value;
            } else {
                Debug.Log("Error: Model text TMP is null.");
            }
            // Any assignment, even the same string, restarts the visible period.
            timePassed = duration;
        }
    }
    private TextMeshProUGUI ownTMP;

    /// Assigns own TMP reference, for simplicity
    void Start() {
        ownTMP = GetComponent<TextMeshProUGUI>();

    }

    /// Decrements time, enabling or disabling renderer
    private void Update() {
        timePassed -= Time.deltaTime;
        // Once the countdown drops below zero, the text stays hidden until the next assignment.
        ownTMP.enabled = timePassed > 0;
    }
}
