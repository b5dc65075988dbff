/*
 * Builds every named ASP.NET Core authorization policy of the API into one dictionary keyed by the
 * XPolicies constants. Four scope policies each require a "scope" claim equal to one exact value,
 * so a token carrying only XAPI.write does not meet the read policy, and these four do not ask for
 * an authenticated user. The role policies come in pairs per rank: both require an authenticated
 * user plus a RequiredRolesRequirement listing the accepted role names, and the Enabled form also
 * checks two account-state claims. Each call builds new policy objects.
 */
using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;
using xCommons.Authorization;
using xCommons.Extensions;
using xIdentityHelper.Extensions;
using static xIdentityHelper.XApiScopeHelper;

namespace xIdentityHelper
{
    /// <summary>
    /// Holds no state; the one static method below is its whole content.
    /// </summary>
    public class XAuthorizationHelper
    {
		/// <summary>
		/// XAPI.read para operaciones de lectura, XAPI.write para operaciones de escritura, XAPI.admin para operaciones de administracion, 
		/// manage para emitir comandos externos a la API, admin para usuarios administradores, journalist para usuarios
		/// journalis o superior, chiefClerk para usuarios chief clerk o superior, chiefClerkAssistant para usuarios chief clerk
		/// assistant o superior, actuary para usuarios actuary o superior, actuaryAssistant para usuarios actuary assistant o
		/// superior, reporter para usuarios reporter o superior, reporterAssistant para usuarios reporter assistant o superior,
		/// agent para usuarios agent o superior, user para usuarios simples.
		/// </summary>
		/// <returns></returns>
		public static IDictionary<string, AuthorizationPolicy> GetXAuthorizationPolicies()
        {
            // Dictionary.Add throws ArgumentException on a repeated key, so a second policy under
            // an existing XPolicies name stops the whole build.
            var xAuthorizationPolicies = new Dictionary<string, AuthorizationPolicy>();

            // Reassigned at the start of each role section, so a plain policy and its Enabled twin
            // share one requirement instance while different sections never share one. The null
            // start value is never used, because the first role section assigns it before any Add.
            RequiredRolesRequirement rolesRequirement = null;

            #region Authorization Policy for Scopes 
            // Readonly scope
            xAuthorizationPolicies.Add(XPolicies.ReadAccess, new AuthorizationPolicyBuilder()
				.RequireClaim("scope", XApiScopes.Read)
				.Build());
			// Write Scope
			xAuthorizationPolicies.Add(XPolicies.WriteAccess, new AuthorizationPolicyBuilder()
				.RequireClaim("scope", XApiScopes.Write)
				.Build());
			// AdminScope
			xAuthorizationPolicies.Add(XPolicies.AdminAccess, new AuthorizationPolicyBuilder()
				.RequireClaim("scope", XApiScopes.Admin)
				.Build());
			// ManageScope
			xAuthorizationPolicies.Add(XPolicies.ManageAccess, new AuthorizationPolicyBuilder()
				.RequireClaim("scope", XApiScopes.Manage)
				.Build());
			#endregion // Authorization Policy for Scopes 

			#region Authorization Policy for Roles
			// userPolicy
			rolesRequirement = new RequiredRolesRequirement(
				XUserRoles.USER,
				XUserRoles.AGENT,
				XUserRoles.REPORTER_ASSISTANT,
				XUserRoles.REPORTER,
				XUserRoles.ACTUARY_ASSISTANT,
				XUserRoles.ACTUARY,
				XUserRoles.CHIEF_CLERK_ASSISTANT,
				XUserRoles.CHIEF_CLERK,
				XUserRoles.JOURNALIST,
				XUserRoles.RESPONSIBLE_MANAGER,
				XUserRoles.ADMIN
			);
			/// Inyectar las policys en el core, instalar el Nuget https://www.nuget.org/packages/Microsoft.AspNetCore.Authorization.Policy
			xAuthorizationPolicies.Add(XPolicies.User, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.Build());
			// The Enabled twin also requires is_banned to equal "False" (what false.ToString()
			// yields) or that text after ToNormalString, and is_enabled to equal "True" or its
			// normalized form. RequireClaim compares values ordinally, hence both spellings; a
			// token missing either claim fails.
			xAuthorizationPolicies.Add(XPolicies.EnabledUser, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.RequireClaim("is_banned", false.ToString(), false.ToString().ToNormalString())
				.RequireClaim("is_enabled", true.ToString(), true.ToString().ToNormalString())
				.Build());

			// agentPolicy
			rolesRequirement = new RequiredRolesRequirement(
				XUserRoles.AGENT,
				XUserRoles.REPORTER_ASSISTANT,
				XUserRoles.REPORTER,
				XUserRoles.ACTUARY_ASSISTANT,
				XUserRoles.ACTUARY,
				XUserRoles.CHIEF_CLERK_ASSISTANT,
				XUserRoles.CHIEF_CLERK,
				XUserRoles.JOURNALIST,
				XUserRoles.RESPONSIBLE_MANAGER,
				XUserRoles.ADMIN
			);
			// Each role list names its own rank and every rank above it in XUserRole, so the
			// hierarchy is spelled out here rather than read from enum numbers: the user list has
			// eleven names, this agent list ten.
			xAuthorizationPolicies.Add(XPolicies.Agent, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.Build());
			// Same requirement instance as agentPolicy, plus the two account-state claims.
			xAuthorizationPolicies.Add(XPolicies.EnabledAgent, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.RequireClaim("is_banned", false.ToString(), false.ToString().ToNormalString())
				.RequireClaim("is_enabled", true.ToString(), true.ToString().ToNormalString())
				.Build());

			// reporterAssistantPolicy
			rolesRequirement = new RequiredRolesRequirement(
				XUserRoles.REPORTER_ASSISTANT,
				XUserRoles.REPORTER,
				XUserRoles.ACTUARY_ASSISTANT,
				XUserRoles.ACTUARY,
				XUserRoles.CHIEF_CLERK_ASSISTANT,
				XUserRoles.CHIEF_CLERK,
				XUserRoles.JOURNALIST,
				XUserRoles.RESPONSIBLE_MANAGER,
				XUserRoles.ADMIN
			);
			// Nine names: agent and user are no longer listed, while journalist and every other
			// higher rank still are.
			xAuthorizationPolicies.Add(XPolicies.ReporterAssistant, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.Build());
			// Enabled twin, sharing the nine-name list above.
			xAuthorizationPolicies.Add(XPolicies.EnabledReporterAssistant, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.RequireClaim("is_banned", false.ToString(), false.ToString().ToNormalString())
				.RequireClaim("is_enabled", true.ToString(), true.ToString().ToNormalString())
				.Build());

			// reporterPolicy
			rolesRequirement = new RequiredRolesRequirement(
				XUserRoles.REPORTER,
				XUserRoles.ACTUARY_ASSISTANT,
				XUserRoles.ACTUARY,
				XUserRoles.CHIEF_CLERK_ASSISTANT,
				XUserRoles.CHIEF_CLERK,
				XUserRoles.JOURNALIST,
				XUserRoles.RESPONSIBLE_MANAGER,
				XUserRoles.ADMIN
			);
			// Eight names: reporter and the seven ranks above it.
			xAuthorizationPolicies.Add(XPolicies.Reporter, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.Build());
			// Adds the is_banned and is_enabled checks to the reporter list.
			xAuthorizationPolicies.Add(XPolicies.EnabledReporter, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.RequireClaim("is_banned", false.ToString(), false.ToString().ToNormalString())
				.RequireClaim("is_enabled", true.ToString(), true.ToString().ToNormalString())
				.Build());

			// actuaryAssistantPolicy
			rolesRequirement = new RequiredRolesRequirement(
				XUserRoles.ACTUARY_ASSISTANT,
				XUserRoles.ACTUARY,
				XUserRoles.CHIEF_CLERK_ASSISTANT,
				XUserRoles.CHIEF_CLERK,
				XUserRoles.JOURNALIST,
				XUserRoles.RESPONSIBLE_MANAGER,
				XUserRoles.ADMIN
			);
			// Seven names, from actuary_assistant up to admin.
			xAuthorizationPolicies.Add(XPolicies.ActuaryAssistant, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.Build());
			// Enabled twin of actuaryAssistantPolicy; a user whose is_enabled claim does not read
			// true fails here on the claim check, whatever the role list says.
			xAuthorizationPolicies.Add(XPolicies.EnabledActuaryAssistant, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.RequireClaim("is_banned", false.ToString(), false.ToString().ToNormalString())
				.RequireClaim("is_enabled", true.ToString(), true.ToString().ToNormalString())
				.Build());

			// actuaryPolicy
			rolesRequirement = new RequiredRolesRequirement(
				XUserRoles.ACTUARY,
				XUserRoles.CHIEF_CLERK_ASSISTANT,
				XUserRoles.CHIEF_CLERK,
				XUserRoles.JOURNALIST,
				XUserRoles.RESPONSIBLE_MANAGER,
				XUserRoles.ADMIN
			);
			// Six names; actuary_assistant is now excluded.
			xAuthorizationPolicies.Add(XPolicies.Actuary, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.Build());
			// Enabled twin of actuaryPolicy; the role list is the same six names.
			xAuthorizationPolicies.Add(XPolicies.EnabledActuary, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.RequireClaim("is_banned", false.ToString(), false.ToString().ToNormalString())
				.RequireClaim("is_enabled", true.ToString(), true.ToString().ToNormalString())
				.Build());

			// chiefClerkAssistantPolicy
			rolesRequirement = new RequiredRolesRequirement(
				XUserRoles.CHIEF_CLERK_ASSISTANT,
				XUserRoles.CHIEF_CLERK,
				XUserRoles.JOURNALIST,
				XUserRoles.RESPONSIBLE_MANAGER,
				XUserRoles.ADMIN
			);
			// Five names, from chief_clerk_assistant up.
			xAuthorizationPolicies.Add(XPolicies.ChiefClerkAssistant, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.Build());
			// Enabled twin of chiefClerkAssistantPolicy with the same five names.
			xAuthorizationPolicies.Add(XPolicies.EnabledChiefClerkAssistant, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.RequireClaim("is_banned", false.ToString(), false.ToString().ToNormalString())
				.RequireClaim("is_enabled", true.ToString(), true.ToString().ToNormalString())
				.Build());

			// chiefClerkPolicy
			rolesRequirement = new RequiredRolesRequirement(
				XUserRoles.CHIEF_CLERK,
				XUserRoles.JOURNALIST,
				XUserRoles.RESPONSIBLE_MANAGER,
				XUserRoles.ADMIN
			);
			// Four names: chief_clerk, journalist, responsible_manager and admin.
			xAuthorizationPolicies.Add(XPolicies.ChiefClerk, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.Build());
			// Enabled twin of chiefClerkPolicy, with the same four names.
			xAuthorizationPolicies.Add(XPolicies.EnabledChiefClerk, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.RequireClaim("is_banned", false.ToString(), false.ToString().ToNormalString())
				.RequireClaim("is_enabled", true.ToString(), true.ToString().ToNormalString())
				.Build());

			// journalistPolicy
			rolesRequirement = new RequiredRolesRequirement(
				XUserRoles.JOURNALIST,
				XUserRoles.RESPONSIBLE_MANAGER,
				XUserRoles.ADMIN
			);
			// Three names; journalist is the lowest rank accepted.
			xAuthorizationPolicies.Add(XPolicies.Journalist, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.Build());
			// Enabled twin of journalistPolicy with the same three names.
			xAuthorizationPolicies.Add(XPolicies.EnabledJournalist, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.RequireClaim("is_banned", false.ToString(), false.ToString().ToNormalString())
				.RequireClaim("is_enabled", true.ToString(), true.ToString().ToNormalString())
				.Build());

			// responsibleManagerPolicy
			rolesRequirement = new RequiredRolesRequirement(
				XUserRoles.RESPONSIBLE_MANAGER,
				XUserRoles.ADMIN
			);
			// Two names: responsible_manager and admin.
			xAuthorizationPolicies.Add(XPolicies.ResponsibleManager, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.Build());
			// Enabled twin of responsibleManagerPolicy, with the same two names.
			xAuthorizationPolicies.Add(XPolicies.EnabledResponsibleManager, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.RequireClaim("is_banned", false.ToString(), false.ToString().ToNormalString())
				.RequireClaim("is_enabled", true.ToString(), true.ToString().ToNormalString())
				.Build());

			// adminPolicy
			rolesRequirement = new RequiredRolesRequirement(
				XUserRoles.ADMIN
			);
			// Only admin remains, so both admin policies list one role.
			xAuthorizationPolicies.Add(XPolicies.Admin, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.Build());
			// Enabled twin of adminPolicy; an admin whose is_banned claim reads true fails here on
			// the claim check.
			xAuthorizationPolicies.Add(XPolicies.EnabledAdmin, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.RequireClaim("is_banned", false.ToString(), false.ToString().ToNormalString())
				.RequireClaim("is_enabled", true.ToString(), true.ToString().ToNormalString())
				.Build());

			// adminOrAgentPolicy
			rolesRequirement = new RequiredRolesRequirement(
				XUserRoles.ADMIN,
				XUserRoles.AGENT
			);
			// Not a rank range like the others: the eight roles from reporter_assistant through
			// responsible_manager rank above agent yet are absent, so only these two roles are
			// listed.
			xAuthorizationPolicies.Add(XPolicies.AdminOrAgent, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.Build());
			// Last Enabled twin, reusing the two-name admin-or-agent requirement.
			xAuthorizationPolicies.Add(XPolicies.EnabledAdminOrAgent, new AuthorizationPolicyBuilder()
				.RequireAuthenticatedUser()
				.AddRequirements(rolesRequirement)
				.RequireClaim("is_banned", false.ToString(), false.ToString().ToNormalString())
				.RequireClaim("is_enabled", true.ToString(), true.ToString().ToNormalString())
				.Build());
			#endregion

			// Returns 28 entries, one per XPolicies constant: 4 scope policies and 12
			// plain/Enabled role pairs.
			return xAuthorizationPolicies;
        }
    }
}
