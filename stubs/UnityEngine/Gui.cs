// Stand-in for the Unity engine's immediate-mode GUI and fonts. Nothing is drawn: each pass records
// the texts it shows for the host to read, and a button is true in the pass that the host clicked
// its text.
namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }

    public sealed class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new() { name = fontnames[0] };
    }

    public sealed class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; }
    }

    public sealed class GUISkin
    {
        public Font font { get; set; }
        public GUIStyle label { get; } = new();
        public GUIStyle button { get; } = new();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        public static void Box(Rect position, string text) => Host.Draw(text);
        public static void Label(Rect position, string text) => Host.Draw(text);
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void Label(string text) => Host.Draw(text);
        public static void Label(string text, GUIStyle style) => Host.Draw(text);
        public static bool Button(string text) { Host.Draw(text); return Host.Clicked(text); }
    }
}
