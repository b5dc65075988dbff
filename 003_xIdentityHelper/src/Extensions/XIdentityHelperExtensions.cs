using System.Linq;
using xCommons.Extensions;
using xIdentityModels.Models;
using static xIdentityHelper.XApiScopeHelper;

namespace xIdentityHelper.Extensions
{
    public static class XIdentityHelperExtensions
    {
		/// <summary>
		/// Verifica si un usuario que esta autenticado es admin.
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		public static bool IsAdmin(this XUserClaimsInfoDto source)
		{
			var response = false;
			if (source.IsNull() || source.Roles.IsNull() || !source.Roles.HasChild()) return response;
			response = source.Roles.Contains(XUserRoles.ADMIN);
			return response;
		}
		/// <summary>
		/// Verifica si el usuario que esta autenticado es el mismo que se esta tratando de seleccionar o si tiene los permisos necesarios para hacerlo.
		/// </summary>
		/// <param name="source">Claims del usuario que esta autenticado.</param>
		/// <param name="userSelectByParam">Parametro por el que se esta intentando seleccionar el usuario.</param>
		/// <returns></returns>
		public static bool IsValidActor(this XUserClaimsInfoDto source, string userSelectByParam)
		{
			var response = false;
			// A null or empty selector gives false even for an admin.
			if (source.IsNull() || userSelectByParam.IsNullOrEmpty()) return response;
			var isAdmin = source.IsAdmin();
			// An admin may act on any user. Anyone else must match one of their own identifiers
			// exactly with ==, which is case-sensitive.
			response = isAdmin || userSelectByParam == source.Email || userSelectByParam == source.UserId || userSelectByParam == source.UserName || userSelectByParam == source.PhoneNumber;
			return response;
		}
	}
}
