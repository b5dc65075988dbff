/*
 * Reflection helpers for entities: they serialize or search an object's property values, build a
 * name-to-getter expression map, and check whether a type derives from a closed XBaseEntity<>.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using xCommons.Extensions;
using xModels.Base;

namespace xDataService.Extensions {
	public static class EntityExtensions {
		/// <summary>
		/// Reads every public property value of the runtime type, not just T's, and serializes the
		/// sequence of values through ToJSON.
		/// </summary>
		public static string GetPropValues<T>(this T item) where T : class => item.GetType().GetProperties().Select(p => p.GetValue(item)).ToJSON();
		/// <summary>
		/// A plain substring test on the normalized serialized values, so a match can span property
		/// boundaries or JSON punctuation.
		/// </summary>
		public static bool PropValuesContains<T>(this T item, string value) where T : class => item.GetPropValues().ToNormalString().Contains(value.ToNormalString());

		public static IDictionary<string, Expression<Func<T, object>>> GetDefaultColumnsMap<T>(this T item) where T : class {
			bool hasEntity() => !item.IsNull();

			// A null item yields null rather than an empty map.
			if (!hasEntity())
				return null;

			var defaultColumnsMap = new Dictionary<string, Expression<Func<T, object>>>();

			PropertyInfo[] props = item.GetType().GetProperties();

			foreach (var prop in props)
				defaultColumnsMap.Add(prop.Name, t => t.GetType().GetProperty(prop.Name).GetValue(t, null));

			return defaultColumnsMap;
		}

		public static bool IsXEntity(this Type source) {
			var isItEntity = false;

			if (source.IsNull()) {
				return isItEntity;
			}

			// Only ancestors are checked, starting at BaseType, so XBaseEntity<int> itself returns
			// false while a class User : XBaseEntity<int> returns true.
			for (var baseType = source.BaseType; !baseType.IsNull() && baseType != typeof(object); baseType = baseType.BaseType) {
				if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(XBaseEntity<>)) {
					isItEntity = true;
					break;
				}
			}

			return isItEntity;
		}
	}
}
