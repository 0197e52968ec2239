/*
 * Wraps one API reply: its HTTP status, parsed JSON and raw text. Success depends only on the JSON
 * "_status" field being "success", not on the HTTP status.
 */
using System.Collections.Generic;

namespace MeldeZa
{
    public class ApiResult
    {
        public int HttpStatus;
        public Dictionary<string, object> Json;
        public string Raw = "";

        public bool Success
        {
            get { return Json != null && PanApi.Str(Json, "_status") == "success"; }
        }

        public string Message
        {
            get
            {
                // Returns the first non-empty value of "response", "message" or "error", then
                // falls back to the raw text.
                if (Json != null)
                {
                    string m = PanApi.Str(Json, "response");
                    if (!string.IsNullOrEmpty(m)) return m;
                    m = PanApi.Str(Json, "message");
                    if (!string.IsNullOrEmpty(m)) return m;
                    m = PanApi.Str(Json, "error");
                    if (!string.IsNullOrEmpty(m)) return m;
                }
                return Raw;
            }
        }

        public Dictionary<string, object> Data
        {
            get { return Json == null ? null : PanApi.Dict(Json, "data"); }
        }
    }
}
