/*
 * Represents one category, built either from a flat listing, which yields just id and name, or
 * from a tree listing. A tree listing also builds the category's subcategories and the albums
 * filed directly under it.
 */
namespace CalvoLio.libCalvoLio {
    /// <summary>
    /// Subcategories and Albums stay null unless built from a tree listing.
    /// </summary>
    public class Category {
        private int _id;
        private string _title;
        private Subcategory[] _subcategories;
        private Album[] _albums;

        /// <summary>
        /// Subcategories and Albums stay null here.
        /// </summary>
        public Category( NamedStruct category ) {
            _id    = category.id;
            _title = category.Name;
        }

        public Category( ResultGetTree.CategoriesStruct category ) {
            _id            = category.id;
            _title         = category.Name;
            // A missing array becomes an empty one, so tree-built categories never expose null.
            _subcategories = new Subcategory[category.SubCategories == null ? 0 : category.SubCategories.Length];
            for( int s = 0; s < _subcategories.Length; s++ ) {
                // Each subcategory receives this category's id and title as its parent.
                _subcategories[s] = new Subcategory( category.SubCategories[s], _id, _title );
            }
            _albums = new Album[category.Albums == null ? 0 : category.Albums.Length];
            for( int a = 0; a < _albums.Length; a++ ) {
                // Albums directly in the category get subcategory id 0 and a null subcategory
                // name.
                _albums[a] = new Album( category.Albums[a], _id, _title, 0, null );
            }
        }

        public int id {
            get { return _id; }
        }

        public string Title {
            get { return _title; }
        }

        public Subcategory[] Subcategories {
            get { return _subcategories; }
        }

        public Album[] Albums {
            get { return _albums; }
        }
    }
}
