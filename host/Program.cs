/*
 * Builds the web app with Castle Windsor as ABP's container, adds controllers and one
 * authentication scheme, then wires the middleware.
 */
using Abp.AspNetCore.Dependency;
using Abp.AspNetCore.SignIn;
using Abp.Dependency;
using Abp.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Web;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseCastleWindsor(IocManager.Instance.IocContainer);
// Non-nullable reference properties of inputs are not treated as implicitly required, so a missing
// field does not fail model validation.
builder.Services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
// This handler's scheme is the default, so requests are authenticated by it without naming a
// scheme.
builder.Services.AddAuthentication(HeaderSignInHandler<User>.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, HeaderSignInHandler<User>>(HeaderSignInHandler<User>.SchemeName, null);
builder.Services.AddAbpWithoutCreatingServiceProvider<HostModule>();

var app = builder.Build();

app.UseAbp();
app.UseRouting();
// Authentication sits after routing and before authorization, so authorization sees the signed-in
// user for the matched endpoint.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();
