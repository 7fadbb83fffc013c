/*
 * Lets the OpenID client sign in through the system browser: InvokeAsync starts a loopback HTTP
 * listener on the given port and path, opens the start URL in the platform's default browser, and
 * waits for the redirect to reach the listener. The callback text, or a timeout or error, is
 * turned into a BrowserResult, and the listener is disposed when the method ends.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient.Browser;

namespace Obtalia.Map2Plan.FileUploader {
	public class SystemBrowser : IBrowser
	{
		private readonly string _path;

		public SystemBrowser(int port, string path = "")
		{
			Port = port;
			_path = path;
		}

		int Port { get; }

		public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken)
		{
			await using (var listener = new LoopbackHttpListener(Port, _path))
			{
				// OpenBrowser is outside the try, so on an unsupported platform its exception
				// leaves InvokeAsync instead of becoming a BrowserResult.
				OpenBrowser(options.StartUrl);

				try
				{
					var result = await listener.WaitForCallbackAsync();
					if (string.IsNullOrWhiteSpace(result))
						return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = "Empty response." };

					return new BrowserResult { Response = result, ResultType = BrowserResultType.Success };
				}
				catch (TaskCanceledException ex)
				{
					// A cancelled wait is reported as a timeout rather than as an error.
					return new BrowserResult { ResultType = BrowserResultType.Timeout, Error = ex.Message };
				}
				catch (Exception ex)
				{
					return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = ex.Message };
				}
			}
		}

		private static void OpenBrowser(string url)
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				// UseShellExecute makes Windows open the URL with its default handler instead of
				// treating it as an executable.
				Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			{
				Process.Start("xdg-open", url);
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				Process.Start("open", url);
			}
			else
			{
				throw new System.Exception();
			}
		}
	}
}
