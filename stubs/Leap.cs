// Stand-in for the Leap Motion (Ultraleap) plug-in: no device here, the host sets the hands that the
// provider's current frame holds.
using System.Collections.Generic;

using UnityEngine;

namespace Leap {
    public class Hand {
        public bool IsLeft;
        public float GrabStrength;
        public Quaternion Rotation = Quaternion.identity;
        public Vector3 PalmPosition;
        public Vector3 PalmNormal = -Vector3.up;
    }

    public class Frame {
        public List<Hand> Hands = new List<Hand>();
    }
}

namespace Leap.Unity {
    public enum Chirality {
        Left, Right
    }

    public static class Hands {
        public static Chirality GetChirality(Hand hand) {
            return hand.IsLeft ? Chirality.Left : Chirality.Right;
        }

        /// The direction the fingers point
        public static Vector3 DistalAxis(this Hand hand) {
            return hand.Rotation * Vector3.forward;
        }
    }

    public abstract class LeapProvider : MonoBehaviour {
        public abstract Frame CurrentFrame { get; }
    }

    public class LeapServiceProvider : LeapProvider {
        public Frame frame = new Frame();

        public override Frame CurrentFrame => frame;
    }
}
