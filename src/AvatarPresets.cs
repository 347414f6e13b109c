/*
 * Loads the avatar choice list once per run: Load starts a single fetch of presets.json under the
 * server base and hands the same task to every later caller, even one passing a different URL.
 * Each entry of the presets array with a file becomes a Preset whose Url joins the base, avatars
 * and that file. Items and Loaded change only after a full parse succeeds, so on failure the list
 * stays empty, and later calls get the same finished task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;

/// <summary>
/// メタの avatars/presets.json から選択肢のアバター（VRM）一覧を読む。
///
/// VRM の配布元は {サーバー}/avatars/。
/// データは id / name / file / author / license / sizeBytes。
/// </summary>
public static class AvatarPresets
{
    public class Preset
    {
        public string Id;
        public string Name;
        public string Author;
        public string License;
        public long SizeBytes;
        /// <summary>VRM 本体 URL。</summary>
        public string Url;
        /// <summary>
        /// Bytes over 1,048,576: 3,145,728 gives "3.0MB"; a size of zero or below gives an empty
        /// string.
        /// </summary>
        public string SizeText => SizeBytes > 0 ? (SizeBytes / 1048576.0).ToString("0.0") + "MB" : "";
    }

    public static List<Preset> Items { get; private set; } = new List<Preset>();
    public static bool Loaded { get; private set; }
    public static Preset ById(string id)
    {
        // Linear search returning the first preset with a matching id.
        if(string.IsNullOrEmpty(id)) return null;
        foreach(var p in Items) if(p.Id == id) return p;
        return null;
    }

    // 並行進入で二重取得しないよう、進行中のタスクを共有する
    static Task _loadTask;

    /// <summary>メタの avatars/presets.json を取得して一覧にする。失敗しても一覧は空のまま（壊れない）。</summary>
    public static Task Load(string serverUrl)
    {
        if(_loadTask == null) _loadTask = LoadInternal(serverUrl);
        return _loadTask;
    }

    static async Task LoadInternal(string serverUrl)
    {
        try
        {
            // Trailing slashes are removed so the joined paths always have one slash; a null or
            // blank URL ends the load with no request.
            string baseUrl = (serverUrl ?? "").Trim().TrimEnd('/');
            if(baseUrl.Length == 0) return;
            string listUrl = baseUrl + "/avatars/presets.json";

            string json;
            using(UnityWebRequest req = UnityWebRequest.Get(listUrl))
            {
                req.timeout = 15;
                var op = req.SendWebRequest();
                while(!op.isDone) await Task.Yield();
                if(req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[アバター] プリセット一覧の取得に失敗: HTTP {req.responseCode} {listUrl}");
                    return;
                }
                json = req.downloadHandler.text;
            }

            // JObject.Parse throws if the top level is not an object; the catch below logs it.
            JArray arr = JObject.Parse(json)["presets"] as JArray;
            if(arr == null) return;

            var list = new List<Preset>();
            foreach(var it in arr)
            {
                string file = (string)it["file"];
                if(string.IsNullOrEmpty(file)) continue;
                list.Add(new Preset
                {
                    Id       = (string)it["id"],
                    Name     = (string)it["name"] ?? (string)it["id"],
                    Author   = (string)it["author"],
                    License  = (string)it["license"],
                    SizeBytes= (long?)it["sizeBytes"] ?? 0,
                    Url      = baseUrl + "/avatars/" + file,
                });
            }
            Items = list;
            Loaded = true;
            Debug.Log($"[アバター] プリセット {list.Count} 件を読み込みました");
        }
        catch(System.Exception ex)
        {
            Debug.LogWarning($"[アバター] プリセット一覧の解析に失敗: {ex.Message}");
        }
    }
}
