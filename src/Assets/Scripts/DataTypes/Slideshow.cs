using System;

using UnityEngine;

namespace DataTypes {
    /// Slides shown one at a time on the media screen
    [Serializable]
    public class Slideshow {
        public bool Autoplay;
        public float[] delays;
        public bool Loop;
        public Texture2D[] slides;
    }
}
