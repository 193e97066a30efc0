/*
 * One selectable import source entry with a caption and a source type. Only IsSelected raises
 * change notices; the other two are plain properties.
 */
using MvvmCross.ViewModels;

namespace Nordetia.ViewModels.Import;

public class ImportSourceItem : MvxNotifyPropertyChanged
{
    private bool isSelected;
    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
    public string Caption { get; set; }
    public ImportSourceType ImportSourceType { get; set; }

    public ImportSourceItem(ImportSourceType importSourceType, string caption) 
    {
        ImportSourceType = importSourceType;
        Caption = caption;
    }
}
