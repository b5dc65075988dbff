/*
 * Casts an untyped options callback to the MySQL, SQLite or SQL Server options-builder callback
 * types.
 */
using System;

using Microsoft.EntityFrameworkCore.Infrastructure;
using MySql.EntityFrameworkCore.Infrastructure;

namespace xDataService.Extensions {
	public static class DbContextOptionExtensions {

		/// <summary>
		/// Action&lt;T&gt; is contravariant, so a non-null Action&lt;object&gt; passes each of
		/// these as-casts; the result is null only when source is null.
		/// </summary>
		public static Action<MySQLDbContextOptionsBuilder> ToMySQLDbContextOptionsBuilder(this Action<object> source) => source as Action<MySQLDbContextOptionsBuilder>;

		public static Action<SqliteDbContextOptionsBuilder> ToSqliteDbContextOptionsBuilder(this Action<object> source) => source as Action<SqliteDbContextOptionsBuilder>;

		public static Action<SqlServerDbContextOptionsBuilder> ToSqlServerDbContextOptionsBuilder(this Action<object> source) => source as Action<SqlServerDbContextOptionsBuilder>;
	}
}
