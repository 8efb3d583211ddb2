using UnityEngine;

namespace DataTypes {
    /// A set of models to show together, each with its opacity in percent
    public class BrainPreset : ScriptableObject {
        public GameObject[] prefabs;
        public int[] opacities;
    }
}
