/*
 * Host surface a plugin reaches through its runtime context; QuaviBexRuntime reads License and
 * HasPluginAccess from it.
 */
namespace QuaviBex.Abstractions
{
    public interface IQuaviBexHost
    {
        string RootDir { get; }

        int RevitYear { get; }

        string Channel { get; }

        ILicenseContext License { get; }

        bool HasPluginAccess(string pluginId);

        bool HasFeature(string featureId);
    }
}
