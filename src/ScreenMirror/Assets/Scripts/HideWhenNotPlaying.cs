using UnityEngine;
using UnityEngine.Video;

[RequireComponent(typeof(VideoPlayer))]
public class HideWhenNotPlaying : MonoBehaviour
{
    VideoPlayer player;
    public MeshRenderer meshRenderer;

    // Start is called before the first frame update
    void Start()
    {
        player = GetComponent<VideoPlayer>();
    }

    // Update is called once per frame
    void Update()
    {
        // This is checked every frame, so the mesh also hides while the video is paused or
        // stopped.
        meshRenderer.enabled = player.isPlaying;
    }
}
