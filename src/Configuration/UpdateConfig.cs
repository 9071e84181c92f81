namespace LormeDor.Configuration;

public class UpdateConfig
{
    public const string Section = "Update";

    /// <summary>
    /// Both update switches default to on.
    /// </summary>
    public bool CheckEnabled { get; set; } = true;
    public bool NotifyOnNewVersion { get; set; } = true;

    /// <summary>
    /// The update server's check endpoint; a setting, so a run can point it at a server it can reach.
    /// </summary>
    public string Endpoint { get; set; } = "https://updates.example/api/updatecheck";
}
