/*
 * Reads person regions and album keywords from a read-only SQLite person.db under a library root,
 * and writes them as one XML data file in that root. CreateExportXMLFile checks the root and
 * stores it and the cancellation token in fields. It then runs CreateXMLFileData, which fills
 * fileDataMap with one FileData per image, and after that CreateFileData, which serializes that
 * map. The two steps share state only through those fields, so they must run in that order within
 * one call. Cancellation stops the database scan early and skips writing, so any XML file already
 * there is left untouched.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace Nordetia.Core.Services.Import
{
    public class JalroliaExportService : ServiceBase, IJalroliaExportService
    {
        /// <summary>
        /// Maps an image id to its export record; CreateXMLFileData rebuilds it on each call and
        /// CreateFileData reads it.
        /// </summary>
        private Dictionary<string, FileData> fileDataMap;
        /// <summary>
        /// Library root set by CreateExportXMLFile; it is both the prefix of each image path and
        /// the folder the XML file goes to.
        /// </summary>
        private string exportPath;
        /// <summary>
        /// Token from the current export call, checked once per database row and again before
        /// serialization.
        /// </summary>
        private CancellationToken token;

        public JalroliaExportService()
            : base("JalroliaExportService")
        {
        }

        /// <summary>
        /// Runs the export with no way to cancel it.
        /// </summary>
        public void CreateExportXMLFile(string rootPath)
        {
            CreateExportXMLFile(rootPath, CancellationToken.None);
        }

        public void CreateExportXMLFile(string rootPath, CancellationToken token)
        {
            // An empty string is rejected as well as null, and both are reported as
            // ArgumentNullException.
            if (string.IsNullOrEmpty(rootPath)){
                throw new ArgumentNullException("rootPath");
            }

            exportPath = rootPath;
            this.token = token;

            Logger.Trace("BEGIN CreateExportXML: {0}", rootPath);

            string dbpath = Path.Combine(rootPath, "person.db");

            // The two fields above are already set when this throws, but fileDataMap and the XML
            // file are not touched.
            if (!File.Exists(dbpath))
            {
                throw new InvalidOperationException("Can not create export XML for the library: " + rootPath + ". The file person.db does not exist.");
            }

            // ReadOnly mode opens the existing database without allowing writes; a missing file
            // was already ruled out above.
            string connectionstring = "Data Source=" + dbpath + ";Mode=ReadOnly";

            try
            {
                this.CreateXMLFileData(connectionstring);
            }
            catch(Exception e)
            {
                Logger.Fatal(e, "Exception happened while creating xml file");
                // The wrapped message names the step that failed, and the original exception stays
                // as InnerException.
                throw new Exception("CreateXMLFileData "+ e.Message + "\nCheck (Nordetia.Log) AppData/Talvabex/Temp folder for more details.", e);
            }

            // A cancelled scan can leave fileDataMap partly filled; returning here keeps that
            // partial data from being written.
            if (token.IsCancellationRequested)
            {
                return; 
            }

            try
            {
                this.CreateFileData();
            }
            catch (Exception se)
            {
                Logger.Fatal(se, "Exception happened while creating data file.");
                throw new Exception("CreateFileData "+ se.Message + "\nCheck (Nordetia.Log) AppData/Talvabex/Temp folder for more details.", se);
            }
        }

        /// <summary>
        /// Returns true only when the XML data file existed under rootPath and was handed to the
        /// delete helper; returns false when no such file is present.
        /// </summary>
        public bool DeleteLibraryXmlFile(string rootPath)
        {
            Logger.Trace("DeleteLibraryXmlFile {0}", rootPath);

            string path = System.IO.Path.Combine(rootPath, Constants.XML_DATA_FILE);

            if (File.Exists(path))
            {
                IOUtilities.DeleteFile(path, 10);

                Logger.Debug("XML file deleted successfully ");

                return true;
            }
            else
            {
                Logger.Info("XML library file could not found {0}", rootPath );

                return false;
            }

        }

        /// <summary>
        /// Streams every person row joined to its image, ordered by image id, and groups the rows
        /// into fileDataMap. The first row of each image creates its FileData and looks up its
        /// albums on a second connection. Each row's pixel box is divided by the image's stored
        /// width and height to give fractions. Example: X 100 and W 200 with a width of 1000 give X
        /// 0.1 and W 0.2.
        /// </summary>
        private void CreateXMLFileData(string connectionString)
        {
            this.fileDataMap = new Dictionary<string, FileData>();

            Logger.Debug("JalroliaExportService::CreateXMLFileData {0}", connectionString);

            using (SqliteConnection conn = new SqliteConnection(connectionString))
            {
                conn.Open();

                try
                {
                    Logger.Info("Extracting Persons information from database started ");

                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // The reader indexes used below follow this column order: 0 name, 1 to 4
                        // the box, 5 image id, 6 and 7 image size, 8 relative path.
                        cmd.CommandText = "SELECT Name,XMP_X,XMP_Y,XMP_W,XMP_H,imageid, XMPtoImageWidthX, XMPtoImageHeightY, relativepath from Persons,Images where Persons.ImageID=Images.ID order by Persons.ImageID";
                        cmd.CommandType = System.Data.CommandType.Text;


                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Returning here leaves the using blocks, which closes the reader
                                // and the connection; the map then holds only the rows read so
                                // far.
                                if (token.IsCancellationRequested)
                                {
                                    return;
                                }

                                // Setup all necessary variables for bulding up Person collection file
                                string imageId = reader[5].ToString();

                                // if image id is new add a new shapshot data object with image id

                                if (!fileDataMap.ContainsKey(imageId))
                                {
                                    // The record's path is the export root, a forward slash and
                                    // the row's relative path; this block runs once per image, not
                                    // once per person row.
                                    string path = exportPath + "/" + reader[8]?.ToString();
                                    var fileData = new FileData();
                                    fileData.AlbumCollection = new List<AlbumData>();
                                    fileData.ImageId = imageId;
                                    fileData.Path = path;
                                    fileData.PersonDataCollection = new List<PersonData>();

                                    // If the album lookup fails, the error is logged and the image
                                    // keeps the empty album list set above; finally adds the entry
                                    // either way.
                                    try
                                    {
                                        fileData.AlbumCollection = GetAlbumDataCollection(connectionString, imageId);
                                    }
                                    catch(Exception e)
                                    {
                                        Logger.Trace("No Albums for image " + imageId + ".");
                                        Logger.Error(string.Format("Error in finding Albums :{0}", e));
                                        Logger.Error("No album for the Image");
                                    }
                                    finally
                                    {
                                        fileDataMap.Add(imageId, fileData);
                                    }                                
                                }


                                bool isDuplicate = false;
                                var personName = reader[0] as string;
                                // Indexes 6 and 7 are the image's width and height. The cast needs
                                // integer values; any other stored type throws and ends the whole
                                // scan.
                                double width = (long)reader[6];

                                double height = (long)reader[7];


                                // The division is done in double because width is a double, so a
                                // zero width gives infinity or NaN instead of throwing.
                                double tempX = (long)reader[1] / width;

                                double tempY = (long)reader[2] / height;

                                double tempW = (long)reader[3] / width;

                                double tempH = (long)reader[4] / height;

                                // A row is a duplicate when the same name already has a box on
                                // this image whose four fractions each differ by at most 0.01.
                                // Example: with an earlier X of 0.100 and equal Y, W and H, a new
                                // X of 0.105 is dropped and a new X of 0.115 is kept.
                                foreach (var person in fileDataMap[imageId].PersonDataCollection.Where(q => q.Name == personName))
                                {
                                    if (Math.Abs(tempX - person.X) <= 0.01 && Math.Abs(tempY - person.Y) <= 0.01 && Math.Abs(tempW - person.Width) <= 0.01 && Math.Abs(tempH - person.Height) <= 0.01)
                                    {
                                        isDuplicate = true;
                                        break;
                                    }
                                }

                                if (!isDuplicate)
                                {
                                    PersonData person = new PersonData();
                                    person.Name = personName;
                                    person.X = tempX;
                                    person.Y = tempY;
                                    person.Width = tempW;
                                    person.Height = tempH;

                                    fileDataMap[imageId].PersonDataCollection.Add(person);
                                }
                            }
                        }

                    }

                    Logger.Info("Extracting Persons information from database ended successfully");
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        private List<AlbumData> GetAlbumDataCollection(string connectionString, string imageId)
        {
            List<AlbumData> AlbumDataCollection = new List<AlbumData>();

            using (SqliteConnection conn = new SqliteConnection(connectionString))
            {
                conn.Open();

                try
                {

                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT PersonTableAlbumsKeyWords.Value from PersonTableAlbumsKeyWords INNER JOIN PersonTable,Images,Elements WHERE PersonTable.ID=PersonTableAlbumsKeyWords.PersonTableId AND Images.ID=Elements.ImageID AND PersonTable.ImageID=Images.ID AND Elements.fileId=@fileID ORDER BY PersonTableAlbumsKeyWords.ID";
                        cmd.CommandType = System.Data.CommandType.Text;
                        // Binding the id as a parameter keeps its text out of the SQL string.
                        var para = new SqliteParameter("@fileID", imageId);
                        cmd.Parameters.Add(para);


                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                AlbumData albumData = new AlbumData();
                                albumData.Name = reader[0] as string;
                                AlbumDataCollection.Add(albumData);
                            }
                        }
                    }
                }
                finally
                {
                    conn.Close();
                }


            }

            return AlbumDataCollection;
        }



        /// <summary>
        /// Copies the map's values into a list, in the dictionary's enumeration order, and
        /// serializes the list with XmlSerializer to the XML data file under exportPath.
        /// File.Create replaces any existing file. The public fields of FileData, AlbumData and
        /// PersonData become elements.
        /// </summary>
        private void CreateFileData()
        {
            var xmlPath = Path.Combine(exportPath, Constants.XML_DATA_FILE);

            Logger.Info("File data collection is being serialized and saved to data file " + xmlPath);


            List<FileData> dataCollection = new List<FileData>();

            foreach (KeyValuePair<string, FileData> fileData in fileDataMap)
            {
                dataCollection.Add(fileData.Value);
            }

            var xs = new XmlSerializer(typeof(List<FileData>));

            using(var stream = File.Create(xmlPath))
            {
                xs.Serialize(stream, dataCollection);
                stream.Close();
            }
               

            Logger.Info("File data collection serialized and saved to data file successfully.");

        }
    }
}
