/*
 * Reads a Jalrolia sidecar XML file into JalroliaFileData with a forward-only XmlReader, and turns
 * its person entries into pixel face regions. ReadJalroliaFileData walks the FileData root,
 * reading path and image_id itself and handing each collection element to a list reader. Each list
 * reader calls the single-item reader for every AlbumData or PersonData child it meets. Each
 * reader stops on the end element of the node it was given, so its caller resumes from that
 * position. The shared reader's position is the only state passed between them.
 */
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public static class JalroliaModelExtensions
    {
        #region Deserialization
        public static List<JalroliaAlbumData> ReadJalroliaAlbumDataList(this XmlReader reader)
        {
            var AlbumCollection = new List<JalroliaAlbumData>();

            // An empty <AlbumCollection/> has no end element to stop on, so looping would consume
            // the parent's following nodes; returning here leaves the reader on the start element
            // for the caller.
            if (reader.IsEmptyElement)
            {
                return AlbumCollection;
            }

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "AlbumData":
                            // Returns with the reader on </AlbumData>, which the end check below
                            // passes over because the name is not AlbumCollection.
                            var album = reader.ReadJalroliaAlbumData();
                            AlbumCollection.Add(album);

                            break;
                    }
                }

                // Stopping on the collection's own end element lets ReadJalroliaFileData carry on
                // with the next child of FileData.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "AlbumCollection")
                {
                    break;
                }
            }

            return AlbumCollection;
        }

        public static JalroliaAlbumData ReadJalroliaAlbumData(this XmlReader reader)
        {
            var album = new JalroliaAlbumData();

            // Expects the reader on an AlbumData start element and reads up to its end element;
            // only a name child is kept, and other children are skipped.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "name":
                            // ReadElementContentAsString leaves the reader on the node after
                            // </name>, so in non-indented XML the </AlbumData> end is caught by
                            // the check below in this same pass.
                            album.Name = reader.ReadElementContentAsString();

                            break;
                    }
                }

                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "AlbumData")
                {
                    break;
                }
            }

            return album;
        }

        public static List<JalroliaPersonData> ReadJalroliaPersonDataList(this XmlReader reader)
        {
            var PersonDataCollection = new List<JalroliaPersonData>();

            // Same reason as for the album list: an empty <PersonDataCollection/> has no end
            // element to stop on.
            if (reader.IsEmptyElement)
            {
                return PersonDataCollection;
            }

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "PersonData":
                            var person = reader.ReadJalroliaPersonData();
                            PersonDataCollection.Add(person);

                            break;
                    }
                }

                // As with albums, the reader is left on this end element for ReadJalroliaFileData
                // to continue from.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "PersonDataCollection")
                {
                    break;
                }
            }

            return PersonDataCollection;
        }

        public static JalroliaPersonData ReadJalroliaPersonData(this XmlReader reader)
        {
            var person = new JalroliaPersonData();

            while (reader.Read())
            {
                // Reading a value leaves the reader on the next node, which in non-indented XML is
                // already the next value element, so it is looked at before Read() moves on.
                while (reader.NodeType == XmlNodeType.Element && reader.Name is "name" or "x" or "y" or "w" or "h")
                {
                    switch (reader.Name)
                    {
                        case "name":
                            person.Name = reader.ReadElementContentAsString();

                            break;
                        // The coordinates are read as doubles; BuildMetaDataFaceRegions multiplies
                        // them by the image width or height.
                        case "x":
                            person.X = reader.ReadElementContentAsDouble();

                            break;
                        case "y":
                            person.Y = reader.ReadElementContentAsDouble();

                            break;
                        case "w":
                            person.W = reader.ReadElementContentAsDouble();

                            break;
                        case "h":
                            person.H = reader.ReadElementContentAsDouble();

                            break;
                    }
                }

                // After the inner loop the reader may already be on </PersonData>, which ends the
                // item here without another Read().
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "PersonData")
                {
                    break;
                }
            }

            return person;
        }

        public static JalroliaFileData ReadJalroliaFileData(this XmlReader reader)
        {
            var fileData = new JalroliaFileData();

            while (reader.Read())
            {
                // Same as for a person's values: the element after path or image_id is looked at
                // before Read() moves on.
                while (reader.NodeType == XmlNodeType.Element && reader.Name is "path" or "image_id")
                {
                    if (reader.Name == "path")
                        fileData.Path = reader.ReadElementContentAsString();
                    else
                        fileData.ImageId = reader.ReadElementContentAsString();
                }
                // Checked in the same pass as the inner loop because reading image_id or path can
                // leave the reader right on a collection element, which the next Read() would
                // skip.
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "AlbumCollection":
                            // The list reader returns on </AlbumCollection>, so the end-element
                            // check below does not stop until </FileData> is reached.
                            fileData.AlbumCollection = reader.ReadJalroliaAlbumDataList();

                            break;
                        case "PersonDataCollection":
                            fileData.PersonDataCollection = reader.ReadJalroliaPersonDataList();

                            break;
                    }
                }
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    // "FileData" = Root of the sidecar XML file.
                    if (reader.Name == "FileData")
                    {
                        break;
                    }
                }
            }

            return fileData;
        }
        #endregion

        // Now that we have deserialized an XML file containing Jalrolia image metadata, build a list of MetadataFaceRegion items.
        //      This list will be added to the NordetiaImage record after it is saved to the database.
        public static List<MetadataFaceRegion> BuildMetaDataFaceRegions(this JalroliaFileData fileData, Size imageDimensions)
        {
            // PersonDataCollection must be set, since foreach over null throws; an empty
            // collection yields an empty list.
            var faceRegionCollection = new List<MetadataFaceRegion>();
            foreach (var jalroliaPersonData in fileData.PersonDataCollection)
            {
                // Each relative value is scaled by the image size and cast to int, which truncates
                // toward zero: X 0.25 on a 4000 px wide image gives 1000, and W 0.1234 on a 1000
                // px wide image gives 123.
                faceRegionCollection.Add(new MetadataFaceRegion
                {
                    X = (int)(jalroliaPersonData.X * imageDimensions.Width),
                    Y = (int)(jalroliaPersonData.Y * imageDimensions.Height),
                    Width = (int)(jalroliaPersonData.W * imageDimensions.Width),
                    Height = (int)(jalroliaPersonData.H * imageDimensions.Height),
                    PersonName = jalroliaPersonData.Name
                });
            }

            return faceRegionCollection;
        }
    }
}
