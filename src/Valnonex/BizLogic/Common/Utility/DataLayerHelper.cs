namespace Valnonex.BizLogic.Common.Utility
{
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;

    using talnerex.SPS.Config;
    using talnerex.SPS.DataLayer;
    using talnerex.SPS.DataLayer.Command;
    using talnerex.SPS.DataLayer.Transaction;

	public static class DataLayerHelper
	{
		/// <summary>
		/// Runs the direct SQL query
		/// </summary>
		/// <param name="sqlQuery">The SQL query.</param>
		/// <param name="parameters">optional parameters array</param>
		/// <returns> Result Data Table</returns>
		public static DataTable RunDirectSQLQuery(string sqlQuery, SqlParameter[] parameters = null)
		{
			var ds = new DataSet();
			// The timeout is in seconds, 300 unless configured.
			var cmdDirect = new SqlCommand {
				CommandTimeout = Provider.Settings.GetInt("talnerex.LicenseManager.Calculation-databaseCommandTimeout", 300), CommandType = CommandType.Text, CommandText = sqlQuery
			};
			if (parameters != null) {
				// A SqlParameter can belong to only one command's collection. The same instances
				// can't be passed to another command while this one holds them.
				cmdDirect.Parameters.AddRange(parameters);
			}
			using (var transaction = new SPSTransactionScope()) {
				DirectDbCommand.FillDataSet(cmdDirect, ds, -1, 0);
				transaction.Complete();
			}
			// Only the first result set is returned. A statement returning none makes Tables[0]
			// throw.
			return ds.Tables[0];
		}

		/// <summary>
		/// Execute the given SQL statement in an explicit transaction.
		/// </summary>
		/// <param name="sqlQuery">The SQL query.</param>
		public static void ExecuteNonQuery(string sqlQuery)
		{
			var cmdDirect = new SqlCommand {
				CommandTimeout = Provider.Settings.GetInt("talnerex.LicenseManager.Calculation-databaseCommandTimeout", 300), CommandType = CommandType.Text, CommandText = sqlQuery
			};
			using (var transaction = new SPSTransactionScope()) {
				DirectDbCommand.ExecuteNonQuery(cmdDirect);
				transaction.Complete();
			}
		}
		
		/// <summary>
		/// If true the data layer suppresses recompilation
		/// </summary>
		public static bool UseSuppressRecompile()
		{
			return Provider.Settings.GetBoolean("talnerex.SPS.DataLayer-suppressRecompile", false);
		}
	}
}
