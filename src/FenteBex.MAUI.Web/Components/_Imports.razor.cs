/*
 * Brings the shared, printer, web and framework namespaces into scope for the components folder;
 * the class holds no state and Execute does nothing.
 */
using MidaDex;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using FenteBex.MAUI.Shared;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Web;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

using System.Net.Http.Json;

namespace FenteBex.MAUI.Web.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
