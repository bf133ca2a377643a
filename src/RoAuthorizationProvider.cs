/*
 * Permission provider registered in the module's PreInitialize. Its SetPermissions is empty, so it
 * defines no permissions of its own.
 */
using Abp.Authorization;
using Abp.Configuration.Startup;
using Abp.Localization;
using Abp.MultiTenancy;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// Application's authorization permission definition.
    /// </summary>
    public class RoAuthorizationProvider : AuthorizationProvider
    {
        public override void SetPermissions(IPermissionDefinitionContext context)
        {
        }
    }
}
