using Microsoft.EntityFrameworkCore;
using Nordetia.Core;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Xunit;

namespace Nordetia.Tests.Core;

/// <summary>The rules and error paths the library scan rests on.</summary>
public class ScanRuleTests
{
    static NamePatternRule Rule(string pattern, ScanRuleTargetType target, ScanRuleEffect effect, NamePatternPatternType type) =>
        new NamePatternRule { Pattern = pattern, TargetType = target, Effect = effect, PatternType = type };

    [Fact]
    public void Rule_set_tests_types_file_names_and_folder_names_each_by_their_own_rules()
    {
        var rules = new ScanRuleSet(new List<ScanRule>
        {
            new FileTypeRule { FileType = ImageFileType.Png, IsIncluded = false },
            new FileTypeRule { FileType = ImageFileType.Jpeg, IsIncluded = true },
            Rule("*draft*", ScanRuleTargetType.Files, ScanRuleEffect.Exclude, NamePatternPatternType.Matching),
            Rule("IMG*", ScanRuleTargetType.Files, ScanRuleEffect.Exclude, NamePatternPatternType.NotMatching),
            Rule("Private", ScanRuleTargetType.Folders, ScanRuleEffect.Exclude, NamePatternPatternType.Matching),
        });

        Assert.False(rules.TestFileType(ImageFileType.Png));
        Assert.True(rules.TestFileType(ImageFileType.Jpeg));
        Assert.True(rules.TestFileType(ImageFileType.Tiff)); // no rule for the type: taken
        Assert.True(rules.TestFileName("IMG_0001.jpg"));
        Assert.False(rules.TestFileName("IMG_draft.jpg")); // case-insensitive "*x*" match
        Assert.False(rules.TestFileName("holiday.jpg"));    // not matching "IMG*" excludes
        Assert.False(rules.TestFolderName("private"));
        Assert.True(rules.TestFolderName("Public"));
        Assert.True(rules.TestFolderName("draft"));         // file rules do not judge folders
        Assert.True(rules.HasFileNameExclusions && rules.HasFileTypeExclusions);

        var include = new ScanRuleSet(new List<ScanRule> { Rule("*.jpg", ScanRuleTargetType.Files, ScanRuleEffect.Include, NamePatternPatternType.Matching) });
        Assert.True(include.TestFileName("a.jpg"));
        Assert.False(include.HasFileNameExclusions);

        // A pattern without stars is found anywhere in the name, also after a partial match ("000") fails.
        var numbered = new ScanRuleSet(new List<ScanRule> { Rule("001", ScanRuleTargetType.Files, ScanRuleEffect.Exclude, NamePatternPatternType.Matching) });
        Assert.False(numbered.TestFileName("IMG_0001.jpg"));
    }
}

[Collection(CoreContainer.Collection)]
public class RescanTests
{
    [Fact]
    public async Task Rescan_drops_a_deleted_file_but_keeps_everything_and_alerts_when_the_library_folder_is_gone()
    {
        using var l = await FaceLibrary.Create();
        var library = l.App.Read(db => db.Libraries.Single());
        var queue = l.App.Resolve<IJobQueue>();

        File.Delete(Path.Combine(library.Path, "ann2.jpg"));
        queue.EnqueueFolderScan(library.Id, library.Path, false);
        await l.App.RunJobs();
        Assert.Equal(new[] { "ann1.jpg", "bob.jpg" }, l.App.Read(db => db.ImageFiles.Select(f => f.Name).OrderBy(n => n).ToList()));

        // An unplugged drive is not a deletion: the scan stops with an alert and the catalogue stays.
        Directory.Move(library.Path, library.Path + "-away");
        int alerts = l.App.Dialogs.Shown.Count;
        queue.EnqueueFolderScan(library.Id, library.Path, false);
        await l.App.RunJobs();
        Assert.Equal(2, l.App.Read(db => db.NordetiaImages.Count(i => i.Status == NordetiaImageStatus.Normal)));
        Assert.True(l.App.Dialogs.Shown.Count > alerts);
    }
}
