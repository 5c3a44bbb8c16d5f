using System;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using Octopus.Colori.Server.Api;

namespace Octopus.Colori.UI.Popups
{
	internal class About : SelectableSingleAction
    {
		public About(Task<InformationResponse> serviceInformation)
			: base(null, "OK", HorizontalAlignment.Right, null)
		{
			Width = 230.0;

			this.DialogMessage.FontFamily = new FontFamily(App.Instance.Theme.DefaultFont);

			// The link is added only when the base dialog's content is a DockPanel. Index 1 places
			// it right after the first child, docked at the bottom, and the negative top margin
			// moves it 12 units up.
			if (Content is DockPanel panel)
			{
				var legal = new Hyperlink("Legal Notices", _ => this.OnLegal()) { Margin = new Thickness(8, -12, 8, 0) };
				panel.Children.Insert(1, legal);
				DockPanel.SetDock(legal, Dock.Bottom);
			}

			if (serviceInformation.IsCompletedSuccessfully)
			{
				this.UpdateLayout(serviceInformation.Result);
			}
			else
			{
				this.UpdateLayout(null);
				// A faulted or cancelled task never triggers the update, so the client-only text
				// stays. The continuation may run off the UI thread, which is why the rebuild is
				// posted to the dispatcher.
				serviceInformation.ContinueWith(task =>
				{
					if (task.IsCompletedSuccessfully)
					{
						Dispatcher.UIThread.Post(() => this.UpdateLayout(task.Result));
					}
				});
			}
		}

		private void UpdateLayout(InformationResponse? serviceInformation = null)
		{
			this.DialogMessage.Inlines?.Clear();

			this.DialogMessage.Inlines?.Add(new Run("OCTOPUS")
			{
				FontFamily = Avalonia.Application.Current?.Resources["Poppins Bold"] as FontFamily,
				FontWeight = FontWeight.Bold,
				FontSize = 26,
				Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush(),
			});
			this.DialogMessage.Inlines?.Add(new Run(" Colori")
			{
				FontFamily = Avalonia.Application.Current?.Resources["Poppins Bold"] as FontFamily,
				FontWeight = FontWeight.Bold,
				FontSize = 26,
				Foreground = App.Instance.Theme.BrandForeground.ToAvaloniaBrush(),
			});

			this.DialogMessage.Inlines?.Add(new LineBreak());
			this.DialogMessage.Inlines?.Add(new LineBreak());

			this.DialogMessage.Inlines?.Add(new Run("Client")
			{
				Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush(),
				FontSize   = 11,
				FontWeight = FontWeight.Bold
			});
			this.DialogMessage.Inlines?.Add(new LineBreak());
			this.DialogMessage.Inlines?.Add(new Run($"Version {App.Instance.ProductVersion}")
			{
				Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
				FontSize   = 13
			});

			if (serviceInformation != null)
			{
				this.DialogMessage.Inlines?.Add(new LineBreak());
				this.DialogMessage.Inlines?.Add(new LineBreak());
				this.DialogMessage.Inlines?.Add(new Run("Service")
				{
					Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush(),
					FontSize   = 11,
					FontWeight = FontWeight.Bold
				});
				this.DialogMessage.Inlines?.Add(new LineBreak());
				// Only the host name of the configured server is shown, without its scheme, port
				// or path. The Uri constructor throws if that string is not an absolute URI.
				var host = new Uri(App.Instance.Hosts.Server).Host;
				var serviceText = $"{host}\nVersion {serviceInformation.ServerVersion}\n(Requires client ≥ {serviceInformation.MinimumClientVersion})";
				this.DialogMessage.Inlines?.Add(new Run(serviceText)
				{
					Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
					FontSize   = 13
				});
			}

			this.DialogMessage.Inlines?.Add(new LineBreak());
			this.DialogMessage.Inlines?.Add(new LineBreak());
			this.DialogMessage.Inlines?.Add(new Run(App.Instance.ProductCopyright)
			{
				FontWeight = FontWeight.Bold,
				Foreground = App.Instance.Theme.DefaultDisabledTextColor.ToAvaloniaBrush(),
				FontSize = 11
			});
		}

		private async Task<bool> OnLegal()
		{
			// Returns true only when the top-level window is an IProjectWindow and it reports that
			// it opened the legal page. The && skips the browser call for any other window.
			if ((TopLevel.GetTopLevel(this) is Windows.IProjectWindow window) && (await window.OpenBrowserAsync(new Uri(@"https://company.example/legal"))))
				return true;

			return false;
		}
	}
}
