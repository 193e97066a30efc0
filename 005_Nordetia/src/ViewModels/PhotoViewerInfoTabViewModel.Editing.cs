/*
 * Handles the editing side of the photo viewer's info tab: keyword assignment, location search,
 * and the title, description, date and coordinate fields for one image or for several at once. The
 * Refresh methods read the effective value from the shared images list into the bound field and
 * into a matching applied copy. The Is…Changed methods compare the edited field with that copy,
 * and CommitChangesAsync writes only changed fields back when EditAllMode or BatchTaggingMode is
 * on. Keyword clicks go through AssignKeywordAsync and DeassociateKeywordAsync to the keyword
 * manager. The associated keyword rows then come back through
 * AssociatedKeywordsView_CollectionChanged and rebuild the AssociatedKeywordsField chips.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Manager;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.PhotoViewer;

namespace Nordetia.ViewModels
{
  /// <summary>
  /// Represents the view-model for the info tab of the PhotoViewer.
  /// </summary>
  public partial class PhotoViewerInfoTabViewModel : NordetiaViewModel<PhotoViewerInfoTabViewModelParams>
  {
    /// <summary>
    /// Mirrors changes in the associated keyword rows into AssociatedKeywordsField, so the chips
    /// follow the stored associations rather than the click that caused them. As an async void
    /// event handler it runs unawaited, so a second notification can start while a refresh below is
    /// still awaiting.
    /// </summary>
    private async void AssociatedKeywordsView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      try
      {
        logger.Trace("Entered");

        // A notification can carry both new and old items (a replace), so both blocks are checked
        // independently rather than by action type.
        if ((e.NewItems?.Count ?? 0) > 0)
        {
          logger.Trace($"{e.NewItems.Count} new item(s)");

          foreach (var item in e.NewItems)
          {
            // Items that are not tracked keyword rows are skipped by this pattern match.
            if (item is TrackedNordetiaImageKeyword tTik)
            {
              // ATTN:
              // When this collection is updated sometimes the Keyword is null. Can try to refresh and see if associated Keyword is updated.
              if (tTik.Keyword == null)
              {
                logger.Trace($"keyword == null | isAssociated ({tTik.IsAssociated}) | isDirty ({tTik.IsDirty})");

                // After the refresh the row may or may not be associated; only an associated row
                // gets a chip. The click command below reads tTik.Keyword when it runs, so it sees
                // the refreshed keyword.
                _ = await NordetiaImageKeywordManager.RefreshTrackedNordetiaImageKeywordAsync(tTik);

                logger.Trace($"keyword == null | isAssociated ({tTik.IsAssociated}) | isDirty ({tTik.IsDirty})");

                if (tTik.IsAssociated)
                {
                  AssociatedKeywordsField.Add(new PhotoViewerKeywordViewModel(tTik.Keyword)
                  {
                    // Create a new keyword command to avoid "rewiring" the rebinding events every time the collection is updated.
                    MouseLeftButtonDownCommand = new Command(async () => await RemoveKeywordAsync(tTik.Keyword)),
                  });
                }
              }
              else if (tTik.IsAssociated && tTik.Keyword is Keyword keyword)
              {
                logger.Trace($"keyword != null | isAssociated ({tTik.IsAssociated})");

                AssociatedKeywordsField.Add(new PhotoViewerKeywordViewModel(keyword)
                {
                  // Create a new keyword command to avoid "rewiring" the rebinding events every time the collection is updated.
                  MouseLeftButtonDownCommand = new Command(async () => await RemoveKeywordAsync(keyword)),
                });
              }
            }
          }
        }

        // Removal matches chips by KeywordId against the view-model Id, not by reference, so a
        // chip built from a refreshed Keyword instance is still found.
        if ((e.OldItems?.Count ?? 0) > 0)
        {
          logger.Trace($"{e.OldItems.Count} old item(s)");

          foreach (var item in e.OldItems)
          {
            if (item is TrackedNordetiaImageKeyword tTik)
            {
              if (AssociatedKeywordsField.FirstOrDefault(x => x.Id == tTik.KeywordId) is PhotoViewerKeywordViewModel tTikViewModel)
              {
                _ = AssociatedKeywordsField.Remove(tTikViewModel);
              }
            }
          }
        }
      }
      finally
      {
        logger.Trace("Exiting");
      }
    }

    /// <summary>
    /// Unsubscribes before disposing and clears the field, so a second call does nothing and the
    /// disposed view raises no further events into this object.
    /// </summary>
    private void DisposeAllKeywordsView()
    {
      if (allKeywordsView != null)
      {
        allKeywordsView.CollectionChanged -= AllKeywordsView_CollectionChanged;
        allKeywordsView.Dispose();
        allKeywordsView = null;
      }
    }

    /// <summary>
    /// With BatchTaggingMode on, all image ids go to one manager call and the chip is marked Batch.
    /// Otherwise each image is associated in turn and the chip is selected. With no images the chip
    /// is only selected, and nothing is stored.
    /// </summary>
    internal async Task AssignKeywordAsync(PhotoViewerKeywordViewModel keywordViewModel)
    {
      try
      {
        logger.Trace("Entered");

        if (images.Any())
        {
          var manager = new NordetiaImageKeywordManager();

          if (BatchTaggingMode)
          {
            // Deferred query: the ids are enumerated when the manager reads them, not here.
            var ids = (from x in images
                       select x.Id);

            await manager.AssociateNordetiaImagesKeywordAsync(keywordViewModel.Model, ids);

            keywordViewModel.AssignmentState = AssignmentState.Batch;
          }
          else
          {
            foreach (var image in images)
            {
              await manager.AssociateNordetiaImageKeywordAsync(keywordViewModel.Model, image.Id);
            }

            keywordViewModel.IsSelected = true;
          }
        }
        else
        {
          keywordViewModel.IsSelected = true;
        }
      }
      finally
      {
        logger.Trace("Exiting");
      }
    }

    /// <summary>
    /// Looks up the available keyword by exact, case-sensitive tag text. A tag with no matching
    /// keyword is ignored without any message.
    /// </summary>
    private async Task AddTagAsync(string tag)
    {
      try
      {
        logger.Trace("Entered");

        if (AvailableKeywordsField.FirstOrDefault(x => x.Model.Tag == tag) is PhotoViewerKeywordViewModel keywordViewModel)
        {
          await AssignKeywordAsync(keywordViewModel);
        }
      }
      finally
      {
        logger.Trace("Exiting");
      }
    }

    // Handle the case of trying to deassociate a keyword right after association.
    private async Task RemoveKeywordAsync(Keyword keyword)
    {
      try
      {
        logger.Trace("Entered");

        // Matches the chip by the Keyword instance rather than by id. If the chip is already gone,
        // for example removed by the collection handler, the click does nothing.
        if (AssociatedKeywordsField.FirstOrDefault(x => x.Model == keyword) is PhotoViewerKeywordViewModel keywordViewModel)
        {
          await DeassociateKeywordAsync(keywordViewModel);
        }
      }
      finally
      {
        logger.Trace("Exiting");
      }
    }

    /// <summary>
    /// Mirrors AssignKeywordAsync. Batch mode removes the keyword from every image in one call and
    /// resets the chip to None. Single mode only acts when the associated view holds a row for this
    /// keyword.
    /// </summary>
    internal async Task DeassociateKeywordAsync(PhotoViewerKeywordViewModel viewModel)
    {
      try
      {
        logger.Trace("Entered");

        if (images.Any())
        {
          var manager = new NordetiaImageKeywordManager();

          if (BatchTaggingMode)
          {
            var ids = (from x in images
                       select x.Id);

            await manager.DeassociateNordetiaImagesKeywordAsync(viewModel.Model, ids);

            viewModel.AssignmentState = AssignmentState.None;
          }
          else if (associatedKeywordsView.SingleOrDefault(x => x.Keyword == viewModel.Model) is TrackedNordetiaImageKeyword tTik)
          {
            foreach (var image in images)
            {
              await manager.DeassociateNordetiaImageKeywordAsync(viewModel.Model, image.Id);
            }

            viewModel.IsSelected = false;
          }
        }
        else
        {
          viewModel.IsSelected = false;
        }
      }
      finally
      {
        logger.Trace("Exiting");
      }
    }

    /// <summary>
    /// Same detach, dispose and clear order as DisposeAllKeywordsView, for the associated keyword
    /// view and its handler.
    /// </summary>
    private void DisposeAssociatedKeywordsView()
    {
      if (associatedKeywordsView != null)
      {
        associatedKeywordsView.CollectionChanged -= AssociatedKeywordsView_CollectionChanged;
        associatedKeywordsView.Dispose();
        associatedKeywordsView = null;
      }
    }

    /// <summary>
    /// Cancels any search still running and drops the source, so the next search gets a fresh one.
    /// With nothing pending this does nothing.
    /// </summary>
    private void CancelPendingWork()
    {
      cancellationSource?.Cancel();
      cancellationSource = null;
    }

    /// <summary>
    /// Geocodes the text in LocationSearchField and, on a hit, writes the same coordinates to every
    /// image in the list. Blank text returns silently, before any earlier search is cancelled.
    /// </summary>
    private async Task ApplyLocationAsync()
    {
      try
      {
        logger.Trace("Enter");

        if (string.IsNullOrEmpty(LocationSearchField))
        {
          return;
        }

        if (string.IsNullOrWhiteSpace(LocationSearchField))
        {
          return;
        }

        // A new search supersedes the previous one even if the configuration check below then
        // stops this one.
        CancelPendingWork();

        // Without a consumer key the request cannot be made, so the user sees an error and no
        // request is sent.
        if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[$"{nameof(MapQuestTagging)}:{nameof(MapQuestTagging.ConsumerKey)}"]))
        {
          const string errorMessage = "There appears to be a problem with the MapQuest account we are using. Please try again later or contact NORDETIA technical support.";

          MsgBox.Show(errorMessage, "Tagging: Images", MessageBoxButton.OK, MessageBoxImage.Error);
          return;
        }

        var timeout = ConfigurationManager.AppSettings["LocationSearchTimeoutSeconds"];

        // A missing or non-numeric setting falls back to 30 seconds. For example, "abc" fails
        // TryParse, so seconds becomes 30.
        if (!int.TryParse(timeout, out int seconds))
        {
          seconds = 30;
        }

        var tagging = new MapQuestTagging()
        {
          ConsumerKey = ConfigurationManager.AppSettings[$"{nameof(MapQuestTagging)}:{nameof(MapQuestTagging.ConsumerKey)}"],
          OutputFormat = ConfigurationManager.AppSettings[$"{nameof(MapQuestTagging)}:{nameof(MapQuestTagging.OutputFormat)}"]
        };

        cancellationSource = new CancellationTokenSource();
        // The token is cancelled automatically after the timeout, and CancelPendingWork can also
        // cancel it early if another search starts.
        cancellationSource.CancelAfter(TimeSpan.FromSeconds(seconds));

        // Anything that is not a LatLongLocation, including null, is treated as no result and
        // shows the warning below.
        if (await tagging.GetSearchResultAsync(LocationSearchField, ConfigurationManager.AppSettings[$"{nameof(MapQuestTagging)}:{nameof(MapQuestTagging.SearchPath)}"], cancellationSource) is LatLongLocation locationInfo)
        {
          // Convert to meters with three decimal places of precision.
          // Example: 32 feet equates to 9.754 meters.
          const double HorizontalAccuracyInFeet = 32;
          const double MetersPerFoot = 0.3048000194;
          const double Precision = 1_000; //3 decimal places - meter precision
          // Traced: 32 × 0.3048000194 = 9.7536006208. Times 1000 that is 9753.6006…, which rounds
          // to 9754, and dividing by 1000 gives 9.754 meters.
          double locationAccuracy = Math.Round(HorizontalAccuracyInFeet * MetersPerFoot * Precision) / Precision;
          const double elevationAccuracy = double.MaxValue;

          images.ForEach(image =>
          {
            image.GpsLatLocation = locationInfo.LatLongLocationLatLng.Latitude;
            image.GpsLonLocation = locationInfo.LatLongLocationLatLng.Longitude;
            image.GpsLocationAccuracy = locationAccuracy;

            // A geocoded place gives no elevation, so altitude is cleared and its accuracy is set
            // to the largest double.
            image.GpsAltLocation = null;
            image.GpsAltAccuracy = elevationAccuracy;
            // Runs once per image, so the search field and change tracker refresh after each
            // assignment, not only after the last.
            RefreshLocation();
          });

          // Tells other listeners, such as a map, the new coordinates once the images have been
          // updated.
          EventAggregator.Publish(new MapSearchChangedMessage(MessageAction.Update, locationInfo.LatLongLocationLatLng.Latitude, locationInfo.LatLongLocationLatLng.Longitude));
        }
        else
        {
          const string errorMessage = "No Results Found. Try changing your search field to a general area";

          MsgBox.Show(errorMessage, "Tagging: Images", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
      }
      finally
      {
        logger.Trace("Exited");
      }
    }

    /// <summary>
    /// Writes the edited fields into the tracked images, then saves according to mode and publishes
    /// the messages that close the edit.
    /// </summary>
    private async Task CommitChangesAsync()
    {
      var trackedImages = (from x in images
                           where x is TrackedNordetiaImage
                           select (TrackedNordetiaImage)x);

      double? geocoordinateLatitude = null;
      double? geocoordinateLongitude = null;

      // Both coordinates are checked before any image is touched. An unparsable or out-of-range
      // value shows a warning and returns with nothing changed, for example latitude "95" or
      // longitude "-181".
      if (DisplayGeocoordinates)
      {
        if (!double.TryParse(LocationVerificationLatitude, out double latitude) || (latitude < -90 || latitude > 90))
        {
          MsgBox.Show("Latitude must be a real number between -90 and 90.", "Tagging: Error", MessageBoxButton.OK, MessageBoxImage.Warning);
          return;
        }

        if (!double.TryParse(LocationVerificationLongitude, out double longitude) || (longitude < -180 || longitude > 180))
        {
          MsgBox.Show("Longitude must be a real number between -180 and 180.", "Tagging: Error", MessageBoxButton.OK, MessageBoxImage.Warning);
          return;
        }

        geocoordinateLatitude = latitude;
        geocoordinateLongitude = longitude;
      }

      var manager = new NordetiaImageManager(true);
      var keywordManager = new NordetiaImageKeywordManager();

      foreach (var image in trackedImages)
      {
        // In multi-image modes only fields that differ from the applied snapshot are copied, so a
        // field left blank because the images disagreed does not overwrite each image's own value.
        // Coordinates are assigned in both branches either way, and when DisplayGeocoordinates is
        // off they are null.
        if (EditAllMode || BatchTaggingMode)
        {
          if (IsTitleChanged())
          {
            image.Title = ImageTitleField;   // TITLE - a required field
          }

          if (IsDescriptionChanged())
          {
            image.Description = ImageDescriptionField;  // DESCRIPTION
          }

          if (IsDateChanged())
          {
            image.ImageDate = imageDate;  // DATE-CREATED
          }

          if (DisplayGeocoordinates)
          {
            geocoordinateLatitude = double.Parse(LocationVerificationLatitude);
            geocoordinateLongitude = double.Parse(LocationVerificationLongitude);
          }

          image.GpsLatLocation = geocoordinateLatitude;
          image.GpsLonLocation = geocoordinateLongitude;
        }
        else
        {
          // Single-image mode copies every field unconditionally, because the fields were loaded
          // from that one image.
          image.Title = ImageTitleField;   // TITLE - a required field
          image.Description = ImageDescriptionField;  // DESCRIPTION
          image.ImageDate = imageDate;  // DATE-CREATED

          if (DisplayGeocoordinates)
          {
            geocoordinateLatitude = double.Parse(LocationVerificationLatitude);
            geocoordinateLongitude = double.Parse(LocationVerificationLongitude);
          }

          image.GpsLatLocation = geocoordinateLatitude;
          image.GpsLonLocation = geocoordinateLongitude;
        }
      }

      if (BatchTaggingMode)
      {
        // Keyword rows not marked Deleted, with duplicates removed, are the keywords to apply to
        // every image in the batch.
        var tIks = (from x in associatedKeywordsView
                    where x.SaveState != SaveState.Deleted
                    select x).Distinct();

        if (tIks.Any())
        {
          foreach (var source in trackedImages)
          {
            // Loads the image as the manager sees it and copies the edited fields onto it, so the
            // save below goes through the manager's own instance.
            var target = manager.GetQueryable().FirstOrDefault(x => x.Id == source.Id);

            target.GpsLatLocation = source.GpsLatLocation;
            target.GpsLonLocation = source.GpsLonLocation;
            target.Title = source.Title;
            target.Description = source.Description;
            target.ImageDate = source.ImageDate;

            // This block is batch tagging. If we are dealing with "Associated Keywords" that are also marked as "batch",
            // then we want those keywords to be associated with the target image.
            // If the target already has a duplicate keyword association for the "Associated Keyword", then skip (i.e., not associate it with the target image).

            foreach (var keyword in tIks)
            {
              // An existing row for this keyword and image means only its pending state is
              // accepted and saved; no second association is created.
              var queryable = keywordManager.GetQueryable().Where(x => x.KeywordId == keyword.KeywordId && x.NordetiaImageId == source.Id);

              if (queryable.Any())
              {
                if (queryable.SingleOrDefault(x => x.SaveState != SaveState.Deleted) is TrackedNordetiaImageKeyword tTik)
                {
                  tTik.AcceptChanges();
                  _ = await NordetiaImageKeywordManager.SaveTrackedNordetiaImageKeywordAsync(tTik).ConfigureAwait(true);
                }
              }
              else
              {
                _ = await keywordManager.AssociateTrackedNordetiaImageKeywordAsync(keyword.KeywordId, target.Id).ConfigureAwait(true);
              }
            }

            _ = await manager.SaveTrackedNordetiaImageAsync((TrackedNordetiaImage)target).ConfigureAwait(true);
            EventAggregator.Publish(new PhotoViewerUpdateMessage(PhotoViewerUpdateAction.Save, target.Id));
          }
        }

        // Published even when no keyword rows were found, so batch tagging always exits after a
        // commit.
        EventAggregator.Publish(new PhotoViewerSaveMessage(PhotoViewerSaveAction.ExitBatchTagging));
      }
      else if (images.Any())
      {
        // Keywords marked Batch through AssignKeywordAsync are stored for every tracked image
        // here, with ids made distinct.
        foreach (var keywordViewModel in AvailableKeywordsField.Where(x => x.AssignmentState == AssignmentState.Batch))
        {
          _ = await new NordetiaImageKeywordManager().SaveMultipleAssociatedImagesAsync(keywordViewModel.KeywordId, (from x in trackedImages select x.Id).Distinct()).ConfigureAwait(true);
        }

        foreach (var image in trackedImages)
        {
          EventAggregator.Publish(new PhotoViewerUpdateMessage(PhotoViewerUpdateAction.Save, image.Id));
        }

        if (EditAllMode)
        {
          EventAggregator.Publish(new PhotoViewerSaveMessage(PhotoViewerSaveAction.ExitEditAll));
        }
        else
        {
          // Only the viewer's current item is saved in this path. In edit-all mode the ExitEditAll
          // message is published instead.
          _ = await manager.SaveTrackedNordetiaImageAsync((TrackedNordetiaImage)Parent.ImageFiles.CurrentItem).ConfigureAwait(true);
          EventAggregator.Publish(new PhotoViewerSaveMessage(PhotoViewerSaveAction.ExitForEffectOnInformationTab));
        }
      }
      else
      {
        EventAggregator.Publish(new PhotoViewerSaveMessage(PhotoViewerSaveAction.ExitForEffectOnInformationTab));
      }
    }

    /// <summary>
    /// Coordinates can be shown only while there is location text; hiding them is always allowed.
    /// </summary>
    private void ToggleGeocoordinateDisplay()
    {
      if (DisplayGeocoordinates)
      {
        DisplayGeocoordinates = false;
      }
      else if (!string.IsNullOrEmpty(LocationSearchField))
      {
        DisplayGeocoordinates = true;
      }
    }

    /// <summary>
    /// In multi-image modes a location is shown only when all images share one, so that a common
    /// value is not replaced by a single image's. For example, two images at the same point show
    /// it, while mixed or all-empty locations give an empty string.
    /// </summary>
    public string GetEffectiveLocation()
    {
      if (EditAllMode || BatchTaggingMode)
      {
        return AllImagesLackLocation() || HasDifferentLocations() ? string.Empty : images.First().ToFormattedLocation();
      }
      else
      {
        return GetSelectedImage()?.ToFormattedLocation() ?? string.Empty;
      }
    }

    private bool AllImagesLackLocation()
    {
      // An empty images list counts as lacking a location.
      return images.Count == 0 || images.All(x => x.ToFormattedLocation() == string.Empty);
    }

    private bool HasDifferentLocations()
    {
      // False when the parent or its image list is null, or when there are fewer than two images.
      // Otherwise each later image is compared with the first.
      bool areDifferent = Parent?.ImageFiles != null && images.Count > 1 &&
            images.Skip(1).Any(image => !AreSameLocation(images.First(), image));

      return areDifferent;
    }

    /// <summary>
    /// Two images match only if both coordinates agree and their formatted location text is
    /// identical.
    /// </summary>
    private static bool AreSameLocation(NordetiaImage a, NordetiaImage b, double epsilon = double.Epsilon) =>
      AreCoordinatesEqual(a.GpsLatLocation, b.GpsLatLocation, epsilon) && AreCoordinatesEqual(a.GpsLonLocation, b.GpsLonLocation, epsilon) && a.ToFormattedLocation() == b.ToFormattedLocation();

    /// <summary>
    /// A null on either side matches only another null. With the default epsilon of double.Epsilon
    /// the check is effectively exact equality.
    /// </summary>
    private static bool AreCoordinatesEqual(double? a, double? b, double epsilon = double.Epsilon) =>
      (a == null || b == null) ? a == b : Math.Abs(a.Value - b.Value) <= epsilon;

    /// <summary>
    /// Update Location details.
    /// </summary>
    private void RefreshLocation()
    {
      // The field is raised by name here, and the verification property is raised with it because
      // it depends on the field.
      LocationSearchField = GetEffectiveLocation();
      RaisePropertyChanged(nameof(LocationSearchField));
      RaisePropertyChanged(nameof(LocationVerification));

      MarkLocationChanged();
    }

    private bool IsTitleChanged()
    {
      // The applied copy is the title last loaded by RefreshTitle, so this stays false until the
      // user edits the field.
      bool titleChanged = !ImageTitleField.Equals(appliedTitle);
      return titleChanged;
    }

    private bool AreAllTitlesEmpty()
    {
      // True only when there is at least one image and every title is null or whitespace. An empty
      // list returns false here, whereas AreAllDatesEmpty returns true for one.
      bool titleMultiTypesOrDifferent = images.Count != 0 && !images.Select(x => x.Title).Any(t => !string.IsNullOrWhiteSpace(t));
      return titleMultiTypesOrDifferent;
    }

    private bool HasDifferentTitles()
    {
      // Compares every title with the first image's title using string.Equals, so a null first
      // title differs from any other title that is not null.
      bool titleArraySizeAndTypesAreDifferent = images.Count > 1 && images.Select(x => x.Title).Skip(1).Any(t => string.Equals(images.First().Title, t) is false);
      return titleArraySizeAndTypesAreDifferent;
    }

    /// <summary>
    /// Update Image Information.
    /// </summary>
    /// <returns>Title</returns>
    private string GetEffectiveTitle()
    {
      if (EditAllMode || BatchTaggingMode)
      {
        // If all titles are empty,
        // or, the title string values are different
        // it is not valid title
        var title = AreAllTitlesEmpty() || HasDifferentTitles() ? null : GetPrimaryImage()?.Title;
        return title ?? string.Empty;
      }
      else
      {
        return GetSelectedImage()?.Title ?? string.Empty;
      }
    }

    private void RefreshTitle()
    {
      var newTitle = GetEffectiveTitle();
      // The field and the applied copy are set to the same value, which resets IsTitleChanged to
      // false.
      appliedTitle = newTitle;
      ImageTitleField = newTitle;

      RaisePropertyChanged(nameof(ImageTitleField));
      RaisePropertyChanged(nameof(TitleVerification));

      MarkLocationChanged();
    }

    /// <summary>
    /// Verify if `Information.Title` text has changed.
    /// </summary>
    private async void SaveTitleAsync()
    {
      // The first notification carries the edited value to listeners for every mode.
      RaisePropertyChanged(new FromUpdatedImageProperty(image => image.Title, ImageTitleField));

      // If updating and not batch tagging, clean up the tCollection state. Do not save without explicitly clicking save button.
      if (!EditAllMode && !BatchTaggingMode)
      {
        var titleProperty = new FromUpdatedImageProperty(e => e.Title, appliedTitle);
        // Finds tracked images whose title differs from the applied value. Cast throws if the list
        // holds an item that is not a TrackedNordetiaImage.
        var tIs = Parent.ImageFiles.Cast<TrackedNordetiaImage>().Where(x => x.Changed(titleProperty));

        if (tIs.Any())
        {
          var updatedImage = tIs.First();

          // A valid title is accepted into the tracked state, and an invalid one is rolled back to
          // the applied value. Either way, the parent is told the validation result for the Title
          // field.
          bool isInvalid = updatedImage.IsInvalid(image => image.Title);

          if (isInvalid == false)
          {
            updatedImage.AcceptChanges(new DbImageProperty(e => e.Title));
          }
          else
          {
            updatedImage.RejectChanges(new FromUpdatedImageProperty(image => image.Title, appliedTitle));
          }

          (Parent as PhotoViewerControlViewModel)?.image_on_commit_validation(updatedImage, isInvalid, nameof(TrackedNordetiaImage.Title));
        }
      }
    }

    private bool IsDescriptionChanged()
    {
      // Same rule as IsTitleChanged, against appliedDescription set by RefreshDescription.
      bool descriptionChanged = !ImageDescriptionField.Equals(appliedDescription);
      return descriptionChanged;
    }

    private bool AreAllDescriptionsEmpty()
    {
      // Like AreAllTitlesEmpty: false for an empty list, true only when every description is null
      // or whitespace.
      bool descriptionMultiTypesOrDifferent = images.Count != 0 && !images.Select(x => x.Description).Any(d => !string.IsNullOrWhiteSpace(d));
      return descriptionMultiTypesOrDifferent;
    }

    private bool HasDifferentDescriptions()
    {
      // Ordinal comparison with the first image's description, so "a" and "A" count as different.
      bool descriptionArraySizeAndTypesAreDifferent = images.Count > 1 && images.Select(x => x.Description).Skip(1).Any(d => string.Equals(images.First().Description, d) is false);
      return descriptionArraySizeAndTypesAreDifferent;
    }

    private string GetEffectiveDescription()
    {
      if (EditAllMode || BatchTaggingMode)
      {
        // A description is shown only when the images share one non-blank value; otherwise the
        // field is empty.
        var description = AreAllDescriptionsEmpty() || HasDifferentDescriptions() ? null : GetPrimaryImage()?.Description;
        return description ?? string.Empty;
      }
      else
      {
        return GetSelectedImage()?.Description ?? string.Empty;
      }
    }

    /// <summary>
    /// Update Image Information.
    /// </summary>
    private void RefreshDescription()
    {
      var newDescription = GetEffectiveDescription();
      appliedDescription = newDescription;
      ImageDescriptionField = newDescription;

      RaisePropertyChanged(nameof(ImageDescriptionField));
      RaisePropertyChanged(nameof(DescriptionVerification));

      MarkLocationChanged();
    }

    /// <summary>
    /// Description counterpart of SaveTitleAsync: it notifies listeners of the edit, then in
    /// single-image mode accepts or rolls back the changed description and reports validity to the
    /// parent.
    /// </summary>
    private async void SaveDescriptionAsync()
    {
      RaisePropertyChanged(new FromUpdatedImageProperty(image => image.Description, ImageDescriptionField));

      // If updating and not batch tagging, clean up the tCollection state. Do not save without explicitly clicking save button.
      if (!EditAllMode && !BatchTaggingMode)
      {
        var descriptionProperty = new FromUpdatedImageProperty(e => e.Description, appliedDescription);
        var tIs = Parent.ImageFiles.Cast<TrackedNordetiaImage>().Where(x => x.Changed(descriptionProperty));

        if (tIs.Any())
        {
          var updatedImage = tIs.First();

          bool isInvalid = updatedImage.IsInvalid(image => image.Description);

          if (isInvalid == false)
          {
            updatedImage.AcceptChanges(new DbImageProperty(e => e.Description));
          }
          else
          {
            updatedImage.RejectChanges(new FromUpdatedImageProperty(image => image.Description, appliedDescription));
          }

          (Parent as PhotoViewerControlViewModel)?.image_on_commit_validation(updatedImage, isInvalid, nameof(TrackedNordetiaImage.Description));
        }
      }
    }

    /// <summary>
    /// Update Location change tracker.
    /// </summary>
    private void MarkLocationChanged()
    {
      // A fresh Guid string is always different from the previous one, so any binding on the
      // tracker text is notified of a change on every call.
      LocationChangeTrackerText = Guid.NewGuid().ToString();
      RaisePropertyChanged(nameof(ImageFieldsAreEnabled));
    }

    private bool IsDateChanged()
    {
      // Nullable comparison: two nulls are equal, so an image with no date and an untouched field
      // is not a change.
      bool dateChanged = !imageDate.Equals(appliedDate);
      return dateChanged;
    }

    private bool AreAllDatesEmpty()
    {
      // Unlike the title and description checks, an empty images list counts as all dates empty.
      bool dateCollectionEmpty = images.Count == 0 || !images.Select(x => x.ImageDate).Any(d => d.HasValue);
      bool isTraceEnabled = logger.IsTraceEnabled;
      if (isTraceEnabled)
      {
        logger.Trace("ImageDate is empty/null.");
        logger.Trace($"_images.Count ({images.Count})");
        logger.Trace($"isCollectionEmpty ({dateCollectionEmpty})");
      }
      return dateCollectionEmpty;
    }

    private bool HasDifferentDates()
    {
      // Each later date is compared with the first image's date by calendar day only.
      bool dateArraySizeAndTypesAreDifferent = images.Count > 1 && images.Select(x => x.ImageDate).Skip(1).Any(d => AreSameDate(images.First().ImageDate, d) is false);
      return dateArraySizeAndTypesAreDifferent;
    }

    /// <summary>
    /// Time of day is ignored, so 09:00 and 23:59 on the same day match. A null matches only
    /// another null.
    /// </summary>
    private static bool AreSameDate(DateTime? a, DateTime? b) =>
      (a == null || b == null) ? a == b : a.Value.Date == b.Value.Date;

    private DateTime? GetEffectiveDate()
    {
      if (EditAllMode || BatchTaggingMode)
      {
        // Multi-image modes take the first image's date, not the primary image's, and only when
        // every date falls on the same day. Mixed or all-missing dates give null.
        return AreAllDatesEmpty() || HasDifferentDates() ? null : images.First().ImageDate;
      }
      else
      {
        return GetSelectedImage()?.ImageDate;
      }
    }

    private void RefreshDate()
    {
      logger.Trace("InfoTabUpdate_ImageDate: Entered");
      var newImageDate = GetEffectiveDate();

      if (logger.IsTraceEnabled)
      {
        logger.Trace($"New Image date is {newImageDate}.");
      }

      // Both copies get the same value, so IsDateChanged is false until the user picks a different
      // date.
      imageDate = newImageDate;
      appliedDate = newImageDate;

      // The date is exposed through three properties, so all three are raised to keep the field,
      // its display text and the verification state in step.
      RaisePropertyChanged(nameof(ImageDateField));
      RaisePropertyChanged(nameof(DateDisplay));
      RaisePropertyChanged(nameof(DateVerification));

      logger.Trace("InfoTabUpdate_ImageDate: Exited");
    }
  }
}
