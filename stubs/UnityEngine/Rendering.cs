// Stand-in for Unity's rendering types (Renderer, Material, Shader, Camera, ComputeBuffer, Graphics, Mesh,
// textures, AudioSource): they keep what a renderer would use and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine.Rendering;

namespace UnityEngine {
    public class Shader : Object {
        static readonly Dictionary<string, float> globals = new Dictionary<string, float>();
        internal readonly string[] properties;

        /// A shader registered under its name, declaring its properties
        public Shader(string name, params string[] properties) {
            this.name = name;
            this.properties = properties;
        }

        public static Shader Find(string name) {
            return Engine.all.OfType<Shader>().FirstOrDefault(s => s.name == name);
        }

        public static void SetGlobalFloat(string name, float value) {
            globals[name] = value;
        }

        public static float GetGlobalFloat(string name) {
            return globals.GetValueOrDefault(name);
        }
    }

    public class Material : Object {
        public Shader shader;
        public Texture mainTexture;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader) {
            this.shader = shader;
            name = shader?.name;
        }

        public Material(Material source) {
            shader = source.shader;
            name = source.name;
            mainTexture = source.mainTexture;
            values = new Dictionary<string, object>(source.values);
        }

        public bool HasProperty(string name) {
            return shader != null && shader.properties.Contains(name);
        }

        public Color GetColor(string name) => values.TryGetValue(name, out object v) ? (Color)v : default;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) ? Convert.ToSingle(v) : 0f;
        public int GetInt(string name) => (int)GetFloat(name);
        public ComputeBuffer GetBuffer(string name) => values.GetValueOrDefault(name) as ComputeBuffer;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = value;
        public void SetBuffer(string name, ComputeBuffer value) => values[name] = value;
    }

    public class Renderer : Behaviour {
        public Material sharedMaterial;
        bool ownMaterial;

        /// The renderer's own material, copied from the shared one on first use
        public Material material {
            get {
                if (!ownMaterial && sharedMaterial != null) {
                    sharedMaterial = new Material(sharedMaterial);
                    ownMaterial = true;
                }
                return sharedMaterial;
            }
            set {
                sharedMaterial = value;
                ownMaterial = true;
            }
        }
    }

    public class MeshRenderer : Renderer {
    }

    public class SkinnedMeshRenderer : Renderer {
        public Mesh sharedMesh;
    }

    public class MeshFilter : Component {
        public Mesh mesh;
    }

    public class Mesh : Object {
    }

    public class Texture : Object {
    }

    public class Texture2D : Texture {
    }

    public class RenderTexture : Texture {
    }

    public class AudioSource : Behaviour {
        /// <summary>
        /// Empty in this stub, so nothing plays, unlike Unity, which starts playing the assigned
        /// clip.
        /// </summary>
        public void Play() {
        }
    }

    public enum DepthTextureMode {
        None, Depth
    }

    public class Camera : Behaviour {
        public float fieldOfView = 60f;
        public DepthTextureMode depthTextureMode;

        public static Camera main => GameObject.FindWithTag("MainCamera")?.GetComponent<Camera>();
    }

    public static class SystemInfo {
        /// <summary>
        /// Fixed at true in this stub, whereas Unity reports what the running graphics device
        /// supports.
        /// </summary>
        public static bool supportsComputeShaders => true;
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public enum ComputeBufferType {
        Default
    }

    public class ComputeBuffer {
        public readonly int count;
        public bool released;

        /// <summary>
        /// Stride and type are ignored and no memory is allocated, unlike Unity, which allocates a
        /// GPU buffer of count times stride bytes.
        /// </summary>
        public ComputeBuffer(int count, int stride, ComputeBufferType type) {
            this.count = count;
        }

        /// <summary>
        /// Empty in this stub, so no data reaches any buffer, unlike Unity, which uploads the
        /// array.
        /// </summary>
        public void SetData(Array data) {
        }

        public void Release() {
            released = true;
        }
    }

    public static class Graphics {
        /// The materials blitted through in the last rendered frame
        public static readonly List<Material> blits = new List<Material>();

        /// <summary>
        /// Only records the material; unlike Unity, nothing is copied or rendered into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) {
            blits.Add(mat);
        }

        public static void SetRandomWriteTarget(int index, ComputeBuffer uav) {
        }
    }
}

namespace UnityEngine.Rendering {
    public enum GraphicsDeviceType {
        Null
    }

    public class CommandBuffer {
    }
}
