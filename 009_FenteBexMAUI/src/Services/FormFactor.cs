using Microsoft.Maui.Devices;
using FenteBex.MAUI.Shared.Services;

namespace FenteBex.MAUI.Services;

public class FormFactor : IFormFactor
{
    public string GetFormFactor()
    {
        // The idiom's name, such as "Desktop".
        return DeviceInfo.Idiom.ToString();
    }

    public string GetPlatform()
    {
        return $"{DeviceInfo.Platform} - {DeviceInfo.VersionString}";
    }

    /// <summary>
    /// Constant: this implementation always reports the same mode.
    /// </summary>
    public string GetApplicationMode()
    {
        return "MAUI";
    }
}
