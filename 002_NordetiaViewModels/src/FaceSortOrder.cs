/*
 * Two orders for sorting faces: by favorites or by date taken.
 */
namespace Nordetia.ViewModels {
    public enum FaceSortOrder {
        Favorites,
        DateTaken
    }
}
