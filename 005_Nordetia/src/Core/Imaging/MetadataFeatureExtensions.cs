/*
 * A fixed table maps each listed ImageFileType to the combination of metadata operations allowed
 * for it, such as reading EXIF or writing an XMP sidecar. The static constructor fills the table
 * once, and IsFeatureMetadataSupported checks a requested flag set against it. The table is never
 * changed after it is built.
 */
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Imaging
{
    public static class MetadataFeatureExtensions
    {
        /// <summary>
        /// Keys are boxed ImageFileType values; lookup is a linear search, which is enough for the
        /// five entries added below.
        /// </summary>
        private static ListDictionary _imageFileTypeToMetadataFeatureMap;

        static MetadataFeatureExtensions()
        {
            _imageFileTypeToMetadataFeatureMap = new ListDictionary();

            _imageFileTypeToMetadataFeatureMap.Add(ImageFileType.Jpeg, MetadataFeatures.ReadExif |
                                                                       MetadataFeatures.ReadEmbeddedXmp |
                                                                       MetadataFeatures.WriteExif |
                                                                       MetadataFeatures.WriteEmbeddedXmp);

            _imageFileTypeToMetadataFeatureMap.Add(ImageFileType.Png, MetadataFeatures.ReadExif |
                                                                       MetadataFeatures.ReadSidecarXmp |
                                                                       MetadataFeatures.WriteXmpSidecar);

            _imageFileTypeToMetadataFeatureMap.Add(ImageFileType.Tiff, MetadataFeatures.ReadExif |
                                                                       MetadataFeatures.ReadEmbeddedXmp |
                                                                       MetadataFeatures.WriteExif |
                                                                       MetadataFeatures.WriteEmbeddedXmp);

            _imageFileTypeToMetadataFeatureMap.Add(ImageFileType.Heic, MetadataFeatures.ReadEmbeddedXmp |
                                                                      MetadataFeatures.ReadSidecarXmp |
                                                                      MetadataFeatures.WriteXmpSidecar);

            _imageFileTypeToMetadataFeatureMap.Add(ImageFileType.Raw, MetadataFeatures.ReadSidecarXmp |
                                                                      MetadataFeatures.WriteXmpSidecar);
        }

       [MethodImpl( MethodImplOptions.NoInlining )]
        public static bool IsFeatureMetadataSupported( this ImageFileType imageFileType, MetadataFeatures feature )
        {
            // True only when every bit of feature is present, so a combined request such as
            // ReadExif with WriteExif fails for Png; a feature value of zero always matches. A
            // type missing from the table yields null, and unboxing that null throws
            // NullReferenceException.
            return ( (MetadataFeatures)_imageFileTypeToMetadataFeatureMap[imageFileType] & feature ) == feature;
        }        
    }}
