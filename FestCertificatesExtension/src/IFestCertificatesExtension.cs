/*
 * Declares an empty interface that only inherits the IUpdateExtension contract.
 */
namespace FestCertificatesExtension
{
    using FM.Update.Extensions;

    public interface IFestCertificatesExtension : IUpdateExtension
    {
    }
}
