// Stand-in for Katana's Microsoft.Owin.Hosting: an OWIN self-host over System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var builder = new AppBuilder();
            startup(builder);
            var listener = new HttpListener();
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            Task.Run(() => Listen(listener, builder));
            return listener;
        }

        private static async Task Listen(HttpListener listener, AppBuilder builder)
        {
            while (listener.IsListening)
            {
                HttpListenerContext listenerContext;
                try
                {
                    listenerContext = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var ignored = Task.Run(() => Serve(listenerContext, builder));
            }
        }

        private static async Task Serve(HttpListenerContext listenerContext, AppBuilder builder)
        {
            var request = listenerContext.Request;
            var headers = request.Headers.AllKeys.Select(key => new KeyValuePair<string, string>(key, request.Headers[key]));
            var context = new OwinContext(new OwinRequest(request.HttpMethod, request.Url.AbsolutePath,
                new ReadableStringCollection(headers), request.InputStream));
            try
            {
                await builder.Invoke(context, 0);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                context = new OwinContext(context.Request);
                context.Response.StatusCode = 500;
                context.Response.ContentType = "text/plain";
                context.Response.Write(exception.Message);
            }
            var response = listenerContext.Response;
            try
            {
                response.StatusCode = context.Response.StatusCode;
                response.ContentType = context.Response.ContentType;
                // The whole body is sent with a Content-Length only after the pipeline finishes,
                // whereas Katana's HttpListener host streams output to the client as middleware
                // writes it.
                var bytes = Encoding.UTF8.GetBytes(context.Response.Body);
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception)
            {
                response.Abort();
            }
        }

        private class AppBuilder : IAppBuilder
        {
            private readonly List<Func<IOwinContext, Func<Task>, Task>> middlewares = new List<Func<IOwinContext, Func<Task>, Task>>();

            public IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> middleware)
            {
                middlewares.Add(middleware);
                return this;
            }

            public Task Invoke(IOwinContext context, int index)
            {
                if (index == middlewares.Count)
                {
                    context.Response.StatusCode = 404;
                    return Task.CompletedTask;
                }
                return middlewares[index](context, () => Invoke(context, index + 1));
            }
        }
    }
}
