/*
 * Starts a VoidDesktop window against a local HTTP server that answers every request with the
 * current manifest text, which the window finds through the VOID_MANIFEST_URL environment
 * variable. Start swaps in the manifest for one test, shows the window and pumps messages until
 * its browser has navigated. The tests then check the browser settings, the start address, which
 * hosts may load and how new-window requests are handled.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class VoidTests
{
	private static readonly string Portal;
	/// <summary>
	/// Shared by every test: the server thread reads it on each request, so Start must set it
	/// before the window is created.
	/// </summary>
	private static string manifest = "{}";

	static VoidTests()
	{
		// Port 0 makes the system pick a free port; the listener is stopped at once so that
		// HttpListener can take that port.
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		Portal = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
		free.Stop();
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add(Portal);
		listener.Start();
		new Thread(() =>
		{
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				byte[] body = Encoding.UTF8.GetBytes(manifest);
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}) { IsBackground = true }.Start();
		Environment.SetEnvironmentVariable("VOID_MANIFEST_URL", Portal + "api/desktop.php?action=manifest");
	}

	private static WebView2 Start(string answer)
	{
		manifest = answer;
		VoidDesktop window = new VoidDesktop();
		window.Show();
		WebView2 browser = window.Controls.OfType<WebView2>().Single();
		// Source stays null until a navigation passes NavigationStarting, and the UI-thread
		// continuations only run while messages are pumped; the cap of 1000 rounds of 10 ms gives
		// up after about 10 seconds.
		for (int i = 0; i < 1000 && browser.CoreWebView2?.Source == null; i++)
		{
			Application.DoEvents();
			Thread.Sleep(10);
		}
		return browser;
	}

	[Fact]
	public void StartAppliesSettingsAndFallsBackWithoutWebUrl()
	{
		WebView2 browser = Start("{\"name\":\"Void\"}");
		Assert.True(browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled);
		Assert.True(browser.CoreWebView2.Settings.IsZoomControlEnabled);
		Assert.Equal("https://chat-portal.example/chat.html?desktop=1", browser.CoreWebView2.Source);
	}

	[Fact]
	public void StartNavigatesToManifestWebUrl()
	{
		// The slashes are written as the JSON escape \/, for example
		// http:\/\/localhost:5000\/chat.html, and they decode back to Portal + "chat.html".
		WebView2 browser = Start("{\"web_url\":\"" + Portal.Replace("/", "\\/") + "chat.html\"}");
		Assert.Equal(Portal + "chat.html", browser.CoreWebView2.Source);
	}

	[Fact]
	public void PortalHostsLoadInWindowAndOthersAreCancelled()
	{
		WebView2 browser = Start("{}");
		string port = new Uri(Portal).Port.ToString();
		foreach (string host in new[] { "chat-portal.example", "www.chat-portal.example", "localhost:" + port, "127.0.0.1:" + port })
		{
			browser.CoreWebView2.Navigate("http://" + host + "/page");
			Assert.Equal("http://" + host + "/page", browser.CoreWebView2.Source);
		}
		browser.CoreWebView2.Navigate("https://chat-portal.example.org/");
		Assert.Equal("http://127.0.0.1:" + port + "/page", browser.CoreWebView2.Source);
	}

	[Fact]
	public void NewWindowIsHandledAndNeverLoadsInWindow()
	{
		WebView2 browser = Start("{}");
		bool handled = false;
		// This handler is added after the window's own handler, and handlers run in the order they
		// were added, so it reads Handled as the window left it.
		browser.CoreWebView2.NewWindowRequested += (_, args) => handled = args.Handled;
		browser.CoreWebView2.RequestNewWindow("http://localhost/popup");
		Assert.True(handled);
		// "{}" has no web_url, so Source is still the fallback address, which shows the popup
		// address never loaded.
		Assert.Equal("https://chat-portal.example/chat.html?desktop=1", browser.CoreWebView2.Source);
	}
}
