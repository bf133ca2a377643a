/*
 * Reads a tenant's parameter rows for the requested tables in one query and folds them into one
 * string per table.
 */
using Abp.Dependency;
using Abp.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.Ro
{
    /// <summary>
    /// These values are matched against RoParameter.Table to tell which table a parameter row
    /// belongs to.
    /// </summary>
    public enum TableIndices
    {
        Controles,
        Impactos,
        CategoriaControl
    }

    public class RoDataService : ITransientDependency
    {
        private readonly IDbContextProvider<ComplianceDbContext> _dbContextProvider;

        public RoDataService(IDbContextProvider<ComplianceDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        /// <summary>
        /// The tenant's descriptive value of each table (its values joined by commas when it has
        /// several); a table without values maps to null.
        /// </summary>
        public async Task<Dictionary<TableIndices, string>> GetMappedDescriptivesAsync(int tenantId, params TableIndices[] tables)
        {
            var cntx = await _dbContextProvider.GetDbContextAsync();
            var rows = await cntx.RoParameters.AsNoTracking()
                .Where(p => p.TenantId == tenantId && p.Table != null && tables.Contains(p.Table.Value))
                .OrderBy(p => p.Id)
                .ToListAsync();

            // Distinct keeps a repeated table from making ToDictionary throw. Sorting the rows by
            // Id fixes the join order, so Controles rows "a" then "b" give "a,b". A table without
            // rows gives null, and an empty tables argument gives an empty dictionary.
            return tables.Distinct().ToDictionary(
                t => t,
                t => rows.Any(r => r.Table == t) ? string.Join(",", rows.Where(r => r.Table == t).Select(r => r.Value)) : null);
        }
    }
}
