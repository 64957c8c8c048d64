// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUILayout). What a frame draws is kept as lines of
// text, the screen; Press, SetSlider and screen are the stand-in's own calls for the host.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction (int id);

        static readonly List<string> lines = new List<string> ();
        static HashSet<string> pressedNext = new HashSet<string> ();
        static HashSet<string> pressed = new HashSet<string> ();
        static readonly Dictionary<int, float> sliders = new Dictionary<int, float> ();
        internal static int sliderCount;

        /// <summary>Stand-in only: the text drawn in the last frame.</summary>
        public static string screen => string.Join ("\n", lines);

        /// <summary>Stand-in only: Button(caption) is true in the next frame.</summary>
        public static void Press (string caption) => pressedNext.Add (caption);

        /// <summary>Stand-in only: the value the slider drawn index-th in a frame returns from now on.</summary>
        public static void SetSlider (int index, float value) => sliders[index] = value;

        internal static void BeginFrame ()
        {
            lines.Clear ();
            pressed = pressedNext;
            pressedNext = new HashSet<string> ();
            sliderCount = 0;
        }

        internal static void Draw (string text) => lines.AddRange (text.Split ('\n'));

        internal static bool Button (string caption)
        {
            Draw ("[" + caption + "]");
            return pressed.Remove (caption);
        }

        internal static float Slider (float value, float min, float max) =>
            sliders.TryGetValue (sliderCount++, out float set) ? System.Math.Clamp (set, min, max) : value;

        public static Rect Window (int id, Rect clientRect, WindowFunction func, string text)
        {
            Draw (text);
            func (id);
            return clientRect;
        }

        public static void Label (Rect position, string text) => Draw (text ?? "");

        public static void DragWindow ()
        {
        }
    }

    public class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public static void BeginArea (Rect screenRect)
        {
        }

        public static void EndArea ()
        {
        }

        public static void BeginHorizontal (params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal ()
        {
        }

        public static GUILayoutOption Width (float width) => new GUILayoutOption ();
        public static void Label (string text, params GUILayoutOption[] options) => GUI.Draw (text);
        public static bool Button (string text, params GUILayoutOption[] options) => GUI.Button (text);
        public static float HorizontalSlider (float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.Slider (value, leftValue, rightValue);
    }
}
