// エンジン（Unity）の代役: キー・マウスの入力と画面の大きさ
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>キー（値はエンジンと同じ）。Mouse0 以降はマウスボタン。</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }

    /// <summary>入力の読み取り。状態は HostInput が与え、フレームの頭で切り替わる。</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _cur = new HashSet<KeyCode>(), _prev = new HashSet<KeyCode>();
        static readonly List<KeyCode> _presses = new List<KeyCode>();
        internal static readonly List<KeyCode> _downThisFrame = new List<KeyCode>();
        static Vector3 _mouse, _mouseTarget, _mouseDelta;
        static Vector2 _scroll;
        static float _scrollPending;

        public static bool GetKey(KeyCode key) => _cur.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _cur.Contains(key) && !_prev.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !_cur.Contains(key) && _prev.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKeyDown => _downThisFrame.Count > 0;
        public static Vector3 mousePosition => _mouse;
        public static Vector2 mouseScrollDelta => _scroll;

        /// <summary>"Mouse X"/"Mouse Y": このフレームのマウスの移動量 × 0.1。</summary>
        public static float GetAxis(string axisName) =>
            axisName == "Mouse X" ? _mouseDelta.x * 0.1f : axisName == "Mouse Y" ? _mouseDelta.y * 0.1f
            : throw new ArgumentException("Input Axis " + axisName + " is not setup.");

        // ---- ホスト側（HostInput から） ----

        internal static void Press(KeyCode key) { if (!_presses.Contains(key)) _presses.Add(key); }
        internal static void Hold(KeyCode key, bool down) { if (down) _held.Add(key); else _held.Remove(key); }
        internal static void MoveMouse(float x, float y) => _mouseTarget = new Vector3(x, y, 0f);
        internal static void Scroll(float delta) => _scrollPending += delta;

        internal static void BeginFrame()
        {
            _prev.Clear();
            _prev.UnionWith(_cur);
            _cur.Clear();
            _cur.UnionWith(_held);
            // 前のフレームで押されていたキーは一度離してから押す
            for (int i = 0; i < _presses.Count; i++)
            {
                if (_prev.Contains(_presses[i]) && !_held.Contains(_presses[i])) continue;
                _cur.Add(_presses[i]);
                _presses.RemoveAt(i--);
            }
            _downThisFrame.Clear();
            foreach (var k in _cur) if (!_prev.Contains(k)) _downThisFrame.Add(k);
            _mouseDelta = _mouseTarget - _mouse;
            _mouse = _mouseTarget;
            _scroll = new Vector2(0f, _scrollPending);
            _scrollPending = 0f;
        }

        internal static void Reset()
        {
            _held.Clear(); _cur.Clear(); _prev.Clear(); _presses.Clear(); _downThisFrame.Clear();
            _mouse = _mouseTarget = _mouseDelta = Vector3.zero;
            _scroll = Vector2.zero;
            _scrollPending = 0f;
        }
    }

    /// <summary>画面の大きさ（既定 1280 x 720）。ホストは SetResolution で変える。</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;

        /// <summary>
        /// Changes width and height at once and ignores fullscreen. Unity applies a resolution
        /// change only after the current frame ends, and it honors the fullscreen flag.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }
}
