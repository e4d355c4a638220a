using Dapper;
using CalmeZa.Shared.Baselinker.Models;
using CalmeZa.Shared.Database.SubiektModels;
using Microsoft.Data.SqlClient;
