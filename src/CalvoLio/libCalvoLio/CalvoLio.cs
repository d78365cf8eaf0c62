/*
 * Wraps a lower-level API object around a single session for an image-hosting service. A login
 * overload stores the session ID and the user fields from the service's reply, and later calls
 * pass that ID back to the API. Each account method checks connected, calls the matching API
 * method and copies the result records into library objects (Category, Album, Image, stats),
 * keeping their order. Several list methods return an empty array when the API gives back null.
 * Calls belong between a successful login and logout, and logout clears only the session ID. The
 * file also declares two result classes derived from ResultBaseClass, each holding a method name
 * and a payload.
 */
using System;
using System.Web;

namespace CalvoLio.libCalvoLio
{
    /// <summary>
    /// Wrapper around CalvoLioApi holding one session. An empty _sessionID means not connected, and
    /// every account method checks this before calling the API.
    /// </summary>
    public class CalvoLio
    {
        /// <summary>
        /// Holds the session ID. It is set by a login overload, cleared to "" by logout, and sent
        /// as the first argument of every API call below.
        /// </summary>
        private string _sessionID;
        /// <summary>
        /// Holds 0 after an anonymous login. After a hash login it is the ID the caller passed, and
        /// after a password login it is the ID the service returned.
        /// </summary>
        private int _userID;
        private string _nickName;
        private string _displayname;
        /// <summary>
        /// Holds the service's hash after a password login, the caller's own hash after a hash
        /// login, and null after an anonymous login.
        /// </summary>
        private string _passwordHash;
        /// <summary>
        /// Anonymous logins set this directly. The other logins parse it from the account type name
        /// the service sends back.
        /// </summary>
        private AccountType _accountType;
        /// <summary>
        /// Copied as reported by the service and reset to 0 by the anonymous login.
        /// </summary>
        private int _fileSizeLimit;
        /// <summary>
        /// Created in each constructor and never replaced, so every call on this object goes
        /// through the same API instance.
        /// </summary>
        private CalvoLioApi _api;

        #region Constructors, connectors
        /// <summary>
        /// Leaves apiKey and userAgent on the API's json object at whatever CalvoLioApi itself
        /// gives them.
        /// </summary>
        public CalvoLio()
        {
            _api = new CalvoLioApi();
            // Starts as "" rather than null, so connected can read Length without a null check.
            _sessionID = "";
        }
        /// <summary>
        /// Writes the key and user agent onto the API's json object before any login can run.
        /// </summary>
        public CalvoLio(string apiKey, string userAgent)
        {
            _api = new CalvoLioApi();
            _api.json.apiKey = apiKey;
            _api.json.userAgent = userAgent;
            _sessionID = "";
        }
        /// <summary>
        /// Anonymous session: the session ID and account type are set, and the user fields of an
        /// earlier login go back to their default values.
        /// </summary>
        public bool login()
        {
            if (_sessionID.Length > 0)
                throw new CalvoLioException("Already logged in");

            // Unlike the other two overloads there is no catch here, so every API exception from
            // the anonymous login reaches the caller.
            ResultLoginAnonymously resultObj = _api.LoginAnonymously();
            _sessionID = resultObj.Login.Session.id;
            _accountType = AccountType.Anonymous;
            // These fields are reset here because logout leaves them set from the previous user.
            _userID = 0; _nickName = null; _displayname = null; _passwordHash = null; _fileSizeLimit = 0;
            return true;
        }
        public bool login(string emailAddress, string password)
        {
            if (_sessionID.Length > 0)
                throw new CalvoLioException("Already logged in");
            // Declared before the try so it can be used after the catch. Every catch path either
            // returns or throws, so the variable is always assigned when control reaches the
            // assignments below.
            ResultLoginWithPassword resultObj;
            try
            {
                resultObj = _api.LoginWithPassword(emailAddress, password);
            }
            catch (CalvoLioApiException e)
            {
                // Code 1 is treated as rejected credentials and reported as false; any other API
                // error is rethrown.
                if(e.Code==1)
                    return false;
                throw e;
            }
            // Fields are written only after the call has succeeded. A rejected login therefore
            // leaves the object disconnected, and the previous user's fields stay as they were.
            _sessionID = resultObj.Login.Session.id;
            _userID = resultObj.Login.User.id;
            _nickName = resultObj.Login.User.NickName;
            _displayname = resultObj.Login.User.DisplayName;
            _passwordHash = resultObj.Login.PasswordHash;
            _fileSizeLimit = resultObj.Login.FileSizeLimit;
            // Enum.Parse throws if the service returns an account type name that AccountType does
            // not define.
            _accountType = (AccountType)Enum.Parse(typeof(AccountType), resultObj.Login.AccountType);
            return true;
        }
        /// <summary>
        /// Hash login: the service does not return the ID or hash here, so the values passed in are
        /// kept as the session's own.
        /// </summary>
        public bool login(int userID, string passwordHash)
        {
            if (_sessionID.Length > 0)
                throw new CalvoLioException("Already logged in");
            ResultLoginWithHash resultObj;
            try
            {
                resultObj = _api.LoginWithHash(userID, passwordHash);
            }
            catch (CalvoLioApiException e)
            {
                if (e.Code == 1)
                    return false;
                throw e;
            }
            _sessionID = resultObj.Login.Session.id;
            _userID = userID;
            // The nickname, display name, file size limit and account type still come from the
            // service's reply, as in a password login.
            _nickName = resultObj.Login.User.NickName;
            _displayname = resultObj.Login.User.DisplayName;
            _passwordHash = passwordHash;
            _fileSizeLimit = resultObj.Login.FileSizeLimit;
            _accountType = (AccountType)Enum.Parse(typeof(AccountType), resultObj.Login.AccountType);
            return true;
        }
        /// <summary>
        /// Only the session ID is cleared; user ID, hash and the other fields keep their values
        /// after logout.
        /// </summary>
        public void logout()
        {
            // A second logout on the same object throws, because the first one already cleared the
            // ID.
            if(!connected)
                throw new CalvoLioException("Not logged in");

            // If Logout throws, the next line is skipped, so _sessionID stays set and connected
            // still reports true.
            ResultLogout resultObj = _api.Logout(_sessionID);
            // Clearing the ID makes connected false and allows another login on the same object.
            _sessionID = "";
        }
        #endregion
        #region Properties
        /// <summary>
        /// This is the only check the account methods use before calling the API.
        /// </summary>
        public bool connected
        {
            get
            {
                // Constructors set the ID to an empty string, so it is never null here unless a
                // login result returns a null session ID.
                return _sessionID.Length>0;
            }
        }
        /// <summary>
        /// Returns "" while not connected, never null, unless a login stored a null ID.
        /// </summary>
        public string sessionID
        {
            get
            {
                return _sessionID;
            }
        }
        /// <summary>
        /// Holds the enum's default value (0) until the first login, and keeps its last value after
        /// logout.
        /// </summary>
        public AccountType accountType
        {
            get
            {
                return _accountType;
            }
        }
        public int userID
        {
            get
            {
                return _userID;
            }
        }
        public string nickName
        {
            get
            {
                return _nickName;
            }
        }
        public string displayname
        {
            get
            {
                return _displayname;
            }
        }
        /// <summary>
        /// LoginForm reads this right after a password login to save the hash for later hash
        /// logins.
        /// </summary>
        public string passwordHash
        {
            get
            {
                return _passwordHash;
            }
        }
        /// <summary>
        /// Holds 0 before any login and after an anonymous login.
        /// </summary>
        public int fileSizeLimit
        {
            get
            {
                return _fileSizeLimit;
            }
        }
        #endregion


        #region Category Methods
        /// <summary>
        /// Requests the tree without album details. This overload relies on the other one for the
        /// connection check.
        /// </summary>
        public Category[] getTree()
        {
            bool includeAlbumDetails = false;
            return getTree(includeAlbumDetails);
        }
        public Category[] getTree(bool includeAlbumDetails)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultGetTree resultObj = _api.GetTree(_sessionID, includeAlbumDetails);
            // There is no null check on the result here, unlike getAllAlbums and getCategories, so
            // the array is sized directly from the Categories the service returned.
            Category[] retObj = new Category[resultObj.Categories.Length];
            for(int i=0;i<resultObj.Categories.Length;i++)
            {
                retObj[i] = new Category(resultObj.Categories[i]);
            }
            return retObj;
        }
        #endregion
        #region Album stats
        public AlbumStats[] getAllTransferStats()
        {
            // The month and year are read in two separate DateTime.Now calls, so a call made right
            // at the turn of a year can mix the old month with the new year.
            return getAllTransferStats(DateTime.Now.Month, DateTime.Now.Year);
        }
        /// <summary>
        /// The month and year are passed through as given, with no range check in this method.
        /// </summary>
        public AlbumStats[] getAllTransferStats(int month, int year)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultGetTransferStats resultObj = _api.getTransferStats(_sessionID, month, year);
            // For example, a reply with 4 album entries yields 4 AlbumStats objects in the same
            // order.
            AlbumStats[] retObj = new AlbumStats[resultObj.Albums.Length];
            for (int i = 0; i < resultObj.Albums.Length; i++)
            {
                retObj[i] = new AlbumStats(resultObj.Albums[i]);
            }
            return retObj;
        }
        #endregion
        #region Album methods
        public Album[] getAllAlbums()
        {
            bool heavy = false;
            // Defaults to false. The overload it calls does not forward this flag to the API.
            return getAllAlbums(heavy);
        }
        /// <summary>
        /// The heavy flag is accepted but not passed to the API.
        /// </summary>
        public Album[] getAllAlbums(bool heavy)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultAlbumsGet resultObj = _api.AlbumsGet(_sessionID);
            // A null API result means there are no albums and is returned as an empty array rather
            // than null; the same rule applies to images, categories and subcategories below.
            if (resultObj == null)
                return new Album[0];
            // For example, a reply listing 3 albums yields a 3-element array whose items match the
            // reply's order one to one.
            Album[] retObj = new Album[resultObj.Albums.Length];
            for (int i = 0; i < resultObj.Albums.Length; i++)
            {
                retObj[i] = new Album(resultObj.Albums[i]);
            }
            return retObj;
        }
        public Album getAlbumInfo(int albumID)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultAlbumsGetInfo resultObj = _api.AlbumsGetInfo(_sessionID, albumID);
            // Built straight from the info result, not from an element of a list as in
            // getAllAlbums.
            Album retObj = new Album(resultObj);
            return retObj;
        }
        /// <summary>
        /// Only the fields that options marks as changed reach the service. A null options argument
        /// fails on getChangedOptions before any request is sent.
        /// </summary>
        public void changeAlbumSettings(int albumID, Album options)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            // The result is not read, so nothing is returned on success.
            ResultAlbumsChangeSettings resultObj = _api.AlbumsChangeSettings(_sessionID, albumID, options.getChangedOptions());
        }

        public int createAlbum(string title, int categoryID)
        {
            // Passes null options, which leads to null attributes below.
            return createAlbum(title, categoryID, null);
        }
        public int createAlbum(string title, int categoryID, Album options)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            System.Collections.Specialized.NameValueCollection attributes;
            if (options != null)
            {
                // Options must come from an unsaved Album; only the fields it marks as changed are
                // sent as creation attributes.
                if (options.id > 0)
                    throw new ArgumentException("Can't pass an existing album as an option for creating a new album");
                attributes = options.getChangedOptions();
            }
            else
            {
                // A null collection is sent when the caller supplies no options.
                attributes = null;
            }
            ResultAlbumsCreate resultObj = _api.AlbumsCreate(_sessionID, title, categoryID, attributes);
            // Returns the new album's ID from the service response.
            return resultObj.Album.id;
        }
        /// <summary>
        /// The sort method and direction are sent as their enum member names through ToString, so
        /// renaming a member changes the text sent to the service.
        /// </summary>
        public void resortAlbum(int albumID, Album.SortMethods sortBy, Album.SortDirections direction)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultAlbumsResort resultObj = _api.AlbumsResort(_sessionID, albumID, sortBy.ToString(), direction.ToString());
        }
        public void deleteAlbum(int albumID)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            // Deletes by ID only and returns nothing.
            ResultAlbumsDelete resultObj = _api.AlbumsDelete(_sessionID, albumID);
        }
        public AlbumStats getAlbumStats(int albumID)
        {
            // Uses the current local month and year, each read with its own DateTime.Now call,
            // like getAllTransferStats.
            return getAlbumStats(albumID, DateTime.Now.Month, DateTime.Now.Year);
        }
        public AlbumStats getAlbumStats(int albumID, int month, int year)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");
            
            ResultAlbumsGetStats resultObj = _api.AlbumsGetStats(_sessionID, albumID, month, year);
            AlbumStats retObj = new AlbumStats(resultObj);
            return retObj;
        }
        public AlbumStats getAlbumAndImageStats(int albumID)
        {
            return getAlbumAndImageStats(albumID, DateTime.Now.Month, DateTime.Now.Year);
        }
        /// <summary>
        /// Works the same as getAlbumStats, but passes includeImages as true and returns the same
        /// AlbumStats type.
        /// </summary>
        public AlbumStats getAlbumAndImageStats(int albumID, int month, int year)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");
            
            bool includeImages = true;
            ResultAlbumsGetStats resultObj = _api.AlbumsGetStats(_sessionID, albumID, month, year, includeImages);
            AlbumStats retObj = new AlbumStats(resultObj);
            return retObj;
        }
        /// <summary>
        /// Checks the connection first, so a disconnected caller gets CalvoLioException rather than
        /// NotImplementedException.
        /// </summary>
        public void getAlbumTemplates()
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            throw new NotImplementedException("No return structure yet, so this doesn't work. Please use the CalvoLioApi interface instead");
        }
        #endregion
        #region Image methods
        /// <summary>
        /// Returns only the image IDs. For example, a reply with images 7 and 9 gives {7, 9}.
        /// </summary>
        public int[] getImages(int albumID)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");
            ResultImagesGet resultObj = _api.ImagesGet(_sessionID, albumID);
            if (resultObj == null)
                return new int[0];
            int[] retObj = new int[resultObj.Images.Length];
            for(int i=0; i<resultObj.Images.Length; i++)
            {
                retObj[i] = resultObj.Images[i].id;
            }
            return retObj;
        }
        public Image[] getImagesWithInfo(int albumID)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");
            bool includeCommon = true;
            // Passes includeCommon as true, unlike getImages, and each returned record becomes a
            // full Image object.
            ResultImagesGet resultObj = _api.ImagesGet(_sessionID, albumID, includeCommon);
            if (resultObj == null)
                return new Image[0];
            Image[] retObj = new Image[resultObj.Images.Length];
            for (int i = 0; i < resultObj.Images.Length; i++)
            {
                retObj[i] = new Image(resultObj.Images[i]);
            }
            return retObj;
        }
        public Image getImageInfo(int imageID)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultImagesGetInfo resultObj = _api.ImagesGetInfo(_sessionID, imageID);
            Image retObj = new Image(resultObj);
            return retObj;
        }
        public ImageURL getImageURLs(int imageID)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            // The returned ImageURL is built from the whole result object for this one image.
            ResultImagesGetURLs resultObj = _api.ImagesGetURLs(_sessionID, imageID);
            ImageURL retObj = new ImageURL(resultObj);
            return retObj;
        }
        public EXIFinfo getImageEXIFinfo(int imageID)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultImagesGetEXIF resultObj = _api.ImagesGetEXIF(_sessionID, imageID);
            EXIFinfo retObj = new EXIFinfo(resultObj);
            return retObj;
        }
        /// <summary>
        /// Sends the caption and keywords exactly as given. This method does not check them for
        /// null or empty values.
        /// </summary>
        public void changeImageSettings(int imageID, String caption, String keywords)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultImagesChangeSettings resultObj = _api.ImagesChangeSettings(_sessionID, imageID, caption, keywords);
        }
        /// <summary>
        /// The position is passed unchanged, with no range check in this method.
        /// </summary>
        public void changeImagePosition(int imageID, int position)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultImagesChangePosition resultObj = _api.ImagesChangePosition(_sessionID, imageID, position);
        }
        /// <summary>
        /// Calls the full overload with null caption and keywords.
        /// </summary>
        public int imageUpload(int albumID, string filepath)
        {
            return imageUpload(albumID, filepath, null, null);
        }
        /// <summary>
        /// Caption and keywords are accepted but not sent with the upload.
        /// </summary>
        public int imageUpload(int albumID, string filepath, string caption, string keywords)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultImagesUpload resultObj = _api.ImagesUpload(_sessionID, albumID, filepath);
            // Returns the new image's ID from the upload reply.
            return resultObj.Image.id;
        }
        public void deleteImage(int imageID)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultImagesDelete resultObj = _api.ImagesDelete(_sessionID, imageID);
        }
        public ImageStats getImageStats(int imageID)
        {
            // Uses the current local month and year, read with two separate DateTime.Now calls.
            return getImageStats(imageID, DateTime.Now.Month, DateTime.Now.Year);
        }
        public ImageStats getImageStats(int imageID, int month, int year)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultImagesGetStats resultObj = _api.ImagesGetStats(_sessionID, imageID, month, year);
            ImageStats retObj = new ImageStats(resultObj);
            return retObj;
        }
        #endregion
        #region Category methods


        /// <summary>
        /// Returns a flat list of categories, built from CategoriesGet rather than from the tree
        /// call in getTree.
        /// </summary>
        public Category[] getCategories()
        {

            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultCategoriesGet resultObj = _api.CategoriesGet(_sessionID);
            if (resultObj == null)
                return new Category[0];
            Category[] retObj = new Category[resultObj.Categories.Length];
            for (int i = 0; i < resultObj.Categories.Length; i++)
            {
                retObj[i] = new Category(resultObj.Categories[i]);
            }
            return retObj;
        }
        public int createCategory(string name)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");
            
            ResultCategoriesCreate resultObj = _api.CategoriesCreate(_sessionID, name);
            // Returns the ID of the new category from the service reply.
            return resultObj.Category.id;
        }
        public void deleteCategory(int categoryID)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            // The bool in the result is not read.
            ResultCategoriesDelete resultObj = _api.CategoriesDelete(_sessionID, categoryID);
        }
        public void renameCategory(int categoryID, string name)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            // Sends the new name as given, with no checks in this method.
            ResultCategoriesRename resultObj = _api.CategoriesRename(_sessionID, categoryID, name);
        }
        #endregion
        #region Subcategory methods
        /// <summary>
        /// A null category throws NullReferenceException when reading id, before the connection is
        /// checked.
        /// </summary>
        public Subcategory[] getSubcategories(Category category)
        {
            return getSubcategories(category.id);
        }
        public Subcategory[] getSubcategories(int categoryID)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultSubcategoriesGet resultObj = _api.SubcategoriesGet(_sessionID, categoryID);
            if (resultObj == null)
                return new Subcategory[0];
            Subcategory[] retObj = new Subcategory[resultObj.SubCategories.Length];
            for (int i = 0; i < resultObj.SubCategories.Length; i++)
            {
                // The parent ID is passed along because this call is scoped to a single category;
                // the overload for all subcategories does not pass one.
                retObj[i] = new Subcategory(resultObj.SubCategories[i], categoryID);
            }
            return retObj;
        }

        /// <summary>
        /// Lists subcategories across all categories, so each Subcategory is built without a parent
        /// ID.
        /// </summary>
        public Subcategory[] getSubcategories()
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultSubcategoriesGetAll resultObj = _api.SubcategoriesGetAll(_sessionID);
            if (resultObj == null)
                return new Subcategory[0];
            Subcategory[] retObj = new Subcategory[resultObj.SubCategories.Length];
            for (int i = 0; i < resultObj.SubCategories.Length; i++)
            {
                retObj[i] = new Subcategory(resultObj.SubCategories[i]);
            }
            return retObj;
        }
        /// <summary>
        /// The name comes before the category ID here, while createAlbum takes its title first and
        /// categoryID second.
        /// </summary>
        public int createSubcategory(string name, int categoryID)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultSubcategoriesCreate resultObj = _api.SubcategoriesCreate(_sessionID, name, categoryID);
            return resultObj.SubCategory.id;
        }
        public void deleteSubcategory(int subcategoryID)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            ResultSubcategoriesDelete resultObj = _api.SubcategoriesDelete(_sessionID, subcategoryID);
        }
        public void renameSubcategory(int subcategoryID, string name)
        {
            if (!connected)
                throw new CalvoLioException("Not logged in");

            // The result is not read, so nothing is returned on success.
            ResultSubcategoriesRename resultObj = _api.SubcategoriesRename(_sessionID, subcategoryID, name);
        }
        #endregion

    }
    
    /// <summary>
    /// login() reads only Login.Session.id from this class. The method field is not used in this
    /// file.
    /// </summary>
    public class ResultLoginAnonymously : ResultBaseClass
    {
        public string method;
        public LoginStruct Login;
        /// <summary>
        /// Because Login and Session are structs, they can never be null, so
        /// resultObj.Login.Session.id cannot fail on them. Only id itself may be null.
        /// </summary>
        public struct LoginStruct
        {
            public SessionStruct Session;
        }
        public struct SessionStruct
        {
            public string id;
        }
    }

    /// <summary>
    /// Category is a bool here, not a record, and deleteCategory does not read it.
    /// </summary>
    public class ResultCategoriesDelete : ResultBaseClass
    {
        public string method;
        public bool Category;
    }

}
