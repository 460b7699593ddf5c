/*
 * Enumerates the asset kinds providers deal with; Unknown is zero, so it is the default.
 */
namespace Providers {
    public enum AssetType {
        Unknown = 0,
        Any,
        VectorPattern,
        BitmapPattern,
        PhotoFrame,
        ImageList,
        Vector,
        Photo,
        Template,
        Font,
        PhotoObject,
        Comp,
        SourceAndComp,
    }
}
