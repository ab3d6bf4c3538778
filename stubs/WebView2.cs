// Stand-in for the Edge WebView2 browser, a renderer that these machines lack: it raises the
// browser's events and shows a loaded page's text, or its load error, in a text box.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
	public sealed class CoreWebView2Environment
	{
		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
		{
			// Both arguments are ignored here, unlike WebView2.
			return Task.FromResult(new CoreWebView2Environment());
		}
	}

	public sealed class CoreWebView2Settings
	{
		/// <summary>
		/// Both default to false in this stub, whereas in WebView2 both default to true.
		/// </summary>
		public bool AreDefaultContextMenusEnabled { get; set; }
		public bool IsZoomControlEnabled { get; set; }
	}

	public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
	{
		public string Uri { get; internal set; }
		public bool Cancel { get; set; }
	}

	public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
	{
		public string Uri { get; internal set; }
		public bool Handled { get; set; }
	}

	public sealed class CoreWebView2
	{
		private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill };

		internal CoreWebView2(Control owner)
		{
			owner.Controls.Add(page);
		}

		public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
		public string Source { get; private set; }
		public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
		public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

		public async void Navigate(string uri)
		{
			CoreWebView2NavigationStartingEventArgs args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
			NavigationStarting?.Invoke(this, args);
			if (args.Cancel)
			{
				return;
			}
			Source = uri;
			try
			{
				using (HttpClient client = new HttpClient())
				{
					page.Text = await client.GetStringAsync(uri);
				}
			}
			catch (Exception error)
			{
				page.Text = error.Message;
			}
		}

		// Stands for a page's window.open.
		public void RequestNewWindow(string uri)
		{
			// An unhandled request opens nothing here, unlike WebView2, which opens a popup
			// window.
			NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
		}
	}
}

namespace Microsoft.Web.WebView2.WinForms
{
	public class WebView2 : Control
	{
		public CoreWebView2 CoreWebView2 { get; private set; }

		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
		{
			CoreWebView2 = new CoreWebView2(this);
			return Task.CompletedTask;
		}
	}
}
