namespace LormeDor.Configuration;

public class UpdateConfig
{
    public const string Section = "Update";

    /// <summary>
    /// Both update switches default to on.
    /// </summary>
    public bool CheckEnabled { get; set; } = true;
    public bool NotifyOnNewVersion { get; set; } = true;
}
