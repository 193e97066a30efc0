/*
 * Kinds of source a photo import can come from, with Other as the remaining case.
 */
namespace Nordetia.ViewModels.Import {
    public enum ImportSourceType {
        Jalrolia,
        GoogleTakeout,
        Other
    }
}
