/*
 * Builds view models for a window of tracked faces, sends the user's pending decisions on excluded
 * faces as one command, and opens a photo viewer for the selected faces. UpdateWindow empties
 * faceViewModelsById and refills it from faceView.Window inside a read-only database scope,
 * calling CreateFaceViewModel for each face. Respond turns the marked faces into id arrays and a
 * name-to-ids map, then resets selection, the details pane and transient people once the command
 * succeeds.
 */
using EntityFrameworkCore.DbContextScope;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using Nordetia.Core.Collections;
using Nordetia.Core.Commands;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.TaskExecutors.EventArgs;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Unidentified.Interfaces;

namespace Nordetia.ViewModels
{
    public partial class UnidentifiedWorkspaceViewModel : WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
    {
        private async Task<UnidentifiedFaceViewModel> CreateFaceViewModel(TrackedFace trackedFace)
        {
          UnidentifiedFaceViewModel face;
          // A model already in faceViewModelsById is returned as is; this method never adds to the
          // cache, so its caller must.
          if (this.faceViewModelsById.TryGetValue(trackedFace.Id, out face) == false)
            {
                long? pictureId = trackedFace.ThumbnailId;
Thumbnail thumb = null;
                // A face with no ThumbnailId gets a null thumbnail, and the database is read only
                // when an id exists.
                if (pictureId.HasValue)
                {
                    using (var dbContextScope = this.DbContextScopeFactory.CreateReadOnly())
                    {
                        thumb = await (this.thumbnailService.FindAsync(pictureId.Value));
                    }
                }

                             face = new UnidentifiedFaceViewModel(this, trackedFace, thumb);
                thumb = null;
            }

            return face;
        }

        private async Task Respond()
        {
            // With no pending faces, no command is built or sent.
            if (this.excludedFaces.Count < 1)
                return;

            IDictionary<string, IList<long>> dictionary = new Dictionary<string, IList<long>>();

            // Assignments are grouped by face name: faces named "A" with ids 5 and 9 give the
            // entry "A" -> [5, 9].
            foreach(var face in this.excludedFaces.Where(x => x.IsMarkedForAssignment).ToList())
            {
                string text = face.Name;
                IList<long> list;
                bool value = dictionary.TryGetValue(text, out list);
                if(!value)
                {
                    list = new List<long>();
                    dictionary.Add(text,list);
                }
                list.Add(face.Face.Id);
            }

            // The three filters are independent, so a face flagged for more than one action
            // appears in each matching collection.
            var command = new RespondToUnidentifiedFacesCommand(this.excludedFaces.Where(x => x.IsMarkedForDeletion).Select(x => x.Face.Id).ToArray(), this.excludedFaces.Where(x => x.IsMarkedForSavingForLater).Select(x => x.Face.Id).ToArray(), dictionary);
            // The pending decisions are cleared before the command runs; they are already captured
            // in the command's arrays and dictionary. Execute reports a failure by returning false;
            // the decisions then go back into the queue.
            var pendingFaces = this.excludedFaces.ToList();
            this.excludedFaces.Clear();

            if (!await this.CommandManager.Execute(command))
            {
                this.excludedFaces.UnionWith(pendingFaces);
                return;
            }

            this.ClearSelection();

            this.PhotoDetailsPane.Clear();
            this.recentlyUsedPeopleService.ClearTransientPeople();

            // An empty property name tells bindings that every property changed.
            await this.RaisePropertyChanged(string.Empty);

            // While saved-for-later faces are shown, saving for later is switched off after a
            // response.
            if (this.IsDisplayingSavedForLaterFaces == true)
            {
                this.CanSaveForLater = false;
                await this.RaisePropertyChanged(() => this.CanSaveForLater);
            }
        }

        private async void OpenPhotoViewerForSelectedPhotos()
        {
            // Faces without an image id are grouped under 0 and skipped in the loop below;
            // ordering by face id sets the order of the photos.
            var trackedFaces = this.SelectedFaces.GroupBy(x => x.Face.NordetiaImageId.GetValueOrDefault()).Select(x => x.First().Face).OrderBy(x => x.Id).ToList();//one face per photo

            var photos = new List<ImageFile>();

            Dictionary<long, long> selectedFaceIds = new Dictionary<long, long>();

            using (var dbContextScope = this.DbContextScopeFactory.CreateReadOnly())
            {
                foreach (var face in trackedFaces)  
                {
                    if (face.NordetiaImageId == null)
                        continue;

                    var tmp = await this.imageService.GetNordetiaImageFiles(
                        face.NordetiaImageId.Value);
                    ImageFile image = tmp.ImageFiles.FirstOrDefault();

                    if (image != null)
                    {
                        // The key is the image file's NordetiaImageId, mapped to the face chosen
                        // for that photo.
                        selectedFaceIds.Add(image.NordetiaImageId, face.Id);
                        photos.Add(tmp.ImageFiles.FirstOrDefault());
                    }
                }
            }

            PhotoViewerViewModelParams params_ = new PhotoViewerViewModelParams()
            {
                ImageFiles = photos,
                SelectedFaceIds = selectedFaceIds
            };

            // Open the photo viewer and prep it with our photos.
            await this.NavigationService.Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(params_);
        }

        private async Task<bool> CheckForChangesAndPromptIfHasChanges()
        {
            // The result comes straight from ValidateFacesAsync.
            return await this.ValidateFacesAsync();
        }

        private async Task UpdateWindow()
        {
            // Clearing first rebuilds every model and reloads its thumbnail, and drops faces no
            // longer in the window.
            this.faceViewModelsById.Clear();

            using (var dbContextScope = this.DbContextScopeFactory.CreateReadOnly())
            {
                // The argument 1000 * 60 * 60 * 2 evaluates to 7,200,000.
                await this.faceView.UpdateWindowAsync(1000 * 60 * 60 * 2);
                foreach (TrackedFace face in this.faceView.Window)
                {
                    this.faceViewModelsById.Add(face.Id, await this.CreateFaceViewModel(face));
                }
            }
        }
    }
}
