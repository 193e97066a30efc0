/*
 * Carries the image files that BatchTagViewModel receives in Prepare.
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
