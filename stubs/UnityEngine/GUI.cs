// Stand-in for Unity's immediate-mode GUI, only what the worker window calls. Each frame's OnGUI
// pass is recorded as lines of text, so a host can print the screen; a button drawn with the label
// that Click named reports true in that frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        private static List<string> s_drawing = new List<string>();
        private static string s_pendingClick;

        /// <summary>
        /// What the last finished OnGUI pass drew, one line a label, buttons in brackets.
        /// </summary>
        public static IReadOnlyList<string> Screen { get; private set; } = new List<string>();

        /// <summary>
        /// The next frame's button with this label is clicked.
        /// </summary>
        public static void Click(string label)
        {
            s_pendingClick = label;
        }

        internal static void BeginFrame()
        {
            s_drawing = new List<string>();
        }

        internal static void EndFrame()
        {
            Screen = s_drawing;
        }

        internal static void Record(string line)
        {
            s_drawing.Add(line);
        }

        internal static bool TakeClick(string label)
        {
            if (s_pendingClick != label)
            {
                return false;
            }

            s_pendingClick = null;
            return true;
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static void Label(string text)
        {
            GUI.Record(text);
        }

        public static bool Button(string text)
        {
            GUI.Record("[" + text + "]");
            return GUI.TakeClick(text);
        }
    }
}
