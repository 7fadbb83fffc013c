using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace Obtalia.Map2Plan.FileUploader
{
    public class LoopbackHttpListener : IAsyncDisposable
    {
        const int DefaultTimeout = 10 * 1000;
        
        private readonly IWebHost _host;
        private readonly TaskCompletionSource<string> _source = new TaskCompletionSource<string>();

        public LoopbackHttpListener(int port, string path = "")
        {
            if (path.StartsWith("/")) path = path.Substring(1);

            var url = $"http://127.0.0.1:{port}/{path}";

            _host = new WebHostBuilder()
                .UseKestrel()
                .UseUrls(url)
                .Configure(Configure)
                .Build();

            _host.Start();
        }

        public async ValueTask DisposeAsync() 
        {
            await _host.StopAsync();
            _host.Dispose();
        }

        private void Configure(IApplicationBuilder app)
        {
            app.Run(async ctx =>
            {
                if (ctx.Request.Method == "GET")
                {
                    // The raw query string is passed on unparsed, including its leading '?'.
                    SetResult(ctx.Request.QueryString.Value, ctx);
                }
                else
                {
                    ctx.Response.StatusCode = 405;
                }
            });
        }

        private void SetResult(string value, HttpContext ctx)
        {
            // TrySetResult means only the first GET sets the result, but later requests still
            // receive the closing page.
            _source.TrySetResult(value);

            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "text/html";
            ctx.Response.WriteAsync("<script>window.close();</script>");
            ctx.Response.Body.FlushAsync();
        }
        public Task<string> WaitForCallbackAsync(int timeoutInSeconds = DefaultTimeout)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(timeoutInSeconds * 1000);
                // This has no effect once a result is set, and awaiting a canceled task throws
                // TaskCanceledException.
                _source.TrySetCanceled();
            });

            return _source.Task;
        }        
    }
}
