// Stand-in for the sign-in service (not rebuilt here): authenticates a request from the X-Tenant-Id / X-User-Id headers.
using System.Globalization;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Runtime.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Abp.AspNetCore.SignIn
{
    public class HeaderSignInHandler<TUser> : AuthenticationHandler<AuthenticationSchemeOptions>
        where TUser : class, IEntity<long>, IMayHaveTenant
    {
        public const string SchemeName = "Header";
        public const string TenantIdHeader = "X-Tenant-Id";
        public const string UserIdHeader = "X-User-Id";

        public HeaderSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!int.TryParse(Request.Headers[TenantIdHeader], NumberStyles.Integer, CultureInfo.InvariantCulture, out var tenantId)
                || !long.TryParse(Request.Headers[UserIdHeader], NumberStyles.Integer, CultureInfo.InvariantCulture, out var userId))
            {
                return AuthenticateResult.NoResult();
            }

            TUser user;
            using (var unitOfWorkManager = IocManager.Instance.ResolveAsDisposable<IUnitOfWorkManager>())
            using (var userRepository = IocManager.Instance.ResolveAsDisposable<IRepository<TUser, long>>())
            using (var unitOfWork = unitOfWorkManager.Object.Begin())
            {
                using (unitOfWorkManager.Object.Current.SetTenantId(tenantId))
                {
                    user = await userRepository.Object.FirstOrDefaultAsync(userId);
                }
                await unitOfWork.CompleteAsync();
            }

            if (user == null || user.TenantId != tenantId)
            {
                return AuthenticateResult.Fail("Unknown user");
            }

            var identity = new ClaimsIdentity(new[]
            {
                new Claim(AbpClaimTypes.UserId, userId.ToString(CultureInfo.InvariantCulture)),
                new Claim(AbpClaimTypes.TenantId, tenantId.ToString(CultureInfo.InvariantCulture))
            }, Scheme.Name);
            return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
        }
    }
}
