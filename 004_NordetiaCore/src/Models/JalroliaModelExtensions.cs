/*
 * Reads one file's entry from XML with a forward-only XmlReader, collecting its path, image id,
 * album names and person face boxes, then turns those boxes into pixel face regions.
 * ReadJalroliaFileData drives the parse and hands the reader to the list readers on
 * AlbumCollection or PersonDataCollection, and each list reader passes it to the per-item reader
 * for every matching child. Every reader returns while resting on its own end tag, so the caller's
 * next Read() steps past it and the shared position stays in step.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

using Nordetia.Repository.Models;

namespace Nordetia.Core.Models;

public static class JalroliaModelExtensions
{
    /// <summary>
    /// Expects the reader on the AlbumCollection start tag. A self-closing tag has no end tag to
    /// stop on, so it returns an empty list at once instead of reading on into the nodes that
    /// follow.
    /// </summary>
    public static List<JalroliaAlbumData> ReadJalroliaAlbumDataList(this XmlReader reader)
    {
        var jalroliaAlbumDataList = new List<JalroliaAlbumData>();
        
        if (!reader.IsEmptyElement)
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "AlbumData":
                            var faceData = reader.ReadJalroliaAlbumData();
                            jalroliaAlbumDataList.Add(faceData);
                            break;
                    }
                }

                // Stopping here leaves the reader on the collection's end tag for
                // ReadJalroliaFileData to step past.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "AlbumCollection")
                {
                    break;
                }
            }
        }

        return jalroliaAlbumDataList;
    }
    
    /// <summary>
    /// Only the Name child is kept; the loop runs until the AlbumData end tag.
    /// </summary>
    public static JalroliaAlbumData ReadJalroliaAlbumData(this XmlReader reader)
    {
        var jalroliaAlbumData = new JalroliaAlbumData();
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                switch (reader.Name)
                {
                    case "Name":
                        jalroliaAlbumData.Name = reader.ReadElementContentAsString();
                        break;
                }
            }
            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "AlbumData")
            {
                break;
            }
        }

        return jalroliaAlbumData;
    }

    /// <summary>
    /// Reads the PersonData children until the closing PersonDataCollection tag. Each entry is
    /// parsed by ReadJalroliaPersonData.
    /// </summary>
    public static List<JalroliaPersonData> ReadJalroliaPersonDataList(this XmlReader reader)
    {
        var jalroliaPersonDataList = new List<JalroliaPersonData>();
        // As with the album list, a self-closing PersonDataCollection holds nothing and has no end
        // tag to wait for.
        if (reader.IsEmptyElement)
        {
            return jalroliaPersonDataList;
        }
        
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                switch (reader.Name)
                {
                    case "PersonData":
                        var faceData = reader.ReadJalroliaPersonData();
                        jalroliaPersonDataList.Add(faceData);
                        break;
                }
            }

            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "PersonDataCollection")
            {
                break;
            }
        }

        return jalroliaPersonDataList;
    }

    public static JalroliaPersonData ReadJalroliaPersonData(this XmlReader reader)
    {
        var jalroliaPersonData = new JalroliaPersonData();
        while (reader.Read())
        {
            // The loop keeps reading while the current node is one of the five fields, because
            // each ReadElementContent call already moves on to the next node. In
            // <X>0.1</X><Y>0.2</Y>, reading X leaves the reader on Y's start tag; a plain Read()
            // at that point would skip Y.
            while (reader.NodeType == XmlNodeType.Element && reader.Name is "Name" or "X" or "Y" or "W" or "H")
            {
                switch (reader.Name)
                {
                    case "Name":
                        jalroliaPersonData.Name = reader.ReadElementContentAsString();
                        break;
                    case "X":
                        // ReadElementContentAsDouble throws if the text is not a valid number, and
                        // the exception passes up through the readers above.
                        jalroliaPersonData.X = reader.ReadElementContentAsDouble();
                        break;
                    case "Y":
                        jalroliaPersonData.Y = reader.ReadElementContentAsDouble();
                        break;
                    case "W":
                        jalroliaPersonData.W = reader.ReadElementContentAsDouble();
                        break;
                    case "H":
                        jalroliaPersonData.H = reader.ReadElementContentAsDouble();
                        break;
                }
            }
            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "PersonData")
            {
                break;
            }
        }

        return jalroliaPersonData;
    }

    public static JalroliaFileData ReadJalroliaFileData(this XmlReader reader)
    {
        var jalroliaFileData = new JalroliaFileData();
        while (reader.Read())
        {
            // Reading Path or ImageId leaves the reader on the next node, which in non-indented
            // XML is already the next element, so it is looked at before Read() moves on.
            while (reader.NodeType == XmlNodeType.Element && reader.Name is "Path" or "ImageId")
            {
                if (reader.Name == "Path")
                    jalroliaFileData.Path = reader.ReadElementContentAsString();
                else
                    jalroliaFileData.ImageId = reader.ReadElementContentAsString();
            }
            // Whether the node was left by the loop above or reached by Read(), the two
            // collections are dispatched here; each list reader returns on its collection's end
            // tag.
            if (reader.NodeType == XmlNodeType.Element)
            {
                switch (reader.Name)
                {
                    case "AlbumCollection":
                        jalroliaFileData.AlbumCollection = reader.ReadJalroliaAlbumDataList();
                        break;
                    case "PersonDataCollection":
                        jalroliaFileData.PersonDataCollection = reader.ReadJalroliaPersonDataList();
                        break;
                }
            }
            // The FileData end tag ends the parse, so the reader should sit on the FileData start
            // tag when this is called.
            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "FileData")
            {
                break;
            }
        }

        return jalroliaFileData;
    }
    
    /// <summary>
    /// Each stored value is multiplied by the matching image side and truncated to int: X 0.25 on
    /// an 800-pixel width gives 200, and W 0.333 on a 300-pixel width gives 99.9, cut to 99. The
    /// list holds one region per PersonData entry, in order, carrying its name.
    /// </summary>
    public static List<MetadataFaceRegion> BuildMetaDataFaceRegions(this JalroliaFileData fileData, Size imageDimensions)
    {
        var fileRegions = new List<MetadataFaceRegion>();
        
        foreach (var personData in fileData.PersonDataCollection)
        {
            fileRegions.Add(new MetadataFaceRegion
            {
                X = (int)(personData.X * imageDimensions.Width),
                Y = (int)(personData.Y * imageDimensions.Height),
                Width = (int)(personData.W * imageDimensions.Width),
                Height = (int)(personData.H * imageDimensions.Height),
                PersonName = personData.Name,
            });
        }

        return fileRegions;
    }
}
