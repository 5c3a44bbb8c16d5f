// Stands in for AsyncImageLoader.Avalonia (written from the project's callers): loads an Image's bitmap from a URL off the UI thread.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace AsyncImageLoader;

public static class ImageLoader
{
	static readonly HttpClient Http = new();

	public static readonly AttachedProperty<string?> SourceProperty = AvaloniaProperty.RegisterAttached<Image, string?>("Source", typeof(ImageLoader));

	static ImageLoader() => SourceProperty.Changed.AddClassHandler<Image>(OnSourceChanged);

	public static void SetSource(Image image, string? url) => image.SetValue(SourceProperty, url);
	public static string? GetSource(Image image) => image.GetValue(SourceProperty);

	static async void OnSourceChanged(Image image, AvaloniaPropertyChangedEventArgs e)
	{
		image.Source = null;
		if (e.NewValue is not string url)
			return;
		try
		{
			var bitmap = await Task.Run(async () => new Bitmap(new MemoryStream(await Http.GetByteArrayAsync(url))));
			// A newer URL set meanwhile wins.
			if (GetSource(image) == url)
				image.Source = bitmap;
			else
				bitmap.Dispose();
		}
		catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or ArgumentException or TaskCanceledException)
		{
			// An unreachable or undecodable picture leaves the image empty.
		}
	}
}
