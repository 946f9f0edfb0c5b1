/*
 * Optional name, version and changelog text describing one available update.
 */
namespace ObnoTec.Common;

public class UpdateInfo
{
    public string? Name { get; set; }

    public string? Version { get; set; }

    public string? Changelog { get; set; }
}
