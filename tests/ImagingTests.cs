/*
 * Tests BitmapConverter's pixel operations and formats, and PinnedBuffer's native memory lifetime,
 * by building tiny bitmaps whose every byte is known and comparing results byte for byte. Make
 * writes packed rows into a locked bitmap. Bytes reads rows back the same way, so expected arrays
 * never carry stride padding. Bytes only understands 8bpp indexed and 24bpp results. ReadField
 * reaches a private pointer field through emitted IL.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Xunit;

public class ImagingTests
{
    // A bitmap of the given format whose rows hold the given bytes (stride padding left out).
    static Bitmap Make(int width, int height, PixelFormat format, params byte[] bytes)
    {
        var bitmap = new Bitmap(width, height, format);
        // Bytes per packed row comes from the array length, so the array must hold whole rows:
        // Gray(3, 2, 1..6) gives 3, and a 2-pixel 4bpp row packed in one byte gives 1.
        int row = bytes.Length / height;
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, format);
        for (int y = 0; y < height; y++)
            Marshal.Copy(bytes, y * row, data.Scan0 + y * data.Stride, row);
        bitmap.UnlockBits(data);
        return bitmap;
    }

    // The bitmap's pixel bytes, row by row, stride padding left out.
    static byte[] Bytes(Bitmap bitmap)
    {
        // Any format other than 8bpp indexed is read as 3 bytes a pixel, so only 24bpp results
        // come back right.
        int row = bitmap.PixelFormat == PixelFormat.Format8bppIndexed ? bitmap.Width : bitmap.Width * 3;
        var bytes = new byte[row * bitmap.Height];
        BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, bitmap.PixelFormat);
        for (int y = 0; y < bitmap.Height; y++)
            Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * row, row);
        bitmap.UnlockBits(data);
        return bytes;
    }

    static Bitmap Gray(int width, int height, params byte[] bytes)
    {
        return Make(width, height, PixelFormat.Format8bppIndexed, bytes);
    }

    [Fact]
    public void CropAndCloneCopyTheRectangleAndRefuseOneOutside()
    {
        Bitmap source = Gray(3, 2, 1, 2, 3, 4, 5, 6);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, Bytes(BitmapConverter.Clone(source)));
        // Columns 1 and 2 of both rows: 2, 3 from the first and 5, 6 from the second.
        Assert.Equal(new byte[] { 2, 3, 5, 6 }, Bytes(BitmapConverter.Crop(source, new Rectangle(1, 0, 2, 2))));
        // x 2 plus width 2 reaches column 4 of a 3-wide bitmap.
        Assert.Throws<ArgumentException>(() => BitmapConverter.Crop(source, new Rectangle(2, 0, 2, 2)));
    }

    [Fact]
    public void EveryCallRefusesAnotherPixelFormat()
    {
        var rgb565 = new Bitmap(8, 8, PixelFormat.Format16bppRgb565);
        var e = Assert.Throws<ArgumentException>(() => BitmapConverter.EdgeDetect(rgb565));
        // The message is "Invalid PixelFormat: " followed by the format's enum name.
        Assert.Equal("Invalid PixelFormat: Format16bppRgb565", e.Message);
        Assert.Throws<ArgumentException>(() => BitmapConverter.Rotate(rgb565, BitmapConverter.Rotation.Rotate90));
        // ToRgb24 refuses 8bpp indexed input, which ToRgb24Any accepts further down.
        Assert.Throws<ArgumentException>(() => BitmapConverter.ToRgb24(Gray(1, 1, 0)));
        Assert.Throws<ArgumentException>(() => BitmapConverter.ToRgb24Any(rgb565));
        // ToBlockArray takes gray only, so 24bpp is refused.
        Assert.Throws<ArgumentException>(() => BitmapConverter.ToBlockArray(new Bitmap(8, 8, PixelFormat.Format24bppRgb)));
    }

    [Fact]
    public void ScaleRegionInterpolatesWhenEnlarging()
    {
        // Two pixels spread over four: the ends keep 0 and 100, and the inner pixels sit a quarter
        // and three quarters of the way, 25 and 75.
        Bitmap scaled = BitmapConverter.ScaleRegion(Gray(2, 1, 0, 100), new Rectangle(0, 0, 2, 1), new Rectangle(0, 0, 4, 1), new Size(4, 1));
        Assert.Equal(new byte[] { 0, 25, 75, 100 }, Bytes(scaled));
    }

    [Fact]
    public void ScaleRegionAveragesWhenShrinkingBelowHalf()
    {
        Bitmap source = Gray(4, 2, 0, 100, 200, 40, 1, 2, 3, 4);
        // Four source pixels 0, 100, 200, 40 fall into one destination pixel at x 1, and their
        // mean is 340 / 4 = 85. Row 1 lies outside the source rectangle and does not count.
        Bitmap scaled = BitmapConverter.ScaleRegion(source, new Rectangle(0, 0, 4, 1), new Rectangle(1, 0, 1, 1), new Size(2, 1));
        Assert.Equal(85, Bytes(scaled)[1]);
    }

    [Fact]
    public void ScaleRegionRefusesZeroAndOutsideRectangles()
    {
        Bitmap source = Gray(2, 2, 0, 0, 0, 0);
        // Width 3 runs past a 2-wide source.
        Assert.Throws<ArgumentException>(() => BitmapConverter.ScaleRegion(source, new Rectangle(0, 0, 3, 2), new Rectangle(0, 0, 2, 2), new Size(2, 2)));
        Assert.Throws<ArgumentException>(() => BitmapConverter.ScaleRegion(source, new Rectangle(0, 0, 0, 2), new Rectangle(0, 0, 2, 2), new Size(2, 2)));
        // A destination at x 1 with width 2 runs past the output width 2.
        Assert.Throws<ArgumentException>(() => BitmapConverter.ScaleRegion(source, new Rectangle(0, 0, 2, 2), new Rectangle(1, 0, 2, 2), new Size(2, 2)));
        Assert.Throws<ArgumentException>(() => BitmapConverter.ScaleRegion(source, new Rectangle(0, 0, 2, 2), new Rectangle(0, 0, 2, 0), new Size(2, 2)));
    }

    [Fact]
    public void EdgeDetectGivesTheSobelMagnitude()
    {
        // The expected values fit |Gx| + |Gy|. A corner has the 10 diagonally, with weight 1 in
        // both kernels: 10 + 10 = 20. An edge middle has it straight, with weight 2 in one kernel:
        // 20. The centre's neighbours are all 0 and give 0. A Euclidean magnitude would give 14 at
        // the corners.
        Bitmap edges = BitmapConverter.EdgeDetect(Gray(3, 3, 0, 0, 0, 0, 10, 0, 0, 0, 0));
        Assert.Equal(new byte[] { 20, 20, 20, 20, 0, 20, 20, 20, 20 }, Bytes(edges));
    }

    [Fact]
    public void AddBorderDrawsABlackFrame()
    {
        var bytes = new byte[27];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = 50;
        byte[] framed = Bytes(BitmapConverter.AddBorder(Make(3, 3, PixelFormat.Format24bppRgb, bytes), BitmapConverter.BorderWidth.Narrow));
        // i / 3 is the pixel index, so only pixel 4, the centre of the 3x3, keeps its 50, and the
        // frame covers the whole outer ring.
        for (int i = 0; i < framed.Length; i++)
            Assert.Equal(i / 3 == 4 ? 50 : 0, framed[i]);
    }

    [Fact]
    public void AddBorderAsymmetricPadsEachSideAndRefusesNegativeWidths()
    {
        // The 7 ends up top right of a 2x2, so the first and fourth widths add a column on the
        // left and a row at the bottom.
        Bitmap padded = BitmapConverter.AddBorderAsymmetric(Gray(1, 1, 7), 1, 0, 0, 1);
        Assert.Equal(new Size(2, 2), padded.Size);
        Assert.Equal(new byte[] { 0, 7, 0, 0 }, Bytes(padded));
        Assert.Throws<ArgumentException>(() => BitmapConverter.AddBorderAsymmetric(Gray(1, 1, 7), 0, 0, -1, 0));
    }

    [Fact]
    public void ShiftByOneMovesThePictureRightAndDown()
    {
        // Only the top-left 1 stays inside, at the bottom right. The other pixels fall off, and
        // the vacated ones are 0.
        Assert.Equal(new byte[] { 0, 0, 0, 1 }, Bytes(BitmapConverter.ShiftByOne(Gray(2, 2, 1, 2, 3, 4))));
    }

    [Fact]
    public void PixelExportsReadRowsOrColumns()
    {
        Bitmap source = Make(2, 2, PixelFormat.Format24bppRgb, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12);
        byte[] rows = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
        // Column-major order keeps each pixel's three bytes together: pixel (0,0), then (0,1),
        // then (1,0), then (1,1).
        byte[] columns = { 1, 2, 3, 7, 8, 9, 4, 5, 6, 10, 11, 12 };
        Assert.Equal(rows, BitmapConverter.ToByteArray(source));
        Assert.Equal(columns, BitmapConverter.ToByteArrayAlternate(source));
        Assert.Equal(Array.ConvertAll(rows, b => (double)b), BitmapConverter.ToDoubleArray(source));
        Assert.Equal(Array.ConvertAll(columns, b => (double)b), BitmapConverter.ToDoubleArrayAlternate(source));
        BytePair pair = BitmapConverter.ToMatrix(source);
        Assert.Equal(rows, pair.FirstBytes);
        Assert.Equal(columns, pair.SecondBytes);
    }

    [Fact]
    public void ToRgb24KeepsBlueGreenRed()
    {
        var argb = new Bitmap(1, 1, PixelFormat.Format32bppArgb);
        // 24bpp memory holds blue, green, red, so red 30, green 20, blue 10 reads back as 10, 20,
        // 30, and alpha is dropped.
        argb.SetPixel(0, 0, Color.FromArgb(255, 30, 20, 10));
        Assert.Equal(new byte[] { 10, 20, 30 }, Bytes(BitmapConverter.ToRgb24(argb)));
    }

    [Fact]
    public void ToRgb24AnyLooksIndexedPixelsUpInThePalette()
    {
        // In 4bpp the high nibble is the left pixel, so 0x12 holds palette index 1 then index 2.
        Bitmap indexed = Make(2, 1, PixelFormat.Format4bppIndexed, 0x12);
        ColorPalette palette = indexed.Palette;
        palette.Entries[1] = Color.FromArgb(1, 2, 3);
        palette.Entries[2] = Color.FromArgb(4, 5, 6);
        // Assigning the edited palette back hands the new entries to the bitmap.
        indexed.Palette = palette;
        Assert.Equal(new byte[] { 3, 2, 1, 6, 5, 4 }, Bytes(BitmapConverter.ToRgb24Any(indexed)));

        Bitmap gray = Gray(1, 1, 200);
        palette = gray.Palette;
        palette.Entries[200] = Color.FromArgb(7, 8, 9);
        gray.Palette = palette;
        // An 8bpp pixel of 200 is looked up as palette entry 200, not taken as a gray level.
        Assert.Equal(new byte[] { 9, 8, 7 }, Bytes(BitmapConverter.ToRgb24Any(gray)));
    }

    [Fact]
    public void RotateTurnsByRightAngles()
    {
        Bitmap source = Gray(3, 2, 1, 2, 3, 4, 5, 6);
        Bitmap turned = BitmapConverter.Rotate(source, BitmapConverter.Rotation.Rotate90);
        Assert.Equal(new Size(2, 3), turned.Size);
        // The top row of the result is the source's right column read downward, a counterclockwise
        // turn; Rotate270 below turns the other way.
        Assert.Equal(new byte[] { 3, 6, 2, 5, 1, 4 }, Bytes(turned));
        Assert.Equal(new byte[] { 6, 5, 4, 3, 2, 1 }, Bytes(BitmapConverter.Rotate(source, BitmapConverter.Rotation.Rotate180)));
        Assert.Equal(new byte[] { 4, 1, 5, 2, 6, 3 }, Bytes(BitmapConverter.Rotate(source, BitmapConverter.Rotation.Rotate270)));
        // NoRotation hands back the same instance, not a copy.
        Assert.Same(source, BitmapConverter.Rotate(source, BitmapConverter.Rotation.NoRotation));
    }

    [Fact]
    public void ToBlockArrayTransformsEachBlock()
    {
        // Left block flat at 144; right block 138 on its left half and 118 on its right half.
        var bytes = new byte[16 * 8];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = (byte)(i % 16 < 8 ? 144 : i % 16 < 12 ? 138 : 118);
        // A 16x8 image makes two 8x8 blocks, and the first index counts blocks across.
        short[,][,] blocks = BitmapConverter.ToBlockArray(Gray(16, 8, bytes));
        Assert.Equal(2, blocks.GetLength(0));
        Assert.Equal(1, blocks.GetLength(1));
        // A flat 144 block gives 8 × (144 − 128) = 128, which fits a level shift of 128.
        Assert.Equal(128, blocks[0, 0][0, 0]);
        // A flat block has no other frequency.
        Assert.Equal(0, blocks[0, 0][0, 1]);
        // Horizontal frequency 1 stands in row 0, column 1: 10 * 2 * (cos pi/16 + ... + cos 7pi/16) * 8 / (4 * sqrt 2).
        Assert.Equal(72, blocks[1, 0][0, 1]);
        // Every column of the right block is constant downward, so vertical frequency 1 is 0.
        Assert.Equal(0, blocks[1, 0][1, 0]);
        // A width of 12 is not a multiple of 8.
        Assert.Throws<ArgumentException>(() => BitmapConverter.ToBlockArray(Gray(12, 8, new byte[96])));
    }

    [Fact]
    public void BilateralFilterWeighsNeighboursAndSkipsHoles()
    {
        float[] data = { 10, 20, 0 };
        byte[] mask = { 9, 9, 9 };
        float[] X = new float[3], Y = new float[3], Z = { 9, 9, 9 };
        // With a count of 2, the pairs read as offsets (-1, 0) and (1, 0).
        int[] neighbours = { -1, 0, 1, 0 };
        BitmapConverter.BilateralFilter(1f, 10f, 3, 1, data, 3, mask, neighbours, 2, X, Y, Z);
        double w = Math.Exp(-1);
        // The 0 sample becomes a hole: its mask drops to 0, and it gets nothing in X or Z.
        Assert.Equal(new byte[] { 1, 1, 0 }, mask);
        Assert.Equal(new float[] { 0, 1, 0 }, X);
        // Pixel 0 weighs its own 10 at 1 and its right neighbour 20 at w ≈ 0.368: (10 + 7.36) /
        // 1.368 / 10 ≈ 1.269. Its left offset lies outside the row.
        Assert.Equal((10 + 20 * w) / (1 + w) / 10, Z[0], 5);
        // Pixel 1 mixes only with 10, since its right neighbour is the hole: (20 + 3.68) / 1.368 /
        // 10 ≈ 1.731.
        Assert.Equal((20 + 10 * w) / (1 + w) / 10, Z[1], 5);
        Assert.Equal(0f, Z[2]);

        BitmapConverter.BilateralFilterDouble(2d, 1f, 10f, 3, 1, data, 3, mask, neighbours, 2, X, Y, Z);
        // With 2 as the new leading argument, X[1] halves from 1 to 0.5.
        Assert.Equal(0.5f, X[1]);
    }

    [Fact]
    public void BilateralFilterRefusesZeroWidthAndNonPositiveSigmas()
    {
        var a = new float[1];
        // The third argument, a width of 0, is refused with ApplicationException rather than
        // ArgumentException.
        Assert.Throws<ApplicationException>(() => BitmapConverter.BilateralFilter(1f, 1f, 0, 1, a, 1, new byte[1], new int[0], 0, a, a, a));
        Assert.Throws<ApplicationException>(() => BitmapConverter.BilateralFilter(0f, 1f, 1, 1, a, 1, new byte[1], new int[0], 0, a, a, a));
        Assert.Throws<ApplicationException>(() => BitmapConverter.BilateralFilterDouble(1d, 1f, -1f, 1, 1, a, 1, new byte[1], new int[0], 0, a, a, a));
    }

    [Fact]
    public unsafe void PinnedBufferKeepsItsOwnCopyUntilDisposeAndFreesItOnce()
    {
        byte[] bytes = { 1, 2, 3 };
        var buffer = new PinnedBuffer(bytes);
        // Changing the caller's array after construction must not reach the buffer's native data.
        bytes[0] = 9;
        // ReadField hands back the private pointer as an IntPtr, which is cast to NativeContext*
        // here.
        var context = (NativeContext*)ReadField(buffer, "nativeContext");
        Assert.Equal(3, context->Length);
        Assert.Equal(new byte[] { 1, 2, 3 }, new[] { context->Data[0], context->Data[1], context->Data[2] });
        buffer.Dispose();
        // Dispose clears the pointer, so a second Dispose has nothing left to free and must not
        // throw.
        Assert.Equal(IntPtr.Zero, ReadField(buffer, "nativeContext"));
        buffer.Dispose();
    }

    // Mono's FieldInfo.GetValue reads through a pointer field, so the field is loaded by IL.
    static IntPtr ReadField(object owner, string name)
    {
        // Setting skipVisibility to true, with the owner type as host, lets the IL load a private
        // field.
        var read = new DynamicMethod("read", typeof(IntPtr), new[] { typeof(object) }, owner.GetType(), true);
        ILGenerator il = read.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance));
        il.Emit(OpCodes.Ret);
        // The dynamic method is static, so Invoke gets a null target, and the boxed result unboxes
        // to IntPtr.
        return (IntPtr)read.Invoke(null, new[] { owner });
    }
}
