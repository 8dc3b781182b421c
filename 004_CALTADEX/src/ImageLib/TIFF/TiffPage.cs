namespace CALTADEX.ImageLib.TIFF
{
    /// <summary>
    /// Contains logic to transform TIFF container data to an ImageLib Page.
    /// </summary>
    public static class TiffPage
    {
        /// <summary>
        /// Transform TIFF tags values to an equivalent ImageLib Page object - not much more than
        /// relabeling fields in most cases.
        /// </summary>
        public static Page PageFromTags(string name, Tag[] tags)
        {
            var page = new Page();
            page.name = name;
            // Missing size tags give 0, which makes every grey lookup return -1.
            page.width = (int)(Tag.find(tags, TagID.ImageWidth)?.intValue ?? 0);
            page.height = (int)(Tag.find(tags, TagID.ImageLength)?.intValue ?? 0);
            
            page.samplesPerPixel = (int)(Tag.find(tags, TagID.SamplesPerPixel)?.intValue ?? 1);
            var bitsPerSampleTag = Tag.find(tags, TagID.BitsPerSample);
            // BitsPerSample may hold one value per channel; only the first is used, and a missing
            // tag gives the TIFF default of one bit.
            page.bitsPerSample = bitsPerSampleTag == null ? 1 : (int)((bitsPerSampleTag.wordArrayValue == null) ? 
                bitsPerSampleTag.intValue : bitsPerSampleTag.wordArrayValue[0]);


            var resUnitTag = Tag.find(tags, TagID.ResolutionUnit);
            if(resUnitTag == null)
            {
                // -1 marks a physical scale as unknown.
                page.mmscalex = page.mmscaley = -1;
            } 
            else if (resUnitTag.intValue == 2)
            {
                // inches
                page.mmscalex = 1/(Tag.find(tags,TagID.XResolution)?.rationalValue ?? 1) * 25.4;
                page.mmscaley = 1/(Tag.find(tags,TagID.YResolution)?.rationalValue ?? 1) * 25.4;
            }
            else if (resUnitTag.intValue == 3)
            {
                // Unit 3 is centimetres: 100 per cm gives 10/100 = 0.1 mm per pixel.
                page.mmscalex = 10/(Tag.find(tags,TagID.XResolution)?.rationalValue ?? 1);
                page.mmscaley = 10/(Tag.find(tags,TagID.YResolution)?.rationalValue ?? 1);
            }
            else
                page.mmscalex = page.mmscaley = -1;
            // maps metadata from the tags (tags are simple int identifiers in file format)
            // to Dictionary entries (tags are formatted/parsed into a more useful representation)
            page.metadata = new Dictionary<string, object>();
            foreach(var tag in tags)
            {
                // Dictionary-valued tags are flattened into the page metadata; a key already
                // present makes Add throw.
                if( tag.value is IDictionary<string,object> mdict)
                {
                    foreach (var v in mdict)
                        page.metadata.Add(v.Key, v.Value);
                }
                else
                    page.metadata.Add(tag.id.ToString(), tag.value);
            }

            return page;
        }
    }
}
