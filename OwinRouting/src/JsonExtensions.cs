using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Owin.Routing
{
    /// <summary>
    /// Reads the request body as JSON and writes JSON responses.
    /// </summary>
    public static class JsonExtensions
    {
        internal static readonly string SerializerSettingsKey = typeof(JsonSerializerSettings).FullName;

        internal static string ReadBody(this IOwinContext ctx)
        {
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8, true, 4096, true))
                return reader.ReadToEnd();
        }

        /// <summary>An empty body gives null.</summary>
        public static JToken ReadJToken(this IOwinContext ctx)
        {
            var text = ctx.ReadBody();
            return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
        }

        public static JObject ReadJObject(this IOwinContext ctx)
        {
            return ctx.ReadJToken() as JObject;
        }

        public static JArray ReadJArray(this IOwinContext ctx)
        {
            return ctx.ReadJToken() as JArray;
        }

        /// <summary>
        /// Without settings, those of the handler class that took the request apply, if it has
        /// them.
        /// </summary>
        public static Task WriteJson(this IOwinContext ctx, object value, JsonSerializerSettings settings = null)
        {
            var json = JsonConvert.SerializeObject(value, settings ?? ctx.Get<JsonSerializerSettings>(SerializerSettingsKey) ?? new JsonSerializerSettings());
            ctx.Response.ContentType = "application/json";
            return ctx.Response.WriteAsync(json);
        }
    }
}
