/*
 * Holds the names shared by the authorization code: API scope values, policy keys, and the user
 * roles with their rank. XApiScopes and XUserRoles hold claim text, and the two enums tie their
 * members to that text through StringValue attributes. XPolicies supplies the keys under which
 * XAuthorizationHelper registers its policies.
 */
using xExceptions.Attributes;
using xExceptions.Constants;

namespace xIdentityHelper
{
    public static class XApiScopeHelper
	{
		/// <summary>
		/// Seleccionar el Scopes mas elevado para asignarlo al usuario.
		/// Sumario:
		/// XAPI.read para operaciones de lectura, XAPI.write para operaciones de escritura, XAPI.admin para operaciones de administracion, 
		/// manage para emitir comandos externos a la API.
		/// </summary>
		public enum XApiScope : int
		{
			/// <summary>
			/// Each StringValue points at the matching XApiScopes constant. The numbers 0 to 3
			/// order the scopes, though the scope policies test each value alone.
			/// </summary>
			[StringValue(XApiScopeHelper.XApiScopes.Read)]
			Read = 0,
			[StringValue(XApiScopeHelper.XApiScopes.Write)]
			Write = 1,
			[StringValue(XApiScopeHelper.XApiScopes.Admin)]
			Admin = 2,
			[StringValue(XApiScopeHelper.XApiScopes.Manage)]
			Manage = 3
		}

		/// <summary>
		/// These are the exact values the scope policies demand in the "scope" claim; Manage alone
		/// has no XAPI prefix.
		/// </summary>
		public struct XApiScopes
		{
			public const string Read = "XAPI.read";
			public const string Write = "XAPI.write";
			public const string Admin = "XAPI.admin";
			public const string Manage = "manage";
		}
	}

	/// <summary>
	/// Policy names, each used once as a dictionary key by GetXAuthorizationPolicies; reusing a
	/// name there makes Dictionary.Add throw.
	/// </summary>
	public struct XPolicies
	{
		/// <summary>
		/// Asignar a record que quieren solo leerse
		/// </summary>
		public const string ReadAccess = "readScopePolicy";
		/// <summary>
		/// Asignar a Capa de acceso publica o privada con filtros internos
		/// </summary>
		public const string WriteAccess = "writeScopePolicy";
		public const string AdminAccess = "adminScopePolicy";
		/// <summary>
		/// Asignar a record que quieren permisos de todas las acciones crud.
		/// </summary>
		public const string ManageAccess = "manageScopePolicy";

		/// <summary>
		/// From here on the names belong to role policies, not to the *Access scope policies. Each
		/// role has a plain name and an Enabled one, whose policy also checks the is_banned and
		/// is_enabled claims.
		/// </summary>
		public const string Admin = "adminPolicy";
		public const string EnabledAdmin = "enabledAdminPolicy";

		public const string ResponsibleManager = "responsibleManagerPolicy";
		public const string EnabledResponsibleManager = "enabledResponsibleManagerPolicy";

		public const string Journalist = "journalistPolicy";
		public const string EnabledJournalist = "enabledJournalistPolicy";

		public const string ChiefClerk = "chiefClerkPolicy";
		public const string EnabledChiefClerk = "enabledChiefClerkPolicy";

		public const string ChiefClerkAssistant = "chiefClerkAssistantPolicy";
		public const string EnabledChiefClerkAssistant = "enabledChiefClerkAssistantPolicy";

		public const string Actuary = "actuaryPolicy";
		public const string EnabledActuary = "enabledActuaryPolicy";

		public const string ActuaryAssistant = "actuaryAssistantPolicy";
		public const string EnabledActuaryAssistant = "enabledActuaryAssistantPolicy";

		public const string Reporter = "reporterPolicy";
		public const string EnabledReporter = "enabledReporterPolicy";

		public const string ReporterAssistant = "reporterAssistantPolicy";
		public const string EnabledReporterAssistant = "enabledReporterAssistantPolicy";

		public const string Agent = "agentPolicy";
		public const string EnabledAgent = "enabledAgentPolicy";

		public const string User = "userPolicy";
		public const string EnabledUser = "enabledUserPolicy";

		/// <summary>
		/// Pairs admin with agent only, skipping every role ranked between them.
		/// </summary>
		public const string AdminOrAgent = "adminOrAgentPolicy";
		public const string EnabledAdminOrAgent = "enabledAdminOrAgentPolicy";

	}

	/// <summary>
	/// A higher number means a higher rank. HasRolePermissions compares these values with &gt;=,
	/// and GetTopRole tests members in this descending order, so renumbering changes who passes.
	/// </summary>
	public enum XUserRole : int
    {
		[StringValueAttribute(XUserRoles.ADMIN)]
		Admin = 10,
		[StringValueAttribute(XUserRoles.RESPONSIBLE_MANAGER)]
		ResponsibleManager = 9,
		[StringValueAttribute(XUserRoles.JOURNALIST)]
		Journalist = 8,
		[StringValueAttribute(XUserRoles.CHIEF_CLERK)]
		ChiefClerk = 7,
		[StringValueAttribute(XUserRoles.CHIEF_CLERK_ASSISTANT)]
		ChiefClerkAssistant = 6,
		[StringValueAttribute(XUserRoles.ACTUARY)]
		Actuary = 5,
		[StringValueAttribute(XUserRoles.ACTUARY_ASSISTANT)]
		ActuaryAssistant = 4,
		[StringValueAttribute(XUserRoles.REPORTER)]
		Reporter = 3,
		[StringValueAttribute(XUserRoles.REPORTER_ASSISTANT)]
		ReporterAssistant = 2,
		[StringValueAttribute(XUserRoles.AGENT)]
		Agent = 1,
		[StringValueAttribute(XUserRoles.USER)]
		User = 0,

	}

	/// <summary>
	/// Role names as they appear in role claims, referenced by the StringValue attributes above,
	/// the role policy lists and IsAdmin.
	/// </summary>
	public struct XUserRoles
    {
		public const string ADMIN = "admin";
		public const string RESPONSIBLE_MANAGER = "responsible_manager";
		public const string JOURNALIST = "journalist";
		public const string CHIEF_CLERK = "chief_clerk";
		public const string CHIEF_CLERK_ASSISTANT = "chief_clerk_assistant";
		public const string ACTUARY = "actuary";
		public const string ACTUARY_ASSISTANT = "actuary_assistant";
		public const string REPORTER = "reporter";
		public const string REPORTER_ASSISTANT = "reporter_assistant";
		public const string AGENT = "agent";
		public const string USER = "user";
	}
}
