using System;
using System.Data;
using static Utilidades.BD;
using Utilidades.ControlConexion;

namespace DataAccess
{
	/// <summary>
	/// Forward-only row reader: rows are read in order by Read, and the indexers return values of
	/// the current row only.
	/// </summary>
	internal interface IRowSet
	{
		object this[int index] { get; }

		object this[string name] { get; }

		bool Read();

		bool IsClosed { get; }

		void Close();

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

		bool Open();

		void Disconnect();

		void BeginTransaction(IsolationLevel level);

		void Commit();

		void RollbackAndDispose();

		bool IsTransactionActive();

		/// <summary>
		/// QueryOwner is passed with the query; the returned IRowSet should be closed with Close.
		/// </summary>
		IRowSet Query(string sql, QueryOwner owner, params ParametroComando[] parametrosComando);

		void Fill(string sql, DataTable table, params ParametroComando[] parametrosComando);

		object ExecuteScalar(string sql, params ParametroComando[] parametrosComando);

		int ExecuteNonQuery(string sql, params ParametroComando[] parametrosComando);

		long GetLastInsertId();
	}
}
