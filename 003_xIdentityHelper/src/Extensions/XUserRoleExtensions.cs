/*
 * Converts role-name strings into the ranked XUserRole enum and checks whether a set of role
 * claims reaches a required rank. GetTopRole does the work: it runs every string through
 * ToNormalString and tests roles from highest to lowest, so the first hit is the strongest role
 * held. ToXUserRole and both HasRolePermissions overloads build on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using xCommons.Extensions;
using static xIdentityHelper.XApiScopeHelper;

namespace xIdentityHelper.Extensions
{
    public static class XUserRoleExtensions
    {
		public static XUserRole ToXUserRole(this string role)
		{
			var response = XUserRole.User;

			if (role.IsNullOrEmpty())
				xCommons.Extensions.ExceptionExtensions.Throw(xExceptions.Constants.XException.InvalidArgs);

			// A one-item list sends a single name through the same lookup, so an unknown name ends
			// in GetTopRole's NotFound branch.
			var roles = new List<string>() { role };
			response = roles.GetTopRole();
			return response;
		}

		public static XUserRole GetTopRole(this IEnumerable<string> roles)
		{
			if (roles.IsNull() || !roles.HasChild())
				xCommons.Extensions.ExceptionExtensions.Throw(xExceptions.Constants.XException.InvalidArgs);
			roles = roles.Select(r => r.ToNormalString());
			var response = XUserRole.User;
			// The order of the checks sets precedence: for ["agent", "reporter"], Reporter (3)
			// matches before Agent is tested. Both sides pass through ToNormalString before they
			// are compared.
			if (roles.Contains(XUserRole.Admin.GetStringValue().ToNormalString()))
				response = XUserRole.Admin;
			else if (roles.Contains(XUserRole.ResponsibleManager.GetStringValue().ToNormalString()))
				response = XUserRole.ResponsibleManager;
			else if (roles.Contains(XUserRole.Journalist.GetStringValue().ToNormalString()))
				response = XUserRole.Journalist;
			else if (roles.Contains(XUserRole.ChiefClerk.GetStringValue().ToNormalString()))
				response = XUserRole.ChiefClerk;
			else if (roles.Contains(XUserRole.ChiefClerkAssistant.GetStringValue().ToNormalString()))
				response = XUserRole.ChiefClerkAssistant;
			else if (roles.Contains(XUserRole.Actuary.GetStringValue().ToNormalString()))
				response = XUserRole.Actuary;
			else if (roles.Contains(XUserRole.ActuaryAssistant.GetStringValue().ToNormalString()))
				response = XUserRole.ActuaryAssistant;
			else if (roles.Contains(XUserRole.Reporter.GetStringValue().ToNormalString()))
				response = XUserRole.Reporter;
			else if (roles.Contains(XUserRole.ReporterAssistant.GetStringValue().ToNormalString()))
				response = XUserRole.ReporterAssistant;
			else if (roles.Contains(XUserRole.Agent.GetStringValue().ToNormalString()))
				response = XUserRole.Agent;
			else if (roles.Contains(XUserRole.User.GetStringValue().ToNormalString()))
				response = XUserRole.User;
			else
				xCommons.Extensions.ExceptionExtensions.Throw(xExceptions.Constants.XException.NotFound);
			return response;
		}

		/// <summary>
		/// Valida que el xUserRole al que se le pasan las claims tenga los roles de mayor jerarquia que pasa por parametro
		/// </summary>
		/// <param name="roles"></param>
		/// <param name="role"></param>
		/// <returns></returns>
		public static bool HasRolePermissions(this IEnumerable<string> roles, XUserRole role)
		{
			var ret = !roles.IsNull() && roles.HasChild();
			if (!ret) return ret;
			try
			{
				var topRole = roles.GetTopRole();
				// Compares enum numbers: a top role of Journalist (8) against Actuary (5) gives
				// true, and Agent (1) against Actuary gives false.
				ret = topRole >= role;
			}
			catch(Exception)
			{
				// Whatever GetTopRole raises, such as for a list with no recognized role, becomes
				// a denial.
				ret = false;
			}
			return ret;
		}

		/// <summary>
		/// Valida que el xUserRole al que se le pasan las claims tenga los roles de mayor jerarquia que pasa por parametro
		/// </summary>
		/// <param name="roles"></param>
		/// <param name="role"></param>
		/// <returns></returns>
		public static bool HasRolePermissions(this IEnumerable<string> roles, string role)
		{
			var ret = !roles.IsNull() && roles.HasChild() && !role.IsNullOrEmpty();
			if (!ret) return ret;
			// This conversion sits outside any try, so what ToXUserRole raises for an unrecognized
			// required role reaches the caller instead of turning into false.
			var xUserRole = role.ToXUserRole();
			ret = roles.HasRolePermissions(xUserRole);
			return ret;
		}
	}
}
