using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using CalteMex;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CalteMex.UI;

/// <summary>
/// Produces a static, cropped view around existing GPS coordinates. Tiles are fetched
/// from OpenStreetMap in the background and no WebView2 object is created.
/// </summary>
public static class GoogleMapThumbnailRenderer
{
	private const int TileSize = 256;

	/// <summary>
	/// One shared client serves every tile request, so connections are pooled and reused.
	/// </summary>
	private static readonly HttpClient Client = CreateClient();
	/// <summary>
	/// Fetches enough tiles to cover the requested pixel bounds around a pin-point latitude/longitude,
	/// stitches them, and draws a center marker. Returns null when no tile could be drawn.
	/// </summary>
	public static async Task<Bitmap?> RenderAsync(
		double latitude,
		double longitude,
		int zoom,
		Size targetSize,
		CancellationToken cancellationToken = default)
	{
		// ±85.05112878° is the Web Mercator limit where the projected world is square. Outside it,
		// or outside ±180° longitude, no map is drawn.
		if (latitude < -85.05112878 || latitude > 85.05112878 ||
		    longitude < -180 || longitude > 180)
			return null;

		// Requested sizes below 320×220 are raised to that minimum.
		var width = Math.Max(320, targetSize.Width);
		var height = Math.Max(220, targetSize.Height);
		zoom = Math.Clamp(zoom, 1, 19);

		// Web Mercator world-pixel coordinate for the marker's geocoords.
		var worldSize = Math.Pow(2, zoom);
		// At zoom 1 (worldSize 2), longitude 0 and latitude 0 give world coordinate (1, 1) and
		// pixel (256, 256), the world center.
		var centerWorldX = (longitude + 180.0) / 360.0 * worldSize;
		var latRad = latitude * Math.PI / 180.0;
		var centerWorldY = (1 - Math.Asinh(Math.Tan(latRad)) / Math.PI) / 2 * worldSize;
		var centerPixelX = centerWorldX * TileSize;
		var centerPixelY = centerWorldY * TileSize;

		// Top-left of the view in world pixels. It may be negative or lie past the world edge.
		var originX = centerPixelX - width / 2.0;
		var originY = centerPixelY - height / 2.0;

		// Enumerate exactly the tile indexes that overlap the requested geocoordinate bounds.
		var firstTileX = (int)Math.Floor(originX / TileSize);
		var firstTileY = (int)Math.Floor(originY / TileSize);
		// The −1 keeps a view that ends exactly on a tile edge from fetching one extra tile.
		// Origin 0 and width 512 give tiles 0 and 1.
		var lastTileX = (int)Math.Floor((originX + width - 1) / TileSize);
		var lastTileY = (int)Math.Floor((originY + height - 1) / TileSize);
		// Rows above or below the world are skipped and stay Gainsboro.
		var maxTileY = (int)worldSize - 1;

		using var composed = new Bitmap(width, height, PixelFormat.Format24bppRgb);
		using var g = Graphics.FromImage(composed);
		g.Clear(Color.Gainsboro);
		g.InterpolationMode = InterpolationMode.HighQualityBicubic;
		g.PixelOffsetMode = PixelOffsetMode.HighQuality;
		g.SmoothingMode = SmoothingMode.AntiAlias;

		var successful = 0;

		for (var tileY = firstTileY; tileY <= lastTileY; tileY++)
		{
			if (tileY < 0 || tileY > maxTileY)
				continue;

			for (var rawTileX = firstTileX; rawTileX <= lastTileX; rawTileX++)
			{
				// Cancellation aborts the whole render with an exception instead of returning a
				// partial map.
				cancellationToken.ThrowIfCancellationRequested();

				// Columns wrap across the antimeridian, e.g. raw −1 at worldSize 2 becomes 1. The
				// raw index still sets the drawing position.
				var wrappedTileX = ((rawTileX % (int)worldSize) + (int)worldSize) % (int)worldSize;
				var tileBytes = await DownloadTileAsync(zoom, wrappedTileX, tileY, cancellationToken)
					.ConfigureAwait(false);

				// A tile that failed to download leaves its area Gainsboro.
				if (tileBytes is null)
					continue;

				try
				{
					using var source = new MemoryStream(tileBytes, writable: false);
					using var tile = Image.FromStream(source, false, false);

					// Use the requested floating-point pixel origin. This keeps the marker
					// at the same geocoordinate while every tile covers exactly 256×256 pixels.
					var destX = (int)Math.Round(rawTileX * (double)TileSize - originX);
					var destY = (int)Math.Round(tileY * (double)TileSize - originY);

					g.DrawImage(tile, destX, destY, TileSize, TileSize);
					successful++;
				}
				catch
				{
					// A malformed tile should not prevent the remaining world tiles from rendering.
				}
			}
		}

		// A map is returned only when at least one tile was drawn.
		if (successful == 0)
			return null;

		// The origin was derived from the coordinate's pixel, so the view center is the
		// coordinate.
		DrawCenterMarker(g, width / 2, height / 2);
		DrawAttribution(g, width, height);

		// Return a clone so disposing the original Graphics/Bitmap pair remains easy for callers.
		return new Bitmap(composed);
	}

	/// <summary>
	/// Saves through a temporary file so the previous thumbnail remains intact if
	/// encoding fails.
	/// </summary>
	public static bool TrySavePng(Bitmap bitmap, string outputPath)
	{
		try
		{
			// A bare file name has no directory, and such paths are rejected.
			var directory = Path.GetDirectoryName(outputPath);
			if (string.IsNullOrWhiteSpace(directory))
				return false;

			Directory.CreateDirectory(directory);

			// The temporary file sits beside the target, so the move is a rename within the same
			// directory.
			var temporary = outputPath + ".tmp-" + Guid.NewGuid().ToString("N");

			try
			{
				bitmap.Save(temporary, ImageFormat.Png);
				File.Move(temporary, outputPath, overwrite: true);
				return true;
			}
			finally
			{
				try
				{
					// After a successful move the temporary file no longer exists. This only
					// removes one left by a failed save or move.
					if (File.Exists(temporary))
						File.Delete(temporary);
				}
				catch
				{
					// A stale temp file is not an error; the finally-path is best-effort cleanup.
				}
			}
		}
		catch
		{
			return false;
		}
	}

	private static async Task<byte[]?> DownloadTileAsync(int zoom, int tileX, int tileY, CancellationToken cancellationToken)
	{
		try
		{
			var uri = $"https://tile.openstreetmap.org/{zoom}/{tileX}/{tileY}.png";
			// Completing on headers lets the status be checked before the body is read.
			using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
				.ConfigureAwait(false);

			if (!response.IsSuccessStatusCode)
				return null;

			return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Rethrown so the caller's cancellation stops the render. Every other failure yields a
			// missing tile.
			throw;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Draws a 16-pixel circle centered on (x, y). The shadow goes first so the fill and outline
	/// cover it.
	/// </summary>
	private static void DrawCenterMarker(Graphics g, int x, int y)
	{
		using var shadow = new SolidBrush(Color.FromArgb(90, Color.Black));
		using var fill = new SolidBrush(Color.FromArgb(220, 190, 35, 35));
		using var outline = new Pen(Color.White, 2f);

		// Shadow offset by 2px,3px, size 16×16.
		g.FillEllipse(shadow, x - 8 + 2, y - 8 + 3, 16, 16);

		// Semi-transparent red interior.
		g.FillEllipse(fill, x - 8, y - 8, 16, 16);

		// White 2px outline
		g.DrawEllipse(outline, x - 8, y - 8, 16, 16);
	}

	/// <summary>
	/// Draws the required OpenStreetMap attribution within the bottom border.
	/// </summary>
	private static void DrawAttribution(Graphics g, int width, int height)
	{
		const string attribution = "© OpenStreetMap contributors";

		using var font = new Font("Segoe UI", 7f, FontStyle.Regular, GraphicsUnit.Point);

		var size = g.MeasureString(attribution, font);

		// Placed in the bottom-right corner with margins of 8 and 4 pixels. Max keeps the box at
		// least 2 pixels inside when the text is larger than the image.
		var backgroundRect = new RectangleF(
			Math.Max(2, width - size.Width - 8),
			Math.Max(2, height - size.Height - 4),
			size.Width + 6,
			size.Height + 2);

		using var background = new SolidBrush(Color.FromArgb(205, Color.White));
		using var text = new SolidBrush(Color.DimGray);

		g.FillRectangle(background, backgroundRect);

		g.DrawString(
			attribution,
			font,
			text,
			backgroundRect.Left + 3,
			backgroundRect.Top + 1);
	}

	private static HttpClient CreateClient()
	{
		// .NET Framework has no SocketsHttpHandler (connect timeout, pooled-connection lifetime):
		// the 10 s request timeout below bounds each request instead.
		var client = new HttpClient(new HttpClientHandler());

		client.Timeout = TimeSpan.FromSeconds(10);

		client.DefaultRequestHeaders.UserAgent.ParseAdd(
			"CalteMex/2.0 (map thumbnail generator)");

		return client;
	}
}
