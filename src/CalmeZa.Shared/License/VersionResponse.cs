/*
 * Holds a version check response: the current and beta version strings with their download paths,
 * plus a ForceUpdate flag. Strings default to empty and ForceUpdate to false.
 */
using System;

namespace CalmeZa.Shared.License
{
    public class VersionResponse
    {
        public String Application { get; set; } = String.Empty;
        public String Version { get; set; } = String.Empty;
        public String DlPath { get; set; } = String.Empty;
        public String VersionBeta { get; set; } = String.Empty;
        public String DlPathBeta { get; set; } = String.Empty;
        public bool ForceUpdate { get; set; } = false;
    }
}
