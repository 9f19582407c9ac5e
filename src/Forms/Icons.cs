/*
 * Turns a file's shell thumbnail or associated icon into a base64-encoded PNG string. Both paths
 * reread 32-bit pixel data as ARGB so that alpha survives, and then share PngFromBitmap for
 * encoding.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.Forms
{
	class Icons
	{
		
		// Interface to icon extraction methods

		public static string GetPNGThumbnailForFile(string strFileName)
		{
			Bitmap bmp = GetThumbnail(strFileName);
			// Gives an empty string, not null, when the shell has no thumbnail.
			return bmp == null ? "" : PngFromBitmap(BitmapToAlphaBitmap(bmp));
		}

		public static string GetPNGDataForFile(string strFileName)
		{
			using (Icon icon = Icon.ExtractAssociatedIcon(strFileName))
				return PngFromBitmap(IconToAlphaBitmap(icon));
		}

		private static string PngFromBitmap(Bitmap bitmap)
		{
			string base64 = "";
			if (bitmap != null)
			{
				using (MemoryStream ms = new MemoryStream())
				{
					bitmap.Save(ms, ImageFormat.Png);
					base64 = Convert.ToBase64String(ms.ToArray(), Base64FormattingOptions.None);
				}
			}
			return base64;
		}
		
		private static Bitmap IconToAlphaBitmap(Icon ico)
		{
			WindowsAPI.ICONINFO info = new WindowsAPI.ICONINFO();
			// GetIconInfo hands back copies of the colour and mask bitmaps owned by the caller,
			// which is why both are deleted below.
			WindowsAPI.GetIconInfo(ico.Handle, out info);
			// FromHbitmap does not keep alpha, so a 32-bit result is reread as ARGB further down.
			Bitmap bmp = System.Drawing.Image.FromHbitmap(info.hbmColor);
			WindowsAPI.DeleteObject(info.hbmColor);
			WindowsAPI.DeleteObject(info.hbmMask);

			// Below 32 bits per pixel there is no alpha byte to recover, so the icon's own
			// conversion is used instead.
			if (System.Drawing.Image.GetPixelFormatSize(bmp.PixelFormat) < 32) return ico.ToBitmap();

			return BitmapToAlphaBitmap(bmp);
		}

		private static Bitmap BitmapToAlphaBitmap(Bitmap bmp)
		{
			Rectangle rc = new Rectangle(0,0,bmp.Width, bmp.Height);
			System.Drawing.Imaging.BitmapData bmpData = bmp.LockBits(rc, System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp.PixelFormat);
			// The same pixel bytes are reread as 32bpp ARGB, so the fourth byte of each pixel
			// counts as alpha. They are copied before the lock is released.
			Bitmap bm;
			using (Bitmap locked = new Bitmap(bmpData.Width, bmpData.Height, bmpData.Stride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, bmpData.Scan0))
				bm = new Bitmap(locked);
			bmp.UnlockBits(bmpData);
			return bm;
		}
		
		public static Bitmap GetThumbnail(string strFileName)
		{
			try
			{
				WindowsAPI.IShellItemImageFactory ishellItemImage;
				int hr = WindowsAPI.SHCreateItemFromParsingName(strFileName, System.IntPtr.Zero, typeof(WindowsAPI.IShellItemImageFactory).GUID, out ishellItemImage);
				if (hr == 0)
				{
					IntPtr hBitmap;
					// SIIGBF_THUMBNAILONLY makes the call fail instead of falling back to an icon;
					// 256x256 is the requested size.
					hr = ishellItemImage.GetImage(new Size(256, 256), WindowsAPI.SIIGBF.SIIGBF_THUMBNAILONLY, out hBitmap);
					if (hr == 0)
					{
						// FromHbitmap copies the pixels, so the HBITMAP, which is the caller's, is deleted.
						Bitmap thumbnail = System.Drawing.Image.FromHbitmap(hBitmap);
						WindowsAPI.DeleteObject(hBitmap);
						return thumbnail;
					}
				}
			}
			catch
			{
				// No action to save execution
			}
			// Null covers a failed HRESULT at either step and any exception.
			return null;
		}
	}
}
