/*
 * Button outcomes returned by IDialogService confirmations and passed to its click handler.
 */
namespace Nordetia.Core.Services.Platform
{
    public enum DialogResult
    {
        OK,
        Yes,
        No,
        Cancel
    }
}
