/*
 * Adds a named scene on top of the scenes already open, either at startup or on demand, and can
 * remove it later. Loading and unloading both find the scene by environmentSceneName, so changing
 * that field between the two calls leaves the loaded scene in place.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelneRia.WorldAuthoring
{
    /// <summary>
    /// 環境シーン(例: "Environment")を加算ロードする。
    /// ワークスペースと同じ世界構造(川の井桁など)を編集できるようにするためのもの。
    /// エクスポートでは abstractOnly=true で省かれるため、環境ジオメトリは逆抽出の対象にならない。
    /// 環境ビルドは Window > MelneRia > Build Environment AssetBundle で行う。
    /// </summary>
    public class EnvironmentLoader : MonoBehaviour
    {
        [Tooltip("加算ロードする環境シーン名(Build Settings に登録済みであること)")]
        public string environmentSceneName = "Environment";
        [Tooltip("起動時に自動でロードする")]
        public bool loadOnStart = true;

        void Start()
        {
            if (loadOnStart) LoadEnvironment();
        }

        public void LoadEnvironment()
        {
            if (string.IsNullOrEmpty(environmentSceneName)) return;
            var existing = SceneManager.GetSceneByName(environmentSceneName);
            // If a scene with this name is already loaded, the method returns early, so repeated
            // calls never add a second copy.
            if (existing.IsValid() && existing.isLoaded) return;
            SceneManager.LoadScene(environmentSceneName, LoadSceneMode.Additive);
        }

        public void UnloadEnvironment()
        {
            var existing = SceneManager.GetSceneByName(environmentSceneName);
            if (existing.IsValid() && existing.isLoaded)
                SceneManager.UnloadSceneAsync(existing);
        }
    }
}
