using System;

using UnityEngine.Video;

namespace DataTypes {
    /// What the media screen shows
    public enum ScreenMediaType {
        None, Video, Slideshow
    }

    /// One video or slideshow for the media screen
    [Serializable]
    public struct ScreenMedia {
        public ScreenMediaType Type;
        public VideoClip video;
        public Slideshow slideshow;
    }
}
