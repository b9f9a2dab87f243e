/*
 * Hosts an OWIN pipeline on a free loopback port and checks route matching and parameter binding
 * through plain HTTP. The pipeline first stores a service container in each request's environment.
 * A /docs branch then uses inline route handlers, ThingsApi is mounted with attribute routes, and
 * a last middleware answers "fell through" to anything left unmatched. Send turns each response
 * into "status body", so every assert compares a single string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Owin;
using Owin.Routing;
using Xunit;

namespace Tests.Routing
{
    /// <summary>
    /// Registered in the service container. The "hello ann" result shows it reaching ThingsApi's
    /// constructor.
    /// </summary>
    public sealed class Greeter
    {
        public string Greet(string name) { return "hello " + name; }
    }

    [RoutePrefix("api/things")]
    internal class ThingsApi
    {
        readonly IOwinContext _ctx;
        readonly Greeter _greeter;

        /// <summary>
        /// Built for each request from the OWIN context and the Greeter registered in the
        /// container.
        /// </summary>
        public ThingsApi(IOwinContext ctx, Greeter greeter)
        {
            _ctx = ctx;
            _greeter = greeter;
        }

        /// <summary>
        /// Response serializer for this API's WriteJson calls: camel-case names, so Kind is written
        /// as "kind".
        /// </summary>
        [ResponseSerializerSettings]
        public static JsonSerializerSettings Settings
        {
            get { return new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() }; }
        }

        /// <summary>
        /// id and page come from the path and timeout from the query string. A query with no
        /// timeout binds null.
        /// </summary>
        [Route("/{id}/pages/{page}")]
        public Task Page(Guid id, int page, [FromUri] int? timeout)
        {
            return _ctx.WriteJson(new { Kind = "page", Id = id, Page = page, Timeout = timeout });
        }

        /// <summary>
        /// The literal "available" segment beats the {page} template for the same path.
        /// </summary>
        [Route("/{id}/pages/available")]
        public Task Available(Guid id)
        {
            return _ctx.WriteJson(new { Kind = "available" });
        }

        /// <summary>
        /// who is bound from the "name" route value. color, size and shade come from the form body,
        /// and "dark" binds to Shade.Dark regardless of case.
        /// </summary>
        [HttpPost]
        [Route("{name}/form")]
        public Task Form([FromRoute("name")] string who, string color, int? size, Shade shade)
        {
            return _ctx.WriteJson(new { Text = _greeter.Greet(who) + " " + color + " " + size + " " + shade });
        }

        /// <summary>
        /// The JSON body is mapped onto Payload's constructor. A missing count binds null and
        /// prints as nothing, which gives "box:Dark::v". An empty body gives a null payload.
        /// </summary>
        [HttpPost]
        [Route("json")]
        public Task Json([MapJson] Payload payload)
        {
            return _ctx.WriteJson(payload == null ? "none" : payload.Name + ":" + payload.Shade + ":" + payload.Count + ":" + payload.Extra["k"]);
        }

        /// <summary>
        /// Upload is built by the binder from the route id and the raw body.
        /// </summary>
        [HttpPost]
        [Route("{id}/built")]
        public async Task Built(Upload upload)
        {
            await _ctx.WriteJson(upload.Id + ":" + upload.Length);
        }

        /// <summary>
        /// A void action only sets the status. Any id other than "gone" answers 204 with no body.
        /// </summary>
        [HttpDelete]
        [Route("{id}")]
        public void Remove(string id)
        {
            _ctx.Response.StatusCode = id == "gone" ? 404 : 204;
        }

        /// <summary>
        /// Has no public setters, so its values can only arrive through the constructor parameters.
        /// </summary>
        internal sealed class Payload
        {
            public Payload(string name, Shade shade, int? count, Dictionary<string, string> extra)
            {
                Name = name;
                Shade = shade;
                Count = count;
                Extra = extra;
            }

            public string Name { get; private set; }
            public Shade Shade { get; private set; }
            public int? Count { get; private set; }
            public Dictionary<string, string> Extra { get; private set; }
        }

        internal sealed class Upload
        {
            public Upload([FromRoute("id")] string id, [FromBody] Stream body)
            {
                Id = id;
                // Length counts the characters read, so the body "12345" gives 5.
                Length = new StreamReader(body).ReadToEnd().Length;
            }

            public string Id { get; private set; }
            public int Length { get; private set; }
        }
    }

    public enum Shade { Light, Dark }

    public sealed class RoutingTests : IDisposable
    {
        static readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// Each test instance hosts on its own free port.
        /// </summary>
        readonly string _url = "http://127.0.0.1:" + LoopbackHttp.FreePort() + "/";
        readonly IDisposable _host;

        public RoutingTests()
        {
            var services = new ServiceContainer();
            services.AddService(typeof(Greeter), new Greeter());
            _host = WebApp.Start(_url, app =>
            {
                app.Use((ctx, next) =>
                {
                    // Puts the container under the IServiceProvider type's full name, ahead of
                    // every route.
                    ctx.Set<IServiceProvider>(typeof(IServiceProvider).FullName, services);
                    return next();
                });
                app.Map(new PathString("/docs"), docs =>
                {
                    // This template has no id segment, so the id route value reads as null.
                    docs.Route("{collection}").Get(ctx => ctx.WriteJson(new { list = ctx.GetRouteValue("collection"), id = ctx.GetRouteValue("id") }));
                    // The literal count segment wins over {collection}/{id} for "notes/count".
                    docs.Get("{collection}/count", ctx => ctx.WriteJson(new { count = ctx.GetRouteValue("collection") }));
                    // The id segment takes dots as they stand, so "n1.2" arrives whole.
                    docs.Route("{collection}/{id}")
                        .Get(ctx => ctx.WriteJson(new { doc = ctx.GetRouteValue("id") }))
                        .Put(async ctx => await ctx.WriteJson(new { put = ctx.ReadJObject().Value<string>("a") }));
                });
                app.UseApi<ThingsApi>();
                // Reached only when no route before it handles the request. It writes a 200 body.
                app.Use((ctx, next) => ctx.Response.WriteAsync("fell through"));
            });
        }

        public void Dispose()
        {
            _host.Dispose();
        }

        string Send(HttpMethod method, string path, HttpContent content = null)
        {
            var response = Client.SendAsync(new HttpRequestMessage(method, _url + path) { Content = content }).Result;
            return (int)response.StatusCode + " " + response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void TemplatesMatchAndLiteralSegmentsWin()
        {
            var id = Guid.NewGuid();
            Assert.Equal("200 {\"kind\":\"page\",\"id\":\"" + id + "\",\"page\":3,\"timeout\":5}", Send(HttpMethod.Get, "api/things/" + id + "/pages/3?timeout=5"));
            Assert.Equal("200 {\"kind\":\"available\"}", Send(HttpMethod.Get, "api/things/" + id + "/pages/available"));
            Assert.Equal("200 {\"list\":\"notes\",\"id\":null}", Send(HttpMethod.Get, "docs/notes"));
            Assert.Equal("200 {\"count\":\"notes\"}", Send(HttpMethod.Get, "docs/notes/count"));
            Assert.Equal("200 {\"doc\":\"n1.2\"}", Send(HttpMethod.Get, "docs/notes/n1.2"));
            Assert.Equal("204 ", Send(HttpMethod.Delete, "api/things/x"));
        }

        [Fact]
        public void EachBindingSourceReachesItsParameter()
        {
            Assert.Equal("200 {\"text\":\"hello ann red 3 Dark\"}", Send(HttpMethod.Post, "api/things/ann/form",
                new FormUrlEncodedContent(new Dictionary<string, string> { { "color", "red" }, { "size", "3" }, { "shade", "dark" } })));
            Assert.Equal("200 \"box:Dark::v\"", Send(HttpMethod.Post, "api/things/json",
                new StringContent("{\"name\":\"box\",\"shade\":\"Dark\",\"extra\":{\"k\":\"v\"}}", Encoding.UTF8, "application/json")));
            Assert.Equal("200 \"none\"", Send(HttpMethod.Post, "api/things/json", new StringContent("")));
            Assert.Equal("200 \"u7:5\"", Send(HttpMethod.Post, "api/things/u7/built", new StringContent("12345")));
            Assert.Equal("200 {\"put\":\"b\"}", Send(HttpMethod.Put, "docs/notes/n1", new StringContent("{\"a\":\"b\"}")));
        }

        [Fact]
        public void RequestsNoRouteTakesFallThrough()
        {
            Assert.Equal("200 fell through", Send(HttpMethod.Get, "api/other"));
            // The page route only takes GET, so a POST to it passes through to the last
            // middleware.
            Assert.Equal("200 fell through", Send(HttpMethod.Post, "api/things/" + Guid.NewGuid() + "/pages/1"));
            // A mapped branch ends its own pipeline: what it does not take is not found.
            Assert.Equal("404 ", Send(HttpMethod.Post, "docs/notes/n1"));
            // An extra segment matches no template inside the branch.
            Assert.Equal("404 ", Send(HttpMethod.Get, "docs/notes/n1/too/deep"));
        }
    }
}
