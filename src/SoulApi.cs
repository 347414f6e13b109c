/*
 * Sends JSON requests with a bearer token through UnityWebRequest and returns the response body as
 * a JObject. Get and Post build the request; Run adds authorization and timeout, waits for
 * completion and parses the body, reporting an HTTP failure as an "error" key rather than as an
 * exception.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;

/// <summary>
/// ソウルAPI（HTTP）通信の共通ヘルパー。サーバーURLとトークンは呼び出し側が渡す。
/// </summary>
public static class SoulApi
{
    public static async Task<JObject> Get(string serverUrl, string path, string token, int timeoutSec = 15)
    {
        using (UnityWebRequest req = UnityWebRequest.Get(Base(serverUrl) + path))
        {
            return await Run(req, token, timeoutSec);
        }
    }

    public static async Task<JObject> Post(string serverUrl, string path, string token, JObject body, int timeoutSec = 15)
    {
        using (UnityWebRequest req = new UnityWebRequest(Base(serverUrl) + path, "POST"))
        {
            string json = (body ?? new JObject()).ToString(Newtonsoft.Json.Formatting.None);
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            return await Run(req, token, timeoutSec);
        }
    }

    private static string Base(string serverUrl)
    {
        // A null URL becomes empty and one or more trailing slashes are cut, so the path is
        // expected to start with a slash.
        return (serverUrl ?? "").Trim().TrimEnd('/');
    }

    private static async Task<JObject> Run(UnityWebRequest req, string token, int timeoutSec = 15)
    {
        if (req.downloadHandler == null) req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Authorization", "Bearer " + token);
        req.timeout = timeoutSec;
        var op = req.SendWebRequest();
        while (!op.isDone) await Task.Yield();

        string text = req.downloadHandler.text ?? "";
        try
        {
            // DateParseHandling.None keeps date-like strings as plain strings instead of
            // converting them to dates.
            JObject j = string.IsNullOrEmpty(text) ? new JObject() : Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(text, new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });
            // A server-sent "error" field is kept; otherwise a failed response with code 404 gets
            // "HTTP 404".
            if (req.result != UnityWebRequest.Result.Success && j["error"] == null)
                j["error"] = string.Format("HTTP {0}", req.responseCode);
            return j;
        }
        catch
        {
            // A body that is not a JSON object, such as an HTML error page, yields only the status
            // code.
            var fallback = new JObject();
            fallback["error"] = string.Format("HTTP {0}", req.responseCode);
            return fallback;
        }
    }
}
