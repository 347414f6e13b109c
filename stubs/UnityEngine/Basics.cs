// エンジン（Unity）の代役: 乱数・時間・ログ・アプリケーション情報・属性・列挙型
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    /// <summary>エンジンの乱数（xorshift128）。State で列を保存・復元できる。</summary>
    public static class Random
    {
        [Serializable]
        public struct State { internal uint s0, s1, s2, s3; }

        static State _s;

        /// <summary>
        /// Seeds the generator with one fixed value before first use, so every run that never calls
        /// InitState yields the same sequence; Unity starts from a different seed on each run.
        /// </summary>
        static Random() { InitState(0x5EED); }

        public static State state { get => _s; set => _s = value; }

        public static void InitState(int seed)
        {
            _s.s0 = (uint)seed;
            _s.s1 = _s.s0 * 1812433253u + 1u;
            _s.s2 = _s.s1 * 1812433253u + 1u;
            _s.s3 = _s.s2 * 1812433253u + 1u;
        }

        static uint Next()
        {
            uint t = _s.s0 ^ (_s.s0 << 11);
            _s.s0 = _s.s1; _s.s1 = _s.s2; _s.s2 = _s.s3;
            return _s.s3 = _s.s3 ^ (_s.s3 >> 19) ^ t ^ (t >> 8);
        }

        /// <summary>0〜1（両端を含む）。</summary>
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        /// <summary>min〜max（両端を含む）。</summary>
        public static float Range(float min, float max) => min + (max - min) * value;

        /// <summary>min 以上 max 未満。</summary>
        public static int Range(int min, int max) =>
            max > min ? min + (int)(Next() % (uint)(max - min)) : max < min ? min - (int)(Next() % (uint)(min - max)) : min;
    }

    /// <summary>フレームの時間。PlayerLoop.Frame が進める。</summary>
    public static class Time
    {
        static Stopwatch _clock = Stopwatch.StartNew();

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

        internal static void Reset() { time = deltaTime = 0f; frameCount = 0; _clock = Stopwatch.StartNew(); }
        internal static void Advance(float dt) { frameCount++; deltaTime = dt; time += dt; }
    }

    /// <summary>ログ。標準出力へ "[レベル] 本文" で書く。</summary>
    public static class Debug
    {
        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);

        static void Write(string level, object message) =>
            Console.Out.WriteLine("[" + level + "] " + (message == null ? "Null" : message.ToString()));
    }

    /// <summary>実行環境の情報。シーンの可否はビルド設定（SceneManager.AddToBuildSettings）で決まる。</summary>
    public static class Application
    {
        /// <summary>
        /// Always true in this stub, while in Unity it is false in the Editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// The process's current working directory here, whereas Unity returns a per-platform
        /// folder for user data.
        /// </summary>
        public static string persistentDataPath => Directory.GetCurrentDirectory();

        public static bool CanStreamedLevelBeLoaded(string levelName) =>
            SceneManagement.SceneManager.BuildIndexOf(levelName) >= 0;
    }

    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4
    }

    /// <summary>起動時（PlayerLoop.Startup）に呼ばれる静的メソッドの印。</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    /// <summary>同じ GameObject に二つ目を付けられない。</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }
}
