/*
 * Stand-in for the Unity engine's plain components and helpers: renderers, materials, camera,
 * animator, particle system, UI text, gizmos, the console, the inspector attributes and the
 * coroutine yield instructions. Nothing is drawn and no sound or particle is made; they hold the
 * state the mod sets and reads.
 */
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField]
        private bool m_Enabled = true;

        /// <summary>
        /// A plain field holding whatever was assigned. In Unity, reading Renderer.material gives
        /// the renderer its own copy of the shared material.
        /// </summary>
        public Material material;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader that carries that name, while Unity's Shader.Find returns
        /// null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader shader = new Shader();
            shader.name = name;
            return shader;
        }
    }

    public class Texture2D : Object
    {
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = new Color(1f, 1f, 1f, 1f);
        public Texture2D mainTexture;

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    public class Camera : Behaviour
    {
        public float nearClipPlane = 0.3f;
    }

    public class Animator : Behaviour
    {
    }

    public class ParticleSystem : Component
    {
        private bool m_emissionEnabled = true;

        /// <summary>
        /// A view onto the system: setting enabled writes through to it.
        /// </summary>
        public struct EmissionModule
        {
            internal ParticleSystem m_system;

            public bool enabled
            {
                get { return m_system.m_emissionEnabled; }
                set { m_system.m_emissionEnabled = value; }
            }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule { m_system = this }; }
        }

        /// <summary>
        /// Removes the emitted particles; none are simulated here, so there is nothing to remove.
        /// </summary>
        public void Clear()
        {
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    /// <summary>
    /// Editor drawing only; nothing is drawn here.
    /// </summary>
    public static class Gizmos
    {
        public static Color color { get; set; }

        public static void DrawSphere(Vector3 center, float radius)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal System.Collections.IEnumerator m_routine;
        internal object m_wait;
        internal int m_resumeFrame;
        internal float m_resumeTime;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped here, while Unity keeps it in the attribute's header field.
        /// </summary>
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
    }
}
