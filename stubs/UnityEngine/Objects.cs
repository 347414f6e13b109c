// エンジン（Unity）の代役: Object・GameObject・Component・MonoBehaviour・ScriptableObject
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>エンジンが管理するオブジェクトの基底。破棄後は null と等しく、!obj が true になる。</summary>
    public class Object
    {
        static int _nextId;
        static readonly Dictionary<int, Object> _live = new Dictionary<int, Object>();
        static readonly List<Object> _pending = new List<Object>();

        int _id;
        string _name = "";
        internal bool _destroyed, _pendingKill;

        public Object() { Register(); }

        void Register() { lock (_live) { _id = --_nextId; _live[_id] = this; } }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        static bool Alive(Object o) => (object)o != null && !o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            return !la || !lb ? la == lb : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- 破棄 ----

        /// <summary>フレームの終わりに破棄する。</summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj) || obj._pendingKill) return;
            obj._pendingKill = true;
            _pending.Add(obj);
        }

        internal static void ApplyDestroys()
        {
            // OnDestroy が新たに Destroy を呼んでも同じフレームで片付ける
            for (int pass = 0; pass < 16 && _pending.Count > 0; pass++)
            {
                var batch = _pending.ToArray();
                _pending.Clear();
                foreach (var o in batch) if (Alive(o)) o.DestroyInternal();
            }
        }

        internal virtual void DestroyInternal() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            _destroyed = true;
            lock (_live) _live.Remove(_id);
        }

        /// <summary>PlayerLoop.Reset 用: すべてを一度に破棄する。</summary>
        internal static void DestroyAll()
        {
            foreach (var o in Snapshot())
                if (o is GameObject go && Alive(go) && go.transform.parent == null) go.DestroyInternal();
            foreach (var o in Snapshot()) if (Alive(o)) o.MarkDestroyed();
            _pending.Clear();
        }

        internal static Object[] Snapshot()
        {
            lock (_live) { var a = new Object[_live.Count]; _live.Values.CopyTo(a, 0); return a; }
        }

        // ---- 複製 ----

        /// <summary>GameObject なら部品ごと階層を深くコピーする（メッシュ・マテリアルは共有）。資産なら複製する。</summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)Cloner.CloneHierarchy(go, parent, out _);
            if (original is Component comp)
            {
                Cloner.CloneHierarchy(comp.gameObject, parent, out var map);
                return (T)map[comp];
            }
            var copy = original.CloneObject();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        /// <summary>資産（Mesh・Material など）の複製。既定は浅いコピー。</summary>
        internal virtual Object CloneObject() => ShallowCopy();

        internal Object ShallowCopy()
        {
            var c = (Object)MemberwiseClone();
            c._destroyed = c._pendingKill = false;
            c.Register();
            return c;
        }

        // ---- 検索・シーン ----

        /// <summary>ルートの GameObject を通常のシーンの外（DontDestroyOnLoad）へ移す。</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Unlike Unity, a non-root GameObject, or a component on one, is not refused here: the
            // stub moves the topmost ancestor of the hierarchy instead. Unity only logs a warning
            // that DontDestroyOnLoad works only for root GameObjects, and leaves the object where
            // it is.
            if (go != null) SceneManager.MoveToDontDestroy(go.transform.root.gameObject);
        }

        /// <summary>アクティブな GameObject 上の T（と GameObject 以外の T）をすべて返す。</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Snapshot())
            {
                if (!(o is T t) || !Alive(o)) continue;
                var g = o as GameObject ?? (o as Component)?.gameObject;
                // Anything that is neither a GameObject nor a Component is always added, because
                // `g` is null for it. So meshes, materials and ScriptableObjects come back from
                // this stub, while Unity's FindObjectsOfType does not return assets.
                if (g == null || g.activeInHierarchy) list.Add(t);
            }
            return list.ToArray();
        }
    }

    /// <summary>シーン上の物体。Transform と部品（Component）を持つ。</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal SceneData _scene;   // ルートのときだけ持つ
        internal bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool asRoot)
        {
            this.name = name;
            transform = new Transform { _gameObject = this };
            _components.Add(transform);
            if (asRoot) SceneManager.AddRoot(this, null);
        }

        public Transform transform { get; }
        /// <summary>
        /// This stub accepts any string as a tag. Unity throws a UnityException when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public Scene scene
        {
            get { var s = transform.root.gameObject._scene; return new Scene(s != null ? s.handle : 0); }
        }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t._parent) if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) ActivationChanged(this, !before);
        }

        /// <summary>階層の有効状態が変わったときの Awake/OnEnable/OnDisable（無効になればコルーチンも止まる）。</summary>
        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go._components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb._destroyed) continue;
                if (nowActive)
                {
                    mb.Awaken();
                    if (mb.enabled && !mb._destroyed) mb.Send("OnEnable");
                }
                else
                {
                    if (mb._awoken && mb.enabled) mb.Send("OnDisable");
                    mb.StopAllCoroutines();
                }
            }
            foreach (var ch in go.transform._children.ToArray())
                if (ch.gameObject._activeSelf) ActivationChanged(ch.gameObject, nowActive);
        }

        // ---- 部品 ----

        /// <summary>部品を付ける。アクティブならすぐ Awake と OnEnable が走る。</summary>
        public T AddComponent<T>() where T : Component
        {
            var type = typeof(T);
            if (type == typeof(Transform)) return (T)(Component)transform;
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent<T>() != null)
            {
                Debug.LogWarning($"Can't add component '{type.Name}' to {name}: it does not allow multiple instances.");
                return null;
            }
            // This is the only automatic dependency the stub adds. Unity's AddComponent also adds
            // every component named by [RequireComponent] on the type, but here that attribute is
            // ignored for all other types.
            if (type == typeof(TextMesh) && GetComponent<MeshRenderer>() == null) AddComponent<MeshRenderer>();
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            c.OnAdded(true);
            return (T)c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t && !c._destroyed) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        /// <summary>自分を含む階層を深さ優先・先行順で調べる。</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go._components) if (c is T t && !c._destroyed) list.Add(t);
            foreach (var ch in go.transform._children) Collect(ch.gameObject, includeInactive, list);
        }

        /// <summary>エンジンと同じ寸法のプリミティブ（メッシュ・描画・当たり判定つき）。</summary>
        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

        internal override void DestroyInternal()
        {
            bool active = activeInHierarchy;
            foreach (var ch in transform._children.ToArray()) ch.gameObject.DestroyInternal();
            foreach (var c in _components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb._destroyed) continue;
                if (active && mb._awoken && mb.enabled) mb.Send("OnDisable");
                if (mb._awoken) mb.Send("OnDestroy");
            }
            foreach (var c in _components.ToArray()) { c.OnRemoved(); c.MarkDestroyed(); }
            _components.Clear();
            if (transform._parent != null) transform._parent._children.Remove(transform);
            else SceneManager.RemoveRoot(this);
            MarkDestroyed();
        }
    }

    /// <summary>GameObject に付く部品の基底。</summary>
    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;

        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set { if (_gameObject != null) _gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>付いた直後。fresh は AddComponent（false は Instantiate の複製）。</summary>
        internal virtual void OnAdded(bool fresh) { }
        /// <summary>破棄の直前。</summary>
        internal virtual void OnRemoved() { }

        internal override void DestroyInternal()
        {
            if (this is Transform) { Debug.LogError("Can't destroy Transform component. Destroy the GameObject instead."); return; }
            if (this is MonoBehaviour mb)
            {
                if (_gameObject.activeInHierarchy && mb._awoken && mb.enabled) mb.Send("OnDisable");
                if (mb._awoken) mb.Send("OnDestroy");
            }
            _gameObject._components.Remove(this);
            OnRemoved();
            MarkDestroyed();
        }
    }

    /// <summary>有効・無効を切り替えられる部品。</summary>
    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && mb._awoken && !mb._destroyed && _gameObject.activeInHierarchy)
                    mb.Send(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    /// <summary>スクリプト部品。Awake/OnEnable/Start/Update/LateUpdate/OnGUI/OnDisable/OnDestroy をリフレクションで呼ぶ。</summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> _all = new List<MonoBehaviour>();
        internal bool _awoken, _started;
        internal List<Coroutine> _routines;

        /// <summary>最初の yield までは今すぐ進め、以降は毎フレーム Update の後に進める。</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);

        public void StopAllCoroutines()
        {
            if (_routines == null) return;
            foreach (var c in _routines) c._done = true;
            _routines.Clear();
        }

        internal void Awaken()
        {
            if (_awoken) return;
            _awoken = true;
            Send("Awake");
        }

        internal override void OnAdded(bool fresh)
        {
            _all.Add(this);
            if (!_gameObject.activeInHierarchy) return;
            Awaken();
            if (enabled && !_destroyed) Send("OnEnable");
        }

        internal override void OnRemoved()
        {
            StopAllCoroutines();
            _all.Remove(this);
        }

        /// <summary>メッセージを呼ぶ。メソッドが無ければ false。例外はログに出して続ける。</summary>
        internal bool Send(string message)
        {
            var m = Messages.Find(GetType(), message);
            if (m == null) return false;
            if (Messages.Invoke(m, this) is IEnumerator e && message == "Start") StartCoroutine(e);
            return true;
        }
    }

    /// <summary>資産として持つデータの基底。</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            foreach (var msg in new[] { "Awake", "OnEnable" })
            {
                var m = Messages.Find(typeof(T), msg);
                if (m != null) Messages.Invoke(m, so);
            }
            return so;
        }
    }

    /// <summary>メッセージ名からメソッドを探す（基底クラスの private も含む）。</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> _cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue((type, name), out var m)) return m;
                const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var t = type; m == null && t != null && t != typeof(Object); t = t.BaseType)
                    m = t.GetMethod(name, f, null, Type.EmptyTypes, null);
                return _cache[(type, name)] = m;
            }
        }

        internal static object Invoke(MethodInfo m, object target)
        {
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }
    }

    /// <summary>GameObject 階層の深いコピー（Instantiate）。</summary>
    internal static class Cloner
    {
        internal static GameObject CloneHierarchy(GameObject src, Transform parent, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<Component>();
            var root = Copy(src, map, pairs);
            root.name = src.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, false);
            else SceneManager.AddRoot(root, null);
            // 部品の参照（public・private のフィールド）を複製先の階層へ付け替える
            foreach (var d in pairs)
                for (var t = d.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(d, Remap(f.GetValue(d), map));
            // 有効なら Awake/OnEnable（エンジンと同じく Instantiate の中で）
            foreach (var d in pairs) d.OnAdded(false);
            return root;
        }

        static GameObject Copy(GameObject s, Dictionary<Object, Object> map, List<Component> pairs)
        {
            var d = new GameObject(s.name, false) { tag = s.tag, hideFlags = s.hideFlags };
            d._activeSelf = s._activeSelf;
            map[s] = d;
            map[s.transform] = d.transform;
            d.transform.localPosition = s.transform.localPosition;
            d.transform.localRotation = s.transform.localRotation;
            d.transform.localScale = s.transform.localScale;
            foreach (var c in s._components)
            {
                if (c is Transform || c._destroyed) continue;
                // MemberwiseClone copies every instance field, including private ones, and the
                // loop above then remaps all of them. Unity's Instantiate copies only serialized
                // fields (public or [SerializeField]); other fields keep the values that the new
                // object's initializers give.
                var k = (Component)c.ShallowCopy();
                k._gameObject = d;
                if (k is MonoBehaviour mb) { mb._awoken = mb._started = false; mb._routines = null; }
                d._components.Add(k);
                map[c] = k;
                pairs.Add(k);
            }
            foreach (var ch in s.transform._children)
            {
                var dc = Copy(ch.gameObject, map, pairs);
                dc.transform._parent = d.transform;
                d.transform._children.Add(dc.transform);
            }
            return d;
        }

        // 配列・List は複製し、要素の参照も付け替える
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : v;
            if (v is Array arr && arr.Rank == 1)
            {
                var c = (Array)arr.Clone();
                if (!arr.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < c.Length; i++) c.SetValue(Remap(c.GetValue(i), map), i);
                return c;
            }
            if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var c = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in list) c.Add(x is Object ? Remap(x, map) : x);
                return c;
            }
            // Any value that is not an Object, a one-dimensional array or a List<> is returned
            // unchanged. A field that holds an instance of a plain class therefore stays shared
            // between the original and the copy, whereas Unity copies serialized [Serializable]
            // class fields by value.
            return v;
        }
    }
}
