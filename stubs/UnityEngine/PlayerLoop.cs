// エンジン（Unity）の代役: プレイヤーループ（ホスト用 API）・コルーチン・非同期操作・メインスレッド同期コンテキスト
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// ホスト（テスト・example）がエンジンのプレイヤー役をするための入口。
    /// Reset で状態を作り直し、Startup で起動時メソッドを呼び、Frame で 1 フレーム進める。
    /// </summary>
    public static class PlayerLoop
    {
        static MainThreadContext _ctx;

        /// <summary>まっさらな状態にする（全オブジェクト破棄、シーンは "Main" だけ、時間 0 など）。呼んだスレッドに同期コンテキストを置く。</summary>
        public static void Reset()
        {
            Object.DestroyAll();
            Coroutine._all.Clear();
            MonoBehaviour._all.Clear();
            Camera._cameras.Clear();
            SceneManager.ResetAll();
            Time.Reset();
            Input.Reset();
            GUI.ResetState();
            Screen.SetResolution(1280, 720, false);
            Random.InitState(0x5EED);
            RenderSettings.Reset();
            Shader.ClearCache();
            Primitives.Clear();
            _ctx = null;
            EnsureContext();
        }

        /// <summary>読み込み済みアセンブリの [RuntimeInitializeOnLoadMethod] を読み込み種別の順に呼ぶ。</summary>
        public static void Startup()
        {
            EnsureContext();
            // 種別の値ごとの順位: SubsystemRegistration → AfterAssembliesLoaded → BeforeSplashScreen → BeforeSceneLoad → AfterSceneLoad
            var rank = new[] { 4, 3, 1, 2, 0 };
            var self = typeof(Object).Assembly;
            var found = new List<(int rank, MethodInfo m)>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || asm != self && !asm.GetReferencedAssemblies().Any(n => n.Name == self.GetName().Name)) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is var a && a != null && m.GetParameters().Length == 0)
                            found.Add((rank[(int)a.loadType], m));
            }
            foreach (var (_, m) in found.OrderBy(f => f.rank)) Messages.Invoke(m, null);
        }

        /// <summary>1 フレーム: 時間・入力・シーン・Start・Update・コルーチン・LateUpdate・OnGUI・同期コンテキスト・Destroy。</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            EnsureContext();
            SynchronizationContext.SetSynchronizationContext(_ctx);
            Time.Advance(dt);
            Input.BeginFrame();
            SceneManager.ProcessPending();
            RunStarts();
            // Unlike Unity's player loop, the stub never sends FixedUpdate, so physics-step
            // callbacks in scripts never run.
            Run("Update");
            Coroutine.Tick();
            Run("LateUpdate");
            GUI.RunOnGUI(MonoBehaviour._all.ToArray());
            _ctx.Pump();
            Object.ApplyDestroys();
        }

        public static void RunFrames(int count, float dt = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Frame(dt);
        }

        /// <summary>done() が真になるか実時間の上限まで、約 2 ms おきにフレームを回す。</summary>
        public static bool RunUntil(Func<bool> done, float maxRealSeconds = 10f, float dt = 1f / 60f)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds >= maxRealSeconds) return done();
                Frame(dt);
                if (done()) return true;
                Thread.Sleep(2);
            }
            return true;
        }

        static void EnsureContext()
        {
            if (_ctx != null) return;
            _ctx = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(_ctx);
        }

        static bool Live(MonoBehaviour mb) => !mb._destroyed && mb._awoken && mb.enabled && mb.gameObject.activeInHierarchy;

        static void RunStarts()
        {
            // Start の中で増えた部品もこのフレームで Start する
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                foreach (var mb in MonoBehaviour._all.ToArray())
                {
                    if (mb._started || !Live(mb)) continue;
                    mb._started = any = true;
                    mb.Send("Start");
                }
                if (!any) break;
            }
        }

        static void Run(string message)
        {
            foreach (var mb in MonoBehaviour._all.ToArray())
                if (mb._started && Live(mb)) mb.Send(message);
        }
    }

    /// <summary>メインスレッドへの継続を溜め、フレームごとに実行する同期コンテキスト。</summary>
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        /// <summary>
        /// Send is not overridden, so the base SynchronizationContext.Send runs the callback at
        /// once on the calling thread. Unity's main-thread context instead queues a Send made from
        /// another thread and blocks that thread until the main thread has run it.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>今たまっている分だけ実行する（実行中に積まれた分は次のフレーム）。</summary>
        internal void Pump()
        {
            for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var item); n--)
            {
                try { item.cb(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>コルーチンの yield 対象の基底。</summary>
    public class YieldInstruction { }

    /// <summary>非同期操作。isDone が真になるまでコルーチンは待つ。派生で isDone を上書きできる。</summary>
    public class AsyncOperation : YieldInstruction
    {
        bool _done;
        Action<AsyncOperation> _completed;

        public virtual bool isDone => _done;
        /// <summary>
        /// Unless a derived class overrides it, progress jumps straight from 0 to 1. Unity's
        /// AsyncOperation reports values in between while the operation is still running.
        /// </summary>
        public virtual float progress => isDone ? 1f : 0f;

        /// <summary>完了時に呼ばれる。完了済みなら登録した時点で呼ぶ。</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else _completed += value; }
            remove { _completed -= value; }
        }

        /// <summary>完了にして completed を呼ぶ（派生クラスからも使える）。</summary>
        protected internal void Complete()
        {
            if (_done) return;
            _done = true;
            var c = _completed;
            _completed = null;
            try { c?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>実行中のコルーチン。yield 対象にすると終わるまで待つ。</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> _all = new List<Coroutine>();
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        MonoBehaviour _owner;
        object _wait;
        int _waitFrame;
        internal bool _done;

        Coroutine() { }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { _owner = owner };
            co._stack.Push(routine);
            (owner._routines ??= new List<Coroutine>()).Add(co);
            _all.Add(co);
            co.Step();   // 最初の yield までは今すぐ進める
            return co;
        }

        void Step()
        {
            while (!_done)
            {
                if (_stack.Count == 0) { _done = true; break; }
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); _done = true; break; }
                if (_done) break;
                if (!more) { _stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator nested) { _stack.Push(nested); continue; }
                _wait = cur;
                _waitFrame = Time.frameCount;
                return;
            }
            _owner._routines?.Remove(this);
        }

        bool Ready()
        {
            if (Time.frameCount <= _waitFrame) return false;
            switch (_wait)
            {
                case AsyncOperation op: return op.isDone;
                case Coroutine c: return c._done;
                default: return true;
            }
        }

        /// <summary>Update の後に待ちが解けたコルーチンを進める。</summary>
        internal static void Tick()
        {
            foreach (var co in _all.ToArray())
            {
                if (!co._done && (co._owner._destroyed || !co._owner.gameObject.activeInHierarchy)) co._done = true;
                if (!co._done && co.Ready()) co.Step();
                if (co._done) _all.Remove(co);
            }
        }
    }
}
