/*
 * Hosts a chat web app inside a WinForms window using a WebView2 control. Once the form is shown,
 * StartAsync creates a WebView2 profile under local application data and attaches the popup and
 * navigation handlers. It then loads the address that ReadWebUrlAsync takes from a manifest, or a
 * fixed fallback. New-window requests and navigations to hosts not on a short allow-list are
 * cancelled and passed to the system's default handler, but only for http and https addresses.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class VoidDesktop : Form
{
	/// <summary>
	/// The VOID_MANIFEST_URL environment variable overrides this default, and it is read once when
	/// the class is initialized.
	/// </summary>
	private static readonly string ManifestUrl = Environment.GetEnvironmentVariable("VOID_MANIFEST_URL") ?? "https://chat-portal.example/api/desktop.php?action=manifest";
	private const string FallbackUrl = "https://chat-portal.example/chat.html?desktop=1";

	private readonly WebView2 browser;

	public VoidDesktop()
	{
		Text = "Void";
		StartPosition = FormStartPosition.CenterScreen;
		MinimumSize = new Size(960, 640);
		Width = 1360;
		Height = 860;
		Icon = ProcessIcon();

		browser = new WebView2();
		browser.Dock = DockStyle.Fill;
		Controls.Add(browser);

		// Startup waits until the form is first displayed, and StartAsync catches its own
		// exceptions.
		Shown += async (_, __) => await StartAsync();
	}

	private async Task StartAsync()
	{
		try
		{
			string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Void", "WebView2");
			Directory.CreateDirectory(userData);
			// A null browser folder selects the installed WebView2 runtime, and the profile folder
			// keeps cookies and storage between runs.
			CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userData);
			await browser.EnsureCoreWebView2Async(environment);

			browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
			browser.CoreWebView2.Settings.IsZoomControlEnabled = true;
			// Both handlers are attached before the first Navigate, so the start page is already
			// filtered.
			browser.CoreWebView2.NewWindowRequested += HandleNewWindow;
			browser.CoreWebView2.NavigationStarting += HandleNavigation;

			string url = await ReadWebUrlAsync();
			browser.CoreWebView2.Navigate(url);
		}
		catch (Exception error)
		{
			// Any startup failure, such as a missing runtime, shows this message and closes the
			// window.
			MessageBox.Show("Не удалось запустить Void.\n\n" + error.Message + "\n\nУстановите Microsoft Edge WebView2 Runtime и запустите Void.exe ещё раз.", "Void", MessageBoxButtons.OK, MessageBoxIcon.Error);
			Close();
		}
	}

	private static async Task<string> ReadWebUrlAsync()
	{
		using (HttpClientHandler handler = new HttpClientHandler())
		{
			handler.UseProxy = false;
			using (HttpClient client = new HttpClient(handler))
			{
				client.Timeout = TimeSpan.FromSeconds(12);
				try
				{
					string manifest = await client.GetStringAsync(ManifestUrl);
					// The regex takes the first quoted "web_url" value straight from the text,
					// without parsing it as JSON.
					Match match = Regex.Match(manifest, "\\\"web_url\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"");
					if (match.Success && !String.IsNullOrWhiteSpace(match.Groups[1].Value))
					{
						return match.Groups[1].Value.Replace("\\/", "/");
					}
				}
				catch
				{
				}
				// Network errors, the 12-second timeout, or a missing field all lead here.
				return FallbackUrl;
			}
		}
	}

	private void HandleNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs args)
	{
		args.Handled = true;
		OpenExternal(args.Uri);
	}

	private void HandleNavigation(object sender, CoreWebView2NavigationStartingEventArgs args)
	{
		Uri target;
		if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out target))
		{
			// Addresses that cannot be parsed as absolute URIs are allowed to load.
			return;
		}
		// Hosts are compared exactly, so any subdomain other than www is sent outside the app.
		if (String.Equals(target.Host, "chat-portal.example", StringComparison.OrdinalIgnoreCase) ||
			String.Equals(target.Host, "www.chat-portal.example", StringComparison.OrdinalIgnoreCase) ||
			String.Equals(target.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
			String.Equals(target.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		args.Cancel = true;
		OpenExternal(args.Uri);
	}

	private static void OpenExternal(string url)
	{
		Uri target;
		if (!Uri.TryCreate(url, UriKind.Absolute, out target) ||
			(target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
		{
			return;
		}
		try
		{
			ProcessStartInfo info = new ProcessStartInfo();
			info.FileName = url;
			// Shell execution opens the address in the user's default browser.
			info.UseShellExecute = true;
			Process.Start(info);
		}
		catch
		{
		}
	}

	private static Icon ProcessIcon()
	{
		try
		{
			return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		}
		catch
		{
			// A null icon leaves the form with its default icon.
			return null;
		}
	}

	[STAThread]
	private static void Main()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.Run(new VoidDesktop());
	}
}
