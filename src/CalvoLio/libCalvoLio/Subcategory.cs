/*
 * Holds a subcategory's id, title, parent category id and albums, filled from one of three result
 * structures. Only the tree-based constructor builds albums; the other two leave Albums null, and
 * the parameterless one leaves every field at its default.
 */
namespace CalvoLio.libCalvoLio {
    public class Subcategory {
        private int _id;
        private string _title;
        private int _categoryID;
        private Album[] _albums;

        public Subcategory() {}

        public Subcategory( ResultSubcategoriesGet.SubCategoriesStruct subcategory, int categoryID ) {
            _id               = subcategory.id;
            _title            = subcategory.Title;
            _categoryID       = categoryID;
            // Albums is null after this constructor, so callers must null-check before iterating.
            _albums           = null;
        }

        public Subcategory( ResultSubcategoriesGetAll.SubCategoriesStruct subcategory ) {
            _id               = subcategory.id;
            _title            = subcategory.Title;
            // The parent id is read from the nested Category structure rather than passed in.
            _categoryID       = subcategory.Category.id;
            _albums           = null;
        }

        public Subcategory( ResultGetTree.SubCategoriesStruct subcategory, int categoryID, string categoryName ) {
            _id               = subcategory.id;
            _title            = subcategory.Name;
            _categoryID       = categoryID;
            // A missing album list becomes an empty array, so this constructor never leaves Albums
            // null.
            if( subcategory.Albums == null ) {
                _albums = new Album[0];
            } else {
                _albums = new Album[subcategory.Albums.Length];
                for( int a = 0; a < subcategory.Albums.Length; a++ ) {
                    // Each album receives the parent category and subcategory ids and names, so it
                    // carries its own place in the tree.
                    _albums[a] = new Album( subcategory.Albums[a], categoryID, categoryName, subcategory.id, subcategory.Name );
                }
            }
        }

        public int id {
            get { return _id; }
        }

        public string Title {
            get { return _title; }
        }

        public int Category {
            get { return _categoryID; }
        }
        public Album[] Albums {
            get { return _albums; }
        }
    }
}
