namespace PrivaVo.Core;

/// <summary>Программа в списке обновлений: установленная и последняя версии и её репозиторий на GitHub.</summary>
public sealed record UpdateItem(string Id, string Name, string Repo, string? Installed, string? Latest)
{
    /// <summary>
    /// Null when either version is unknown.
    /// </summary>
    public bool? Newer => Latest is not null && Installed is not null ? Updates.IsNewer(Latest, Installed) : null;
    public string ReleasesUrl => Settings.Web("https://github.com/" + Repo + "/releases/latest");
}
