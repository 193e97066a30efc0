/*
 * Holds one selectable import source: its source type, a display caption and a selection flag,
 * with type and caption supplied at construction.
 */
namespace Nordetia.ViewModels.Import
{
    public class ImportSourceItem
    {
        public bool IsSelected { get; set; }
        public string Caption { get; set; }

        public ImportSourceType ImportSourceType { get; set; }

        public ImportSourceItem(ImportSourceType importSourceType, string caption)
        {
            ImportSourceType = importSourceType;
            Caption = caption;
        }
    }
}
