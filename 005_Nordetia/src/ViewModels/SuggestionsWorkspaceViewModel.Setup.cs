namespace Nordetia.ViewModels
{
    public partial class SuggestionsWorkspaceViewModel
    {
    }
}
