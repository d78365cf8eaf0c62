/*
 * Turns a statistics struct into read-only objects for an album and, when present, for each of its
 * images.
 */
namespace CalvoLio.libCalvoLio {
    /// <summary>
    /// An album's transfers in one month; Images is null unless the image statistics were asked for.
    /// </summary>
    public class AlbumStats {
        private StatsStruct _stats;
        private ImageStats[] _images;

        public AlbumStats( StatsStruct stats ) {
            _stats = stats;
            // A null Images leaves _images null, so readers of Images must check for it.
            if( stats.Images != null ) {
                _images = new ImageStats[stats.Images.Length];
                // Builds one ImageStats per entry in the struct's order. Nested Images of those
                // entries are not read.
                for( int i = 0; i < _images.Length; i++ ) {
                    _images[i] = new ImageStats( stats.Images[i] );
                }
            }
        }

        public AlbumStats( ResultAlbumsGetStats result ) : this( result.Album ) {}

        public int id {
            get { return _stats.id; }
        }

        public long Bytes {
            get { return _stats.Bytes; }
        }

        public int Hits {
            get { return _stats.Hits; }
        }

        public ImageStats[] Images {
            get { return _images; }
        }
    }

    /// <summary>
    /// An image's transfers in one month.
    /// </summary>
    public class ImageStats {
        private StatsStruct _stats;

        /// <summary>
        /// Keeps the struct as is; only id, Bytes and Hits are exposed.
        /// </summary>
        public ImageStats( StatsStruct stats ) {
            _stats = stats;
        }

        public ImageStats( ResultImagesGetStats result ) : this( result.Image ) {}

        public int id {
            get { return _stats.id; }
        }

        public long Bytes {
            get { return _stats.Bytes; }
        }

        public int Hits {
            get { return _stats.Hits; }
        }
    }
}
