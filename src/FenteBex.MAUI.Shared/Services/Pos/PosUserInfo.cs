using FenteBex.MAUI.Shared.Data;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>
/// Kasjer, który wykonuje daną operację (kto stoi przy kasie). Kasa bez kasjerów przekazuje null.
/// </summary>
/// <param name="Id">identyfikator kasjera</param>
/// <param name="Name">imię kasjera</param>
/// <param name="Role">rola kasjera (zob. <see cref="PosRole"/>)</param>
public sealed record PosUserInfo(int Id, string Name, PosRole Role)
{
    /// <summary>
    /// Menedżer przechodzi każde pytanie o uprawnienia.
    /// </summary>
    public bool IsManager => Role == PosRole.Manager;
    /// <summary>
    /// Copies only id, name and role from the stored user.
    /// </summary>
    public static PosUserInfo From(PosUser u) => new(u.Id, u.Name, u.Role);
}
