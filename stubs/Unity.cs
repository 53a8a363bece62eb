// Stand-in for the Unity engine: objects and their messages, frames, an IMGUI that keeps what it drew as text, the Input System's keyboard, and the EventSystem, UI and TMPro input fields.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class Object
    {
        public static void DontDestroyOnLoad(Object target)
        {
            // There are no scenes here: every object lives until it is destroyed.
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.Live.SelectMany(go => go.Components).OfType<T>().FirstOrDefault();
        }

        public static void Destroy(Object obj)
        {
            // Destruction here happens at once and only for GameObjects, unlike Unity, which also
            // destroys components and defers it to the end of the frame.
            if (obj is GameObject go && GameObject.Live.Remove(go))
                foreach (var component in go.Components) component.Send("OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        /// <summary>
        /// The name is ignored here, unlike Unity, which keeps it on the object.
        /// </summary>
        public GameObject(string name)
        {
            Live.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            component.Send("Awake");
            // Start runs at once inside AddComponent here, unlike Unity, which calls it just
            // before the object's first Update.
            component.Send("Start");
            return component;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        // Unity calls its messages by name, private ones included.
        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class CanvasGroup
    {
        public float alpha = 1f;
    }

    // Nothing here is drawn on a screen, so a window's place is not kept.
    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    // Not Unity's: the example and the tests run one frame with it.
    public static class Engine
    {
        public static void RunFrame()
        {
            GUILayout.Screen.Clear();
            foreach (var message in new[] { "Update", "OnGUI" })
                foreach (var component in GameObject.Live.SelectMany(go => go.Components).ToList()) component.Send(message);
            GUILayout.Click = null;
            Keyboard.current.Pressed.Clear();
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static void DragWindow()
        {
        }
    }

    public static class GUILayout
    {
        // What the last frame drew, a line each.
        public static readonly List<string> Screen = new List<string>();

        // The label of a toggle or button to click in the next frame.
        public static string Click;

        public static Rect Window(int id, Rect clientRect, GUI.WindowFunction func, string text)
        {
            Screen.Add("== " + text + " ==");
            func(id);
            return clientRect;
        }

        public static void BeginVertical()
        {
        }

        public static void EndVertical()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void Label(string text)
        {
            Screen.Add(text);
        }

        public static bool Toggle(bool value, string text)
        {
            Screen.Add((value ? "[x] " : "[ ] ") + text);
            return Click == text ? !value : value;
        }

        public static bool Button(string text)
        {
            Screen.Add("[" + text + "]");
            return Click == text;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; set; }

        private void Awake()
        {
            current = this;
        }
    }
}

namespace UnityEngine.UI
{
    public class InputField : MonoBehaviour
    {
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        // Keys pressed in this frame; the frame's end lets them go.
        internal readonly HashSet<Key> Pressed = new HashSet<Key>();

        public KeyControl this[Key key] => new KeyControl(Pressed.Contains(key));

        public void Press(Key key)
        {
            Pressed.Add(key);
        }
    }

    public class KeyControl
    {
        internal KeyControl(bool wasPressedThisFrame)
        {
            this.wasPressedThisFrame = wasPressedThisFrame;
        }

        public bool wasPressedThisFrame { get; }
    }
}
