/*
 * Returned by IImageMetadataReader.ReadImageAttributes as a value-copied struct of file type,
 * pixel dimensions, file size, nullable dates and orientation.
 */
using System;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Imaging
{
    public struct ImageAttributes
    {
        public ImageFileType FileType;
        public int Height;
        public int Width;
        public long FileSize;
        public DateTime? DateTaken;
        public MetadataEnums.Orientations Orientation;
        public DateTime? MetadataDate;
    }
}
