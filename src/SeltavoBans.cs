using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;

namespace JalsaNex
{
    // Adds entries to and removes them from the bans list through its web API.
    public static class SeltavoBans
    {
        public const string DefaultUrl = "https://api.bans-service.example/bans/";

        // Each returns null when it worked, or the reason it did not.
        public static string Add(string token, string hash, string reason)
        {
            // Any failure, the server's refusal included, comes back as text. Null means success.
            return Post("api/add", new Dictionary<string, object> { { "token", token }, { "hash", hash }, { "reason", reason } });
        }
        public static string Remove(string token, string hash)
        {
            return Post("api/remove", new Dictionary<string, object> { { "token", token }, { "hash", hash } });
        }
        private static string Post(string path, Dictionary<string, object> body)
        {
            try
            {
                // The OR adds TLS 1.2 and keeps the protocols already allowed.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(DefaultUrl + path);
                request.Method = "POST";
                request.ContentType = "application/json";
                // 12000 ms gives 12 seconds for the connection and for the reply.
                request.Timeout = 12000;
                request.UserAgent = "JalsaNex";
                byte[] data = System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                // This is the UTF-8 byte count, not the character count, so non-ASCII reasons
                // still fit the declared length.
                request.ContentLength = data.Length;
                using (System.IO.Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return Result(response.GetResponseStream(), "unexpected reply");
            }
            catch (WebException ex)
            {
                // A refusal still carries the server's reason in its body.
                if (ex.Response is HttpWebResponse)
                {
                    string reason = Result(((HttpWebResponse)ex.Response).GetResponseStream(), null);
                    // A body with no readable JSON gives null here, and the transport message is
                    // used instead.
                    if (reason != null) return reason;
                }
                return ex.Message;
            }
            catch (Exception ex) { return ex.Message; }
        }
        // unreadable is what a body with no readable JSON, or an ok that is not a boolean, gives:
        // a reason after a success status, null after a refusal so its transport message stands.
        private static string Result(System.IO.Stream body, string unreadable)
        {
            try
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(body))
                {
                    Dictionary<string, object> result = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                    // A reply that is JSON but not an object, such as an array, is treated as
                    // unexpected.
                    if (result == null) return "unexpected reply";
                    if (result.ContainsKey("ok") && Convert.ToBoolean(result["ok"])) return null;
                    // A refusal that gives no error text is reported as "refused".
                    return result.ContainsKey("error") ? Convert.ToString(result["error"]) : "refused";
                }
            }
            catch { return unreadable; }
        }
    }
}
