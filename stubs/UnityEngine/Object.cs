// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform, ScriptableObject, Resources): a plain scene graph that the frame loop in Engine.cs runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public class Object {
        public string name;
        internal bool destroyed;

        public Object() {
            Engine.all.Add(this);
        }

        public static implicit operator bool(Object o) {
            return o != null && !o.destroyed;
        }

        /// Deep copy of a prefab with its children and components, joining the scene
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent) {
            GameObject copy = original.Clone(parent, "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Sends Awake to every MonoBehaviour in the copy, inactive ones too, where Unity
            // delays Awake on an inactive object until it is activated.
            foreach (MonoBehaviour b in copy.GetComponentsInChildren<MonoBehaviour>()) { Engine.Send(b, "Awake"); }
            return copy;
        }

        public static void Destroy(Object obj) {
            if (obj is GameObject g) {
                foreach (MonoBehaviour b in g.GetComponentsInChildren<MonoBehaviour>()) { Engine.Send(b, "OnDestroy"); }
                g.transform.SetParent(null);
                // Marks everything destroyed at once, where Unity's Destroy takes effect only
                // after the current Update loop.
                foreach (Component c in g.GetComponentsInChildren<Component>()) { c.gameObject.destroyed = c.destroyed = true; }
            } else if (obj is Component c) {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
        }

        public static T FindObjectOfType<T>() where T : Object {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object {
            return Engine.Scene().SelectMany(g => g.components).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object {
        public string tag = "Untagged";
        public readonly Transform transform;
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;
        bool active = true;

        public GameObject(string name) {
            this.name = name;
            transform = Attach(new Transform());
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null ? !asset : transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) {
            // Only sets the flag: this method sends no OnEnable or OnDisable, which Unity sends
            // when activity changes.
            active = value;
        }

        public T AddComponent<T>() where T : Component, new() {
            T c = Attach(new T());
            if (c is MonoBehaviour) { Engine.Send(c, "Awake"); }
            return c;
        }

        T Attach<T>(T c) where T : Component {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>() {
            return components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>() {
            return GetComponentsInChildren<T>().FirstOrDefault();
        }

        public IEnumerable<T> GetComponentsInChildren<T>() {
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>()));
        }

        public static GameObject Find(string name) {
            return Engine.Scene().FirstOrDefault(g => g.name == name);
        }

        public static GameObject FindWithTag(string tag) {
            return Engine.Scene().FirstOrDefault(g => g.tag == tag);
        }

        internal GameObject Clone(Transform parent, string suffix) {
            GameObject copy = new GameObject(name + suffix) { tag = tag, active = active };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (Component c in components.Skip(1)) { copy.Attach(c.Copy()); }
            foreach (Transform child in transform.children) { child.gameObject.Clone(copy.transform, ""); }
            return copy;
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>() {
            return gameObject.GetComponentInChildren<T>();
        }

        internal Component Copy() {
            // A shallow copy, so fields that point at objects in the prefab still point at them in
            // the clone, where Unity's Instantiate remaps references inside the copied hierarchy
            // to the copies.
            Component c = (Component)MemberwiseClone();
            Engine.all.Add(c);
            return c;
        }
    }

    public class Behaviour : Component {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour {
        internal bool started;

        public void Invoke(string methodName, float time) {
            InvokeRepeating(methodName, time, -1f);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate) {
            Engine.invokes.Add((this, methodName, Time.time + time, repeatRate));
        }

        public void CancelInvoke(string methodName) {
            Engine.invokes.RemoveAll(i => i.target == this && i.method == methodName);
        }

        /// Runs the routine to its first yield at once, then on as the engine's frames go
        public void StartCoroutine(IEnumerator routine) {
            Engine.Step(this, routine);
        }
    }

    public class Transform : Component, IEnumerable {
        public Vector3 localPosition;
        Quaternion local = Quaternion.identity;
        internal readonly List<Transform> children = new List<Transform>();

        /// Kept normalised, as Unity keeps it; a zero rotation becomes the identity
        public Quaternion localRotation {
            get { return local; }
            set {
                float n = MathF.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w);
                local = n < 1e-5f ? Quaternion.identity : new Quaternion(value.x / n, value.y / n, value.z / n, value.w / n);
            }
        }

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays = true) {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }

        public Vector3 position {
            get { return parent == null ? localPosition : parent.position + parent.rotation * localPosition; }
            set { localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position); }
        }

        public Quaternion rotation {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public IEnumerator GetEnumerator() {
            return children.ToList().GetEnumerator();
        }
    }

    public class RectTransform : Transform {
    }

    public class ScriptableObject : Object {
        public static T CreateInstance<T>() where T : ScriptableObject, new() {
            // Just constructs the object, sending no Awake or OnEnable, both of which Unity's
            // CreateInstance sends.
            return new T();
        }
    }

    public static class Resources {
        /// Every object of the type, assets and scene alike
        public static T[] FindObjectsOfTypeAll<T>() where T : Object {
            return Engine.all.OfType<T>().Where(o => !o.destroyed).ToArray();
        }
    }
}
