/*
 * Caches the latest five-level bid and ask rates and quantities for one symbol, queried from the
 * core client. The constructor builds the query text once. GetUpdates runs it, maps each column to
 * the header text in row 0, and stores each data cell as its raw text plus a parsed double, then
 * stamps LastUpdate. GetFieldValue returns that number, or NaN for any field that is absent or not
 * numeric, and the order matcher reads NaN as the end of usable depth.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Globalization;

using Lanralin;
using Lanralin.CoreClient;
using Lanralin.Core;

#endregion Using

namespace Solvelin.Ace
{
	/// <summary>
	/// SimulatorItemValues
	/// </summary>
	public class SimulatorItemValues
	{
		#region items
		/// <summary>
		/// Selects the symbol column plus bid/bidq and ask/askq for levels 1 to 5, each with a
		/// format pattern. The names here must match the keys that OrdersSimulator.PerformOrder
		/// builds.
		/// </summary>
		static string m_ClusterFieldsString = @"symbol " +
			@",bid:""0.####################"", bidq:""0.####################""" +
			@",  bid2:""0.####################"",  bidq2:""0.####################""" +
			@", bid3:""0.####################"", bidq3:""0.####################""" +
			@", bid4:""0.####################"", bidq4:""0.####################""" +
			@", bid5:""0.####################"", bidq5:""0.####################""" +
			"" +
			@", ask:""0.####################"", askq:""0.####################""" +
			@", ask2:""0.####################"", askq2:""0.####################""" +
			@", ask3:""0.####################"", askq3:""0.####################""" +
			@", ask4:""0.####################"", askq4:""0.####################""" +
			@", ask5:""0.####################"", askq5:""0.####################"" ";
		#endregion items
		#region Fields

		/// <summary>
		/// CoreClient instance
		/// </summary>
		CoreClient m_CoreClient;

		/// <summary>
		/// symbol's code
		/// </summary>
		string m_Code;

		/// <summary>
		/// context (account id)
		/// </summary>
		string m_Context;

		/// <summary>
		/// cluster query
		/// </summary>
		string query;

		/// <summary>
		/// values dictionary (field name to raw value and numeric value)
		/// </summary>
		Dictionary<string, Tuple<string, double>> m_Values = new Dictionary<string, Tuple<string, double>>();

		#endregion Fields

		#region Constructors

		/// <summary>
		/// SimulatorItemValues
		/// </summary>
		/// <param name="client">CoreClient instance</param>
		/// <param name="code">symbol's code</param>
		/// <param name="context">context (account id)</param>
		public SimulatorItemValues(CoreClient client, string code, string context)
		{
			m_CoreClient = client;
			m_Code = code;
			m_Context = context;
			// A null client or empty code leaves the query null, and GetUpdates then does nothing.
			BuildQuery();
			// MinValue makes the first staleness check in the simulator always ask for a refresh.
			LastUpdate = DateTime.MinValue;
		}

		#endregion Constructors

		#region Public properties

		/// <summary>
		/// LastUpdate
		/// </summary>
		public DateTime LastUpdate { get; private set; }

		#endregion Public properties

		#region Private Methods

		/// <summary>
		/// BuildQuery
		/// </summary>
		void BuildQuery()
		{
			if (m_CoreClient == null || string.IsNullOrEmpty(m_Code))
			{
				return;
			}
			// Example: code "ABC" with context "7" gives "select <fields> from ABC Context
			// 'account:7' HEADERS  none, nototal". Without a context, the Context clause is left
			// out.
			query = "select " + m_ClusterFieldsString + " from " + m_Code;
			if (!string.IsNullOrEmpty(m_Context))
			{
				query += " Context 'account:" + m_Context + "'";
			}
			query += " HEADERS  none, nototal";
		}
		#endregion Private Methods

		#region Public Methods

		/// <summary>
		/// GetUpdates
		/// </summary>
		public void GetUpdates()
		{
			if (string.IsNullOrEmpty(query))
			{
				return;
			}
			CellArrayResponse buffer = m_CoreClient.GetClusterValues(query);
			// On any error text the cache and LastUpdate stay as they were, so the next simulator
			// pass asks again.
			if (buffer.Error != "")
			{
				return;
			}
			Dictionary<int, string> headerColumn = new Dictionary<int, string>();

			// First pass: row 0 carries the header names, keyed by column, for use in the second
			// pass.
			foreach (RTCell cell in buffer.Cells)
			{
				if (cell.Row == 0)
				{
					headerColumn[cell.Column] = cell.Value;
					continue;
				}
			}
			foreach (RTCell cell in buffer.Cells)
			{
				// Column 0 holds the symbol and row 0 the headers; neither is stored as a value.
				if (cell.Column == 0 || cell.Row == 0)
				{
					continue;
				}

				if (!headerColumn.ContainsKey(cell.Column))
				{
					Logger.WriteError("Transmit Order: bad column from cluster response: {0}", cell.Column);
					continue;
				}
				string header = headerColumn[cell.Column];

				string text = cell.Value;
				double number;
				// Invariant culture with thousands separators allowed means "1,234.5" parses as
				// 1234.5. Text that does not parse is kept with NaN as its number.
				if (!double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number))
				{
					number = double.NaN;
				}
				// Entries are overwritten, never cleared, so a field missing from this response
				// keeps its older value. When there are several data rows, the last row wins for
				// each header.
				m_Values[header] = new Tuple<string, double>(text, number);
			}
			// Set even when the response had no data cells, which delays the next refresh by the
			// simulator's interval.
			LastUpdate = DateTime.Now;
		}

		/// <summary>
		/// GetFieldValue
		/// </summary>
		/// <param name="fld"></param>
		/// <returns>numeric value of specified field (or NaN, if field not exist/value isn't in the dictionary or isn't a number)</returns>
		public double GetFieldValue(string fld)
		{
			Tuple<string, double> val;
			if (!m_Values.TryGetValue(fld, out val))
			{
				return double.NaN;
			}
			return val.Item2;
		}

		#endregion Public Methods
	}
}
