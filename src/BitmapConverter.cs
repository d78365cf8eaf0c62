/*
 * Static helpers that crop, resample, rotate, pad, convert and flatten GDI+ bitmaps, mostly by
 * handing locked pixel memory to NativeBridge routines. Most methods accept only 8bpp indexed or
 * 24bpp RGB input, switch on the pixel format and throw ArgumentException for anything else. The
 * common pattern locks the source read-only, creates a new bitmap of the same format, locks it
 * write-only, passes both Scan0 pointers and strides to native code, and unlocks both in a finally
 * block. Edge, border and shift operations first pad the input with CloneWithBorder and lock an
 * interior rectangle of the padded copy that is the size of the original. The bilateral filters
 * instead pin managed arrays with GCHandle and pass raw pointers to ProcessingGeneralModule.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

public partial class BitmapConverter
{
	/// <summary>
	/// Each value is the border width in pixels; AddBorder casts it straight to int for both the
	/// padding and the lock offset.
	/// </summary>
	public enum BorderWidth
	{
		Wide = 2,
		Narrow = 1
	}

	/// <summary>
	/// The numeric value of each member is the angle in degrees that Rotate passes to the native
	/// routine as an int.
	/// </summary>
	public enum Rotation
	{
		Rotate90 = 90,
		Rotate270 = 270,
		Rotate180 = 180,
		/// <summary>
		/// The alternate members share their values with Rotate270 and Rotate90, so every
		/// comparison in Rotate treats each pair as the same angle.
		/// </summary>
		Rotate270Alternate = 270,
		Rotate90Alternate = 90,
		NoRotation = 0
	}

	/// <summary>
	/// The values are distinct bits (1, 2, 4), so one int can accept several formats at once;
	/// CheckFlags tests each bit with a mask.
	/// </summary>
	private enum FormatFlags
	{
		Argb32Flag = 4,
		Indexed8Flag = 2,
		Rgb24Flag = 1
	}

	/// <summary>
	/// Returns a new bitmap holding the pixels inside Bounds, in the same pixel format as Source;
	/// the source bitmap is left unchanged.
	/// </summary>
	public static unsafe Bitmap Crop(Bitmap Source, Rectangle Bounds)
	{
		Bitmap CropImage = default(Bitmap);
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			case PixelFormat.Format8bppIndexed:
			case PixelFormat.Format24bppRgb:
				
				BitmapData data1 = default(BitmapData);
				BitmapData data2 = default(BitmapData);
				Rectangle bounds = new Rectangle(0, 0, Source.Width, Source.Height);

				// Rectangle.Contains(Rectangle) is true only when Bounds lies entirely inside the
				// image, so a crop that runs past any edge throws before anything is locked.
				if (!bounds.Contains(Bounds)) {
					throw new ArgumentException("Rectangle must be within the image bounds.");
				}

				// Locking exactly Bounds makes data1.Scan0 the top-left pixel of the crop region,
				// so the native copy can start at offset zero in both buffers.
				data1 = Source.LockBits(Bounds, ImageLockMode.ReadOnly, Source.PixelFormat);
				CropImage = new Bitmap(Bounds.Width, Bounds.Height, Source.PixelFormat);
				Rectangle rectangle2 = new Rectangle(0, 0, Bounds.Width, Bounds.Height);
				data2 = CropImage.LockBits(rectangle2, ImageLockMode.WriteOnly, CropImage.PixelFormat);

				try {
					Size size = new Size(Bounds.Width, Bounds.Height);
					// Strides are passed separately because the source rows keep the full image's
					// stride while the new bitmap's rows are padded to its own, narrower width.
					NativeBridge.Copy((byte*)data1.Scan0.ToPointer(), data1.Stride, (byte*)data2.Scan0.ToPointer(), data2.Stride, size, Source.PixelFormat);
				} finally {
					CropImage.UnlockBits(data2);
					Source.UnlockBits(data1);
				}
				break;
			default:
				throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return CropImage;
	}

	/// <summary>
	/// A full-size crop, so it has the same 8bpp/24bpp restriction and always returns a new bitmap
	/// rather than Source itself.
	/// </summary>
	public static Bitmap Clone(Bitmap Source)
	{
		Rectangle Bounds = new Rectangle(0, 0, Source.Width, Source.Height);
		return Crop(Source, Bounds);
	}

	/// <summary>
	/// Resamples SourceRect of Source into DestRect of a new DestSize bitmap; the checks below
	/// require both rectangles to lie inside their images and to be non-empty.
	/// </summary>
	public static unsafe Bitmap ScaleRegion(Bitmap Source, Rectangle SourceRect, Rectangle DestRect, Size DestSize)
	{
		Bitmap ResampleImage = default(Bitmap);
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			case PixelFormat.Format8bppIndexed:
			case PixelFormat.Format24bppRgb:
				
				BitmapData data1 = default(BitmapData);
				BitmapData data2 = default(BitmapData);
				var sourceBounds = new Rectangle(0, 0, Source.Width, Source.Height);
				var destBounds = new Rectangle(0, 0, DestSize.Width, DestSize.Height);

				// The checks run in order and the first failure throws; zero-size rectangles are
				// rejected separately because Contains can accept an empty rectangle that lies
				// inside the bounds.
				if (!sourceBounds.Contains(SourceRect)) {
					throw new ArgumentException("Source rect must be contained within source image.");
				}
				else if (SourceRect.Width == 0 || SourceRect.Height == 0) {
					throw new ArgumentException("Source rect cannot have zero size in either dimension.");
				}
				else if (!destBounds.Contains(DestRect)) {
					throw new ArgumentException("Destination rect must be contained within destination image.");
				}
				else if (DestRect.Width == 0 || DestRect.Height == 0) {
					throw new ArgumentException("Destination rect cannot have zero size in either dimension.");
				}

				// The source is locked whole, so data1.Scan0 is the image origin and SourceRect is
				// passed separately to select the region.
				data1 = Source.LockBits(sourceBounds, ImageLockMode.ReadOnly, Source.PixelFormat);
				ResampleImage = new Bitmap(DestSize.Width, DestSize.Height, Source.PixelFormat);
				// The destination is locked at DestRect, so data2.Scan0 points at DestRect's
				// top-left corner in the new bitmap.
				data2 = ResampleImage.LockBits(DestRect, ImageLockMode.WriteOnly, ResampleImage.PixelFormat);

				// Ratios above 1 enlarge and below 1 shrink; a 400x300 region drawn into 100x150
				// gives WidthRatio 0.25 and HeightRatio 0.5.
				double WidthRatio = (double)DestRect.Width / SourceRect.Width;
				double HeightRatio = (double)DestRect.Height / SourceRect.Height;

				NativeBridge.BitFlags interpolationMode;
				// The smaller ratio picks the mode: in the 400x300 to 100x150 example Math.Min is
				// 0.25, below 0.5, so Eight is chosen; a 2x enlargement gives 2.0 and picks Four.
				if (Math.Min(WidthRatio, HeightRatio) < 0.5d) {
					interpolationMode = NativeBridge.BitFlags.Eight;
				} else {
					interpolationMode = NativeBridge.BitFlags.Four;
				}

				try {
					// The size passed is the whole source image, matching the full-image lock
					// above, not the size of SourceRect.
					Size size = new Size(Source.Width, Source.Height);
					NativeBridge.Resample((byte*)data1.Scan0.ToPointer(), size, data1.Stride, SourceRect, (byte*)data2.Scan0.ToPointer(), DestSize, data2.Stride, WidthRatio, HeightRatio, (int)interpolationMode, Source.PixelFormat);
				} finally {
					ResampleImage.UnlockBits(data2);
					Source.UnlockBits(data1);
				}
				break;
			default:
				throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return ResampleImage;
	}

	/// <summary>
	/// Returns a new bitmap of the same size and format, filled by DetectEdges; the padded copy and
	/// the work bitmap are temporaries disposed before returning.
	/// </summary>
	public static unsafe Bitmap EdgeDetect(Bitmap Source)
	{
		Bitmap EdgeImage = default(Bitmap);
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			case PixelFormat.Format8bppIndexed:
			case PixelFormat.Format24bppRgb:
			
				int Width = Source.Width;
				int Height = Source.Height;

				// The copy is one pixel larger on every side, so a 100x80 input becomes 102x82.
				Bitmap source = CloneWithBorder(Source, 1);
				Bitmap work = new Bitmap(Width, Height, pixelFormat);
				EdgeImage = new Bitmap(Width, Height, pixelFormat);
				// FromLTRB(1, 1, Width + 1, Height + 1) selects the original-sized interior of the
				// padded copy, so data3.Scan0 lands on the pixel that came from Source (0,0).
				Rectangle rectangle1 = Rectangle.FromLTRB(1, 1, Width + 1, Height + 1);
				Rectangle rectangle2 = Rectangle.FromLTRB(0, 0, Width, Height);
				BitmapData data3 = source.LockBits(rectangle1, ImageLockMode.ReadOnly, pixelFormat);
				BitmapData data4 = work.LockBits(rectangle2, ImageLockMode.WriteOnly, pixelFormat);
				BitmapData data5 = EdgeImage.LockBits(rectangle2, ImageLockMode.WriteOnly, pixelFormat);

				try {
					Size size = new Size(Width, Height);
					NativeBridge.DetectEdges((byte*)data3.Scan0.ToPointer(), data3.Stride, (byte*)data4.Scan0.ToPointer(), data4.Stride, (byte*)data5.Scan0.ToPointer(), data5.Stride, size, pixelFormat);
				} finally {
					source.UnlockBits(data3);
					work.UnlockBits(data4);
					EdgeImage.UnlockBits(data5);
					// Both temporaries are unlocked first and then disposed here, so the native
					// call must finish with them before the finally block runs.
					source?.Dispose();
					work?.Dispose();
				}
				break;
			default:
				throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return EdgeImage;
	}

	/// <summary>
	/// Produces a new bitmap the same size as Source; the padded copy made here is disposed before
	/// returning.
	/// </summary>
	public static unsafe Bitmap AddBorder(Bitmap Source, BorderWidth Border)
	{
		Bitmap BorderImage = default(Bitmap);
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			case PixelFormat.Format8bppIndexed:
			case PixelFormat.Format24bppRgb:
			
				BitmapData data1 = default(BitmapData);
				BitmapData data2 = default(BitmapData);
				int Width = Source.Width;
				int Height = Source.Height;
				
				// Padding by the border width itself (1 for Narrow, 2 for Wide) gives a copy that
				// is 2*Border wider and taller.
				Bitmap source = CloneWithBorder(Source, (int)Border);
				BorderImage = new Bitmap(Width, Height, pixelFormat);
				// With Wide on a 50x40 image this is FromLTRB(2, 2, 52, 42) inside a 54x44 copy,
				// so the locked region is again 50x40 and starts at the original first pixel.
				Rectangle rectangle2 = Rectangle.FromLTRB((int)Border, (int)Border, Width + (int)Border, Height + (int)Border);
				Rectangle rectangle3 = Rectangle.FromLTRB(0, 0, Width, Height);
				data1 = source.LockBits(rectangle2, ImageLockMode.ReadOnly, pixelFormat);
				data2 = BorderImage.LockBits(rectangle3, ImageLockMode.WriteOnly, pixelFormat);

				try {
					Size size = new Size(Width, Height);
					NativeBridge.ApplyBorder((byte*)data1.Scan0.ToPointer(), data1.Stride, (byte*)data2.Scan0.ToPointer(), data2.Stride, size, (int)Border, pixelFormat);
				}
				finally {
					source.UnlockBits(data1);
					BorderImage.UnlockBits(data2);
					source?.Dispose();
				}
				break;
			default:
			throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return BorderImage;
	}

	public static unsafe double[] ToDoubleArray(Bitmap Source)
	{
		double[] values = null;
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			case PixelFormat.Format8bppIndexed:
			case PixelFormat.Format24bppRgb:

				int Width = Source.Width;
				int Height = Source.Height;
				Rectangle bounds = Rectangle.FromLTRB(0, 0, Width, Height);
				BitmapData data1 = Source.LockBits(bounds, ImageLockMode.ReadOnly, pixelFormat);

				try {
					Size size = new Size(Width, Height);
					values = NativeBridge.ToDoubles((byte*)data1.Scan0.ToPointer(), data1.Stride, size, pixelFormat);
				} finally {
					Source.UnlockBits(data1);
				}
				break;
			default:
				throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return values;
	}

	public static unsafe double[] ToDoubleArrayAlternate(Bitmap Source)
	{
		double[] values = null;
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			case PixelFormat.Format8bppIndexed:
			case PixelFormat.Format24bppRgb:

				int Width = Source.Width;
				int Height = Source.Height;
				Rectangle bounds = Rectangle.FromLTRB(0, 0, Width, Height);
				BitmapData data1 = Source.LockBits(bounds, ImageLockMode.ReadOnly, pixelFormat);

				try {
					Size size = new Size(Width, Height);
					values = NativeBridge.ToDoublesAlternate((byte*)data1.Scan0.ToPointer(), data1.Stride, size, pixelFormat);
				} finally {
					Source.UnlockBits(data1);
				}
				break;
			default:
				throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return values;
	}

	/// <summary>
	/// Locks the whole image read-only and returns the byte array that NativeBridge.ToBytes builds,
	/// releasing the lock in the finally block.
	/// </summary>
	public static unsafe byte[] ToByteArray(Bitmap Source)
	{
		byte[] values = null;
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			case PixelFormat.Format8bppIndexed:
			case PixelFormat.Format24bppRgb:

				int Width = Source.Width;
				int Height = Source.Height;
				Rectangle bounds = Rectangle.FromLTRB(0, 0, Width, Height);
				BitmapData data1 = Source.LockBits(bounds, ImageLockMode.ReadOnly, pixelFormat);

				try {
					Size size = new Size(Width, Height);
					values = NativeBridge.ToBytes((byte*)data1.Scan0.ToPointer(), data1.Stride, size, pixelFormat);
				} finally {
					Source.UnlockBits(data1);
				}
				break;
			default:
				throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return values;
	}

	/// <summary>
	/// Same sequence as ToByteArray, but the bytes come from NativeBridge.ToBytesAlternate.
	/// </summary>
	public static unsafe byte[] ToByteArrayAlternate(Bitmap Source)
	{
		byte[] values = null;
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			case PixelFormat.Format8bppIndexed:
			case PixelFormat.Format24bppRgb:

				int Width = Source.Width;
				int Height = Source.Height;
				Rectangle bounds = Rectangle.FromLTRB(0, 0, Width, Height);
				BitmapData data1 = Source.LockBits(bounds, ImageLockMode.ReadOnly, pixelFormat);

				try {
					Size size = new Size(Width, Height);
					values = NativeBridge.ToBytesAlternate((byte*)data1.Scan0.ToPointer(), data1.Stride, size, pixelFormat);
				} finally {
					Source.UnlockBits(data1);
				}
				break;
			default:
				throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return values;
	}

	/// <summary>
	/// Locks the whole image read-only and returns the BytePair produced by
	/// NativeBridge.ToBytePair; on an unsupported format it throws instead of returning null.
	/// </summary>
	public static unsafe BytePair ToMatrix(Bitmap Source)
	{
		BytePair values = null;
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			case PixelFormat.Format8bppIndexed:
			case PixelFormat.Format24bppRgb:

				int Width = Source.Width;
				int Height = Source.Height;
				Rectangle bounds = Rectangle.FromLTRB(0, 0, Width, Height);
				BitmapData data1 = Source.LockBits(bounds, ImageLockMode.ReadOnly, pixelFormat);

				try {
					Size size = new Size(Width, Height);
					values = NativeBridge.ToBytePair((byte*)data1.Scan0.ToPointer(), data1.Stride, size, pixelFormat);
				} finally {
					Source.UnlockBits(data1);
				}
				break;
			default:
				throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return values;
	}

	/// <summary>
	/// Returns a new bitmap of the same size and format, filled by NativeBridge.Shift reading from
	/// a one-pixel-padded copy of Source.
	/// </summary>
	public static unsafe Bitmap ShiftByOne(Bitmap Source)
	{
		Bitmap ShiftedImage = default(Bitmap);
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			case PixelFormat.Format8bppIndexed:
			case PixelFormat.Format24bppRgb:

				int Width = Source.Width;
				int Height = Source.Height;

				Rectangle rectangle1 = new Rectangle(0, 0, Width, Height);
				// As in EdgeDetect, a 1-pixel pad followed by a lock at (1,1) gives an input
				// region the size of the original, aligned with Source pixel (0,0).
				Bitmap source = CloneWithBorder(Source, 1);
				Rectangle rectangle2 = Rectangle.FromLTRB(1, 1, Width + 1, Height + 1);
				BitmapData data1 = source.LockBits(rectangle2, ImageLockMode.ReadOnly, pixelFormat);
				BitmapData data2 = Source.LockBits(rectangle1, ImageLockMode.ReadOnly, pixelFormat);
				ShiftedImage = new Bitmap(Width, Height, pixelFormat);
				BitmapData data3 = ShiftedImage.LockBits(rectangle1, ImageLockMode.WriteOnly, pixelFormat);

				try {
					Size size = new Size(rectangle1.Width, rectangle1.Height);
					NativeBridge.Shift((byte*)data1.Scan0.ToPointer(), data1.Stride, (byte*)data3.Scan0.ToPointer(), data3.Stride, size, pixelFormat);
				} finally {
					ShiftedImage.UnlockBits(data3);
					Source.UnlockBits(data2);
					source.UnlockBits(data1);
					source?.Dispose();
				}
				break;
			default:
				throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return ShiftedImage;
	}

	/// <summary>
	/// Accepts only the three 32-bit formats and writes a new 24bpp bitmap of the same size through
	/// NativeBridge.ConvertToRgb24.
	/// </summary>
	public static unsafe Bitmap ToRgb24(Bitmap Source)
	{
		Bitmap RgbImage = default(Bitmap);
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			// Every 8bpp or 24bpp input throws here; ToRgb24Any is the entry point that routes
			// those formats elsewhere.
			case PixelFormat.Format32bppRgb:
			case PixelFormat.Format32bppPArgb:
			case PixelFormat.Format32bppArgb:

				Rectangle bounds = new Rectangle(0, 0, Source.Width, Source.Height);
				BitmapData data1 = Source.LockBits(bounds, ImageLockMode.ReadOnly, Source.PixelFormat);
				RgbImage = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
				BitmapData data2 = RgbImage.LockBits(bounds, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

				try {
					Size size = new Size(bounds.Width, bounds.Height);
					NativeBridge.ConvertToRgb24((byte*)data1.Scan0.ToPointer(), data1.Stride, (byte*)data2.Scan0.ToPointer(), data2.Stride, size);
				} finally {
					RgbImage.UnlockBits(data2);
					Source.UnlockBits(data1);
				}
				break;
			default:
				throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return RgbImage;
	}

	/// <summary>
	/// Routes each pixel format to its converter, so callers get a 24bpp bitmap from 1, 4 or 8bpp
	/// indexed, 32-bit or 16-bit grayscale input.
	/// </summary>
	public static Bitmap ToRgb24Any(Bitmap Source)
	{
		switch (Source.PixelFormat) {
			case PixelFormat.Format1bppIndexed:
			case PixelFormat.Format4bppIndexed:
			case PixelFormat.Format8bppIndexed:
				return IndexedToRgb24(Source);
			case PixelFormat.Format24bppRgb:
				// The input is returned as-is, not copied, so disposing the result also disposes
				// the caller's Source.
				return Source;
			case PixelFormat.Format32bppRgb:
			case PixelFormat.Format32bppPArgb:
			case PixelFormat.Format32bppArgb:
				return ToRgb24(Source);
			case PixelFormat.Format16bppGrayScale:
				return GrayScaleToRgb24(Source);
			default:
				throw new ArgumentException("Unsupported bitmap format - cannot convert to 24-bit RGB.");
		}
	}

	/// <summary>
	/// Rotates by a right-angle multiple into a new bitmap, swapping width and height for the 90
	/// and 270 cases.
	/// </summary>
	public static unsafe Bitmap Rotate(Bitmap Source, Rotation Angle)
	{
		// No pixels are copied; the same instance comes back, so the caller must not dispose it as
		// if it were separate.
		if (Angle == Rotation.NoRotation) {
			return Source;
		}

		Bitmap RotatedImage = default(Bitmap);
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			case PixelFormat.Format8bppIndexed:
			case PixelFormat.Format24bppRgb:

				Size SourceSize = Source.Size;
				Rectangle SourceRect = Rectangle.FromLTRB(0, 0, SourceSize.Width, SourceSize.Height);
				int Width = SourceSize.Width;
				int Height = SourceSize.Height;
				// Only a 180-degree turn keeps the shape; a 640x480 image rotated by 90 or 270
				// needs a 480x640 destination.
				if (Angle != Rotation.Rotate180) {
					Width = SourceSize.Height;
					Height = SourceSize.Width;
				}

				double OffsetX = 0d;
				double OffsetY = 0d;
				// These offsets give the translation applied with the rotation: for 640x480 at 90
				// OffsetY is 640, at 180 the offsets are (640, 480), and at 270 OffsetX is 480.
				if (Angle == Rotation.Rotate90) {
					OffsetY = SourceSize.Width;
				} else if (Angle == Rotation.Rotate180) {
					OffsetX = SourceSize.Width;
					OffsetY = SourceSize.Height;
				} else {
					OffsetX = SourceSize.Height;
				}

				Rectangle DestRect = Rectangle.FromLTRB(0, 0, Width, Height);
				BitmapData data1 = Source.LockBits(SourceRect, ImageLockMode.ReadOnly, pixelFormat);
				RotatedImage = new Bitmap(Width, Height, pixelFormat);
				BitmapData data2 = RotatedImage.LockBits(DestRect, ImageLockMode.WriteOnly, pixelFormat);

				try {
					NativeBridge.Rotate((byte*)data1.Scan0.ToPointer(), SourceSize, data1.Stride, SourceRect, (byte*)data2.Scan0.ToPointer(), data2.Stride, DestRect, (int)Angle, OffsetX, OffsetY, (int)NativeBridge.BitFlags.One, pixelFormat);
				} finally {
					Source.UnlockBits(data1);
					RotatedImage.UnlockBits(data2);
				}
				break;
			default:
				throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return RotatedImage;
	}

	/// <summary>
	/// Pads Source by independent amounts on each side into a new, larger bitmap of the same
	/// format.
	/// </summary>
	public static unsafe Bitmap AddBorderAsymmetric(Bitmap Source, int Left, int Top, int Right, int Bottom)
	{
		Bitmap PadImage = default(Bitmap);
		PixelFormat pixelFormat = Source.PixelFormat;
		switch (pixelFormat) {
			case PixelFormat.Format8bppIndexed:
			case PixelFormat.Format24bppRgb:
				
				// The non-short-circuit | evaluates all four tests, and any negative side throws
				// before anything is allocated.
				if (Left < 0 | Top < 0 | Right < 0 | Bottom < 0) {
					throw new ArgumentException("Border width cannot be negative.");
				}

				int Width = Source.Width;
				int Height = Source.Height;
				// A 100x50 image with Left 2, Top 3, Right 4 and Bottom 5 becomes 106x58.
				int widthWithBorder = Width + Left + Right;
				int heightWithBorder = Height + Top + Bottom;
				
				Rectangle Rectangle1 = Rectangle.FromLTRB(0, 0, Width, Height);
				Rectangle Rectangle2 = Rectangle.FromLTRB(0, 0, widthWithBorder, heightWithBorder);
				PadImage = new Bitmap(widthWithBorder, heightWithBorder, pixelFormat);
				BitmapData data1 = Source.LockBits(Rectangle1, ImageLockMode.ReadOnly, pixelFormat);
				BitmapData data2 = PadImage.LockBits(Rectangle2, ImageLockMode.WriteOnly, pixelFormat);

				try {
					// Only Top and Left are passed as the placement of the source inside the
					// larger buffer; Right and Bottom affect nothing but the canvas size computed
					// above.
					NativeBridge.Pad((byte*)data1.Scan0.ToPointer(), data1.Stride, Rectangle1.Size, (byte*)data2.Scan0.ToPointer(), data2.Stride, Rectangle2.Size, Top, Left, pixelFormat);
				}
				finally {
					Source.UnlockBits(data1);
					PadImage.UnlockBits(data2);
				}
				break;
			default:
			throw new ArgumentException("Invalid PixelFormat: " + pixelFormat);
		}
		return PadImage;
	}

	/// <summary>
	/// Splits an 8bpp image into 8x8 blocks, passes each block to NativeBridge.Transform, and
	/// returns a grid of 8x8 short arrays indexed [blockColumn, blockRow].
	/// </summary>
	public static unsafe short[,][,] ToBlockArray(Bitmap Source)
	{
		int x;
		int index;
		int y;
		int lattice_top;
		int lattice_left;
		byte* ptr;
		int lattice_in_width;
		short* ptrL;

		int lattice_width;
		int Height;
		int Width;
		int lattice_height;
		var format = Source.PixelFormat;
		
		if (format == PixelFormat.Format8bppIndexed) {
			Width = Source.Width;
			Height = Source.Height;
			// Both dimensions must divide by 8 so that every block is whole; a 64x20 image throws
			// because 20 % 8 is 4.
			if (Width % 8 == 0 & Height % 8 == 0) {
				var rect = Rectangle.FromLTRB(0, 0, Width, Height);
				var bmp_data = Source.LockBits(rect, ImageLockMode.ReadOnly, Source.PixelFormat);
				lattice_in_width = bmp_data.Stride;
				// A 64x16 image gives a grid of 8 columns by 2 rows of blocks.
				lattice_width = Width / 8;
				lattice_height = Height / 8;
				var LatticeBitmap = new short[lattice_width, lattice_height][,];
				// 128 bytes hold exactly 64 shorts, the size of one 8x8 block; the buffer is
				// reused for every block and released after the loops.
				ptrL = (short*)ProcessingGeneralModule.Allocate(128u);
				
				for (lattice_top = 0; lattice_top < lattice_height; lattice_top++) {
					// Each block row begins 8 scanlines further down, so the row offset is 8 *
					// stride bytes; ToInt64 keeps the whole pointer on 64-bit machines.
					ptr = (byte*)(bmp_data.Scan0.ToInt64() + lattice_top * 8 * lattice_in_width);
					
					for (lattice_left = 0; lattice_left < lattice_width; lattice_left++) {
						NativeBridge.Transform(ptr, lattice_in_width, ptrL);
						var temp = new short[8, 8];
						index = 0;
						
						// With x in the outer loop, output index i lands at temp[i % 8, i / 8]:
						// index 1 goes to temp[1, 0] and index 9 to temp[1, 1].
						for (x = 0; x <= 7; x++) {
							for (y = 0; y <= 7; y++) {
								temp[y, x] = ptrL[index];
								index++;
							}
						}
						
						LatticeBitmap[lattice_left, lattice_top] = temp;
						// At one byte per pixel, moving 8 bytes steps to the next block to the
						// right in the same band of rows.
						ptr = ptr + 8;
					}
				}
				
				ProcessingGeneralModule.Release(ptrL);
				Source.UnlockBits(bmp_data);
				return LatticeBitmap;
			}

			throw new ArgumentException("Bitmap size must be a multiple of 8.");
		}

		throw new ArgumentException("Invalid PixelFormat: " + format);
	}

	/// <summary>
	/// Validates the parameters, pins every array so its address stays fixed during the native
	/// call, runs ProcessingGeneralModule.BilateralFilter on the pinned pointers, then frees the
	/// pins.
	/// </summary>
	public static void BilateralFilter(float sigmaS, float sigmaR, int width, int height, float[] dataIn, int inWidth, byte[] PixMask, int[] AdjLocs, int nAdjLocs, float[] X, float[] Y, float[] Z)
	{
		if (width == 0) {
			throw new ApplicationException("Lattice height and width are undefined.");
		}

		if (sigmaS <= 0f | sigmaR <= 0f) {
			throw new ApplicationException("sigmaS and/or sigmaR is zero or negative.");
		}
		
		PixMask.Initialize();

		// A pinned GCHandle stops the garbage collector from moving the array, so the pointer
		// taken from AddrOfPinnedObject stays valid until Free.
		GCHandle dataIn_gch = GCHandle.Alloc(dataIn, GCHandleType.Pinned);
		GCHandle PixMask_gch = GCHandle.Alloc(PixMask, GCHandleType.Pinned);
		GCHandle AdjLocs_gch = GCHandle.Alloc(AdjLocs, GCHandleType.Pinned);
		GCHandle X_gch = GCHandle.Alloc(X, GCHandleType.Pinned);
		GCHandle Y_gch = GCHandle.Alloc(Y, GCHandleType.Pinned);
		GCHandle Z_gch = GCHandle.Alloc(Z, GCHandleType.Pinned);
		
		unsafe {
			float* xPtr, yPtr, zPtr;
			int* avPtr;
			byte* pxPtr;
			
			float* iPtr = (float*)dataIn_gch.AddrOfPinnedObject().ToPointer();
			pxPtr = (byte*)PixMask_gch.AddrOfPinnedObject().ToPointer();
			avPtr = (int*)AdjLocs_gch.AddrOfPinnedObject().ToPointer();
			xPtr = (float*)X_gch.AddrOfPinnedObject().ToPointer();
			yPtr = (float*)Y_gch.AddrOfPinnedObject().ToPointer();
			zPtr = (float*)Z_gch.AddrOfPinnedObject().ToPointer();
			ProcessingGeneralModule.BilateralFilter(sigmaS, sigmaR, width, height, iPtr, inWidth, pxPtr, avPtr, nAdjLocs, xPtr, yPtr, zPtr);
		}
		
		// Each pin taken above is released here once the native filter has returned.
		dataIn_gch.Free();
		PixMask_gch.Free();
		AdjLocs_gch.Free();
		X_gch.Free();
		Y_gch.Free();
		Z_gch.Free();
	}

	/// <summary>
	/// Identical to BilateralFilter except that downsampling is passed first to the matching
	/// ProcessingGeneralModule overload.
	/// </summary>
	public static void BilateralFilterDouble(double downsampling, float sigmaS, float sigmaR, int width, int height, float[] dataIn, int inWidth, byte[] PixMask, int[] AdjLocs, int nAdjLocs, float[] X, float[] Y, float[] Z)
	{
		if (width == 0) {
			throw new ApplicationException("Lattice height and width are undefined.");
		}

		if (sigmaS <= 0f | sigmaR <= 0f) {
			throw new ApplicationException("sigmaS and/or sigmaR is zero or negative.");
		}
		
		PixMask.Initialize();

		GCHandle dataIn_gch = GCHandle.Alloc(dataIn, GCHandleType.Pinned);
		GCHandle PixMask_gch = GCHandle.Alloc(PixMask, GCHandleType.Pinned);
		GCHandle AdjLocs_gch = GCHandle.Alloc(AdjLocs, GCHandleType.Pinned);
		GCHandle X_gch = GCHandle.Alloc(X, GCHandleType.Pinned);
		GCHandle Y_gch = GCHandle.Alloc(Y, GCHandleType.Pinned);
		GCHandle Z_gch = GCHandle.Alloc(Z, GCHandleType.Pinned);
		
		unsafe {
			float* xPtr, yPtr, zPtr;
			int* avPtr;
			byte* pxPtr;
			
			float* iPtr = (float*)dataIn_gch.AddrOfPinnedObject().ToPointer();
			pxPtr = (byte*)PixMask_gch.AddrOfPinnedObject().ToPointer();
			avPtr = (int*)AdjLocs_gch.AddrOfPinnedObject().ToPointer();
			xPtr = (float*)X_gch.AddrOfPinnedObject().ToPointer();
			yPtr = (float*)Y_gch.AddrOfPinnedObject().ToPointer();
			zPtr = (float*)Z_gch.AddrOfPinnedObject().ToPointer();
			// The same pinned pointers as in BilateralFilter, with the extra leading downsampling
			// argument selecting the other overload.
			ProcessingGeneralModule.BilateralFilter(downsampling, sigmaS, sigmaR, width, height, iPtr, inWidth, pxPtr, avPtr, nAdjLocs, xPtr, yPtr, zPtr);
		}

		dataIn_gch.Free();
		PixMask_gch.Free();
		AdjLocs_gch.Free();
		X_gch.Free();
		Y_gch.Free();
		Z_gch.Free();
	}

	/// <summary>
	/// Returns a new bitmap that is 2*Border larger in each dimension, with the source copied in at
	/// offset (Border, Border) by NativeBridge.Pad.
	/// </summary>
	private static unsafe Bitmap CloneWithBorder(Bitmap Source, int Border)
	{
		int Width = Source.Width;
		int Height = Source.Height;

		// A 10x8 image with Border 2 becomes 14x12, and the source is placed starting at (2, 2).
		int widthWithBorder = Border * 2 + Width;
		int heightWithBorder = Border * 2 + Height;
		PixelFormat pixelFormat = Source.PixelFormat;
		Bitmap CloneImage = new Bitmap(widthWithBorder, heightWithBorder, pixelFormat);

		Rectangle SourceRect = Rectangle.FromLTRB(0, 0, Width, Height);
		Rectangle bounds = Rectangle.FromLTRB(0, 0, widthWithBorder, heightWithBorder);
		BitmapData data1 = Source.LockBits(SourceRect, ImageLockMode.ReadOnly, pixelFormat);
		BitmapData data2 = CloneImage.LockBits(bounds, ImageLockMode.WriteOnly, pixelFormat);

		try {
			Size size = new Size(widthWithBorder, heightWithBorder);
			Size SourceSize = new Size(Width, Height);
			// Both offset arguments are Border, so the copy is centred; AddBorderAsymmetric uses
			// the same call with separate Top and Left values.
			NativeBridge.Pad((byte*)data1.Scan0.ToPointer(), data1.Stride, SourceSize, (byte*)data2.Scan0.ToPointer(), data2.Stride, size, Border, Border, pixelFormat);
		} finally {
			Source.UnlockBits(data1);
			CloneImage.UnlockBits(data2);
		}

		return CloneImage;
	}

	/// <summary>
	/// Expands each palette index into its color and writes it as B, G, R bytes, the byte order
	/// GDI+ uses for 24bpp pixels.
	/// </summary>
	private static unsafe Bitmap IndexedToRgb24(Bitmap Source)
	{
		BitmapData rgbData;
		BitmapData sourceData;
		int Width;
		int Height;
		int x;
		int y;
		byte* src;
		byte* dst;
		var PaletteEntries = Source.Palette.Entries;
		Width = Source.Width;
		Height = Source.Height;
		var rect = Rectangle.FromLTRB(0, 0, Width, Height);
		var CloneImage = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
		sourceData = Source.LockBits(rect, ImageLockMode.ReadOnly, Source.PixelFormat);
		rgbData = CloneImage.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
		var format = Source.PixelFormat;
		
		// At 8bpp every byte is one palette index, so src[x] is used directly.
		if (format == PixelFormat.Format8bppIndexed) {
			for (y = 0; y < Height; y++) {
				int srcOffset = sourceData.Stride * y;
				src = (byte*)(sourceData.Scan0.ToInt64() + srcOffset);
				int dstOffset = rgbData.Stride * y;
				dst = (byte*)(rgbData.Scan0.ToInt64() + dstOffset);
				
				for (x = 0; x < Width; x++) {
					// Format24bppRgb stores each pixel blue first, so B goes to dst[0] and R to
					// dst[2].
					var c = PaletteEntries[src[x]];
					dst[2] = c.R;
					dst[1] = c.G;
					dst[0] = c.B;
					dst += 3;
				}
			}
		} else {
			int BitsPerPixel;

			// Every format other than 1bpp that reaches this branch is read as 4 bits per pixel;
			// ToRgb24Any sends only 1bpp and 4bpp here.
			if (format != PixelFormat.Format1bppIndexed) {
				BitsPerPixel = 4;
			} else {
				BitsPerPixel = 1;
			}

			// This gives 8 pixels per byte with mask 1 at 1bpp, and 2 pixels per byte with mask 15
			// at 4bpp.
			int PixelsPerByte = 8 / BitsPerPixel;

			int Mask = (1 << BitsPerPixel) - 1;
			
			for (y = 0; y < Height; y++) {
				int srcOffset = sourceData.Stride * y;
				src = (byte*)(sourceData.Scan0.ToInt64() + srcOffset);
				int dstOffset = rgbData.Stride * y;
				dst = (byte*)(rgbData.Scan0.ToInt64() + dstOffset);
				
				for (x = 0; x < Width; x++) {
					// The first pixel of each byte sits in the high bits: at 4bpp, even x shifts
					// by 4 and odd x by 0; at 1bpp, x = 0 shifts by 7 and x = 3 by 4.
					int shift = (PixelsPerByte - 1 - x % PixelsPerByte) * BitsPerPixel;
					var c = PaletteEntries[src[x / PixelsPerByte] >> shift & Mask];
					dst[2] = c.R;
					dst[1] = c.G;
					dst[0] = c.B;
					dst += 3;
				}
			}
		}
		
		Source.UnlockBits(sourceData);
		CloneImage.UnlockBits(rgbData);
		return CloneImage;
	}

	/// <summary>
	/// Writes the high byte of each 16-bit grayscale sample into B, G and R.
	/// </summary>
	private static unsafe Bitmap GrayScaleToRgb24(Bitmap Source)
	{
		// Source must be 16bpp grayscale, because each pixel is read below as one ushort.
		var rect = new Rectangle(0, 0, Source.Width, Source.Height);
		var CloneImage = new Bitmap(Source.Width, Source.Height, PixelFormat.Format24bppRgb);
		BitmapData sourceData = Source.LockBits(rect, ImageLockMode.ReadOnly, Source.PixelFormat);
		BitmapData rgbData = CloneImage.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

		for (int y = 0; y < Source.Height; y++) {
			// Stride is in bytes, so the row offset is added to a byte pointer before casting to
			// ushort; a sample of 4660 (0x1234) becomes 18.
			ushort* src = (ushort*)((byte*)sourceData.Scan0.ToPointer() + sourceData.Stride * y);
			byte* dst = (byte*)rgbData.Scan0.ToPointer() + rgbData.Stride * y;
			for (int x = 0; x < Source.Width; x++) {
				dst[3 * x] = dst[3 * x + 1] = dst[3 * x + 2] = (byte)(src[x] >> 8);
			}
		}

		Source.UnlockBits(sourceData);
		CloneImage.UnlockBits(rgbData);
		return CloneImage;
	}

	/// <summary>
	/// Throws ArgumentException unless the bitmap's format is one whose FormatFlags bit is set in
	/// Flags; passing 3 accepts 24bpp and 8bpp indexed but rejects the 32-bit formats.
	/// </summary>
	private static void CheckFlags(Bitmap Bitmap, int Flags)
	{
		var format = Bitmap.PixelFormat;
		
		// Any format outside the three groups checked here throws whatever bits Flags holds.
		if (format == PixelFormat.Format24bppRgb) {
			if ((Flags & (int)FormatFlags.Rgb24Flag) == 0)
				throw new ArgumentException("Invalid PixelFormat: " + format);
		} else if (format == PixelFormat.Format32bppArgb || format == PixelFormat.Format32bppRgb || format == PixelFormat.Format32bppPArgb) {
			if ((Flags & (int)FormatFlags.Argb32Flag) == 0)
				throw new ArgumentException("Invalid PixelFormat: " + format);
		} else if (format == PixelFormat.Format8bppIndexed) {
			if ((Flags & (int)FormatFlags.Indexed8Flag) == 0)
				throw new ArgumentException("Invalid PixelFormat: " + format);
		} else {
			throw new ArgumentException("Invalid PixelFormat: " + format);
		}
	}
}
