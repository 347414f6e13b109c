/*
 * Logs in to a server with a bearer token: LoginAsync posts identifier and password as JSON and
 * returns the access token and aid or an error message, and FetchNicknameAsync then uses that
 * token to read a display name from the profile endpoint. Both reduce the server URL to its origin
 * first, so any path in it is dropped. Requests are awaited by yielding until done, and failures
 * come back as null or an Error string.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class AuthClient
{
    // Cookie セッションではなく Bearer トークンを受け取るため、/melneria-login/api/login を使う
    public class Result { public string AccessToken; public string Error; public string Aid; }

    static string Origin(string url){
        // GetLeftPart(Authority) keeps scheme, host and port, so a trimmed URL with a path loses
        // the path; a string Uri cannot parse yields null.
        try { return new System.Uri(url.Trim()).GetLeftPart(System.UriPartial.Authority); }
        catch { return null; }
    }

    // Bearer で /user/profile を引いて nickname / handle を取る（取れなければ null）
    public static async Task<string> FetchNicknameAsync(string serverUrl, string token)
    {
        string baseUrl = Origin(serverUrl); if (baseUrl == null) return null;
        using (UnityWebRequest req = UnityWebRequest.Get(baseUrl + "/user/profile")){
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Authorization", "Bearer " + token);
            req.timeout = 10;
            // The loop below yields until the request finishes instead of blocking.
            var op = req.SendWebRequest();
            while(!op.isDone) await Task.Yield();
            if(req.result != UnityWebRequest.Result.Success) return null;
            try{
                JObject o = JObject.Parse(req.downloadHandler.text ?? "");
                // The name may be nested under profile or user; otherwise the top-level object is
                // searched.
                JToken p = o["profile"] ?? o["user"] ?? o;
                // The first non-empty value in this key order wins.
                foreach(string k in new[]{"nickname","handle","display_name","name"}){
                    string v = p[k]?.ToString();
                    if(!string.IsNullOrEmpty(v)) return v;
                }
            }catch{}
            return null;
        }
    }

    public static async Task<Result> LoginAsync(string serverUrl, string identifier, string password)
    {
        string baseUrl = Origin(serverUrl);
        if(baseUrl == null) return new Result{ Error = "サーバーURLが不正です" };

        string url = baseUrl + "/melneria-login/api/login";
        var body = new JObject { ["identifier"] = identifier, ["password"] = password };
        string bodyStr = body.ToString(Formatting.None);

        using(UnityWebRequest req = new UnityWebRequest(url, "POST")){
            req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(bodyStr));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 15;

            var op = req.SendWebRequest();
            while(!op.isDone) await Task.Yield();

            // The body is read before the status check so an error response can still supply a
            // message.
            string respText = req.downloadHandler.text ?? "";
            if(req.result != UnityWebRequest.Result.Success){
                string detail = null;
                // The server's detail field is preferred; otherwise the message carries the HTTP
                // status code.
                try { JObject err = JObject.Parse(respText); detail = err?["detail"]?.ToString(); } catch {}
                return new Result{ Error = detail ?? $"ログインに失敗しました (HTTP {req.responseCode})" };
            }

            try {
                JObject resp = JObject.Parse(respText);
                string token = resp?["access_token"]?.ToString();
                // A success response without a token is still reported as an error.
                if(string.IsNullOrEmpty(token)) return new Result{ Error = "トークンを取得できませんでした" };
                return new Result{ AccessToken = token, Aid = resp?["aid"]?.ToString() };
            } catch {
                return new Result{ Error = "ログイン応答の解析に失敗しました" };
            }
        }
    }
}
