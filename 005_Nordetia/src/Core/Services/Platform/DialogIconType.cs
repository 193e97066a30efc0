/*
 * Icon choices taken by the ConfirmDialogYesNo overload with an icon type.
 */
namespace Nordetia.Core.Services.Platform
{
    public enum DialogIconType
    {
        Question,
        Warning
    }
}
