// Stand-in for the updater's contract assembly FM.Update.Extensions, which the updater ships and no
// registry serves. It holds only what the extensions call.
namespace FM.Update.Extensions
{
    public interface IUpdateExtension
    {
        string Name { get; }
        bool RunOnce { get; }
        bool Run(IExtensionsLogger log, string connectionString);
    }

    public interface IExtensionsLogger
    {
        void LogStart(string message = null);
        void LogProgress(string message);
        void LogEnd(string message);
    }
}
