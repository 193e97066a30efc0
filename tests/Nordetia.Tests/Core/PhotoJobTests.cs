using System.Text;
using Chilkat;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.Windows.Tray.Services.Imaging.Metadata;
using Xunit;

namespace Nordetia.Tests.Core;

/// <summary>Jobs 5-8: photo details, batch tagging, search and metadata write-back, on the scanned face library.</summary>
[Collection(CoreContainer.Collection)]
public class PhotoJobTests
{
    static NordetiaImage Image(FaceLibrary l, long id) => l.App.Read(db => db.NordetiaImages
        .Include(i => i.NordetiaImageKeywords).ThenInclude(k => k.Keyword).Single(i => i.Id == id));

    static string[] Keywords(FaceLibrary l, long id) => Image(l, id).NordetiaImageKeywords.Select(k => k.Keyword.Text).OrderBy(t => t).ToArray();

    [Fact]
    public async Task Photo_details_are_changed_on_the_image_and_undone_and_rotation_goes_to_the_file_writer()
    {
        using var l = await FaceLibrary.Create();
        var commands = l.App.Resolve<ICommandManagerService>();
        var id = l.Ann1.NordetiaImageId.Value;
        var ids = new List<long> { id };
        var date = new DateTime(1999, 12, 31, 23, 59, 0);

        // As the photo viewer's info tab runs them.
        foreach (var command in new IUndoableCommand[]
        {
            new ChangeImageTitleCommand("Title", ids), new ChangeImageDescriptionCommand("Description", ids),
            new ChangeImageDateCommand(date, DatePrecision.FullDateTime, ids), new ChangeImageAuthorCommand("Author", ids),
            new ChangeImageCopyrightCommand("(c) Author", ids), new AssociateLocationToImageCommand(ids, null, null, "Norway", "Oslo", "Oslo", "Karl Johans gate 1"),
            new AssociateKeywordToImageCommand("beach", ids),
        })
            Assert.True(await commands.Execute(command), command.GetType().Name);

        var image = Image(l, id);
        Assert.Equal(("Title", "Description", date, "Author", "(c) Author"), (image.Title, image.Description, image.ImageDate, image.Author, image.Copyright));
        Assert.Equal(("Norway", "Oslo", "Karl Johans gate 1"), (image.AddressCountry, image.AddressCity, image.AddressLine));
        Assert.Equal(new[] { "beach" }, Keywords(l, id));
        // Each change marked its metadata section for write-back.
        Assert.True(image.DirtyMetadataSections.HasFlag(MetadataSections.Title) && image.DirtyMetadataSections.HasFlag(MetadataSections.Keywords));

        // Ctrl+Z on the keyword.
        Assert.True(await commands.Undo());
        Assert.Empty(Keywords(l, id));

        // Rotation writes the new orientation through the registered IImageMetadataWriter into the image file's EXIF:
        // one right turn is EXIF 6 (90° clockwise), two are 3 (180°).
        foreach (var expected in new[] { 6, 3 })
        {
            Assert.True(await commands.Execute(new RotateImageCommand(new[] { id }, RotationDirection.CW90)));
            Assert.Equal(expected, Image(l, id).ExifOrientation);
            Assert.Equal((ushort)expected, Exif.Read(Path.Combine(l.App.Photos, "faces", "ann1.jpg"))[Exif.Orientation]);
        }
    }

    [Fact]
    public async Task Batch_tagging_adds_a_keyword_to_several_images_and_removes_it_from_them()
    {
        using var l = await FaceLibrary.Create();
        var commands = l.App.Resolve<ICommandManagerService>();
        var ids = new List<long> { l.Ann1.NordetiaImageId.Value, l.Bob.NordetiaImageId.Value };

        Assert.True(await commands.Execute(new AssociateKeywordToImageCommand("holiday", ids)));
        Assert.True(await commands.Execute(new AssociateKeywordToImageCommand("holiday", ids)));
        Assert.All(ids, id => Assert.Equal(new[] { "holiday" }, Keywords(l, id)));
        Assert.Empty(Keywords(l, l.Ann2.NordetiaImageId.Value));

        var keyword = l.App.Read(db => db.Keywords.Single(k => k.Text == "holiday"));
        Assert.True(await commands.Execute(new DisassociateKeywordFromImageCommand(keyword.Id, ids)));
        Assert.All(ids, id => Assert.Empty(Keywords(l, id)));
        // The keyword no image uses any more is deleted with its last links, so no orphan is left behind.
        var keywords = l.App.Resolve<IKeywordService>();
        Assert.Empty(await keywords.FindOrphaned());
        Assert.True(await commands.Undo());
        Assert.All(ids, id => Assert.Equal(new[] { "holiday" }, Keywords(l, id)));
        Assert.Empty(await keywords.FindOrphaned());
        // Ctrl+Y removes it again from the keyword that Undo made anew.
        Assert.True(await commands.Redo());
        Assert.All(ids, id => Assert.Empty(Keywords(l, id)));

        // Removing a keyword from a selection that includes an image without it leaves it on the image that has it.
        Assert.True(await commands.Execute(new AssociateKeywordToImageCommand("work", new List<long> { ids[0] })));
        var work = l.App.Read(db => db.Keywords.Single(k => k.Text == "work"));
        Assert.True(await commands.Execute(new DisassociateKeywordFromImageCommand(work.Id, new List<long> { ids[1] })));
        Assert.Equal(new[] { "work" }, Keywords(l, ids[0]));
    }

    [Fact]
    public async Task Search_finds_images_by_person_keyword_and_folder()
    {
        using var l = await FaceLibrary.Create();
        var commands = l.App.Resolve<ICommandManagerService>();
        Assert.True(await commands.Execute(new AssociateFacesToPersonCommand(new[] { l.Ann1.Id, l.Ann2.Id }, "Ann")));
        Assert.True(await commands.Execute(new AssociateKeywordToImageCommand("beach", new List<long> { l.Ann2.NordetiaImageId.Value, l.Bob.NordetiaImageId.Value })));

        // The search workspace's criteria after "reset filters" (SearchViewModel), with one filter set each time.
        async Task<string[]> Search(Action<ImageFileSearchCriteria> filter)
        {
            var criteria = new ImageFileSearchCriteria
            {
                IncludedPeopleNames = new List<string>(), ExcludedPeopleNames = new List<string>(), IncludedGroupNames = new List<string>(),
                ExcludedGroupNames = new List<string>(), IncludedKeywords = new List<string>(), ExcludedKeywords = new List<string>(),
                FileNameFilter = "", MetadataFilter = "", LocationFilter = "",
                IncludedImageFileTypes = new[] { ImageFileType.Jpeg, ImageFileType.Png, ImageFileType.Tiff, ImageFileType.Heic, ImageFileType.Raw },
            };
            filter(criteria);
            using var scope = l.App.Scopes.Create();
            var found = await l.App.Resolve<IImageFileService>().GetWithSearchCriteria(criteria);
            return found.Select(f => f.Name).OrderBy(n => n).ToArray();
        }

        Assert.Equal(new[] { "ann1.jpg", "ann2.jpg" }, await Search(c => c.IncludedPeopleNames = new[] { "Ann" }));
        Assert.Equal(new[] { "ann2.jpg", "bob.jpg" }, await Search(c => c.IncludedKeywords = new[] { "beach" }));
        Assert.Equal(new[] { "ann2.jpg" }, await Search(c => { c.IncludedKeywords = new[] { "beach" }; c.IncludedPeopleNames = new[] { "Ann" }; }));
        Assert.Equal(new[] { "ann1.jpg" }, await Search(c => { c.IncludedPeopleNames = new[] { "Ann" }; c.ExcludedKeywords = new[] { "beach" }; }));
        Assert.Equal(new[] { "bob.jpg" }, await Search(c => c.BaseDirectory = Path.Combine(l.App.Photos, "faces", "sub")));
    }

    [Fact]
    public async Task Changed_details_are_written_back_into_the_file_through_the_registered_image_metadata_writer()
    {
        // On a machine with a German date and number form (set before the library starts its job thread, which takes it on).
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        using var l = await FaceLibrary.Create(LicenseType.Full);
        var settings = l.App.Resolve<ISettingsService>();
        var s = settings.GetSettings();
        s.ExportImageMetadata = true;
        await settings.UpdateSettings(s);
        var commands = l.App.Resolve<ICommandManagerService>();
        var ids = new List<long> { l.Bob.NordetiaImageId.Value };
        var path = Path.Combine(l.App.Photos, "faces", "sub", "bob.jpg");
        string ExifTool(string args)
        {
            using var exiftool = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("exiftool.exe", $"{args} \"{path}\"") { RedirectStandardOutput = true });
            return exiftool.StandardOutput.ReadToEnd();
        }
        // A rating another program put into the photo's XMP.
        ExifTool("-overwrite_original -XMP-xmp:Rating=3");
        Assert.True(await commands.Execute(new ChangeImageTitleCommand("Bob at work", ids)));
        Assert.True(await commands.Execute(new AssociateKeywordToImageCommand("work", ids)));
        Assert.True(await commands.Execute(new AssociateFacesToPersonCommand(new[] { l.Bob.Id }, "Bob")));
        Assert.True(await commands.Execute(new ChangeImageDateCommand(new DateTime(2021, 7, 4, 10, 30, 0), DatePrecision.FullDateTime, ids)));
        Assert.True(await commands.Execute(new ChangeImageAuthorCommand("Bob", ids)));
        Assert.True(await commands.Execute(new ChangeImageCopyrightCommand("(c) Bob", ids)));
        Assert.True(await commands.Execute(new AssociateLocationToImageCommand(ids, 59.9132, 10.751, "Norway", "Viken", "Oslo", "Karl Johans gate 1")));

        // Publishing the changes queued UpdateDirtyImagesMetadataJob; the background job manager runs it.
        await l.App.RunJobs();
        var image = l.App.Read(db => db.NordetiaImages.Single(i => i.Id == ids[0]));
        Assert.Equal((MetadataSections.None, null), (image.DirtyMetadataSections, image.MetadataWriteFailureMessage));
        var written = File.ReadAllText(path, Encoding.Latin1);
        Assert.Contains("Bob at work", written);
        // The keyword is in the file's keyword list, which the face regions' names are added to.
        Assert.Contains("<rdf:li>work</rdf:li>", written);
        // What the ExifTool step (ExifToolService) wrote, read back by exiftool.
        var tags = System.Text.Json.JsonDocument.Parse(ExifTool("-j -n")).RootElement[0];
        string[] Tags(params string[] names) => names.Select(n => tags.TryGetProperty(n, out var v) ? v.ToString() : null).ToArray();
        Assert.Equal(new[] { "2021:07:04 10:30:00", "Bob", "(c) Bob" }, Tags("DateTimeOriginal", "Artist", "Copyright"));
        Assert.Equal(new[] { "Norway", "Viken", "Oslo", "Karl Johans gate 1" },
            Tags("LocationCreatedCountryName", "LocationCreatedProvinceState", "LocationCreatedCity", "LocationCreatedSublocation"));
        // The position to its fraction of a second, and the other program's rating kept, with no backup copy left beside the photo.
        Assert.Equal(new[] { "59.9132", "N", "10.751", "E", "3" }, Tags("GPSLatitude", "GPSLatitudeRef", "GPSLongitude", "GPSLongitudeRef", "Rating"));
        Assert.False(File.Exists(path + "_original"));

        // Removing the position takes all of it out of the file.
        Assert.True(await commands.Execute(new AssociateLocationToImageCommand(ids, null, null, "Norway", "Viken", "Oslo", "Karl Johans gate 1")));
        await l.App.RunJobs();
        tags = System.Text.Json.JsonDocument.Parse(ExifTool("-j -n")).RootElement[0];
        Assert.Equal(new string[4], Tags("GPSLatitude", "GPSLatitudeRef", "GPSLongitude", "GPSLongitudeRef"));
        written = File.ReadAllText(path, Encoding.Latin1);

        // An ExifTool write that has nothing to write ends its operation, so the next one can start.
        var exif = l.App.Resolve<Nordetia.Core.Services.Imaging.IIfdMetadataWriterService>();
        Assert.True(exif.StartMetadataWriteOperation());
        Assert.True(exif.CommitToImage(path));
        Assert.True(exif.StartMetadataWriteOperation());

        // Switched off in the settings, nothing is written.
        s.ExportImageMetadata = false;
        await settings.UpdateSettings(s);
        Assert.True(await commands.Execute(new ChangeImageTitleCommand("Bob again", ids)));
        await l.App.RunJobs();
        Assert.Equal(written, File.ReadAllText(path, Encoding.Latin1));

        // Nor without a licence that has the ExportMetadata feature (NordetiaImageMetadataWriter).
        s.ExportImageMetadata = true;
        await settings.UpdateSettings(s);
        l.App.Licence.Valid = false;
        Assert.False(await l.App.Resolve<INordetiaImageMetadataWriter>().ConditionallyWriteImageMetadata(ids[0]));
        Assert.Equal(written, File.ReadAllText(path, Encoding.Latin1));
        System.Globalization.CultureInfo.CurrentCulture = culture;
    }

    /// <summary>An XMP packet as x:xmpmeta/rdf:RDF holding the given rdf:Description nodes.</summary>
    static Xml Packet(string descriptions)
    {
        var xml = new Xml();
        Assert.True(xml.LoadXml("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">"
            + descriptions + "</rdf:RDF></x:xmpmeta>"));
        return xml;
    }

    [Fact]
    public void Title_description_and_face_rectangles_written_by_the_xmp_provider_stay_whole_in_the_packet()
    {
        var xmp = new Xmp();
        // A packet without a Dublin Core description: the title goes into a new one, bound to the dc namespace.
        var noDc = Packet("<rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" xmp:Rating=\"3\" />");
        NordetiaXmpProvider.WriteTitle(noDc, "Beach");
        Assert.Equal(("Beach", "3"), (xmp.GetSimpleStr(noDc, "dc:title"), xmp.GetSimpleStr(noDc, "xmp:Rating")));
        Assert.Contains($"xmlns:dc=\"{NordetiaXmpProvider.NS_DCPURL}\"", noDc.GetXml());

        // Replacing the description keeps the properties its node holds as attributes.
        var withDc = Packet("<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" xmp:Rating=\"3\">"
            + "<dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">Old</rdf:li></rdf:Alt></dc:description></rdf:Description>");
        NordetiaXmpProvider.WriteDescription(withDc, "A day at the beach");
        Assert.Equal(("A day at the beach", "3"), (xmp.GetSimpleStr(withDc, "dc:description"), xmp.GetSimpleStr(withDc, "xmp:Rating")));

        // A face at the top left edge has left and top 0, written as "0".
        var regions = new MwgRegions();
        regions.RegionList.Add(new MwgRegion { Name = "Ann", Type = "Face", Area = new MwgArea(0.2, 0.5, 0.1, 0.25, "normalized") });
        Assert.Equal("0;0;0.2;0.5", NordetiaXmpProvider.CreateMicrosoftPhotoRegionsTree(regions).GetChildContent("MP:RegionInfo|MPRI:Regions|rdf:Bag|rdf:li|MPReg:Rectangle"));
    }

    [Fact]
    public void The_city_state_and_date_the_xmp_writer_sets_replace_those_already_in_the_packet()
    {
        // The app's XMP setters (MetadataXmlWriter, internal) that WindowsImageMetadataWriter runs on a file's packet.
        var writer = typeof(NordetiaXmpProvider).Assembly.GetType("MetadataXmlBridge.MetadataXmlWriter", true);
        // A packet as another program writes it, with a city, a state and an original date inside rdf:RDF.
        var packet = Packet("<rdf:Description rdf:about=\"\" xmlns:photoshop=\"http://ns.adobe.com/photoshop/1.0/\"><photoshop:City>Bergen</photoshop:City>"
            + "<photoshop:State>Vestland</photoshop:State></rdf:Description><rdf:Description rdf:about=\"\" xmlns:exif=\"http://ns.adobe.com/exif/1.0/\">"
            + "<exif:DateTimeOriginal>2020-01-01T12:00:00+01:00</exif:DateTimeOriginal></rdf:Description>");
        // Set twice, as each write-back of the photo does.
        for (int run = 0; run < 2; run++)
        {
            writer.GetMethod("SetCityName").Invoke(null, new object[] { packet, "Oslo" });
            writer.GetMethod("SetProvinceState").Invoke(null, new object[] { packet, "Viken" });
            writer.GetMethod("SetDateValue").Invoke(null, new object[] { packet, (DateTime?)new DateTime(2021, 7, 4, 10, 30, 0) });
        }

        // Each is in the packet once, with the new value, where XMP readers look for it.
        var xml = packet.GetXml();
        int Count(string tag) => xml.Split("<" + tag + ">").Length - 1;
        Assert.Equal((1, 1, 1), (Count("photoshop:City"), Count("photoshop:State"), Count("exif:DateTimeOriginal")));
        var xmp = new Xmp();
        Assert.Equal(("Oslo", "Viken"), (xmp.GetSimpleStr(packet, "photoshop:City"), xmp.GetSimpleStr(packet, "photoshop:State")));
        Assert.StartsWith("2021-07-04T10:30:00", xmp.GetSimpleStr(packet, "exif:DateTimeOriginal"));
    }

    [Fact]
    public void The_location_the_xmp_provider_writes_into_a_photo_is_read_back()
    {
        using var c = new CoreContainer();
        var path = c.Jpeg("location.jpg");
        var xmp = new Xmp();
        Assert.True(xmp.LoadAppFile(path));
        var packet = Packet($"<rdf:Description rdf:about=\"\" xmlns:Iptc4xmpExt=\"{NordetiaXmpProvider.NS_IPTC4XMPEXT}\" />");
        packet.FindChild("rdf:RDF|rdf:Description").AddChildTree(NordetiaXmpProvider.CreateXmpIptcExtLocationXml(
            new Address { Country = "Norway", Region = "Viken", City = "Oslo", AddressLine = "Karl Johans gate 1" }, "Iptc4xmpExt", "LocationShown"));
        Assert.True(xmp.Append(packet) && xmp.SaveAppFile(path));

        using var provider = new NordetiaXmpProvider(path);
        var address = provider.ReadIptcExtAddressShown();
        Assert.Equal(("Norway", "Viken", "Oslo", "Karl Johans gate 1"), (address.Country, address.Region, address.City, address.AddressLine));
    }
}
