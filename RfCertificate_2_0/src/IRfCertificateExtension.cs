/*
 * Declares a memberless interface deriving from the IUpdateExtension contract.
 */
using FM.Update.Extensions;

namespace RfCertificate_2_0
{
    public interface IRfCertificateExtension : IUpdateExtension
    {
    }
}
