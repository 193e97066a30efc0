/*
 * Runs an end-to-end check that metadata written into JPEG copies reads back through ExifTool with
 * the expected values. Execute copies one source image into seven files under a temp folder, saves
 * the metadata export flags, switches them all on, runs each fixed case through ExecuteTestCase,
 * and restores the saved flags in a finally block. Each case stages face regions and text or GPS
 * fields on an IImageMetadataWriter, commits EXIF, then commits XMP in place two or three times
 * before calling VerifyWithExifTool. That method parses ExifTool's JSON and passes it to
 * VerifyFaceRegions and VerifyBasicMetadata, which append error strings that GenerateTestReport
 * summarises into a file and the log.
 */
using MvvmCross;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Imaging;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs.Test
{
    /// <summary>
    /// Test job for metadata embedding and round-trip validation.
    /// </summary>
    public class MetadataRoundTripTestJob : BaseJob, IJob
    {
        public JobPriority Priority => JobPriority.High;

        /// <summary>
        /// Both services come from the MvvmCross container when the job object is constructed, so
        /// they must be registered before the job is created.
        /// </summary>
        private readonly IDialogService dialogService = Mvx.IoCProvider.Resolve<IDialogService>();
        private readonly ISettingsService settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();

        /// <summary>
        /// GetCurrentClassLogger names the logger after this class, and the new modifier hides the
        /// inherited member of the same name, so every log call below uses this logger.
        /// </summary>
        private static readonly new NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        // Test case definitions
        private class TestCase
        {
            public string TestName { get; set; }
            public string ImagePath { get; set; }
            /// <summary>
            /// A null or empty list writes no regions. An empty list still reaches
            /// VerifyFaceRegions, which checks nothing when zero faces are expected.
            /// </summary>
            public List<FaceRegionData> Faces { get; set; }
            public TestMetadata Metadata { get; set; }
            /// <summary>
            /// When set, ExecuteTestCase applies it after the first two XMP commits, and
            /// VerifyWithExifTool checks it instead of Metadata, so only its values are expected in
            /// the final file.
            /// </summary>
            public TestMetadata SecondMetadata { get; set; }
        }

        /// <summary>
        /// The four coordinates are copied unchanged into an MwgArea with unit "normalized", so
        /// every test value lies between 0 and 1.
        /// </summary>
        private class FaceRegionData
        {
            public string PersonName { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double W { get; set; }
            public double H { get; set; }
        }

        private class TestMetadata
        {
            public List<string> Keywords { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string Author { get; set; }
            public string Copyright { get; set; }
            public GpsPosition GpsPosition { get; set; }
        }

        private class TestResult
        {
            public string TestName { get; set; }
            public bool Passed { get; set; }
            /// <summary>
            /// Starts empty so early returns in ExecuteTestCase can add to it. After ExifTool runs,
            /// ExecuteTestCase replaces it with the verification list.
            /// </summary>
            public List<string> Errors { get; set; } = new List<string>();
            /// <summary>
            /// Holds the raw JSON text ExifTool printed for the working image.
            /// </summary>
            public string ExifToolOutput { get; set; }
        }

        /// <summary>
        /// The outer catch turns any exception, including one from restoring settings, into a log
        /// entry and an alert dialog. The outer finally completes the reporting task on every path,
        /// including the early return for a missing source image and the return on cancellation.
        /// </summary>
        public async Task Execute(CancellationToken token)
        {
            // This id ties the progress events below to the TaskCompleted call in the outer
            // finally.
            var taskId = TaskReportingService.GetTaskId();
            TaskReportingService.ReportOngoingEvent(taskId, "Starting Metadata Round-Trip Test", "Test");

            logger.Info("=== Metadata Round-Trip Test Started ===");

            try
            {
                // 1. Create test directory structure
                string testDir = Path.Combine(Path.GetTempPath(), "NORDETIA_Metadata_Tests");
                // OriginalImages holds pristine copies of the source. Results holds one working
                // copy per test, named after the test, so each run overwrites the previous run's
                // files.
                string testImagesDir = Path.Combine(testDir, "OriginalImages");
                string testResultsDir = Path.Combine(testDir, "Results");

                // CreateDirectory does nothing when the folder already exists, so reruns reuse the
                // same tree without error.
                Directory.CreateDirectory(testDir);
                Directory.CreateDirectory(testImagesDir);
                Directory.CreateDirectory(testResultsDir);

                // 2. Prepare test images
                var sourceImage = @"C:\Users\devuser\source\repos\TagThatPhoto\resources\images\celebs\Al_Pacino_2.jpg";

                // The check runs before any settings are changed, so returning here leaves
                // settings untouched; the outer finally still completes the task.
                if (!File.Exists(sourceImage))
                {
                    logger.Error("Source image not found: " + sourceImage);
                    dialogService.AlertDialog("Test failed: Source image not found at " + sourceImage, "Test Error");
                    return;
                }

                // Create test image copies
                CopyTestImage(sourceImage, Path.Combine(testImagesDir, "portrait.jpg"));
                // CopyTestImage deletes any earlier copy first, so each run starts from an
                // unmodified duplicate of the source image.
                CopyTestImage(sourceImage, Path.Combine(testImagesDir, "group.jpg"));
                CopyTestImage(sourceImage, Path.Combine(testImagesDir, "special.jpg"));
                CopyTestImage(sourceImage, Path.Combine(testImagesDir, "location.jpg"));
                CopyTestImage(sourceImage, Path.Combine(testImagesDir, "clear.jpg"));
                CopyTestImage(sourceImage, Path.Combine(testImagesDir, "unicode.jpg"));
                CopyTestImage(sourceImage, Path.Combine(testImagesDir, "long.jpg"));

                // 3. Store original settings (restore after test)
                var settings = settingsService.GetSettings();
                // Each export flag is saved before being forced on. The three face-region flags
                // are nullable, so a null setting is restored as null rather than false.
                bool originalExportImageMetadata = settings.ExportImageMetadata;
                bool? originalExportMWGFaceRegions = settings.ExportMWGFaceRegions;
                bool? originalExportMicrosoftFaceRegions = settings.ExportMicrosoftFaceRegions;
                bool? originalExportIPTCFaceRegions = settings.ExportIPTCFaceRegions;
                var originalExportKeywords = settings.ExportKeywords;
                var originalExportGeoCoordinates = settings.ExportGeoCoordinates;
                var originalExportDateTimeTaken = settings.ExportDateTimeTaken;
                var originalExportTitle = settings.ExportTitle;
                var originalExportDescription = settings.ExportDescription;
                var originalExportAuthor = settings.ExportAuthor;
                var originalExportCopyright = settings.ExportCopyright;

                // Enable all metadata exports for testing
                settings.ExportImageMetadata = true;
                // All eleven export flags are set to true, and UpdateSettings persists them before
                // the first case runs.
                settings.ExportMWGFaceRegions = true;
                settings.ExportMicrosoftFaceRegions = true;
                settings.ExportIPTCFaceRegions = true;
                settings.ExportKeywords = true;
                settings.ExportGeoCoordinates = true;
                settings.ExportDateTimeTaken = true;
                settings.ExportTitle = true;
                settings.ExportDescription = true;
                settings.ExportAuthor = true;
                settings.ExportCopyright = true;

                await settingsService.UpdateSettings(settings);

                // The inner finally restores and persists the saved flags whether the cases
                // finish, are cancelled or throw.
                try
                {
                    // 4. Create test cases
                    var testCases = CreateTestCases(testImagesDir);

                    // 5. Execute each test case
                    var results = new List<TestResult>();
                    // Cases run one at a time in list order, and each awaits its own delays of at
                    // least 450 ms, so the total run time grows with the number of cases.
                    for (int i = 0; i < testCases.Count; i++)
                    {
                        // Cancellation is checked only between cases, and the token is not passed
                        // to ExecuteTestCase, so a running case always finishes. Returning here
                        // skips the report but still runs both finally blocks.
                        if (token.IsCancellationRequested)
                        {
                            logger.Info("Test cancelled by user");
                            return;
                        }

                        var testCase = testCases[i];
                        // The progress report takes the total and the zero-based index i, while
                        // the log line below shows i+1, so the third case logs as 3/8.
                        TaskReportingService.ReportOngoingEvent(taskId, $"Running test: {testCase.TestName}", testCases.Count, i, "Test");
                        logger.Info($"Running test {i+1}/{testCases.Count}: {testCase.TestName}");

                        // ExecuteTestCase catches its own exceptions, so a failing case is
                        // recorded as a result and the loop moves on to the next.
                        var result = await ExecuteTestCase(testCase, testResultsDir);
                        results.Add(result);

                        logger.Info($"Test {testCase.TestName}: {(result.Passed ? "PASS" : "FAIL")}");
                        if (!result.Passed)
                        {
                            logger.Error($"Errors: {string.Join("; ", result.Errors)}");
                        }
                    }

                    // 6. Generate test report
                    GenerateTestReport(results, testDir);
                }
                finally
                {
                    // 7. Restore original settings
                    settings.ExportImageMetadata = originalExportImageMetadata;
                    settings.ExportMWGFaceRegions = originalExportMWGFaceRegions;
                    settings.ExportMicrosoftFaceRegions = originalExportMicrosoftFaceRegions;
                    settings.ExportIPTCFaceRegions = originalExportIPTCFaceRegions;
                    settings.ExportKeywords = originalExportKeywords;
                    settings.ExportGeoCoordinates = originalExportGeoCoordinates;
                    settings.ExportDateTimeTaken = originalExportDateTimeTaken;
                    settings.ExportTitle = originalExportTitle;
                    settings.ExportDescription = originalExportDescription;
                    settings.ExportAuthor = originalExportAuthor;
                    settings.ExportCopyright = originalExportCopyright;
                    // The restored flags are persisted with a second UpdateSettings call. If that
                    // call throws, the outer catch shows the alert dialog.
                    await settingsService.UpdateSettings(settings);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Metadata round-trip test failed");
                // Only the exception message reaches the dialog; the full exception goes to the
                // log line above.
                dialogService.AlertDialog($"Test failed with exception: {ex.Message}", "Test Error");
            }
            finally
            {
                // Runs after the catch, so the task is marked complete even when the test ends in
                // an exception.
                TaskReportingService.TaskCompleted(taskId);
            }
        }

        /// <summary>
        /// Copy test image to destination.
        /// </summary>
        private void CopyTestImage(string source, string destination)
        {
            // File.Copy without the overwrite flag throws when the destination exists, so an
            // existing copy is deleted first.
            if (File.Exists(destination))
                File.Delete(destination);

            File.Copy(source, destination);
            logger.Debug($"Copied test image to {destination}");
        }

        /// <summary>
        /// Create all test cases.
        /// </summary>
        private List<TestCase> CreateTestCases(string testImagesDir)
        {
            // Eight cases use seven images: ReplaceKeywords reuses portrait.jpg. This works
            // because ExecuteTestCase copies each case's image into its own working file before
            // writing anything.
            return new List<TestCase>
            {
                new TestCase
                {
                    // Each test name is also the working file name in Results, so names must be
                    // unique and valid in file names.
                    TestName = "SingleFace_BasicMetadata",
                    ImagePath = Path.Combine(testImagesDir, "portrait.jpg"),
                    Faces = new List<FaceRegionData>
                    {
                        new FaceRegionData { PersonName = "John Doe", X = 0.5, Y = 0.4, W = 0.2, H = 0.3 }
                    },
                    Metadata = new TestMetadata
                    {
                        Keywords = new List<string> { "family", "vacation", "2024" },
                        Title = "Family Portrait",
                        Description = "A nice family photo",
                        Author = "Test Photographer",
                        Copyright = "© 2024 Test Corp"
                    }
                },
                new TestCase
                {
                    TestName = "MultipleFaces",
                    ImagePath = Path.Combine(testImagesDir, "group.jpg"),
                    Faces = new List<FaceRegionData>
                    {
                        new FaceRegionData { PersonName = "Alice Smith", X = 0.3, Y = 0.4, W = 0.15, H = 0.25 },
                        new FaceRegionData { PersonName = "Bob Jones", X = 0.7, Y = 0.4, W = 0.15, H = 0.25 },
                        new FaceRegionData { PersonName = "Carol White", X = 0.5, Y = 0.6, W = 0.15, H = 0.25 }
                    }
                },
                new TestCase
                {
                    TestName = "SpecialCharacters",
                    ImagePath = Path.Combine(testImagesDir, "special.jpg"),
                    Faces = new List<FaceRegionData>
                    {
                        new FaceRegionData { PersonName = "O'Brien", X = 0.3, Y = 0.4, W = 0.2, H = 0.3 },
                        new FaceRegionData { PersonName = "José García", X = 0.7, Y = 0.4, W = 0.2, H = 0.3 }
                    },
                    Metadata = new TestMetadata
                    {
                        Title = "Café \"Le Grand\"",
                        Description = "Photo with special chars: <>&'\"",
                        Keywords = new List<string> { "café", "naïve" }
                    }
                },
                new TestCase
                {
                    TestName = "GpsCoordinates",
                    ImagePath = Path.Combine(testImagesDir, "location.jpg"),
                    Faces = new List<FaceRegionData>
                    {
                        new FaceRegionData { PersonName = "Jane Doe", X = 0.5, Y = 0.5, W = 0.2, H = 0.3 }
                    },
                    Metadata = new TestMetadata
                    {
                        GpsPosition = new GpsPosition(37.7749, -122.4194, 16d)  // San Francisco
                    }
                },
                new TestCase
                {
                    TestName = "ClearFaces",
                    ImagePath = Path.Combine(testImagesDir, "clear.jpg"),
                    Faces = new List<FaceRegionData>(),
                    Metadata = new TestMetadata
                    {
                        Title = "No Faces Here"
                    }
                },
                new TestCase
                {
                    TestName = "UnicodeNames",
                    ImagePath = Path.Combine(testImagesDir, "unicode.jpg"),
                    Faces = new List<FaceRegionData>
                    {
                        new FaceRegionData { PersonName = "王小明", X = 0.2, Y = 0.3, W = 0.15, H = 0.25 },
                        new FaceRegionData { PersonName = "佐藤花子", X = 0.4, Y = 0.3, W = 0.15, H = 0.25 },
                        new FaceRegionData { PersonName = "さくら", X = 0.6, Y = 0.3, W = 0.15, H = 0.25 },
                        new FaceRegionData { PersonName = "Müller", X = 0.8, Y = 0.3, W = 0.15, H = 0.25 },
                        new FaceRegionData { PersonName = "Łukasz", X = 0.3, Y = 0.7, W = 0.15, H = 0.25 },
                        new FaceRegionData { PersonName = "Владимир", X = 0.7, Y = 0.7, W = 0.15, H = 0.25 }
                    },
                    Metadata = new TestMetadata
                    {
                        Title = "国際的な写真 (International Photo)",
                        Description = "Многоязычное описание with 中文, 日本語, Deutsch, Русский",
                        Keywords = new List<string> { "国際", "グローバル", "мир", "świat" },
                        Author = "Φωτογράφος",
                        Copyright = "© 2024 国際写真株式会社"
                    }
                },
                new TestCase
                {
                    TestName = "LongNames",
                    ImagePath = Path.Combine(testImagesDir, "long.jpg"),
                    Faces = new List<FaceRegionData>
                    {
                        new FaceRegionData { PersonName = "Alexander Maximilian Christopher Wellington-Smythe III", X = 0.5, Y = 0.5, W = 0.2, H = 0.3 }
                    }
                },
                new TestCase
                {
                    TestName = "ReplaceKeywords",
                    ImagePath = Path.Combine(testImagesDir, "portrait.jpg"),
                    Faces = new List<FaceRegionData>
                    {
                        new FaceRegionData { PersonName = "Keyword Tester", X = 0.45, Y = 0.45, W = 0.2, H = 0.3 }
                    },
                    Metadata = new TestMetadata
                    {
                        Keywords = new List<string> { "alpha", "beta", "gamma" },
                        Title = "Phase 1"
                    },
                    SecondMetadata = new TestMetadata
                    {
                        Keywords = new List<string> { "beta", "gamma" },
                        Title = "Phase 2"
                    }
                }
            };
        }

        /// <summary>
        /// Execute a single test case.
        /// </summary>
        private async Task<TestResult> ExecuteTestCase(TestCase testCase, string resultsDir)
        {
            // Passed stays false on every early return below, so any failed commit counts as a
            // failed test.
            var result = new TestResult { TestName = testCase.TestName };

            try
            {
                // Copy test image to working location
                var workingImagePath = Path.Combine(resultsDir, $"{testCase.TestName}.jpg");
                // The overwrite flag replaces a working file left by an earlier run, so each case
                // writes into a fresh copy of its original image.
                File.Copy(testCase.ImagePath, workingImagePath, true);

                // Get the ImageMetadataWriter for this specific test image
                var writer = Mvx.IoCProvider.Resolve<IImageMetadataWriter>();

                // Set face regions
                if (testCase.Faces != null && testCase.Faces.Any())
                {
                    // Regions are staged only when at least one face is expected; ClearFaces, with
                    // its empty list, stages none.
                    var mwgRegions = ConvertToMwgRegions(testCase.Faces);
                    writer.UpdateFaceRegions(mwgRegions);
                }

                // Set metadata
                if (testCase.Metadata != null)
                {
                    // Each field is staged only when it is present. Null or empty lists and
                    // strings send nothing, and the matching verification step skips them as well.
                    if (testCase.Metadata.Keywords != null && testCase.Metadata.Keywords.Any())
                    {
                        writer.UpdateKeywords(testCase.Metadata.Keywords.ToArray());
                    }

                    if (!string.IsNullOrEmpty(testCase.Metadata.Title))
                    {
                        writer.UpdateTitle(testCase.Metadata.Title);
                    }

                    if (!string.IsNullOrEmpty(testCase.Metadata.Description))
                    {
                        writer.UpdateDescription(testCase.Metadata.Description);
                    }

                    if (!string.IsNullOrEmpty(testCase.Metadata.Author))
                    {
                        writer.UpdateAuthor(testCase.Metadata.Author);
                    }

                    if (!string.IsNullOrEmpty(testCase.Metadata.Copyright))
                    {
                        writer.UpdateCopyright(testCase.Metadata.Copyright);
                    }

                    if (testCase.Metadata.GpsPosition != null)
                    {
                        // The position is passed with a null second argument.
                        writer.UpdateGpsLocation(testCase.Metadata.GpsPosition, null);
                    }
                }

                // Commit EXIF first
                var exifSuccess = writer.CommitExif(workingImagePath, out var exifChangesApplied);
                // A false EXIF commit ends the case before any XMP write. The exifChangesApplied
                // count returned alongside is not examined.
                if (!exifSuccess)
                {
                    result.Errors.Add("EXIF metadata write failed");
                    return result;
                }

                // Commit XMP in place
                var xmpSuccess = writer.CommitXMPInPlace(workingImagePath, true, System.DateTime.Now);
                // The first XMP commit writes the staged regions and fields into the same working
                // file that the EXIF commit just changed.
                if (!xmpSuccess)
                {
                    result.Errors.Add("XMP metadata write failed");
                    return result;
                }

                // Idempotency test: delay, then write the same XMP again
                await Task.Delay(150);
                // A second commit of identical data, 150 ms after the first. If it appended
                // instead of replacing, the duplicate checks in verification would find repeated
                // names or keywords and fail the case.
                var xmpSecondSuccess = writer.CommitXMPInPlace(workingImagePath, true, System.DateTime.Now);
                if (!xmpSecondSuccess)
                {
                    result.Errors.Add("Second XMP write failed (idempotency)");
                    return result;
                }

                // Replacement phase for ReplaceKeywords test (overwrite keywords and title)
                if (testCase.SecondMetadata != null)
                {
                    // Unlike the first phase, an empty keyword list is still sent here; only null
                    // is skipped. For ReplaceKeywords, alpha, beta, gamma becomes beta, gamma, and
                    // verification then expects exactly {beta, gamma}, so a leftover "alpha" fails
                    // the set comparison.
                    if (testCase.SecondMetadata.Keywords != null)
                        writer.UpdateKeywords(testCase.SecondMetadata.Keywords.ToArray());
                    if (!string.IsNullOrEmpty(testCase.SecondMetadata.Title))
                        writer.UpdateTitle(testCase.SecondMetadata.Title);
                    
                    await Task.Delay(100);
                    // The third commit runs after a 100 ms delay, and only for cases that define
                    // SecondMetadata.
                    var xmpThirdSuccess = writer.CommitXMPInPlace(workingImagePath, true, System.DateTime.Now);
                    if (!xmpThirdSuccess)
                    {
                        result.Errors.Add("Third XMP write failed (replacement phase)");
                        return result;
                    }
                }

                // Allow flush
                await Task.Delay(300);

                // Verify with ExifTool (verification only)
                var verification = VerifyWithExifTool(workingImagePath, testCase);
                // Reached only when all commits succeeded, so the result reflects ExifTool's
                // read-back alone.
                result.Passed = verification.Success;
                // Replaces the empty list with the verification errors.
                result.Errors = verification.Errors;
                result.ExifToolOutput = verification.ExifToolOutput;
            }
            catch (Exception ex)
            {
                // Any exception, such as from copying, resolving the writer or committing, becomes
                // a failed result carrying the exception message.
                result.Passed = false;
                result.Errors.Add($"Exception: {ex.Message}");
                logger.Error(ex, $"Test case {testCase.TestName} failed");
            }

            return result;
        }

        /// <summary>
        /// Convert face data to MWG regions.
        /// </summary>
        private MwgRegions ConvertToMwgRegions(List<FaceRegionData> faces)
        {
            // Regions keep the input order. Each gets type "Face", the person's name as its label
            // and the four coordinates unchanged.
            var regionList = new System.Collections.Generic.List<MwgRegion>();
            foreach (var face in faces)
            {
                regionList.Add(new MwgRegion
                {
                    Name = face.PersonName,
                    Type = "Face",
                    Area = new MwgArea
                    {
                        X = face.X,
                        Y = face.Y,
                        W = face.W,
                        H = face.H,
                        Unit = "normalized"
                    }
                });
            }

            // The region set is built with a parameterless MwgAppliedToDimensions and TopLeft
            // orientation.
            return new MwgRegions(regionList, new MwgAppliedToDimensions(), ExifOrientation.TopLeft);
        }

        /// <summary>
        /// Verify metadata extraction using ExifTool.
        /// </summary>
        private VerificationResult VerifyWithExifTool(string imagePath, TestCase testCase)
        {
            // Success defaults to false, so every early return below reports a failure.
            var result = new VerificationResult();

            try
            {
                // The ExifTool script runs under the Perl interpreter stored beside it; only the
                // interpreter's existence is checked before launch.
                var exiftoolPath = @"C:\Users\devuser\source\repos\TagThatPhoto\NORDETIA.Windows.Tray\bin\x64\Debug\exiftool_files\exiftool.pl";
                var perlPath = @"C:\Users\devuser\source\repos\TagThatPhoto\NORDETIA.Windows.Tray\bin\x64\Debug\exiftool_files\perl.exe";

                if (!File.Exists(perlPath))
                {
                    result.Errors.Add($"Perl not found at {perlPath}");
                    return result;
                }

                // -G1 prefixes each tag with its group, such as "XMP-dc:Subject", which the lookup
                // keys below depend on. -a keeps duplicate tags, -struct keeps RegionInfo as
                // nested JSON instead of flattened tags, and -json prints an array with one object
                // per file.
                var startInfo = new ProcessStartInfo
                {
                    FileName = perlPath,
                    Arguments = $"\"{exiftoolPath}\" -G1 -a -struct -json \"{imagePath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = System.Diagnostics.Process.Start(startInfo))
                {
                    // Both streams are read to the end before WaitForExit returns the exit code.
                    var output = process.StandardOutput.ReadToEnd();
                    var error = process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    // The output is stored before the exit code is checked, so a failed run still
                    // keeps whatever ExifTool printed.
                    result.ExifToolOutput = output;

                    // A non-zero exit code fails verification with ExifTool's error text, and the
                    // JSON is not parsed.
                    if (process.ExitCode != 0)
                    {
                        result.Errors.Add($"ExifTool failed: {error}");
                        return result;
                    }

                    // Only one file is passed to ExifTool, so the array holds a single object,
                    // taken at index 0.
                    var jsonArray = Newtonsoft.Json.Linq.JArray.Parse(output);
                    var json = jsonArray[0] as Newtonsoft.Json.Linq.JObject;

                    // Verify face regions
                    if (testCase.Faces != null)
                    {
                        // A null face list skips the region checks. An empty list enters
                        // VerifyFaceRegions but adds no errors.
                        VerifyFaceRegions(json, testCase.Faces, result);
                    }

                    // Verify basic metadata
                    var metadataToVerify = testCase.SecondMetadata ?? testCase.Metadata;
                    // The final state is checked: SecondMetadata wins when present. For
                    // ReplaceKeywords, the expected title is "Phase 2", not "Phase 1".
                    if (metadataToVerify != null)
                    {
                        VerifyBasicMetadata(json, metadataToVerify, result);
                    }
                }

                // Success is true only when no check added an error.
                result.Success = result.Errors.Count == 0;
            }
            catch (Exception ex)
            {
                // Parse failures and missing JSON members land here as one error, and Success
                // stays false.
                result.Errors.Add($"Verification exception: {ex.Message}");
                logger.Error(ex, "Error verifying with ExifTool");
            }

            return result;
        }

        /// <summary>
        /// Verify face regions in ExifTool output.
        /// </summary>
        private void VerifyFaceRegions(Newtonsoft.Json.Linq.JObject json, List<FaceRegionData> expectedFaces, VerificationResult result)
        {
            // Keys use ExifTool's group-prefixed names from the -G1 flag.
            var mwgRegions = json["XMP-mwg-rs:RegionInfo"];
            
            // With no expected faces, nothing is checked, so ClearFaces passes whether or not
            // regions remain in the file.
            if (expectedFaces.Count > 0)
            {
                if (mwgRegions == null)
                {
                    result.Errors.Add("MWG RegionInfo not found");
                    return;
                }
                
                // RegionList must come through as a JSON array, which the -struct flag produces.
                var regionList = mwgRegions["RegionList"];
                if (regionList == null || regionList.Type != Newtonsoft.Json.Linq.JTokenType.Array)
                {
                    result.Errors.Add("MWG RegionList not found or not an array");
                    return;
                }
                
                var regions = regionList as Newtonsoft.Json.Linq.JArray;
                // A count mismatch is recorded but checking continues, so missing names are
                // reported too.
                if (regions.Count != expectedFaces.Count)
                {
                    result.Errors.Add($"Expected {expectedFaces.Count} MWG regions, found {regions.Count}");
                }
                
                // Duplicate guard for MWG
                var mwgNames = new List<string>();
                // Names are collected skipping null or empty ones. For [A, B, A], the count is 3
                // and the distinct count is 2, so a duplicate error is added.
                foreach (var region in regions)
                {
                    var personName = region["Name"]?.ToString();
                    if (!string.IsNullOrEmpty(personName)) {
                        mwgNames.Add(personName);
                    }
                }
                if (mwgNames.Count != mwgNames.Distinct().Count()) {
                    result.Errors.Add($"Duplicate names found in MWG RegionList. Found {mwgNames.Count} names, expected {mwgNames.Distinct().Count()} unique.");
                }

                // Verify each face
                foreach (var expectedFace in expectedFaces)
                {
                    // Each expected name is searched for linearly with an exact, case-sensitive
                    // comparison, so Unicode and punctuated names must come back character for
                    // character.
                    bool found = false;
                    foreach (var region in regions)
                    {
                        var personName = region["Name"]?.ToString();
                        if (personName == expectedFace.PersonName)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        result.Errors.Add($"Face '{expectedFace.PersonName}' not found in MWG regions");
                    }
                }

                // Verify IPTC PersonInImage (if present in JSON)
                var personInImage = json["XMP-iptcExt:PersonInImage"];
                // The IPTC check runs only when the tag appears in the output; a missing tag adds
                // no error.
                if (expectedFaces.Count > 0 && personInImage != null)
                {
                    // A single name may come back as a plain string instead of an array, so it is
                    // wrapped into a one-item list.
                    var names = personInImage.Type == Newtonsoft.Json.Linq.JTokenType.Array
                        ? (personInImage as Newtonsoft.Json.Linq.JArray).Select(t => t.ToString()).ToList()
                        : new List<string> { personInImage.ToString() };
                    
                    if (names.Count != names.Distinct().Count()) {
                        result.Errors.Add($"Duplicate names found in IPTC PersonInImage. Found {names.Count} names, expected {names.Distinct().Count()} unique.");
                    }

                    // The set comparison ignores order and repeats, which are checked just above.
                    // For an expected {A, B} and an actual {A}, it fails.
                    var expectedNamesSet = new HashSet<string>(expectedFaces.Select(f => f.PersonName));
                    var actualNamesSet = new HashSet<string>(names);
                    if (!expectedNamesSet.SetEquals(actualNamesSet))
                    {
                        result.Errors.Add($"PersonInImage mismatch. Expected: [{string.Join(", ", expectedNamesSet)}]; Actual: [{string.Join(", ", actualNamesSet)}]");
                    }
                }

                // Verify Microsoft MP RegionPersonDisplayName (if present in JSON)
                var personDisplayNames = json["XMP-MP:RegionPersonDisplayName"];
                // Like the IPTC check, this runs only when the tag is present. Unlike that check,
                // it also compares the name count with the expected face count.
                if (expectedFaces.Count > 0 && personDisplayNames != null)
                {
                    var displayNames = personDisplayNames.Type == Newtonsoft.Json.Linq.JTokenType.Array
                        ? (personDisplayNames as Newtonsoft.Json.Linq.JArray).Select(t => t.ToString()).ToList()
                        : new List<string> { personDisplayNames.ToString() };

                    if (displayNames.Count != displayNames.Distinct().Count()) {
                        result.Errors.Add($"Duplicate names found in Microsoft MP RegionPersonDisplayName. Found {displayNames.Count} names, expected {displayNames.Distinct().Count()} unique.");
                    }

                    // Counting the raw list means a duplicated name adds both a duplicate error
                    // and a count error.
                    if (displayNames.Count != expectedFaces.Count)
                    {
                        result.Errors.Add($"Microsoft MP region count mismatch. Expected {expectedFaces.Count}, found {displayNames.Count}");
                    }

                    var expectedNamesSet = new HashSet<string>(expectedFaces.Select(f => f.PersonName));
                    var actualNamesSet = new HashSet<string>(displayNames);
                    if (!expectedNamesSet.SetEquals(actualNamesSet))
                    {
                        result.Errors.Add($"Microsoft MP RegionPersonDisplayName mismatch. Expected: [{string.Join(", ", expectedNamesSet)}]; Actual: [{string.Join(", ", actualNamesSet)}]");
                    }
                }
            }
        }

        /// <summary>
        /// Verify basic metadata (keywords, title, etc.).
        /// </summary>
        private void VerifyBasicMetadata(Newtonsoft.Json.Linq.JObject json, TestMetadata expected, VerificationResult result)
        {
            // Keywords are checked only when some were expected; the tag being present without any
            // expected keywords is not an error.
            if (expected.Keywords != null && expected.Keywords.Any())
            {
                var keywords = json["XMP-dc:Subject"];
                if (keywords == null)
                {
                    result.Errors.Add("Keywords not found");
                }
                else
                {
                    // A single keyword may come back as a plain string, so both shapes become a
                    // list.
                    var keywordList = keywords.Type == Newtonsoft.Json.Linq.JTokenType.Array
                        ? (keywords as Newtonsoft.Json.Linq.JArray).Select(t => t.ToString()).ToList()
                        : new List<string> { keywords.ToString() };
                    
                    if (keywordList.Count != keywordList.Distinct().Count()) {
                        result.Errors.Add("Duplicate keywords found in XMP-dc:Subject");
                    }

                    // For ReplaceKeywords, the expected set is {beta, gamma}. An actual {alpha,
                    // beta, gamma} fails even though both expected keywords are present.
                    var expectedSet = new HashSet<string>(expected.Keywords);
                    var actualSet = new HashSet<string>(keywordList);
                    if (!expectedSet.SetEquals(actualSet))
                    {
                        result.Errors.Add($"Keyword set mismatch. Expected: [{string.Join(", ", expectedSet)}]; Actual: [{string.Join(", ", actualSet)}]");
                    }
                }
            }

            if (!string.IsNullOrEmpty(expected.Title))
            {
                // The title is compared with exact string equality, so every escaped or Unicode
                // character must come back unchanged.
                var title = json["XMP-dc:Title"]?.ToString();
                if (title != expected.Title)
                {
                    result.Errors.Add($"Title mismatch: expected '{expected.Title}', got '{title}'");
                }
            }

            if (expected.GpsPosition != null)
            {
                // GPS is checked only for presence, under ExifTool's GPS group, and the coordinate
                // values are not compared.
                var gpsLat = json["GPS:GPSLatitude"]?.ToString();
                var gpsLon = json["GPS:GPSLongitude"]?.ToString();
                
                if (gpsLat == null || gpsLon == null)
                {
                    result.Errors.Add("GPS coordinates not found");
                }
            }
        }

        /// <summary>
        /// Verification result.
        /// </summary>
        private class VerificationResult
        {
            /// <summary>
            /// Stays false unless VerifyWithExifTool finishes all its checks with no errors.
            /// </summary>
            public bool Success { get; set; }
            /// <summary>
            /// Every check appends to this list, and ExecuteTestCase moves it onto
            /// TestResult.Errors.
            /// </summary>
            public List<string> Errors { get; set; } = new List<string>();
            public string ExifToolOutput { get; set; }
        }

        /// <summary>
        /// Generate test report.
        /// </summary>
        private void GenerateTestReport(List<TestResult> results, string testDir)
        {
            // Each result is counted once in either passed or failed, so the two always add up to
            // the total.
            var passed = results.Count(r => r.Passed);
            var failed = results.Count(r => !r.Passed);

            var report = new StringBuilder();
            report.AppendLine($"=== Metadata Round-Trip Test Report ===");
            report.AppendLine($"Total Tests: {results.Count}");
            report.AppendLine($"Passed: {passed}");
            report.AppendLine($"Failed: {failed}");
            report.AppendLine();

            foreach (var result in results)
            {
                report.AppendLine($"Test: {result.TestName}");
                report.AppendLine($"Status: {(result.Passed ? "PASS ✓" : "FAIL ✗")}");
                // Errors are listed only for failed tests; passing tests show just their status.
                if (!result.Passed)
                {
                    report.AppendLine($"Errors:");
                    foreach (var error in result.Errors)
                    {
                        report.AppendLine($"  - {error}");
                    }
                }
                report.AppendLine();
            }

            // The report sits in the top test folder, and WriteAllText replaces any report from a
            // previous run.
            var reportPath = Path.Combine(testDir, "test_report.txt");
            File.WriteAllText(reportPath, report.ToString());

            // The whole report also goes to the Info log, followed by the saved file's path.
            logger.Info(report.ToString());
            logger.Info("====================================================");
            logger.Info($"Full report saved to: {reportPath}");
            logger.Info("====================================================");
        }
    }
}
