// エンジン（Unity）の代役: シーンとシーン管理（ビルド設定はホストが名前で登録する）
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    /// <summary>シーンの中身（エンジン内部）。</summary>
    internal sealed class SceneData
    {
        public int handle, buildIndex = -1;
        public string name;
        public bool loaded;
        public readonly List<GameObject> roots = new List<GameObject>();
    }

    /// <summary>シーンへの参照。アンロード後は IsValid() が false。</summary>
    public struct Scene : IEquatable<Scene>
    {
        readonly int _handle;

        internal Scene(int handle) { _handle = handle; }

        internal SceneData Data => SceneManager.Lookup(_handle);

        public int handle => _handle;
        public string name => Data?.name;
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data?.loaded ?? false;
        public bool IsValid() => Data != null;

        /// <summary>
        /// An invalid or unloaded scene gives an empty array in this stub, unlike Unity, which
        /// throws an ArgumentException when the scene is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => Data?.roots.ToArray() ?? new GameObject[0];

        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public bool Equals(Scene o) => _handle == o._handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
    }

    /// <summary>
    /// シーンの読み込み・破棄。LoadScene は次のフレームの頭で完了する。
    /// 読み込めるのは AddToBuildSettings で登録した名前だけで、中身はその content が作る。
    /// </summary>
    public static class SceneManager
    {
        static readonly Dictionary<int, SceneData> _byHandle = new Dictionary<int, SceneData>();
        static readonly List<SceneData> _scenes = new List<SceneData>();
        static readonly List<(string name, Action content)> _build = new List<(string, Action)>();
        static readonly List<Action> _pending = new List<Action>();
        static SceneData _active, _ddol, _loading;
        static int _nextHandle;

        public static int sceneCount { get { Ensure(); return _scenes.Count; } }

        /// <summary>ホスト用: ビルド設定にシーンを登録する。content はそのシーンの読み込み時に走り、そこで作った GameObject がシーンのルートになる。</summary>
        public static void AddToBuildSettings(string sceneName, Action content = null)
        {
            int i = BuildIndexOf(sceneName);
            if (i >= 0) _build[i] = (sceneName, content);
            else _build.Add((sceneName, content));
        }

        internal static int BuildIndexOf(string name) => _build.FindIndex(b => b.name == name);

        public static Scene GetActiveScene() { Ensure(); return new Scene(_active.handle); }

        public static Scene GetSceneAt(int index)
        {
            Ensure();
            if (index < 0 || index >= _scenes.Count) throw new ArgumentException("Invalid scene index: " + index);
            return new Scene(_scenes[index].handle);
        }

        /// <summary>読み込み済み・読み込み中のシーンを名前で探す。無ければ無効なシーン。</summary>
        public static Scene GetSceneByName(string name)
        {
            Ensure();
            foreach (var s in _scenes) if (s.name == name) return new Scene(s.handle);
            return default;
        }

        /// <summary>次のフレームの頭で読み込む（Single なら他のシーンを破棄してアクティブにする）。</summary>
        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            Ensure();
            int bi = BuildIndexOf(name);
            if (bi < 0)
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it is not in the build settings.");
                return;
            }
            var d = New(name, bi);
            _scenes.Add(d);
            _pending.Add(() => FinishLoad(d, mode));
        }

        static void FinishLoad(SceneData d, LoadSceneMode mode)
        {
            if (!_byHandle.ContainsKey(d.handle)) return;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var s in _scenes.ToArray()) if (s != d) Unload(s);
                _active = d;
            }
            d.loaded = true;
            var prev = _loading;
            _loading = d;
            try { _build[d.buildIndex].content?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { _loading = prev; }
        }

        /// <summary>次のフレームの頭でシーンを破棄する（中の物体も破棄）。</summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var d = scene.Data;
            if (d == null || d == _ddol || !_scenes.Contains(d))
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            if (_scenes.Count <= 1)
            {
                Debug.LogError("Unloading the last loaded scene is not supported.");
                return null;
            }
            var op = new AsyncOperation();
            _pending.Add(() =>
            {
                if (_byHandle.ContainsKey(d.handle)) Unload(d);
                op.Complete();
            });
            return op;
        }

        static void Unload(SceneData d)
        {
            foreach (var go in d.roots.ToArray()) if (go != null) go.DestroyInternal();
            _scenes.Remove(d);
            _byHandle.Remove(d.handle);
            d.loaded = false;
            if (_active == d) _active = _scenes.Find(s => s.loaded) ?? (_scenes.Count > 0 ? _scenes[0] : null);
        }

        // ---- エンジン内部 ----

        static SceneData New(string name, int buildIndex)
        {
            var d = new SceneData { handle = ++_nextHandle, name = name, buildIndex = buildIndex };
            _byHandle[d.handle] = d;
            return d;
        }

        static void Ensure()
        {
            if (_active != null) return;
            _active = New("Main", -1);
            _active.loaded = true;
            _scenes.Add(_active);
            if (_ddol == null) { _ddol = New("DontDestroyOnLoad", -1); _ddol.loaded = true; }
        }

        internal static SceneData Lookup(int handle) => handle != 0 && _byHandle.TryGetValue(handle, out var d) ? d : null;

        /// <summary>新しいルートの行き先: 読み込み中のシーン、無ければアクティブなシーン。</summary>
        internal static void AddRoot(GameObject go, SceneData scene)
        {
            Ensure();
            scene ??= _loading ?? _active;
            go._scene = scene;
            scene.roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go)
        {
            go._scene?.roots.Remove(go);
            go._scene = null;
        }

        internal static void MoveToDontDestroy(GameObject root)
        {
            Ensure();
            if (root._scene == _ddol) return;
            RemoveRoot(root);
            AddRoot(root, _ddol);
        }

        internal static void ProcessPending()
        {
            var ops = _pending.ToArray();
            _pending.Clear();
            foreach (var op in ops) op();
        }

        internal static void ResetAll()
        {
            _byHandle.Clear();
            _scenes.Clear();
            _build.Clear();
            _pending.Clear();
            _active = _ddol = _loading = null;
            Ensure();
        }
    }
}
