/*
 * Wraps one album struct from the service and keeps beside it a record of the options a caller has
 * set. Each writable property updates the struct and stores the new value under the property's
 * name in a NameValueCollection. getChangedOptions hands that collection out as is, so later sets
 * still show through it.
 */
using System.Collections.Specialized;

namespace CalvoLio.libCalvoLio {
    /// <summary>
    /// An album of the service. A new Album() carries options: each of Title, Description,
    /// Keywords and Public that is set is remembered and sent by getChangedOptions().
    /// </summary>
    public class Album {
        public enum SortMethods { FileName, Caption, Date }
        public enum SortDirections { Ascending, Descending }

        /// <summary>
        /// A struct, so each instance holds its own copy, and the category fields written in the
        /// five-argument constructor change only this copy.
        /// </summary>
        private ResultAlbumsGetInfo.AlbumStruct _album;
        /// <summary>
        /// Starts empty for every constructor, so values loaded from the service never count as
        /// changes.
        /// </summary>
        private NameValueCollection _changed = new NameValueCollection();

        public Album() {}

        public Album( ResultAlbumsGetInfo.AlbumStruct album ) {
            _album = album;
        }

        public Album( ResultAlbumsGetInfo result ) : this( result.Album ) {}

        public Album( ResultAlbumsGetInfo.AlbumStruct album, int categoryID, string categoryName, int subcategoryID, string subcategoryName ) : this( album ) {
            _album.Category.id      = categoryID;
            _album.Category.Name    = categoryName;
            _album.SubCategory.id   = subcategoryID;
            _album.SubCategory.Name = subcategoryName;
        }

        public int id {
            get { return _album.id; }
        }

        public string Title {
            get { return _album.Title; }
            // Setting the same option twice replaces the earlier value rather than adding a second
            // one.
            set { _album.Title = value; _changed["Title"] = value; }
        }

        public string Description {
            get { return _album.Description; }
            set { _album.Description = value; _changed["Description"] = value; }
        }

        public string Keywords {
            get { return _album.Keywords; }
            set { _album.Keywords = value; _changed["Keywords"] = value; }
        }

        public bool Public {
            get { return _album.Public; }
            // Stored as bool.ToString(), that is "True" or "False".
            set { _album.Public = value; _changed["Public"] = value.ToString(); }
        }

        public int ImageCount {
            get { return _album.ImageCount; }
        }

        public int CategoryID {
            get { return _album.Category.id; }
        }

        public string CategoryName {
            get { return _album.Category.Name; }
        }

        public int SubcategoryID {
            get { return _album.SubCategory.id; }
        }

        public string SubcategoryName {
            get { return _album.SubCategory.Name; }
        }

        /// <summary>
        /// Returns the live collection, not a copy.
        /// </summary>
        public NameValueCollection getChangedOptions() {
            return _changed;
        }
    }
}
