using Dapper;
using CalmeZa.Shared.Baselinker.Models;
using CalmeZa.Shared.Database.SubiektModels;
using CalmeZa.Shared.DbModels;
using CalmeZa.Shared.SubiektConnector;
using Microsoft.Data.SqlClient;
