using UnityEngine;
using UnityEngine.UI;

public class FPS_OIT : MonoBehaviour
{
    Text TextC;
    int Frames;
    float TimePassed;
    // Start is called before the first frame update
    void Start()
    {
        TextC = gameObject.GetComponent<Text>();
        // Zero leaves the frame rate uncapped by this setting, so the counter shows what the
        // renderer reaches.
        Application.targetFrameRate = 0;
    }

    // Update is called once per frame
    void Update()
    {
        TimePassed += Time.deltaTime;
        if (TimePassed > 1f)
        {
            TextC.text = "FPS " + Frames.ToString();
            TimePassed = 0;
            Frames = 0;
        }
        // This is counted after the reset check, so the frame that triggers a reset starts the
        // next count at one.
        Frames++;
    }
}
