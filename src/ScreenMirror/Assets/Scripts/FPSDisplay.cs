using UnityEngine;
using System.Linq;
using TMPro;

[RequireComponent(typeof(TextMeshProUGUI))]
public class FPSDisplay : MonoBehaviour
{
    private TextMeshProUGUI selfText;
    private double[] lastFps;
    public bool smoothed;
    [Tooltip("How many frames to average?")]
    public int smoothingWindow;
    public double currentFramerate;
    // Start is called before the first frame update
    void Start()
    {
        selfText = GetComponent<TextMeshProUGUI>();
        // The window size is read only here, so changing smoothingWindow later does not resize the
        // history.
        lastFps = new double[smoothingWindow];
    }

    // Update is called once per frame
    void Update()
    {
        double fps;
        if (smoothed)
        {
            // Each value shifts left by one and the newest rate goes last. Until the window fills,
            // the average includes zero slots.
            for (var i = 1; i < lastFps.Length; ++i)
            {
                lastFps[i - 1] = lastFps[i];
            }
            lastFps[lastFps.Length - 1] = 1.0f / Time.deltaTime;

            // NOTE: Average doesn't work on empty arrays!!!
            fps = lastFps.Average();
        } else
        {
            fps = 1.0 / Time.deltaTime;
        }
        currentFramerate = fps;
        // "{0:.0}" prints one decimal, so 59.94 shows as 59.9.
        selfText.text = string.Format("FPS: {0:.0}", fps);
    }
}
