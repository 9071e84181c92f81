using System.Reflection;

namespace LormeDor.Configuration;

/// <summary>
/// Who the program is and where it keeps its state, so every part names them alike.
/// </summary>
public static class AppIdentity
{
    /// <summary>
    /// The informational version without the build metadata the SDK appends after "+".
    /// </summary>
    public static string GetCleanVersion() =>
        typeof(AppIdentity).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? string.Empty;

    /// <summary>
    /// LormeDor under the user's local application data (XDG_DATA_HOME on Linux), created when missing.
    /// </summary>
    public static string GetAppDataDirectory() =>
        Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeDor")).FullName;
}
