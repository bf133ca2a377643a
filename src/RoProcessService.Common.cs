/*
 * Provides helpers of RoProcessService that reach users and keep the long text of work items: an
 * in-app notification to one user, an email to each user with an address, a clob row tied to a
 * work item, and the distribution list of a work item's unit. Its services arrive as settable
 * properties, and EventBus starts as NullEventBus.
 */
using Abp.Dependency;
using Abp.Events.Bus;
using Abp.Net.Mail;
using Abp.Notifications;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.OrganizationUnitEx;
using Peltafen.Compliance.RoModule.Operational;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.RoModule
{
    public partial class RoProcessService
    {
        public IIocResolver LocalIocManager { get; set; }

        public IEventBus EventBus { get; set; } = NullEventBus.Instance;

        public UserManager UserManager { get; set; }

        public OrganizationUnitManager OrganizationUnitManager { get; set; }

        public INotificationPublisher NotificationPublisher { get; set; }

        public IEmailSender EmailSender { get; set; }

        /// <summary>
        /// Publishes the message to the user; target is a link or a followers group the client
        /// shows with it.
        /// </summary>
        private Task PublishNotification(string notificationName, string message, Abp.UserIdentifier user, string target = null)
        {
            var data = new MessageNotificationData(message);
            // The target key is added only when a target is given, so clients see no key rather
            // than a null value.
            if (target != null)
                data["target"] = target;

            return NotificationPublisher.PublishAsync(notificationName, data, userIds: new[] { user });
        }

        private async Task SendOrQueueEmail(List<Abp.UserIdentifier> users, string message)
        {
            if (users == null || users.Count == 0)
                return;

            var cntx = await GetDbContextAsync();
            var userIds = users.Select(u => u.UserId).ToList();
            // Users without an address, and ids that match no user, drop out here.
            var emails = await cntx.Users.Where(u => userIds.Contains(u.Id) && u.EmailAddress != null).Select(u => u.EmailAddress).ToListAsync();
            // Sends run one after another; if one throws, the remaining addresses get nothing.
            foreach (var email in emails)
                await EmailSender.SendAsync(email, "Ro", message);
        }

        /// <summary>
        /// Keeps the text as the work item's clob; the caller saves.
        /// </summary>
        private async Task SaveClob<T>(ComplianceDbContext cntx, int tenantId, string entityId, string content) where T : RoWorkItem
        {
            // entityId must name an existing item of type T, because the next line reads from the
            // result.
            var item = await cntx.Set<T>().FindAsync(entityId);
            // A missing clob id, or an id whose row no longer exists, leads to a new row for the
            // tenant.
            var clob = item.RoClobDataId == null ? null : await cntx.RoClobData.FindAsync(item.RoClobDataId);
            if (clob == null)
            {
                clob = new RoClobData { TenantId = tenantId };
                cntx.RoClobData.Add(clob);
                item.RoClobDataId = clob.Id;
            }

            // The whole text is replaced, and nothing reaches the database until the caller saves.
            clob.Content = content;
        }

        /// <summary>
        /// The distribution list of the work item's unit, or null when it has no unit of the tenant.
        /// </summary>
        private async Task<string> GetNotificationClientAsync(int tenantId, long? unidadOrganizativaId, string workItemId)
        {
            var cntx = await GetDbContextAsync();
            // A null unit id short-circuits to false without a query; otherwise the unit must
            // belong to the given tenant.
            var unitExists = unidadOrganizativaId != null && await cntx.OrganizationUnits.AnyAsync(ou => ou.TenantId == tenantId && ou.Id == unidadOrganizativaId);

            return unitExists ? OrganizationUnitManager.DistributionListName(unidadOrganizativaId.Value) : null;
        }
    }
}
