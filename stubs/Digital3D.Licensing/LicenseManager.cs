// Stand-in for the maker's licensing library: it stands for a licence server that always
// refuses, so it reports whether a licence file exists but yields no licence and never a valid one.
using Digital3D.Licensing.Models;

namespace Digital3D.Licensing;

public sealed class LicenseManager
{
    public const string LicenseFileName = "license.lic";

    private readonly string _stateDirectory;

    public LicenseManager(string stateDirectory)
    {
        _stateDirectory = stateDirectory;
    }

    public bool LicenseFileExists => File.Exists(Path.Combine(_stateDirectory, LicenseFileName));

    /// <summary>Always null: no licence is granted here.</summary>
    public LicenseInfo? CurrentLicense => null;

    public bool IsCurrentlyValid => false;

    public SubscriptionStatus SubscriptionStatus { get; } = new();

    public LicenseRenewalResult? LastRenewal => null;
}
