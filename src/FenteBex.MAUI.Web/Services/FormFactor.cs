/*
 * Describes the hosting environment to shared code: a fixed "Web" form factor and application
 * mode, the operating system version string as the platform, and whether the process runs as a
 * Windows service.
 */
using FenteBex.MAUI.Shared.Services;
using Microsoft.Extensions.Hosting.WindowsServices;
using System;

namespace FenteBex.MAUI.Web.Services;

public class FormFactor : IFormFactor
{
    public string GetFormFactor()
    {
        return "Web";
    }

    public string GetPlatform()
    {
        return Environment.OSVersion.ToString();
    }

    public string GetApplicationMode()
    {
        return "Web";
    }

    public bool IsRunningAsService() => WindowsServiceHelpers.IsWindowsService();
}
