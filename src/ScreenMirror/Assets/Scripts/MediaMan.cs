/*
 * Drives a screen that shows either a video clip or a slideshow of textures. Assigning
 * currentMedia starts playback and stops any video when the new media is not a video. Update then
 * enables the display renderer only for a playing video, and the slide renderer only while a
 * slideshow is in progress. NextSlide, PrevSlide and GoToSlide move through the slides, while
 * PauseResume and Skip act only when video playback has set isPlaying.
 */
using UnityEngine;
using UnityEngine.Video;

using DataTypes;

public class MediaMan : MonoBehaviour
{
    public VideoPlayer vidPlayer;
    public MeshRenderer displayRenderer;
    public MeshRenderer slideRenderer;
    public AudioSource slideAudio;

    ScreenMedia _current; // current screen media
    int _currentSlide;
    public bool slideshowInProgress;
    public bool isPlaying;

    public ScreenMedia currentMedia { get { return _current; } set { _current = value; StartPlayback(); } }

    void StartPlayback()
    {
        Debug.Log("Starting media playback.");
        if (_current.Type != ScreenMediaType.Video)
        {
            vidPlayer.Stop();
            isPlaying = false;
        }
        switch(_current.Type)
        {
            case ScreenMediaType.Video:
                vidPlayer.clip = _current.video;
                isPlaying = true;
                vidPlayer.Play();
                break;
            case ScreenMediaType.Slideshow:
                _currentSlide = 0;
                StartSlideshow(_current.slideshow);
                break;
        }
    }

    void StartSlideshow(Slideshow slides)
    {
        // The display material is copied so that changing the slide texture leaves the display
        // renderer's own material untouched. Index 0 means the slideshow needs at least one slide.
        slideRenderer.material = new Material(displayRenderer.material);
        slideRenderer.material.mainTexture = slides.slides[0];
        slideRenderer.enabled = true;

        slideshowInProgress = true;
    }

    public void NextSlide()
    {
        Debug.Log($"Next slide! In progress: {slideshowInProgress}");
        // Example with three slides on index 2: the index becomes 3, which wraps to 0 when looping
        // and otherwise ends the slideshow, so Update hides the slide renderer.
        _currentSlide++;
        if (_current.Type != ScreenMediaType.Slideshow)
        {
            Debug.Log(_current.Type);
            // destroy the slideshow
            displayRenderer.enabled = false;
            slideshowInProgress = false;
            return;
        }
        else if (_currentSlide >= _current.slideshow.slides.Length)
        {
            if (!_current.slideshow.Loop)
            {
                slideshowInProgress = false;
                displayRenderer.enabled = false;
                return;
            }
            else
                _currentSlide = 0;
        }

        slideRenderer.material.mainTexture = _current.slideshow.slides[_currentSlide];
        slideAudio.Play();
    }

    public void PrevSlide()
    {
        // Example with three slides on index 0: the index becomes -1, which stays at 0 without
        // looping and wraps to 2 with looping. Either way the slide is shown again and the sound
        // plays.
        _currentSlide--;
        if (_current.Type != ScreenMediaType.Slideshow)
        {
            // destroy the slideshow
            displayRenderer.enabled = false;
            slideshowInProgress = false;
            return;
        }
        else if (_currentSlide < 0)
        {
            if (!_current.slideshow.Loop)
            {
                _currentSlide = 0;
            }
            else
                _currentSlide = _current.slideshow.slides.Length - 1;
        }

        slideRenderer.material.mainTexture = _current.slideshow.slides[_currentSlide];
        slideAudio.Play();
    }

    public void GoToSlide(int slideIdx)
    {
        if(!slideshowInProgress)
        {
            Debug.LogWarning("You should not see this! There is no slideshow in progress but you called GoToSlide!");
        }
        else if(slideIdx < 0)
        {
            // too low; destroy slideshow
            slideshowInProgress = false;
            slideRenderer.enabled = false;
        }
        else
        {
            // An index that is too high clamps to the last slide, e.g. 10 with three slides shows
            // index 2. Unlike NextSlide and PrevSlide, no sound plays here.
            _currentSlide = Mathf.Clamp(slideIdx, 0, _current.slideshow.slides.Length - 1);
            slideRenderer.material.mainTexture = _current.slideshow.slides[_currentSlide];
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        displayRenderer.enabled = false;
        slideRenderer.enabled = false;
    }

    // Update is called once per frame
    void Update()
    {
        // Runs every frame, so renderer visibility keeps following the current media type and
        // flags, whatever the navigation methods disabled.
        if (_current.Type == ScreenMediaType.None)
        {
            displayRenderer.enabled = false;
            slideRenderer.enabled = false;
        }
        else if (_current.Type == ScreenMediaType.Video)
        {
            displayRenderer.enabled = isPlaying;
            slideRenderer.enabled = false;
        }
        else
        {
            displayRenderer.enabled = false;
            slideRenderer.enabled = slideshowInProgress;
        }
    }

    public void PauseResume()
    {
        if (!isPlaying)
        {
            return;
        }

        if (vidPlayer.isPlaying)
        {
            vidPlayer.Pause();
        }
        else
        {
            vidPlayer.Play();
        }
    }
    public void Skip(float seconds)
    {
        if (!isPlaying)
        {
            return;
        }

        // Keeps the target time within the clip, e.g. skipping -10 s at 5 s seeks to 0.
        vidPlayer.time = Mathf.Clamp((float)vidPlayer.time + seconds, 0, (float)vidPlayer.length);
    }
}
