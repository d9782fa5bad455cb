// Stand-in for the Unity engine (UnityEngine): game objects, components, coroutines, the player
// loop, the application's settings, logging, key input, text assets and asset bundles, with only the
// members that the download scene and the other stand-ins call. No rendering, no scenes from files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        private readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            s_live.Add(this);
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return m_active; }
        }

        public void SetActive(bool value)
        {
            m_active = value;
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            m_components.Add(component);
            // Awake and Start wait for the next PlayerLoop.RunFrame here, unlike Unity, which
            // calls Awake inside AddComponent on an active object.
            PlayerLoop.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Calls the method of that name, public or private, on each of this object's components.
        public void SendMessage(string methodName, object value)
        {
            bool received = false;
            foreach (Component component in m_components.ToArray())
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null)
                {
                    method.Invoke(component, new object[] { value });
                    received = true;
                }
            }
            if (!received)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        public static GameObject Find(string name)
        {
            return s_live.Find(go => go.m_active && go.name == name);
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            // Any tag string is accepted and an unmatched one gives null, unlike Unity, which
            // throws for a tag not defined in the project.
            return s_live.Find(go => go.m_active && go.tag == tag);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return PlayerLoop.StartCoroutine(routine);
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal object waitingFor;
        internal float resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    // The engine's player loop. The host calls RunFrame once a frame.
    public static class PlayerLoop
    {
        private static readonly List<Component> s_new = new List<Component>();
        private static readonly List<Component> s_started = new List<Component>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        // Game time in seconds: the sum of the frames' deltaTime.
        public static float time { get; private set; }

        private static bool Ended
        {
            get { return Application.loadedLevelName != null || Application.quitCalled; }
        }

        internal static void Add(Component component)
        {
            s_new.Add(component);
        }

        // Runs one frame that lasts deltaTime seconds: Awake and Start of the new components,
        // Update of the others, then every coroutine that is done waiting. False once a level has
        // been loaded or Quit called.
        public static bool RunFrame(float deltaTime)
        {
            if (Ended)
            {
                return false;
            }
            time += deltaTime;
            foreach (Component component in s_new.ToArray())
            {
                s_new.Remove(component);
                s_started.Add(component);
                Call(component, "Awake");
                IEnumerator routine = Call(component, "Start") as IEnumerator;
                if (routine != null)
                {
                    StartCoroutine(routine);
                }
            }
            // Update, like Awake and Start above, runs whether the object is active or not, unlike
            // Unity, which skips components on inactive objects.
            foreach (Component component in s_started.ToArray())
            {
                Call(component, "Update");
            }
            foreach (Coroutine coroutine in s_coroutines.ToArray())
            {
                if (Ended)
                {
                    break;
                }
                if (!coroutine.done && !Waiting(coroutine))
                {
                    Step(coroutine);
                }
            }
            s_coroutines.RemoveAll(coroutine => coroutine.done);
            Input.keysUp.Clear();
            return !Ended;
        }

        // Ends the scene: its objects and coroutines are dropped, the loaded level and Quit forgotten.
        public static void Clear()
        {
            EndScene();
            Application.loadedLevelName = null;
            Application.quitCalled = false;
        }

        internal static void EndScene()
        {
            GameObject.s_live.Clear();
            s_new.Clear();
            s_started.Clear();
            s_coroutines.Clear();
        }

        internal static Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { routine = routine };
            s_coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static object Call(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return method == null ? null : method.Invoke(component, null);
        }

        private static bool Waiting(Coroutine coroutine)
        {
            object waitingFor = coroutine.waitingFor;
            if (waitingFor is WaitForSeconds)
            {
                return time < coroutine.resumeAt;
            }
            if (waitingFor is WWW)
            {
                return !((WWW)waitingFor).isDone;
            }
            if (waitingFor is Coroutine)
            {
                return !((Coroutine)waitingFor).done;
            }
            return false;
        }

        private static void Step(Coroutine coroutine)
        {
            bool more;
            try
            {
                more = coroutine.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
                more = false;
            }
            if (!more)
            {
                coroutine.done = true;
                return;
            }
            coroutine.waitingFor = coroutine.routine.Current;
            if (coroutine.waitingFor is WaitForSeconds)
            {
                coroutine.resumeAt = time + ((WaitForSeconds)coroutine.waitingFor).seconds;
            }
        }
    }

    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13
    }

    public static class Application
    {
        // Set by the host, as a build's settings set them.
        public static string version;
        public static string streamingAssetsPath;
        public static string persistentDataPath;

        // The level that LoadLevel loaded, and whether Quit was called: what the host looks at.
        public static string loadedLevelName { get; internal set; }
        public static bool quitCalled { get; internal set; }

        // The standalone player of the machine this runs on.
        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return RuntimePlatform.WindowsPlayer;
                }
                return RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
            }
        }

        public static void LoadLevel(string name)
        {
            // The scene ends at once and no scene is loaded, unlike Unity, which loads the named
            // scene; RunFrame then returns false.
            PlayerLoop.EndScene();
            loadedLevelName = name;
        }

        public static void Quit()
        {
            // Only sets quitCalled for the host to read, and the process goes on, unlike a Unity
            // player, which exits.
            quitCalled = true;
        }

        public static void OpenURL(string url)
        {
            // Prints the URL instead of opening it as Unity does.
            Console.WriteLine("OpenURL " + url);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.Error.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27
    }

    public static class Input
    {
        // The keys released in this frame: the host adds them, the player loop clears them.
        public static readonly HashSet<KeyCode> keysUp = new HashSet<KeyCode>();

        public static bool GetKeyUp(KeyCode key)
        {
            return keysUp.Contains(key);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    public class TextAsset : Object
    {
        public byte[] bytes { get; internal set; }

        public string text
        {
            get { return Encoding.UTF8.GetString(bytes); }
        }
    }

    // A bundle in this stand-in is a zip archive; each entry is one asset.
    public class AssetBundle : Object
    {
        private ZipArchive m_archive;

        public static AssetBundle CreateFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                return new AssetBundle { name = path, m_archive = new ZipArchive(new MemoryStream(File.ReadAllBytes(path))) };
            }
            catch (InvalidDataException)
            {
                Debug.LogError("not an asset bundle: " + path);
                return null;
            }
        }

        public Object LoadAsset(string name)
        {
            ZipArchiveEntry entry = m_archive.GetEntry(name);
            if (entry == null)
            {
                return null;
            }
            MemoryStream bytes = new MemoryStream();
            using (Stream stream = entry.Open())
            {
                stream.CopyTo(bytes);
            }
            return new TextAsset { name = name, bytes = bytes.ToArray() };
        }
    }
}
