/*
 * Carries the image files for a batch-tagging session into BatchTagViewModel.Prepare.
 */
using System.Collections.Generic;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public class BatchTagViewModelParams
    {
        public IList<ImageFile> ImageFiles { get; set; }
    }
}
