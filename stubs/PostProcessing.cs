// Stand-in for Unity's Post Processing package: a profile of effect settings, and a camera component
// (PostProcessLayer) that renders each effect of its profile through the effect's renderer every frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using UnityEngine.Rendering;

namespace UnityEngine.Rendering.PostProcessing {
    public enum PostProcessEvent {
        AfterStack
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PostProcessAttribute : Attribute {
        public readonly Type renderer;

        public PostProcessAttribute(Type renderer, PostProcessEvent eventType, string menuItem, bool allowInSceneView = true) {
            this.renderer = renderer;
        }
    }

    public class PostProcessEffectSettings : ScriptableObject {
    }

    public class PostProcessProfile : ScriptableObject {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings, new() {
            T effect = CreateInstance<T>();
            settings.Add(effect);
            return effect;
        }

        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings {
            outSetting = settings.OfType<T>().FirstOrDefault();
            return outSetting != null;
        }
    }

    public abstract class PostProcessEffectRenderer {
        public abstract void Render(PostProcessRenderContext context);
    }

    public abstract class PostProcessEffectRenderer<T> : PostProcessEffectRenderer where T : PostProcessEffectSettings {
    }

    public class PropertySheet {
        public readonly Material material;

        internal PropertySheet(Shader shader) {
            material = new Material(shader);
        }
    }

    public class PropertySheetFactory {
        readonly Dictionary<Shader, PropertySheet> sheets = new Dictionary<Shader, PropertySheet>();

        public PropertySheet Get(Shader shader) {
            if (!sheets.TryGetValue(shader, out PropertySheet sheet)) { sheets[shader] = sheet = new PropertySheet(shader); }
            return sheet;
        }
    }

    public class PostProcessRenderContext {
        public CommandBuffer command = new CommandBuffer();
        public RenderTexture source, destination;
        public PropertySheetFactory propertySheets = new PropertySheetFactory();
    }

    public static class RuntimeUtilities {
        /// <summary>
        /// Draws with Graphics.Blit and ignores cmd and pass, where the package records a
        /// fullscreen-triangle draw of the given shader pass into the command buffer.
        /// </summary>
        public static void BlitFullscreenTriangle(CommandBuffer cmd, RenderTexture source, RenderTexture destination, PropertySheet propertySheet, int pass) {
            Graphics.Blit(source, destination, propertySheet.material);
        }
    }

    /// On the camera: renders the profile's effects each frame
    public class PostProcessLayer : MonoBehaviour {
        public PostProcessProfile profile;
        readonly PostProcessRenderContext context = new PostProcessRenderContext();
        readonly Dictionary<PostProcessEffectSettings, PostProcessEffectRenderer> renderers = new Dictionary<PostProcessEffectSettings, PostProcessEffectRenderer>();

        void OnRenderImage(RenderTexture src, RenderTexture dest) {
            foreach (PostProcessEffectSettings effect in profile.settings) {
                if (!renderers.TryGetValue(effect, out PostProcessEffectRenderer renderer)) {
                    Type type = effect.GetType().GetCustomAttribute<PostProcessAttribute>().renderer;
                    renderers[effect] = renderer = (PostProcessEffectRenderer)Activator.CreateInstance(type);
                }
                context.source = src;
                // Every effect reads src and writes dest directly, where the package chains
                // effects through intermediate targets.
                context.destination = dest;
                renderer.Render(context);
            }
        }
    }
}
