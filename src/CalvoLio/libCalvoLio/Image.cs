/*
 * Wraps three service answers about an image: its details, its original address and its camera
 * EXIF fields. Each class copies the struct out of its result's Image field and exposes its fields
 * read-only.
 */
namespace CalvoLio.libCalvoLio {
    /// <summary>
    /// An image of an album; only id is set when built from a short listing.
    /// </summary>
    public class Image {
        /// <summary>
        /// When only id is filled, the other properties read as null or 0, the struct's defaults.
        /// </summary>
        private ResultImagesGetInfo.ImageStruct _image;

        public Image( ResultImagesGetInfo.ImageStruct image ) {
            _image = image;
        }

        public Image( ResultImagesGetInfo result ) : this( result.Image ) {}

        public int id {
            get { return _image.id; }
        }

        public string FileName {
            get { return _image.FileName; }
        }

        public string Caption {
            get { return _image.Caption; }
        }

        public string Keywords {
            get { return _image.Keywords; }
        }

        public int Position {
            get { return _image.Position; }
        }

        public int Width {
            get { return _image.Width; }
        }

        public int Height {
            get { return _image.Height; }
        }

        public int Size {
            get { return _image.Size; }
        }

        public string MD5Sum {
            get { return _image.MD5Sum; }
        }

        public string Date {
            get { return _image.Date; }
        }
    }

    /// <summary>
    /// Holds only the image id and the address of its original file, taken from an images.getURLs
    /// answer.
    /// </summary>
    public class ImageURL {
        private ResultImagesGetURLs.URLsStruct _urls;

        public ImageURL( ResultImagesGetURLs result ) {
            _urls = result.Image;
        }

        public int id {
            get { return _urls.id; }
        }

        public string OriginalURL {
            get { return _urls.OriginalURL; }
        }
    }

    /// <summary>
    /// The camera's EXIF fields; each is null when the image does not carry it.
    /// </summary>
    public class EXIFinfo {
        private ResultImagesGetEXIF.EXIFStruct _exif;

        /// <summary>
        /// Copies the struct from the answer's Image field.
        /// </summary>
        public EXIFinfo( ResultImagesGetEXIF result ) {
            _exif = result.Image;
        }

        public int id {
            get { return _exif.id; }
        }

        public string Make {
            get { return _exif.Make; }
        }

        public string Model {
            get { return _exif.Model; }
        }

        public string DateTimeOriginal {
            get { return _exif.DateTimeOriginal; }
        }
    }
}
