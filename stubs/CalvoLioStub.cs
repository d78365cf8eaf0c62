// Stand-in for the CalvoLio photo service, which cannot be had here: a small in-memory server
// answering the calls of the client library (src/CalvoLio/libCalvoLio) on 127.0.0.1.
// Start: mono out/stub/CalvoLioStub.exe PORT, then point CALVOLIO_API_URL at the address it prints.
// Accounts come from accounts.json beside it; everything else lives in memory until it stops.
// Albums belong to a category only, so the tree's subcategories hold no albums.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalvoLioStub
{
    public class Service
    {
#pragma warning disable CS0649 // the accounts are filled from accounts.json
        class Account { public string EMail, Password, NickName, DisplayName, AccountType; public int FileSizeLimit, Id; public string PasswordHash; }
#pragma warning restore CS0649
        class Category { public int Id, User; public string Name; }
        class Subcategory { public int Id, Category; public string Name; }
        class Album { public int Id, User, Category; public string Title, Description = "", Keywords = ""; public bool Public; }
        class Image { public int Id, Album, Position, Width, Height; public string FileName, Caption = "", Keywords = "", MD5Sum, Make, Model, DateTimeOriginal; public DateTime Date; public byte[] Data; }
        class Hit { public int Image, Bytes; public DateTime When; }

        class Fail : Exception
        {
            public readonly int Code;
            public Fail(int code, string message) : base(message) { Code = code; }
        }

        readonly List<Account> accounts;
        readonly Dictionary<string, int> sessions = new Dictionary<string, int>();
        readonly List<Category> categories = new List<Category>();
        readonly List<Subcategory> subcategories = new List<Subcategory>();
        readonly List<Album> albums = new List<Album>();
        readonly List<Image> images = new List<Image>();
        readonly List<Hit> hits = new List<Hit>();
        readonly HttpListener listener = new HttpListener();
        readonly string address;
        int nextId = 1;

        public string Url { get { return address + "api/json/"; } }

        public Service(int port, string accountsFile)
        {
            accounts = JsonConvert.DeserializeObject<List<Account>>(File.ReadAllText(accountsFile));
            for (int i = 0; i < accounts.Count; i++) {
                accounts[i].Id = i + 1;
                accounts[i].PasswordHash = Hex(Encoding.UTF8.GetBytes(accounts[i].Password));
            }
            address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(address);
        }

        public static void Main(string[] args)
        {
            var service = new Service(int.Parse(args[0]), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json"));
            service.Start();
            Console.WriteLine("CalvoLio stand-in listening: CALVOLIO_API_URL=" + service.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve()
        {
            while (true) {
                HttpListenerContext context;
                try {
                    context = listener.GetContext();
                } catch (Exception) {
                    return;
                }
                using (HttpListenerResponse response = context.Response) {
                    byte[] body = Answer(context.Request, response);
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        // The image at /images/ID, counted as one hit; else the JSON answer to a call.
        byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            NameValueCollection q = request.QueryString;
            if (q["method"] == null) {
                int id;
                Image image = request.Url.AbsolutePath.StartsWith("/images/") && int.TryParse(request.Url.AbsolutePath.Substring(8), out id) ? images.Find(i => i.Id == id) : null;
                if (image == null) {
                    response.StatusCode = 404;
                    return new byte[0];
                }
                hits.Add(new Hit { Image = image.Id, Bytes = image.Data.Length, When = DateTime.Now });
                return image.Data;
            }
            JObject answer;
            try {
                answer = JObject.FromObject(Call(q["method"], q, request));
                answer.AddFirst(new JProperty("method", q["method"]));
                answer.AddFirst(new JProperty("stat", "ok"));
            } catch (Exception e) {
                answer = JObject.FromObject(new { stat = "fail", code = e is Fail ? ((Fail)e).Code : 99, message = e.Message });
            }
            response.ContentType = "application/json";
            return Encoding.UTF8.GetBytes(answer.ToString());
        }

        object Call(string method, NameValueCollection q, HttpListenerRequest request)
        {
            switch (method) {
                case "calvolio.login.anonymously":
                    return new { Login = new { Session = new { id = NewSession(0) } } };
                case "calvolio.login.withPassword":
                    return Login(accounts.Find(a => a.EMail == Arg(q, "EmailAddress") && a.Password == Arg(q, "Password")));
                case "calvolio.login.withHash":
                    return Login(accounts.Find(a => a.Id == Int(q, "UserID") && a.PasswordHash == Arg(q, "PasswordHash")));
                case "calvolio.users.logout":
                    User(q);
                    sessions.Remove(q["SessionID"]);
                    return new { Logout = true };
                case "calvolio.users.getTree": {
                    int user = User(q);
                    bool heavy = Bool(q, "Heavy");
                    return new {
                        Categories = categories.Where(c => c.User == user).Select(c => new {
                            id = c.Id, c.Name,
                            SubCategories = subcategories.Where(s => s.Category == c.Id).Select(s => new { id = s.Id, s.Name }),
                            Albums = albums.Where(a => a.Category == c.Id).Select(a => AlbumJson(a, heavy))
                        })
                    };
                }
                case "calvolio.users.getTransferStats": {
                    int user = User(q);
                    return new { Albums = albums.Where(a => a.User == user).Select(a => Stats(a.Id, AlbumImages(a.Id), q, false)) };
                }

                case "calvolio.albums.get": {
                    int user = User(q);
                    return new { Albums = NotEmpty(albums.Where(a => a.User == user).Select(a => AlbumJson(a, false))) };
                }
                case "calvolio.albums.getInfo":
                    return new { Album = AlbumJson(OwnAlbum(q), true) };
                case "calvolio.albums.create": {
                    var album = new Album { Id = nextId++, User = Owner(q), Category = OwnCategory(q).Id, Title = Arg(q, "Title") };
                    SetOptions(album, q);
                    albums.Add(album);
                    return new { Album = new { id = album.Id } };
                }
                case "calvolio.albums.changeSettings":
                    SetOptions(OwnAlbum(q), q);
                    return new { Album = true };
                case "calvolio.albums.resort": {
                    List<Image> list = AlbumImages(OwnAlbum(q).Id);
                    Func<Image, IComparable> key;
                    switch (Arg(q, "By")) {
                        case "FileName": key = i => i.FileName; break;
                        case "Caption": key = i => i.Caption; break;
                        case "Date": key = i => i.Date; break;
                        default: throw new Fail(5, "Invalid argument: By");
                    }
                    Renumber(Arg(q, "Direction") == "Descending" ? list.OrderByDescending(key) : list.OrderBy(key));
                    return new { Album = true };
                }
                case "calvolio.albums.delete": {
                    Album album = OwnAlbum(q);
                    images.RemoveAll(i => i.Album == album.Id);
                    albums.Remove(album);
                    return new { Album = true };
                }
                case "calvolio.albums.getStats": {
                    Album album = OwnAlbum(q);
                    return new { Album = Stats(album.Id, AlbumImages(album.Id), q, Bool(q, "Heavy")) };
                }

                case "calvolio.images.get": {
                    bool heavy = Bool(q, "Heavy");
                    return new { Images = NotEmpty(AlbumImages(OwnAlbum(q).Id).Select(i => heavy ? ImageJson(i) : new { id = i.Id })) };
                }
                case "calvolio.images.getInfo":
                    return new { Image = ImageJson(OwnImage(q)) };
                case "calvolio.images.getURLs": {
                    Image image = OwnImage(q);
                    return new { Image = new { id = image.Id, OriginalURL = address + "images/" + image.Id } };
                }
                case "calvolio.images.getEXIF": {
                    Image image = OwnImage(q);
                    return new { Image = new { id = image.Id, image.Make, image.Model, image.DateTimeOriginal } };
                }
                case "calvolio.images.changeSettings": {
                    Image image = OwnImage(q);
                    image.Caption = q["Caption"] ?? image.Caption;
                    image.Keywords = q["Keywords"] ?? image.Keywords;
                    return new { Image = true };
                }
                case "calvolio.images.changePosition": {
                    Image image = OwnImage(q);
                    List<Image> list = AlbumImages(image.Album);
                    list.Remove(image);
                    list.Insert(Math.Max(0, Math.Min(list.Count, Int(q, "Position") - 1)), image);
                    Renumber(list);
                    return new { Image = true };
                }
                case "calvolio.images.upload": {
                    Album album = OwnAlbum(q);
                    var data = new MemoryStream();
                    request.InputStream.CopyTo(data);
                    var image = new Image { Id = nextId++, Album = album.Id, Position = AlbumImages(album.Id).Count + 1, FileName = Arg(q, "FileName"), Date = DateTime.Now, Data = data.ToArray() };
                    image.MD5Sum = Hex(image.Data);
                    // Libgdiplus reads EXIF only from a file, not from a stream.
                    string file = Path.GetTempFileName();
                    File.WriteAllBytes(file, image.Data);
                    using (var bitmap = new Bitmap(file)) {
                        image.Width = bitmap.Width;
                        image.Height = bitmap.Height;
                        image.Make = Exif(bitmap, 0x010F);
                        image.Model = Exif(bitmap, 0x0110);
                        image.DateTimeOriginal = Exif(bitmap, 0x9003);
                    }
                    File.Delete(file);
                    images.Add(image);
                    return new { Image = new { id = image.Id } };
                }
                case "calvolio.images.delete":
                    images.Remove(OwnImage(q));
                    return new { Image = true };
                case "calvolio.images.getStats": {
                    Image image = OwnImage(q);
                    return new { Image = Stats(image.Id, new List<Image> { image }, q, false) };
                }

                case "calvolio.categories.get": {
                    int user = User(q);
                    return new { Categories = NotEmpty(categories.Where(c => c.User == user).Select(c => new { id = c.Id, c.Name })) };
                }
                case "calvolio.categories.create": {
                    var category = new Category { Id = nextId++, User = Owner(q), Name = Arg(q, "Name") };
                    categories.Add(category);
                    return new { Category = new { id = category.Id } };
                }
                case "calvolio.categories.delete": {
                    Category category = OwnCategory(q);
                    subcategories.RemoveAll(s => s.Category == category.Id);
                    categories.Remove(category);
                    return new { Category = true };
                }
                case "calvolio.categories.rename":
                    OwnCategory(q).Name = Arg(q, "Name");
                    return new { Category = true };

                case "calvolio.subcategories.get":
                    return new { SubCategories = NotEmpty(subcategories.Where(s => s.Category == OwnCategory(q).Id).Select(s => new { id = s.Id, Title = s.Name })) };
                case "calvolio.subcategories.getAll": {
                    int user = User(q);
                    return new { SubCategories = NotEmpty(subcategories.Where(s => categories.Exists(c => c.Id == s.Category && c.User == user)).Select(s => new { id = s.Id, Title = s.Name, Category = new { id = s.Category } })) };
                }
                case "calvolio.subcategories.create": {
                    var subcategory = new Subcategory { Id = nextId++, Category = OwnCategory(q).Id, Name = Arg(q, "Name") };
                    subcategories.Add(subcategory);
                    return new { SubCategory = new { id = subcategory.Id } };
                }
                case "calvolio.subcategories.delete":
                    subcategories.Remove(OwnSubcategory(q));
                    return new { SubCategory = true };
                case "calvolio.subcategories.rename":
                    OwnSubcategory(q).Name = Arg(q, "Name");
                    return new { SubCategory = true };
            }
            throw new Fail(4, "Unknown method: " + method);
        }

        object Login(Account account)
        {
            if (account == null)
                throw new Fail(1, "Invalid login");
            return new {
                Login = new {
                    Session = new { id = NewSession(account.Id) },
                    User = new { id = account.Id, account.NickName, account.DisplayName },
                    account.PasswordHash, account.AccountType, account.FileSizeLimit
                }
            };
        }

        string NewSession(int user)
        {
            string id = Guid.NewGuid().ToString("N");
            sessions[id] = user;
            return id;
        }

        static string Arg(NameValueCollection q, string name)
        {
            string value = q[name];
            if (value == null)
                throw new Fail(5, "Missing argument: " + name);
            return value;
        }

        static int Int(NameValueCollection q, string name)
        {
            return int.Parse(Arg(q, name));
        }

        static bool Bool(NameValueCollection q, string name)
        {
            return q[name] != null && bool.Parse(q[name]);
        }

        // The session's user; 0 for an anonymous session.
        int User(NameValueCollection q)
        {
            int user;
            if (!sessions.TryGetValue(Arg(q, "SessionID"), out user))
                throw new Fail(3, "Invalid session");
            return user;
        }

        // The session's user, who must have logged in to own anything.
        int Owner(NameValueCollection q)
        {
            int user = User(q);
            if (user == 0)
                throw new Fail(3, "Invalid session: anonymous sessions own nothing");
            return user;
        }

        static T Found<T>(T item) where T : class
        {
            if (item == null)
                throw new Fail(4, "Not found");
            return item;
        }

        static List<T> NotEmpty<T>(IEnumerable<T> items)
        {
            List<T> list = items.ToList();
            if (list.Count == 0)
                throw new Fail(15, "Empty set");
            return list;
        }

        Category OwnCategory(NameValueCollection q)
        {
            int user = User(q), id = Int(q, "CategoryID");
            return Found(categories.Find(c => c.Id == id && c.User == user));
        }

        Subcategory OwnSubcategory(NameValueCollection q)
        {
            int user = User(q), id = Int(q, "SubCategoryID");
            return Found(subcategories.Find(s => s.Id == id && categories.Exists(c => c.Id == s.Category && c.User == user)));
        }

        Album OwnAlbum(NameValueCollection q)
        {
            int user = User(q), id = Int(q, "AlbumID");
            return Found(albums.Find(a => a.Id == id && a.User == user));
        }

        Image OwnImage(NameValueCollection q)
        {
            int user = User(q), id = Int(q, "ImageID");
            return Found(images.Find(i => i.Id == id && albums.Exists(a => a.Id == i.Album && a.User == user)));
        }

        List<Image> AlbumImages(int album)
        {
            return images.Where(i => i.Album == album).OrderBy(i => i.Position).ToList();
        }

        static void Renumber(IEnumerable<Image> ordered)
        {
            int position = 1;
            foreach (Image image in ordered.ToList())
                image.Position = position++;
        }

        static void SetOptions(Album album, NameValueCollection q)
        {
            album.Title = q["Title"] ?? album.Title;
            album.Description = q["Description"] ?? album.Description;
            album.Keywords = q["Keywords"] ?? album.Keywords;
            album.Public = q["Public"] == null ? album.Public : bool.Parse(q["Public"]);
        }

        object AlbumJson(Album album, bool details)
        {
            if (!details)
                return new { id = album.Id, album.Title };
            Category category = categories.Find(c => c.Id == album.Category);
            return new {
                id = album.Id, album.Title, album.Description, album.Keywords, album.Public,
                ImageCount = images.Count(i => i.Album == album.Id),
                Category = new { id = album.Category, Name = category == null ? null : category.Name }
            };
        }

        static object ImageJson(Image image)
        {
            return new {
                id = image.Id, image.FileName, image.Caption, image.Keywords, image.Position, image.Width, image.Height,
                Size = image.Data.Length, image.MD5Sum, Date = image.Date.ToString("yyyy-MM-dd HH:mm:ss")
            };
        }

        // The downloads of the images in the month and year asked, summed; with each image's own when heavy.
        object Stats(int id, List<Image> counted, NameValueCollection q, bool heavy)
        {
            int month = Int(q, "Month"), year = Int(q, "Year");
            List<Hit> found = hits.Where(h => counted.Exists(i => i.Id == h.Image) && h.When.Month == month && h.When.Year == year).ToList();
            return new {
                id, Bytes = found.Sum(h => (long)h.Bytes), Hits = found.Count,
                Images = heavy ? counted.Select(i => Stats(i.Id, new List<Image> { i }, q, false)).ToList() : null
            };
        }

        static string Exif(Bitmap bitmap, int id)
        {
            if (Array.IndexOf(bitmap.PropertyIdList, id) < 0)
                return null;
            return Encoding.ASCII.GetString(bitmap.GetPropertyItem(id).Value).TrimEnd('\0');
        }

        static string Hex(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
