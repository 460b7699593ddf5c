/*
 * Declares a readable and settable Disc property for a content disc provider.
 */
using Cyrofen.Utilities;

namespace Providers {
    public interface ICyrofenContentDiscProvider {
	    Disc ContentDiscInfo { set; get; }
    }
}
