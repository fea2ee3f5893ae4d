// Stand-in for Unity's engine (assembly UnityEngine.CoreModule): a small world that the example host
// builds and steps, read by the mods through the typed API (Mono) or the IL2CPP stand-in (reflection).
// Only the members that the mods and the host call. Members named Set*/LoadScene/BeginCameraRendering
// are how the host drives the world, as the game's engine loop would.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private static int _nextInstanceId;
        private readonly int _instanceId;

        public Object()
        {
            lock (Live)
            {
                _instanceId = ++_nextInstanceId;
                Live.Add(this);
            }
        }

        public string name { get; set; } = "";

        public int GetInstanceID() => _instanceId;

        /// <summary>
        /// Unlike Unity, which defers Destroy until after the current frame's update loop, this
        /// stub removes the object from the live list at once. FindObjectsOfTypeAll stops returning
        /// it immediately.
        /// </summary>
        public static void Destroy(Object obj)
        {
            lock (Live) Live.Remove(obj);
        }

        internal static T[] Alive<T>(Type type) where T : Object
        {
            lock (Live) return Live.Where(type.IsInstanceOfType).Cast<T>().ToArray();
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Alive<Object>(type);
    }

    public class Component : Object
    {
        public Component() => transform = this as Transform ?? new Transform();

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
    }

    public sealed class RenderTexture : Object
    {
    }

    public sealed class Camera : Component
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;

        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled;
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        public static Camera[] allCameras => Alive<Camera>(typeof(Camera)).Where(c => c.enabled).ToArray();

        public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera");

        // Unity's view space is right-handed with the camera looking down -Z: the inverse of the
        // transform's rigid motion, then Z negated.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 r = Matrix4x4.Rotate(transform.rotation);
                Vector3 p = transform.position;
                var m = Matrix4x4.identity;
                for (int row = 0; row < 3; row++)
                {
                    float sign = row == 2 ? -1f : 1f;
                    for (int col = 0; col < 3; col++) m[row, col] = sign * r[col, row];
                    m[row, 3] = -sign * (r[0, row] * p.x + r[1, row] * p.y + r[2, row] * p.z);
                }
                return m;
            }
        }

        public Matrix4x4 cameraToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.Rotate(transform.rotation);
                Vector3 p = transform.position;
                for (int row = 0; row < 3; row++) m[row, 2] = -m[row, 2];
                m[0, 3] = p.x;
                m[1, 3] = p.y;
                m[2, 3] = p.z;
                return m;
            }
        }

        // OpenGL-style clip space, as Unity's projectionMatrix reports it.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float f = 1f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
                float n = nearClipPlane, far = farClipPlane;
                var m = new Matrix4x4();
                m[0, 0] = f / aspect;
                m[1, 1] = f;
                m[2, 2] = -(far + n) / (far - n);
                m[2, 3] = -2f * far * n / (far - n);
                m[3, 2] = -1f;
                return m;
            }
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Matrix4x4 r = Matrix4x4.Rotate(q);
            return new Vector3(
                r[0, 0] * v.x + r[0, 1] * v.y + r[0, 2] * v.z,
                r[1, 0] * v.x + r[1, 1] * v.y + r[1, 2] * v.z,
                r[2, 0] * v.x + r[2, 1] * v.y + r[2, 2] * v.z);
        }
    }

    // Fields in Unity's memory order: column-major, m<row><column>.
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        /// <summary>
        /// This indexer does no bounds check: a row or column outside 0..3 reads or writes memory
        /// beyond the sixteen fields. Unity's indexer throws IndexOutOfRangeException for an index
        /// outside 0..15.
        /// </summary>
        public unsafe float this[int row, int column]
        {
            get
            {
                fixed (float* p = &m00) return p[row + column * 4];
            }
            set
            {
                fixed (float* p = &m00) p[row + column * 4] = value;
            }
        }

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        // Rotation matrix of a unit quaternion.
        public static Matrix4x4 Rotate(Quaternion q)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            var m = identity;
            m.m00 = 1f - 2f * (y * y + z * z);
            m.m01 = 2f * (x * y - z * w);
            m.m02 = 2f * (x * z + y * w);
            m.m10 = 2f * (x * y + z * w);
            m.m11 = 1f - 2f * (x * x + z * z);
            m.m12 = 2f * (y * z - x * w);
            m.m20 = 2f * (x * z - y * w);
            m.m21 = 2f * (y * z + x * w);
            m.m22 = 1f - 2f * (x * x + y * y);
            return m;
        }
    }

    public static class Time
    {
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Input
    {
        private static readonly HashSet<string> Held = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// A button that was never set simply reads false here. Unity throws an ArgumentException
        /// for a button name that is not set up in its Input Manager.
        /// </summary>
        public static bool GetButton(string buttonName) => Held.Contains(buttonName);

        public static void SetHeldButtons(IEnumerable<string> buttonNames)
        {
            Held.Clear();
            Held.UnionWith(buttonNames);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "" };

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName) => _active = new Scene { name = sceneName };
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        public static void BeginCameraRendering(Camera camera) => beginCameraRendering?.Invoke(default, camera);
    }
}
