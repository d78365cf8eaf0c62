/*
 * Declares the shapes into which JsonTransport maps each JSON answer: one result class per call,
 * deriving from ResultBaseClass, with nested structs for the records it carries. Field names
 * follow the service's property names, since the mapping goes by name, and a renamed field is left
 * at its default value. Calls whose answers share a shape reuse a class through inheritance. Small
 * structs such as IdStruct, NamedStruct and StatsStruct are shared across calls.
 */
namespace CalvoLio.libCalvoLio
{
    /// <summary>
    /// The part every answer of the service shares; each Result class adds the payload that one
    /// call returns, under the names the service uses.
    /// </summary>
    public class ResultBaseClass
    {
        /// <summary>
        /// Answers that reach a caller always hold "ok" here, since Send throws on any other value.
        /// </summary>
        public string stat;
    }

    /// <summary>
    /// Carries the id returned by the create and upload calls.
    /// </summary>
    public struct IdStruct
    {
        public int id;
    }

    public struct NamedStruct
    {
        public int id;
        public string Name;
    }

    /// <summary>
    /// Images nests the same struct for per-image figures inside album statistics; using an array
    /// lets the struct refer to its own type.
    /// </summary>
    public struct StatsStruct
    {
        public int id;
        public long Bytes;
        public int Hits;
        public StatsStruct[] Images;
    }

    public class ResultLoginWithPassword : ResultBaseClass
    {
        public string method;
        public LoginStruct Login;
        public struct LoginStruct
        {
            public ResultLoginAnonymously.SessionStruct Session;
            public UserStruct User;
            public string PasswordHash;
            public string AccountType;
            public int FileSizeLimit;
        }
        public struct UserStruct
        {
            public int id;
            public string NickName;
            public string DisplayName;
        }
    }

    /// <summary>
    /// The hash login answers with the same shape as the password login.
    /// </summary>
    public class ResultLoginWithHash : ResultLoginWithPassword
    {
    }

    public class ResultLogout : ResultBaseClass
    {
        public string method;
        public bool Logout;
    }

    public class ResultGetTree : ResultBaseClass
    {
        public string method;
        public CategoriesStruct[] Categories;
        /// <summary>
        /// One category of the tree, with its subcategories and the albums filed directly under it.
        /// </summary>
        public struct CategoriesStruct
        {
            public int id;
            public string Name;
            public SubCategoriesStruct[] SubCategories;
            public ResultAlbumsGetInfo.AlbumStruct[] Albums;
        }
        /// <summary>
        /// Subcategories in the tree carry their own albums.
        /// </summary>
        public struct SubCategoriesStruct
        {
            public int id;
            public string Name;
            public ResultAlbumsGetInfo.AlbumStruct[] Albums;
        }
    }

    public class ResultGetTransferStats : ResultBaseClass
    {
        public string method;
        public StatsStruct[] Albums;
    }

    public class ResultAlbumsGet : ResultBaseClass
    {
        public string method;
        public ResultAlbumsGetInfo.AlbumStruct[] Albums;
    }

    /// <summary>
    /// AlbumStruct here is reused by albums.get, the tree and the Album class.
    /// </summary>
    public class ResultAlbumsGetInfo : ResultBaseClass
    {
        public string method;
        public AlbumStruct Album;
        /// <summary>
        /// An album; a short listing holds only id and Title.
        /// </summary>
        public struct AlbumStruct
        {
            public int id;
            public string Title;
            public string Description;
            public string Keywords;
            public bool Public;
            public int ImageCount;
            public NamedStruct Category;
            public NamedStruct SubCategory;
        }
    }

    public class ResultAlbumsChangeSettings : ResultBaseClass
    {
        public string method;
        /// <summary>
        /// A bool flag; resort and delete below reuse this shape.
        /// </summary>
        public bool Album;
    }

    public class ResultAlbumsCreate : ResultBaseClass
    {
        public string method;
        public IdStruct Album;
    }

    public class ResultAlbumsResort : ResultAlbumsChangeSettings
    {
    }

    public class ResultAlbumsDelete : ResultAlbumsChangeSettings
    {
    }

    public class ResultAlbumsGetStats : ResultBaseClass
    {
        public string method;
        public StatsStruct Album;
    }

    public class ResultImagesGet : ResultBaseClass
    {
        public string method;
        public ResultImagesGetInfo.ImageStruct[] Images;
    }

    public class ResultImagesGetInfo : ResultBaseClass
    {
        public string method;
        public ImageStruct Image;
        /// <summary>
        /// An image; a short listing holds only id.
        /// </summary>
        public struct ImageStruct
        {
            public int id;
            public string FileName;
            public string Caption;
            public string Keywords;
            public int Position;
            public int Width;
            public int Height;
            public int Size;
            public string MD5Sum;
            public string Date;
        }
    }

    public class ResultImagesGetURLs : ResultBaseClass
    {
        public string method;
        public URLsStruct Image;
        public struct URLsStruct
        {
            public int id;
            public string OriginalURL;
        }
    }

    public class ResultImagesGetEXIF : ResultBaseClass
    {
        public string method;
        public EXIFStruct Image;
        public struct EXIFStruct
        {
            public int id;
            public string Make;
            public string Model;
            public string DateTimeOriginal;
        }
    }

    public class ResultImagesChangeSettings : ResultBaseClass
    {
        public string method;
        public bool Image;
    }

    /// <summary>
    /// Position changes and deletes share the bool Image shape.
    /// </summary>
    public class ResultImagesChangePosition : ResultImagesChangeSettings
    {
    }

    public class ResultImagesDelete : ResultImagesChangeSettings
    {
    }

    public class ResultImagesUpload : ResultBaseClass
    {
        public string method;
        public IdStruct Image;
    }

    public class ResultImagesGetStats : ResultBaseClass
    {
        public string method;
        public StatsStruct Image;
    }

    public class ResultCategoriesGet : ResultBaseClass
    {
        public string method;
        public NamedStruct[] Categories;
    }

    public class ResultCategoriesCreate : ResultBaseClass
    {
        public string method;
        public IdStruct Category;
    }

    public class ResultCategoriesRename : ResultCategoriesDelete
    {
    }

    public class ResultSubcategoriesGet : ResultBaseClass
    {
        public string method;
        public SubCategoriesStruct[] SubCategories;
        /// <summary>
        /// Subcategory listings name the field Title, where the tree uses Name.
        /// </summary>
        public struct SubCategoriesStruct
        {
            public int id;
            public string Title;
        }
    }

    public class ResultSubcategoriesGetAll : ResultBaseClass
    {
        public string method;
        public SubCategoriesStruct[] SubCategories;
        public struct SubCategoriesStruct
        {
            public int id;
            public string Title;
            /// <summary>
            /// Links each subcategory to its parent category's id.
            /// </summary>
            public IdStruct Category;
        }
    }

    public class ResultSubcategoriesCreate : ResultBaseClass
    {
        public string method;
        public IdStruct SubCategory;
    }

    /// <summary>
    /// Rename below reuses this bool shape.
    /// </summary>
    public class ResultSubcategoriesDelete : ResultBaseClass
    {
        public string method;
        public bool SubCategory;
    }

    public class ResultSubcategoriesRename : ResultSubcategoriesDelete
    {
    }
}
