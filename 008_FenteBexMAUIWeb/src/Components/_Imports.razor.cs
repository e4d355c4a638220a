using MidaDex;
using FenteBex.Printers;
using FenteBex.Printers.Abstraction;
using FenteBex.Printers.Models;
using FenteBex.MAUI.Shared;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Http;
using FenteBex.MAUI.Web;
using FenteBex.MAUI.Web.Components.Pages.Units;
using FenteBex.MAUI.Web.Configuration;
using FenteBex.MAUI.Web.Configuration.Models;
using FenteBex.MAUI.Web.Models;
using FenteBex.MAUI.Shared.Translations.Keys;

using CalneVex.Core.Accounting.ValueObjects;
using CalneVex.Core.Aliases;
using CalneVex.Core.Converters;
using CalneVex.Core.Models;
using CalneVex.Core.Responses;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

using System.Net.Http.Json;

namespace FenteBex.MAUI.Web.Components;

/// <summary>
/// Execute is empty, so this class adds no behaviour; only the using directives above it carry
/// meaning.
/// </summary>
public class _Imports
{
    protected void Execute()
    {
    }
}
