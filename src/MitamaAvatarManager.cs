/*
 * Static helpers that give the client a persistent avatar id, register it with the avatar server,
 * download models and turn GLB or VRM bytes into scene objects. The id lives under one PlayerPrefs
 * key, read or created by GetOrCreateAid and overwritten by SaveAid. A caller derives the app root
 * with MitamaBase, then passes it with the id to EnsureAvatar to register and to LoadAvatar, whose
 * bytes go through ParseGlbAsync. Every request is driven by Send; failures are logged as
 * warnings, and the loaders return null rather than throw.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UniGLTF;
using UnityEngine;
using UnityEngine.Networking;
using UniVRM10;

/// <summary>
/// MITAMA 分身 (3davator) 連携のクライアント。
///
/// MITAMA 側で生成した VRM は「3davator アセット」として、アバター番号ではなく
/// 永続 UUID（mm_xxxxxxxxxxxx）で 3davator に登録される。3davator 側に手動の
/// 取込作業は一切不要 —— 起動時と生成時に `summon_save`（認証不要の公開
/// エンドポイント）へ UUID と base を送りさえすれば、3davator がそのまま
/// プロキシ経由で VRM を取得して 3D アバターとして表示できる状態を作る。
///
/// VRM の表示は UniVRM10 のランタイムローダー（Vrm10.LoadBytesAsync）を使用する ——
/// MitamaAssistant と同じ経路（ControlRig まで対応・VRM 0.x/1.0 自動判定）。
/// GLTFast は VRM の SpringBone/拡張オブジェクトを読み込みエラーで落とすため不採用。
/// </summary>
public static class MitamaAvatarManager
{
    /// <summary>
    /// One key shared by GetOrCreateAid and SaveAid, so a saved id replaces a generated one on the
    /// next read.
    /// </summary>
    private const string AidPrefsKey = "mitama_aid";

    /// <summary>
    /// 3davator 登録キーとなる永続 UUID を返す（無ければ生成して保存）。
    /// 「mm_」接頭辞 + 12桁hex。
    /// </summary>
    public static string GetOrCreateAid()
    {
        var aid = PlayerPrefs.GetString(AidPrefsKey, "");
        if (string.IsNullOrEmpty(aid))
        {
            // Format "N" gives 32 hex digits with no dashes; keeping the first 12 after the prefix
            // yields a 15-character id.
            aid = "mm_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            PlayerPrefs.SetString(AidPrefsKey, aid);
            // Flushed at once so the new id is on disk without waiting for a later save.
            PlayerPrefs.Save();
        }
        return aid;
    }

    /// <summary>ログイン応答から受け取った aid を、生成済み値より優先して保存する。</summary>
    public static void SaveAid(string aid)
    {
        // Stored as given with no check; an empty value makes the next GetOrCreateAid generate a
        // fresh id.
        PlayerPrefs.SetString(AidPrefsKey, aid);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// server_url から MITAMA アプリのルート（例 http://host:1688/3davator）を作る。
    /// api/* はアプリの AppConfig::base_path() を基準に解決されるため、
    /// 3davator のベースパス直下（/3davator/api/avatar/...）を叩く必要がある。
    /// </summary>
    public static string MitamaBase(string serverUrl)
    {
        try
        {
            // Null input throws on Trim and a relative or unparsable string throws in the
            // constructor; the catch turns both into null, which EnsureAvatar and LoadAvatar treat
            // as a no-op.
            var uri = new Uri(serverUrl.Trim());
            // GetLeftPart(Authority) keeps scheme, host and port and drops any path or query, so a
            // URL on port 1688 with path /a/b is reduced to scheme, host and :1688 before the
            // fixed app path is appended.
            return uri.GetLeftPart(UriPartial.Authority) + "/3davator";
        }
        catch { return null; }
    }

    /// <summary>
    /// 3davator に UUID と base 種別（youth_m）を登録する。
    /// 手動の取込ステップは無し —— 応答は使わずそのまま捨てる。
    /// 起動時に毎回呼ぶだけで足りる。
    /// </summary>
    public static async Task EnsureAvatar(string mitamaBase, string aid)
    {
        if (string.IsNullOrEmpty(mitamaBase) || string.IsNullOrEmpty(aid)) return;
        // JObject builds the JSON and escapes the id.
        var body = new JObject { ["aid"] = aid, ["base"] = "youth_m" }.ToString();
        var url = mitamaBase + "/api/avatar/summon_save";
        using (var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            // Seconds; a timeout only produces the warning below, so startup is never blocked
            // longer than this.
            req.timeout = 10;
            await Send(req);
            if (req.result != UnityWebRequest.Result.Success)
                Debug.LogWarning($"[Mitama] summon_save 失敗: {req.error}");
        }
    }

    /// <summary>
    /// 3davator から aid（と任意の sig）で GLB を取得して GameObject にする。
    /// 取得・解析失敗時は null。
    /// </summary>
    public static async Task<GameObject> LoadAvatar(string mitamaBase, string aid, string sig)
    {
        if (string.IsNullOrEmpty(mitamaBase) || string.IsNullOrEmpty(aid)) return null;
        // The id is URL-escaped, and sig is added only when non-empty.
        var url = mitamaBase + "/api/avatar/glb?aid=" + Uri.EscapeDataString(aid) + "&rig=skin";
        if (!string.IsNullOrEmpty(sig)) url += "&sig=" + Uri.EscapeDataString(sig);
        // Unix seconds, so two requests within the same second still share one URL.
        url += "&v=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();  // キャッシュ回避
        byte[] bytes;
        using (var req = UnityWebRequest.Get(url))
        {
            req.timeout = 30;
            await Send(req);
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"[Mitama] GLB取得失敗 aid={aid}: HTTP {req.responseCode} {req.error}");
                return null;
            }
            // The array is taken before the using block disposes the request and its handler.
            bytes = req.downloadHandler.data;
        }
        return await ParseGlbAsync(bytes, url);
    }

    /// <summary>
    /// URL から GLB バイナリを取得してパースする。bearer があれば
    /// Authorization: Bearer ヘッダを付ける。
    /// </summary>
    public static async Task<GameObject> LoadGlbUrl(string url, string bearer = null)
    {
        byte[] bytes;
        using (var req = UnityWebRequest.Get(url))
        {
            if (!string.IsNullOrEmpty(bearer)) req.SetRequestHeader("Authorization", "Bearer " + bearer);
            req.timeout = 30;
            await Send(req);
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"[GLB] 取得失敗: HTTP {req.responseCode} {url}");
                return null;
            }
            bytes = req.downloadHandler.data;
        }
        return await ParseGlbAsync(bytes, url);
    }

    /// <summary>
    /// GLB バイナリを UniGLTF の ImporterContext で読み込み、メッシュを表示した
    /// ルートを返す。失敗時は null。
    /// </summary>
    private static async Task<GameObject> ParseGlbAsync(byte[] bytes, string url)
    {
        try
        {
            using (var d = new GlbLowLevelParser(url, bytes).Parse())
            using (var ctx = new ImporterContext(d))
            {
                // ImmediateCaller runs the import steps directly instead of spreading them over
                // frames.
                var instance = await ctx.LoadAsync(new ImmediateCaller());
                // Turns on the imported renderers before the root is handed back.
                instance.ShowMeshes();
                return instance.Root;
            }
        }
        catch (Exception ex)
        {
            // Any parse or import exception, including from malformed bytes, ends here as a null
            // result.
            Debug.LogWarning($"[GLB] 解析失敗 {url}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// /api/mitama/bootstrap を Bearer 認証付きで POST する。
    /// 失敗は警告を出すだけで無視（表示に必須ではない）。
    /// </summary>
    public static async Task EnsureBootstrap(string serverUrl, string bearerToken)
    {
        if (string.IsNullOrEmpty(serverUrl) || string.IsNullOrEmpty(bearerToken)) return;
        // Targets the server root, not the MitamaBase app root; trailing slashes are trimmed so
        // both forms give one path.
        var url = serverUrl.Trim().TrimEnd('/') + "/api/mitama/bootstrap";
        using (var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
        {
            // No upload handler is set, so the POST has no body.
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Authorization", "Bearer " + bearerToken);
            req.timeout = 15;
            await Send(req);
            if (req.result != UnityWebRequest.Result.Success)
                Debug.LogWarning($"[Mitama] bootstrap失敗: HTTP {req.responseCode} {req.error}");
        }
    }

    /// <summary>
    /// VRM のバイト列を GameObject にする（UniVRM10 ランタイム、ControlRig 生成あり）。
    /// </summary>
    public static async Task<GameObject> LoadVrmBytes(byte[] bytes)
    {
        try
        {
            // Accepts VRM 0.x input, generates the control rig and shows meshes; a null instance
            // also yields null.
            var instance = await Vrm10.LoadBytesAsync(bytes, true, ControlRigGenerationOption.Generate, true);
            return instance != null ? instance.gameObject : null;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VRM] 読み込み失敗: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Polls by yielding until the operation finishes; callers set a timeout first, which bounds
    /// the wait.
    /// </summary>
    private static async Task Send(UnityWebRequest req)
    {
        var op = req.SendWebRequest();
        while (!op.isDone) await Task.Yield();
    }

    /// <summary>
    /// "source" はローカルファイルパスまたは URL。取得した生バイト列を返す。
    /// </summary>
    public static async Task<byte[]> FetchBytes(string source)
    {
        // Null and whitespace-only input both become empty and return null.
        source = (source ?? "").Trim();
        if (source.Length == 0) return null;

        // The prefix test is case-sensitive; any other string, including other schemes, is read as
        // a local file path.
        if (source.StartsWith("http://") || source.StartsWith("https://"))
        {
            using (var req = UnityWebRequest.Get(source))
            {
                req.timeout = 60;
                await Send(req);
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[VRM] ダウンロード失敗: HTTP {req.responseCode} {req.error}");
                    return null;
                }
                return req.downloadHandler.data;
            }
        }

        try
        {
            // Missing files, bad paths and access errors all reach the catch and return null.
            return File.ReadAllBytes(source);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VRM] ファイル読み込み失敗: {e.Message}");
            return null;
        }
    }
}
