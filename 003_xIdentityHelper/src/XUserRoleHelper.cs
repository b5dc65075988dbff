using System.Collections.Generic;

namespace xIdentityHelper
{
	public static class XUserRoleHelper
	{
		/// <summary>
		/// A las propiedades de roles se le esta fijando una jerarquia de estas mismas de forma que el rol de la posicion "n" tiene mayores
		/// permisos que el rol de la posicion "n + 1" y asi sucesivamente
		/// </summary>
		/// <returns></returns>
		public static List<string> GetAllRoles()
		{
			var response = new List<string>()
				{
					XUserRoles.ADMIN,
					XUserRoles.RESPONSIBLE_MANAGER,
					XUserRoles.JOURNALIST,
					XUserRoles.CHIEF_CLERK,
					XUserRoles.CHIEF_CLERK_ASSISTANT,
					XUserRoles.ACTUARY,
					XUserRoles.ACTUARY_ASSISTANT,
					XUserRoles.REPORTER,
					XUserRoles.REPORTER_ASSISTANT,
					XUserRoles.AGENT,
					XUserRoles.USER
				};
			return response;
		}
	}
}
