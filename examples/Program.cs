/*
 * Runs one of two demos chosen by the command line. The first is an offline pass of
 * BitmapConverter calls over one image, each result saved as a PNG in the output directory. The
 * second is an online pass that logs in through LoginForm, prints the account's tree, builds a
 * category with a subcategory and an album, and uploads the files. It then reads back image
 * details, EXIF fields and album statistics before logging out. The album demo stops unless the
 * login succeeds, and every later call reuses the album id returned by createAlbum.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using CalvoLio.libCalvoLio;
using CalvoLio.libCalvoLio.Tools;
using CalvoLioClient = CalvoLio.libCalvoLio.CalvoLio;

// Example image IN OUTDIR: runs the imaging calls on an image file.
// Example album FILE...: logs in to CalvoLio through the login dialog and puts the files in a new album.
static class Program
{
    /// <summary>
    /// Returns 0 on success and 1 on a bad command line or a failed album run. "image" needs
    /// exactly two more arguments and "album" at least one file, so "album" alone falls through to
    /// the usage text.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 3 && args[0] == "image") {
            RunImage(args[1], args[2]);
            return 0;
        }
        if (args.Length > 1 && args[0] == "album")
            return RunAlbum(args.Skip(1)) ? 0 : 1;
        Console.Error.WriteLine("usage: Example image IN OUTDIR | Example album FILE...");
        return 1;
    }

    static bool RunAlbum(IEnumerable<string> files)
    {
        var calvoLio = new CalvoLioClient("example-key", "CalvoLio example");
        // If the login dialog reports failure the run stops here, before any call that would need
        // a session.
        if (!new LoginForm(calvoLio).Login()) {
            Console.WriteLine("Not logged in.");
            return false;
        }
        Console.WriteLine("Logged in as {0} ({1} account)", calvoLio.displayname, calvoLio.accountType);
        foreach (Category category in calvoLio.getTree(true)) {
            Console.WriteLine("Category {0}: {1} subcategories, {2} albums", category.Title, category.Subcategories.Length, category.Albums.Length);
            foreach (Album album in category.Albums)
                Console.WriteLine("  Album {0}: {1} images", album.Title, album.ImageCount);
        }
        // The "s" format appends a sortable timestamp to the second, so separate runs get distinct
        // category names unless they fall in the same second.
        int categoryID = calvoLio.createCategory("Example " + DateTime.Now.ToString("s"));
        calvoLio.createSubcategory("Trips", categoryID);
        // This Album only carries options: setting Description and Public records both in its
        // changed-options collection, while Title stays unrecorded there.
        int albumID = calvoLio.createAlbum("Example album", categoryID, new Album { Description = "Made by the example", Public = true });
        // Files are uploaded one at a time in command-line order.
        foreach (string file in files)
            calvoLio.imageUpload(albumID, file);
        // Fetches the original of the first listed image and discards the bytes.
        new WebClient().DownloadData(calvoLio.getImageURLs(calvoLio.getImages(albumID)[0]).OriginalURL);
        foreach (var image in calvoLio.getImagesWithInfo(albumID)) {
            EXIFinfo exif = calvoLio.getImageEXIFinfo(image.id);
            Console.WriteLine("Image {0} {1}: {2}x{3}, {4} bytes, MD5 {5}, at {6}", image.Position, image.FileName, image.Width, image.Height, image.Size, image.MD5Sum, calvoLio.getImageURLs(image.id).OriginalURL);
            Console.WriteLine("  EXIF: {0} {1} {2}", exif.Make, exif.Model, exif.DateTimeOriginal);
        }
        AlbumStats stats = calvoLio.getAlbumAndImageStats(albumID);
        Console.WriteLine("Album statistics this month: {0} hits, {1} bytes", stats.Hits, stats.Bytes);
        foreach (ImageStats imageStats in stats.Images)
            Console.WriteLine("  Image {0}: {1} hits, {2} bytes", imageStats.id, imageStats.Hits, imageStats.Bytes);
        calvoLio.logout();
        return true;
    }

    static void RunImage(string input, string outDir)
    {
        Directory.CreateDirectory(outDir);
        // Every later call reads this converted copy, not the file's own pixel format.
        Bitmap source = BitmapConverter.ToRgb24Any(new Bitmap(input));
        int w = source.Width, h = source.Height;
        // Writes outDir/name.png, so a repeated name overwrites earlier output.
        Action<string, Bitmap> save = (name, bitmap) => bitmap.Save(Path.Combine(outDir, name + ".png"), ImageFormat.Png);
        // Takes the centre half: for 800x600 the rectangle is (200, 150, 400, 300).
        save("crop", BitmapConverter.Crop(source, new Rectangle(w / 4, h / 4, w / 2, h / 2)));
        save("clone", BitmapConverter.Clone(source));
        // Maps the top-left quarter onto the full frame, a 2x enlargement. The scale-down below
        // maps the whole frame to a third of each side.
        save("scale-up", BitmapConverter.ScaleRegion(source, new Rectangle(0, 0, w / 2, h / 2), new Rectangle(0, 0, w, h), new Size(w, h)));
        save("scale-down", BitmapConverter.ScaleRegion(source, new Rectangle(0, 0, w, h), new Rectangle(0, 0, w / 3, h / 3), new Size(w / 3, h / 3)));
        save("edges", BitmapConverter.EdgeDetect(source));
        save("border", BitmapConverter.AddBorder(source, BitmapConverter.BorderWidth.Wide));
        save("border-asymmetric", BitmapConverter.AddBorderAsymmetric(source, 10, 20, 30, 40));
        save("shift", BitmapConverter.ShiftByOne(source));
        // File names use each enum member's integer value, not its name.
        foreach (var angle in new[] { BitmapConverter.Rotation.Rotate90, BitmapConverter.Rotation.Rotate180, BitmapConverter.Rotation.Rotate270 })
            save("rotate" + (int)angle, BitmapConverter.Rotate(source, angle));
        Console.WriteLine("bytes: {0}, alternate: {1}", BitmapConverter.ToByteArray(source).Length, BitmapConverter.ToByteArrayAlternate(source).Length);
        Console.WriteLine("doubles: {0}, alternate: {1}", BitmapConverter.ToDoubleArray(source).Length, BitmapConverter.ToDoubleArrayAlternate(source).Length);
        BytePair pair = BitmapConverter.ToMatrix(source);
        Console.WriteLine("matrix: {0} + {1}", pair.FirstBytes.Length, pair.SecondBytes.Length);

        // An 8bpp grayscale copy, cut to multiples of 8, for the block transform and the filter.
        int gw = w / 8 * 8, gh = h / 8 * 8;
        // The gray copy's width and height are rounded down to multiples of 8, so 805x603 gives
        // 800x600 and the right and bottom edges are dropped.
        var gray = new Bitmap(gw, gh, PixelFormat.Format8bppIndexed);
        // Bitmap.Palette returns a copy, so the gray ramp only takes effect once it is assigned
        // back through the setter below.
        ColorPalette palette = gray.Palette;
        for (int i = 0; i < 256; i++)
            palette.Entries[i] = Color.FromArgb(i, i, i);
        gray.Palette = palette;
        byte[] rgb = BitmapConverter.ToByteArray(source);
        var samples = new float[gw * gh];
        BitmapData data = gray.LockBits(new Rectangle(0, 0, gw, gh), ImageLockMode.WriteOnly, gray.PixelFormat);
        for (int y = 0; y < gh; y++) {
            for (int x = 0; x < gw; x++) {
                // Indexes the RGB bytes by the full source width w at three bytes per pixel, while
                // the loops stop at the cropped gw and gh.
                int p = (y * w + x) * 3;
                // The weights 114, 587 and 299 sum to 1000, so the result stays in 0..255. They
                // give the first byte the blue weight and the third the red weight: a third byte
                // of 255 alone gives 255 * 299 / 1000 = 76.
                byte value = (byte)((rgb[p] * 114 + rgb[p + 1] * 587 + rgb[p + 2] * 299) / 1000);
                // Rows are addressed through Stride, the locked buffer's row length in bytes,
                // rather than through gw.
                System.Runtime.InteropServices.Marshal.WriteByte(data.Scan0, y * data.Stride + x, value);
                // The same gray value goes into the float samples handed to the filter, one per
                // pixel in row order.
                samples[y * gw + x] = value;
            }
        }
        // The bits are unlocked before ToBlockArray reads the bitmap.
        gray.UnlockBits(data);
        short[,][,] blocks = BitmapConverter.ToBlockArray(gray);
        Console.WriteLine("blocks: {0} x {1}, first DC coefficient {2}", blocks.GetLength(0), blocks.GetLength(1), blocks[0, 0][0, 0]);

        // Holds four offset pairs, (-1,0), (1,0), (0,-1) and (0,1), matching the count 4 passed to
        // the filter.
        int[] neighbours = { -1, 0, 1, 0, 0, -1, 0, 1 };
        var mask = new byte[gw * gh];
        float[] X = new float[gw * gh], Y = new float[gw * gh], Z = new float[gw * gh];
        BitmapConverter.BilateralFilter(4f, 16f, gw, gh, samples, gw, mask, neighbours, 4, X, Y, Z);
        // Counts the mask entries the filter left at 1.
        int valid = Array.FindAll(mask, m => m == 1).Length;
        Console.WriteLine("bilateral filter: {0} samples, {1} valid, Z[0] = {2}", Z.Length, valid, Z[0]);
        // The pin lasts only for the using block.
        using (new PinnedBuffer(rgb))
            Console.WriteLine("pinned buffer: {0} bytes", rgb.Length);
    }
}
