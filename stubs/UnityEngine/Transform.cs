// エンジン（Unity）の代役: Transform（親子関係とローカル／ワールドの位置・回転・拡大）
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>位置・回転・拡大と親子関係。foreach で直下の子を列挙できる。</summary>
    public class Transform : Component, IEnumerable
    {
        Vector3 _lp;
        Quaternion _lr = Quaternion.identity;
        Vector3 _ls = Vector3.one;
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        internal Transform() { }

        // ---- 親子 ----

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError("Cannot make a Transform a child of its own descendant.");
                return;
            }
            var go = gameObject;
            bool wasActive = go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            var oldScene = root.gameObject._scene;
            if (_parent != null) _parent._children.Remove(this);
            else SceneManager.RemoveRoot(go);
            _parent = p;
            if (p != null) p._children.Add(this);
            else SceneManager.AddRoot(go, oldScene);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                _ls = p == null ? ws : Div(ws, p.lossyScale);
            }
            if (wasActive != go.activeInHierarchy) GameObject.ActivationChanged(go, !wasActive);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        /// <summary>直下の子を名前で探す。</summary>
        public Transform Find(string n)
        {
            // Only direct children are compared by name, so a slash-separated path gives null
            // here. Unity's Find follows such a path down to deeper descendants.
            foreach (var c in _children) if (c.name == n && !c._destroyed) return c;
            return null;
        }

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        // ---- ローカル ----

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => _ls; set => _ls = value; }

        // ---- ワールド ----

        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = Quaternion.Normalize(_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value);
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Scales are multiplied component by component and parent rotation is ignored. Under a
        /// rotated, non-uniformly scaled parent this differs from Unity, which derives lossyScale
        /// from the whole world matrix.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = _lp + _lr * Vector3.Scale(_ls, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }

        public Vector3 TransformVector(Vector3 v)
        {
            var w = _lr * Vector3.Scale(_ls, v);
            return _parent == null ? w : _parent.TransformVector(w);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var lp = _parent == null ? p : _parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(_lr) * (lp - _lp), _ls);
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            var lv = _parent == null ? v : _parent.InverseTransformVector(v);
            return Div(Quaternion.Inverse(_lr) * lv, _ls);
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        static Vector3 Div(Vector3 a, Vector3 b) =>
            new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
    }
}
