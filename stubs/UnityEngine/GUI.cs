// エンジン（Unity）の代役: 即時モード GUI（描かずに記録する）とホストの操作 API（HostInput）
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    /// <summary>OnGUI の中で処理中のイベント（外では null）。</summary>
    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }

        /// <summary>使用済みにする（以降の OnGUI には Used として届く）。</summary>
        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    /// <summary>見た目の設定（値を持つだけ）。</summary>
    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            wordWrap = other.wordWrap; fontSize = other.fontSize; alignment = other.alignment; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public bool wordWrap { get; set; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle { wordWrap = true };
    }

    public sealed class GUILayoutOption { }

    /// <summary>
    /// 即時モード GUI。描かずに、Repaint パスで描かれた項目（箱・文字・ボタン・入力欄）を記録する。
    /// HostInput.Click/Type の結果はその次のフレームの Repaint パスで届く。
    /// </summary>
    public static class GUI
    {
        struct Item { public string kind, name, text; public bool enabled; }

        static GUISkin _skin;
        static List<Item> _draw = new List<Item>(), _last = new List<Item>();
        static readonly HashSet<string> _drawnNames = new HashSet<string>();
        static bool _repaint;
        static string _nextName, _focused, _pendingClick, _pendingType;

        public static GUISkin skin { get => _skin != null ? _skin : (_skin = ScriptableObject.CreateInstance<GUISkin>()); set => _skin = value; }
        public static bool enabled { get; set; } = true;
        /// <summary>
        /// These colors are stored only. Nothing is drawn, so they tint nothing.
        /// </summary>
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        /// <summary>
        /// Stored only. Unity uses depth to order OnGUI drawing between scripts, which nothing here
        /// does.
        /// </summary>
        public static int depth { get; set; }

        /// <summary>
        /// The rectangle is ignored and nothing is drawn. Outside the Repaint pass the text is not
        /// even recorded, though a pending SetNextControlName is still used up.
        /// </summary>
        public static void Box(Rect position, string text) => Record("box", text);
        public static void Label(Rect position, string text) => Record("label", text);
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text);
        /// <summary>
        /// Returns true only in the Repaint pass after HostInput.Click named this exact text,
        /// whereas Unity returns true on a mouse-up inside the rectangle. Two buttons with the same
        /// label compete for one click, and the first enabled one drawn takes it.
        /// </summary>
        public static bool Button(Rect position, string text) => DoButton(text);
        /// <summary>
        /// There is no caret, selection or Backspace handling. Text from HostInput.Type is only
        /// appended at the end, during Repaint, and only when the field was named with
        /// SetNextControlName and holds focus; Unity edits the text on KeyDown events instead.
        /// </summary>
        public static string TextField(Rect position, string text) => DoText(text, -1, false);
        public static string TextField(Rect position, string text, int maxLength) => DoText(text, maxLength, false);

        /// <summary>次に描く項目に名前を付ける（FocusControl・GetNameOfFocusedControl 用）。</summary>
        public static void SetNextControlName(string name) => _nextName = name;

        /// <summary>名前の入力欄にキーボードの焦点を移す。null か "" で外す。</summary>
        public static void FocusControl(string name) => _focused = string.IsNullOrEmpty(name) ? null : name;

        public static string GetNameOfFocusedControl() => _focused ?? "";

        // ---- 記録 ----

        static string TakeName() { var n = _nextName; _nextName = null; return n; }

        internal static void Record(string kind, string text)
        {
            var n = TakeName();
            if (_repaint) _draw.Add(new Item { kind = kind, name = n, text = text ?? "", enabled = enabled });
        }

        internal static bool DoButton(string text)
        {
            Record("button", text);
            if (!_repaint || !enabled || _pendingClick == null || _pendingClick != (text ?? "")) return false;
            _pendingClick = null;
            return true;
        }

        internal static string DoText(string value, int maxLength, bool multiline)
        {
            value ??= "";
            var n = TakeName();
            if (!_repaint) return value;
            if (n != null) _drawnNames.Add(n);
            if (n != null && n == _focused && enabled && _pendingType != null)
            {
                value += multiline ? _pendingType : _pendingType.Replace("\r", "").Replace("\n", "");
                if (maxLength > 0 && value.Length > maxLength) value = value.Substring(0, maxLength);
                _pendingType = null;
            }
            _draw.Add(new Item { kind = "field", name = n, text = value, enabled = enabled });
            return value;
        }

        /// <summary>OnGUI を呼ぶ: このフレームのキー押下ごとに KeyDown パス、最後に記録する Repaint パス。</summary>
        internal static void RunOnGUI(MonoBehaviour[] all)
        {
            // Only KeyDown events for keys below Mouse0 and one Repaint event are sent. Unity also
            // sends a Layout event before each event, plus mouse, key-up and scroll events, none
            // of which reach OnGUI here.
            var targets = new List<MonoBehaviour>();
            foreach (var mb in all) if (Messages.Find(mb.GetType(), "OnGUI") != null) targets.Add(mb);
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            foreach (var k in Input._downThisFrame)
                if (k < KeyCode.Mouse0)
                    Pass(targets, new Event { type = EventType.KeyDown, keyCode = k, character = CharOf(k), mousePosition = mouse }, false);
            _drawnNames.Clear();
            Pass(targets, new Event { type = EventType.Repaint, mousePosition = mouse }, true);
            _last = _draw;
            _draw = new List<Item>();
            _pendingClick = null;
            // 描かれなくなった入力欄は焦点を失う
            if (_focused != null && !_drawnNames.Contains(_focused)) _focused = null;
        }

        static void Pass(List<MonoBehaviour> targets, Event ev, bool repaint)
        {
            _repaint = repaint;
            try
            {
                foreach (var mb in targets)
                {
                    if (mb._destroyed || !mb._started || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                    Event.current = ev;
                    enabled = true;
                    color = contentColor = backgroundColor = Color.white;
                    _nextName = null;
                    mb.Send("OnGUI");
                }
            }
            finally
            {
                Event.current = null;
                _repaint = false;
                enabled = true;
            }
        }

        static char CharOf(KeyCode k) =>
            k >= KeyCode.A && k <= KeyCode.Z || k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 || k == KeyCode.Space ? (char)k : '\0';

        // ---- HostInput から ----

        internal static bool Click(string label)
        {
            foreach (var it in _last)
                if (it.kind == "button" && it.enabled && it.text == label) { _pendingClick = label; return true; }
            foreach (var it in _last)
                if (it.kind == "field" && it.name == label) { _focused = label; return true; }
            return false;
        }

        internal static void Type(string text) => _pendingType = (_pendingType ?? "") + text;

        internal static string ScreenText()
        {
            var sb = new StringBuilder();
            foreach (var it in _last)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append('[').Append(it.kind);
                if (it.kind == "field" && it.name != null) sb.Append(' ').Append(it.name);
                if (!it.enabled && (it.kind == "button" || it.kind == "field")) sb.Append(" (disabled)");
                sb.Append("] ").Append(it.text.Replace("\r", "").Replace("\n", " | "));
            }
            return sb.ToString();
        }

        internal static void ResetState()
        {
            _skin = null;
            _draw = new List<Item>();
            _last = new List<Item>();
            _drawnNames.Clear();
            _nextName = _focused = _pendingClick = _pendingType = null;
            _repaint = false;
            enabled = true;
            color = contentColor = backgroundColor = Color.white;
            depth = 0;
            Event.current = null;
        }
    }

    /// <summary>自動レイアウト版の GUI。配置は計算せず、記録は GUI と同じ。</summary>
    public static class GUILayout
    {
        static readonly GUILayoutOption Option = new GUILayoutOption();

        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        /// <summary>
        /// Returns the position it was given, so a scroll view never scrolls; Unity returns the
        /// position as changed by wheel or drag input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("label", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.DoButton(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoButton(text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.DoText(text, maxLength, false);
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) => GUI.DoText(text, maxLength, true);

        /// <summary>
        /// Every width, height or expand value yields the same shared object, so the argument is
        /// lost; Unity builds an option that holds the value.
        /// </summary>
        public static GUILayoutOption Width(float width) => Option;
        public static GUILayoutOption Height(float height) => Option;
        public static GUILayoutOption ExpandWidth(bool expand) => Option;
    }

    /// <summary>ホスト（テスト・example）がプレイヤーの操作をまねる API。効くのは次のフレーム。</summary>
    public static class HostInput
    {
        /// <summary>次のフレームでキーを押し（GetKeyDown と OnGUI の KeyDown）、その次のフレームで離す。</summary>
        public static void Press(KeyCode key) => Input.Press(key);

        /// <summary>キーを押したまま／離す。</summary>
        public static void Hold(KeyCode key, bool down) => Input.Hold(key, down);

        /// <summary>マウスを画面座標（左下原点、y 上向き）へ動かす。</summary>
        public static void MoveMouse(float x, float y) => Input.MoveMouse(x, y);

        /// <summary>次のフレームの Input.mouseScrollDelta.y。</summary>
        public static void Scroll(float delta) => Input.Scroll(delta);

        /// <summary>
        /// 前のフレームに描かれた有効なボタンをラベルで押す（次のフレームで一度だけ true）。
        /// ボタンが無ければその名前の入力欄に焦点を移す。どちらも無ければ false。
        /// </summary>
        public static bool Click(string labelOrControlName) => GUI.Click(labelOrControlName);

        /// <summary>焦点のある入力欄に、次に描かれたとき文字を足す（最大長まで）。</summary>
        public static void Type(string text) => GUI.Type(text);

        /// <summary>前のフレームに OnGUI が描いたもの。1 行 1 項目（改行は " | "）。</summary>
        public static string ScreenText() => GUI.ScreenText();
    }
}
