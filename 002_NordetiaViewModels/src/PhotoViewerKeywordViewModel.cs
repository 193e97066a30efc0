/*
 * Keyword item for the photo viewer's info tab that passes its actions to the owning info tab view
 * model, which toggles selection on left click and disassociates the keyword on the negatory
 * action.
 */
using System;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public class PhotoViewerKeywordViewModel : CommonKeywordItemViewModel
    {
        /// <summary>
        /// Both overridden actions call this, so a null parent throws when either action fires.
        /// </summary>
        private PhotoViewerInfoTabViewModel parent;

        public PhotoViewerKeywordViewModel(Keyword keyword, PhotoViewerInfoTabViewModel parent) :
            base(keyword)
        {
            this.parent = parent;
        }

        protected override async Task LeftClick_Action()
        {
            await parent.UnfilteredKeywordToggleSelection(this);
        }

        protected override async Task Negatory_Action()
        {
            await parent.DisassociateKeywordTriggered(this);
        }
    }
}
