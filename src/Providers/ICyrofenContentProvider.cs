/*
 * Declares a content provider holding an asset manager and a cache-clearing call.
 */
namespace Providers {
    public interface ICyrofenContentProvider {
	    IDigitalAssetManager DigitalAssetManager { get; set;}

	    void ClearCachedData();
    }
}
