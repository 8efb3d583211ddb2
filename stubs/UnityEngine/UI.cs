// Stand-ins for Unity's UI and media packages: UnityEngine.UI.Text, UnityEngine.Video, UnityEngine.Events,
// TextMeshPro (TMPro) and Visual Scripting's IsUnityNull. They keep what would show and play nothing.
using System;

using UnityEngine.Events;

namespace UnityEngine.UI {
    public class Text : Behaviour {
        public string text;
    }
}

namespace UnityEngine.Video {
    public class VideoClip : Object {
        public double length;
    }

    public class VideoPlayer : Behaviour {
        public VideoClip clip;
        public double time;

        public bool isPlaying { get; private set; }
        public double length => clip?.length ?? 0.0;

        /// <summary>
        /// Only sets the flag; time never advances here, unlike Unity, where time moves forward
        /// while a clip plays.
        /// </summary>
        public void Play() {
            isPlaying = true;
        }

        public void Pause() {
            isPlaying = false;
        }

        public void Stop() {
            isPlaying = false;
            time = 0.0;
        }
    }
}

namespace UnityEngine.Events {
    public class UnityEvent<T0> {
        Action<T0> calls;

        public void AddListener(Action<T0> call) {
            calls += call;
        }

        public void Invoke(T0 arg0) {
            calls?.Invoke(arg0);
        }
    }
}

namespace TMPro {
    public class TextMeshProUGUI : UnityEngine.Behaviour {
        public string text;
    }

    public class TMP_InputField : UnityEngine.Behaviour {
        public string text = "";
        public UnityEvent<string> onSubmit = new UnityEvent<string>();
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();

        public bool isFocused { get; private set; }

        public void ActivateInputField() {
            isFocused = true;
        }

        /// The host types a line into the focused field and submits it
        public void Submit(string line) {
            text = line;
            onValueChanged.Invoke(text);
            isFocused = false;
            onSubmit.Invoke(text);
        }
    }
}

namespace Unity.VisualScripting {
    public static class UnityObjectUtility {
        public static bool IsUnityNull(this object obj) {
            return obj == null || obj is UnityEngine.Object o && !o;
        }
    }
}
