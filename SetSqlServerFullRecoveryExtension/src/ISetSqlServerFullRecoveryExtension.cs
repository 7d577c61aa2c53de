/*
 * Declares an empty interface extending IUpdateExtension, adding no members.
 */
using FM.Update.Extensions;

namespace SetSqlServerFullRecoveryExtension
{
    public interface ISetSqlServerFullRecoveryExtension : IUpdateExtension
    {
    }
}
