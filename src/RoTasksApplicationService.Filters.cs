/*
 * Narrows a pending-task query of any work item type by name text and by operating state.
 */
using Abp.Linq.Extensions;
using Peltafen.Compliance.RoModule.Operational;
using System.Linq;

namespace Peltafen.Compliance.RoModule
{
    public partial class RoTasksApplicationService
    {
        /// <summary>
        /// A blank Filter or EstadoOperandoId adds no condition, and ref passes the narrowed query
        /// back through the caller's variable.
        /// </summary>
        private void SetPendingTasksFilters<T>(ref IQueryable<T> query, RoPendingTasksListInput input) where T : RoWorkItem
        {
            query = query
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), e => e.Nombre.Contains(input.Filter))
                .WhereIf(!string.IsNullOrWhiteSpace(input.EstadoOperandoId), e => e.EstadoOperandoId == input.EstadoOperandoId);
        }
    }
}
