/*
 * Declares settlement and last-settlement reprint, each with an optional merchant id defaulting to
 * empty.
 */
using POSSrv.Model;

namespace POSSrv.Interface
{
    public partial interface IPOSInterface
    {
        public BaseResponseDTO Settlement(string merchant_id = "");
        public BaseResponseDTO PrintLastSettleCopy(string merchant_id = "");
    }
}
