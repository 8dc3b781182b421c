using System.Text.Json.Serialization;

namespace CALTADEX.ImageLib
{
    public sealed class Image
    {
        /// <summary>
        /// The page array is kept by reference and is expected in container order; callers index
        /// pages by position.
        /// </summary>
        public Image(string type, string path, Page[] page, Mimera.MimeraHash.Verification cyverification)
        {
            this.path = path;
            this.type = type;
            this.page = page;
            // Holds checksum verification state for Cytiva datasets and stays with the image for
            // reporting.
            this.cyverification = cyverification;
        }


        /// <summary>
        /// Type is a text string describing the image container and storage
        /// scheme used (e.g. "GEL/TIFF" or "STD/PNG").
        /// </summary>
        public string type { get; private set; }
        /// <summary>
        /// Path is the full system path to the main file of an image 
        /// (useful for further container-specific operations such as 
        /// parsing).
        /// </summary>
        public string path { get; private set; }
        /// <summary>
        /// Array of Image processing pages, composed in the order the overall
        /// container stores pages.
        /// </summary>
        public Page[] page { get; private set; }

        /// <summary>
        /// Only applies to some Cytiva datasets, which contain an additional
        /// file providing checksum values that verify the contents of the image.
        /// This object gives indication of whether the images included checksums
        /// and if so if they were verified positively.
        /// </summary>
        public Mimera.MimeraHash.Verification cyverification { get; private set; }
    }
}
