/*
 * Declares an interface that adds no members to IUpdateExtension.
 */
using FM.Update.Extensions;
namespace ReplaceBuypassRootCertificateExtension
{
    public interface IReplaceBuypassRootCertificateExtension : IUpdateExtension
    {
    }
}
