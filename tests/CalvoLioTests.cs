using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using CalvoLio.libCalvoLio;
using Xunit;
using CalvoLioClient = CalvoLio.libCalvoLio.CalvoLio;
using Image = CalvoLio.libCalvoLio.Image;

/// <summary>
/// xUnit runs tests that share this collection name one after another, not in parallel.
/// </summary>
[Collection("CalvoLio stand-in")]
public class CalvoLioTests : IDisposable
{
    private readonly StandIn standIn = new StandIn();
    private readonly CalvoLioClient calvoLio = new CalvoLioClient("test-key", "tests");

    public void Dispose()
    {
        standIn.Dispose();
    }

    private CalvoLioClient LoggedIn()
    {
        Assert.True(calvoLio.login("ana@example.com", "secret"));
        return calvoLio;
    }

    // A PNG of the given width, named name, in a new temporary folder.
    private static string Png(string name, int width)
    {
        // A fresh folder for each call keeps the exact file name, which later checks compare,
        // without clashing with other uploads.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        new Bitmap(width, 2).Save(path, ImageFormat.Png);
        return path;
    }

    [Fact]
    public void SessionsLogInEachWayAndLogOut()
    {
        LoggedIn();
        Assert.True(calvoLio.connected);
        Assert.Equal(new object[] { 1, "ana", "Ana Lima", AccountType.Pro, 10485760 },
            new object[] { calvoLio.userID, calvoLio.nickName, calvoLio.displayname, calvoLio.accountType, calvoLio.fileSizeLimit });
        string hash = calvoLio.passwordHash;
        calvoLio.logout();
        Assert.False(calvoLio.connected);

        Assert.False(calvoLio.login("ana@example.com", "wrong"));
        // Logging in by hash needs the user ID and the hash the service returned; a wrong hash
        // gives false, as a wrong password does.
        Assert.False(calvoLio.login(1, "wrong"));
        Assert.True(calvoLio.login(1, hash));
        Assert.Equal("Ana Lima", calvoLio.displayname);
        calvoLio.logout();

        Assert.True(calvoLio.login());
        Assert.Equal(AccountType.Anonymous, calvoLio.accountType);
        Assert.Empty(calvoLio.getCategories());
    }

    [Fact]
    public void CallsOutsideOneSessionAreRefused()
    {
        // Assert.Throws checks the exact type, so these refusals are expected as
        // CalvoLioException, not as the CalvoLioApiException that carries a service code.
        Assert.Throws<CalvoLioException>(() => calvoLio.getCategories());
        Assert.Throws<CalvoLioException>(() => calvoLio.logout());
        LoggedIn();
        Assert.Throws<CalvoLioException>(() => calvoLio.login());
        Assert.Throws<CalvoLioException>(() => calvoLio.login(1, calvoLio.passwordHash));
    }

    [Fact]
    public void ServiceErrorsOtherThanEmptySetsAreThrown()
    {
        LoggedIn();
        Assert.Equal(4, Assert.Throws<CalvoLioApiException>(() => calvoLio.getAlbumInfo(999)).Code);
        Assert.Empty(calvoLio.getAllAlbums());
    }

    [Fact]
    public void CategoriesAreCreatedRenamedAndDeleted()
    {
        LoggedIn();
        int id = calvoLio.createCategory("Trips");
        calvoLio.renameCategory(id, "Journeys & trips");
        Assert.Equal("Journeys & trips", calvoLio.getCategories().Single(c => c.id == id).Title);
        calvoLio.deleteCategory(id);
        Assert.Empty(calvoLio.getCategories());
    }

    [Fact]
    public void SubcategoriesAreListedPerCategoryAndAll()
    {
        LoggedIn();
        int trips = calvoLio.createCategory("Trips"), family = calvoLio.createCategory("Family");
        Assert.Empty(calvoLio.getSubcategories(trips));
        int rome = calvoLio.createSubcategory("Rome", trips);
        int kids = calvoLio.createSubcategory("Kids", family);
        calvoLio.renameSubcategory(rome, "Roma");

        Subcategory roma = calvoLio.getSubcategories(calvoLio.getCategories().Single(c => c.id == trips)).Single();
        Assert.Equal(new object[] { rome, "Roma", trips }, new object[] { roma.id, roma.Title, roma.Category });
        Assert.Equal(new[] { trips, family }, calvoLio.getSubcategories().Select(s => s.Category));

        calvoLio.deleteSubcategory(kids);
        Assert.Equal(new[] { rome }, calvoLio.getSubcategories().Select(s => s.id));
    }

    [Fact]
    public void TreeHoldsSubcategoriesAndAlbumsWithDetailsWhenAsked()
    {
        LoggedIn();
        int trips = calvoLio.createCategory("Trips");
        int rome = calvoLio.createSubcategory("Rome", trips);
        calvoLio.createAlbum("Colosseum", trips, new Album { Description = "At night" });

        Category category = calvoLio.getTree().Single();
        Assert.Equal(new object[] { trips, "Trips", rome, "Rome" }, new object[] { category.id, category.Title, category.Subcategories.Single().id, category.Subcategories.Single().Title });
        Assert.Empty(category.Subcategories.Single().Albums);
        Album album = category.Albums.Single();
        // The plain tree sends only each album's id and Title. CategoryID and CategoryName are
        // therefore expected from the enclosing category, and Description stays null until the
        // tree is asked for with details.
        Assert.Equal(new object[] { "Colosseum", trips, "Trips", null }, new object[] { album.Title, album.CategoryID, album.CategoryName, album.Description });
        Assert.Equal("At night", calvoLio.getTree(true).Single().Albums.Single().Description);
    }

    [Fact]
    public void AlbumsAreCreatedWithOptionsChangedResortedAndDeleted()
    {
        LoggedIn();
        int trips = calvoLio.createCategory("Trips");
        int id = calvoLio.createAlbum("Rome", trips, new Album { Description = "Spring", Public = true });
        // Only Title and Keywords are set here; the check below expects Description and Public to
        // keep their values from creation.
        calvoLio.changeAlbumSettings(id, new Album { Title = "Roma", Keywords = "italy" });
        Album album = calvoLio.getAlbumInfo(id);
        Assert.Equal(new object[] { "Roma", "Spring", "italy", true, trips }, new object[] { album.Title, album.Description, album.Keywords, album.Public, album.CategoryID });
        Assert.Equal(new[] { id }, calvoLio.getAllAlbums().Select(a => a.id));
        Assert.Throws<ArgumentException>(() => calvoLio.createAlbum("Copy", trips, album));

        calvoLio.imageUpload(id, Png("b.png", 1));
        calvoLio.imageUpload(id, Png("c.png", 1));
        calvoLio.imageUpload(id, Png("a.png", 1));
        // The uploads take positions 1 to 3 in the order b, c, a, and sorting by file name
        // descending renumbers them c, b, a.
        calvoLio.resortAlbum(id, Album.SortMethods.FileName, Album.SortDirections.Descending);
        Assert.Equal(new[] { "c.png", "b.png", "a.png" }, calvoLio.getImagesWithInfo(id).Select(i => i.FileName));
        Assert.Equal(3, calvoLio.getAlbumInfo(id).ImageCount);

        calvoLio.deleteAlbum(id);
        Assert.Empty(calvoLio.getAllAlbums());
    }

    [Fact]
    public void ImagesAreUploadedDescribedMovedAndDeleted()
    {
        LoggedIn();
        int album = calvoLio.createAlbum("Rome", calvoLio.createCategory("Trips"));
        string jpeg = Path.Combine(StandIn.Folder, "data", "exif.jpg");
        int first = calvoLio.imageUpload(album, jpeg);
        int second = calvoLio.imageUpload(album, Png("wide.png", 5));
        Assert.Equal(new[] { first, second }, calvoLio.getImages(album));

        Image image = calvoLio.getImageInfo(first);
        byte[] bytes = File.ReadAllBytes(jpeg);
        Assert.Equal(new object[] { "exif.jpg", 16, 8, bytes.Length, 1 }, new object[] { image.FileName, image.Width, image.Height, image.Size, image.Position });
        Assert.Equal(BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(bytes)).Replace("-", "").ToLower(), image.MD5Sum);
        Assert.Equal(bytes, new WebClient().DownloadData(calvoLio.getImageURLs(first).OriginalURL));
        EXIFinfo exif = calvoLio.getImageEXIFinfo(first);
        Assert.Equal(new[] { "Kodak", "Brownie 127", "2001:02:03 04:05:06" }, new[] { exif.Make, exif.Model, exif.DateTimeOriginal });

        calvoLio.changeImageSettings(second, "Forum", "ruins");
        calvoLio.changeImagePosition(second, 1);
        Image moved = calvoLio.getImagesWithInfo(album).First();
        Assert.Equal(new object[] { second, "Forum", "ruins", 5 }, new object[] { moved.id, moved.Caption, moved.Keywords, moved.Width });

        calvoLio.deleteImage(second);
        calvoLio.deleteImage(first);
        Assert.Empty(calvoLio.getImages(album));
    }

    [Fact]
    public void StatisticsCountTheMonthsDownloads()
    {
        LoggedIn();
        int album = calvoLio.createAlbum("Rome", calvoLio.createCategory("Trips"));
        int image = calvoLio.imageUpload(album, Png("a.png", 3));
        int other = calvoLio.imageUpload(album, Png("b.png", 3));
        int size = calvoLio.getImageInfo(image).Size;
        var web = new WebClient();
        web.DownloadData(calvoLio.getImageURLs(image).OriginalURL);
        web.DownloadData(calvoLio.getImageURLs(image).OriginalURL);

        ImageStats imageStats = calvoLio.getImageStats(image);
        // Each download counts one hit of the image's full size. Writing 2L keeps the expected
        // value a boxed long, because object arrays compare their elements with Equals and a boxed
        // int never equals a boxed long.
        Assert.Equal(new object[] { 2, 2L * size }, new object[] { imageStats.Hits, imageStats.Bytes });
        AlbumStats albumStats = calvoLio.getAlbumAndImageStats(album);
        Assert.Equal(new object[] { 2, 2L * size }, new object[] { albumStats.Hits, albumStats.Bytes });
        // Per-image stats come in album position order: the downloaded image first, then the
        // untouched one with 0.
        Assert.Equal(new[] { 2, 0 }, albumStats.Images.Select(i => i.Hits));
        Assert.Null(calvoLio.getAlbumStats(album).Images);
        Assert.Equal(2, calvoLio.getAllTransferStats().Single().Hits);
        DateTime lastYear = DateTime.Now.AddYears(-1);
        // Hits are stamped with the current time and counted by month and year, so the same month
        // a year back has none.
        Assert.Equal(0, calvoLio.getAllTransferStats(lastYear.Month, lastYear.Year).Single().Hits);
        Assert.Equal(0, calvoLio.getImageStats(other).Hits);
    }
}
