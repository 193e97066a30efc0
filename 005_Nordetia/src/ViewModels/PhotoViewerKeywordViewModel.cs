/*
 * Represents a keyword item that forwards its actions to the owning info tab, passing itself: a
 * left click asks the tab to assign the keyword, and the negating action asks it to remove the
 * keyword.
 */
using JetBrains.Annotations;
using System;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public class PhotoViewerKeywordViewModel : CommonKeywordItemViewModel
    {
        #region private members 
        /// <summary>
        /// Set only by the constructor; both actions route through it.
        /// </summary>
        PhotoViewerInfoTabViewModel _parent;
        #endregion

        public PhotoViewerKeywordViewModel(Keyword keyword, PhotoViewerInfoTabViewModel parent):base(keyword)
        {
            _parent = parent;
        }

        protected override async Task LeftClick_Action()
        {
            await _parent.AssignKeywordAsync(this);
        }

        protected override async Task Negatory_Action()
        {
            await _parent.RemoveKeyword(this);
        }        
    }
}
