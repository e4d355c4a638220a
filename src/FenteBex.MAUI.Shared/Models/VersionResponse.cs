/*
 * Holds the fields of a version-check reply: the release and beta versions with their download
 * paths, and a force-update flag. Every string defaults to empty.
 */
namespace FenteBex.MAUI.Shared.Models;

/// <summary>
/// Response from version controls API
/// </summary>
public class VersionResponse
{
    public string Application { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string DlPath { get; set; } = string.Empty;
    public string VersionBeta { get; set; } = string.Empty;
    public string DlPathBeta { get; set; } = string.Empty;
    public bool ForceUpdate { get; set; } = false;
}
