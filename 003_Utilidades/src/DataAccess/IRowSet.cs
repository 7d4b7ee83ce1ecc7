using System;
using System.Data;
using static Utilidades.BD;
using Utilidades.ControlConexion;

namespace DataAccess
{
	/// <summary>
	/// Forward-only row reader: rows are read in order by Read2, and the indexers return values of
	/// the current row only.
	/// </summary>
	internal interface IRowSet
	{
		object this[int index] { get; }

		object this[string name] { get; }

		bool Read2();

		bool IsClosed { get; }

		void Close2();

		int FieldCount { get; }
	}
	/// <summary>
	/// Disposable, so callers should dispose it to release the connection.
	/// </summary>
	internal interface IDatabaseConnection : IDisposable
	{
		object Handle { get; }

		string ConnectionString { get; }

		bool IsOpen();

		bool Open2();

		void Disconnect();

		void BeginTransaction(IsolationLevel level);

		void Commit2();

		void RollbackAndDispose();

		bool IsTransactionActive();

		/// <summary>
		/// QueryOwner is passed with the query; the returned IRowSet should be closed with Close2.
		/// </summary>
		IRowSet Query(string sql, QueryOwner owner, params ParametroComando[] parametrosCompando);

		void Fill2(string sql, DataTable table, params ParametroComando[] parametrosCompando);

		object ExecuteScalar2(string sql, params ParametroComando[] parametrosCompando);

		int ExecuteNonQuery2(string sql, params ParametroComando[] parametrosCompando);

		long GetLastInsertId();
	}
}
