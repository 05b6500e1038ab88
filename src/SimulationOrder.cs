#region Using

using System;

#endregion Using

namespace Solvelin.Ace
{
	/// <summary>
	/// SimulationOrder
	/// </summary>
	public class SimulationOrder
	{
		#region Constructors

		/// <summary>
		/// SimulationOrder
		/// </summary>
		/// <param name="id">order id</param>
		/// <param name="time">order time</param>
		/// <param name="symbol">symbol</param>
		/// <param name="op">operation</param>
		/// <param name="subOp">sub operation</param>
		/// <param name="amount">amount</param>
		/// <param name="rate">rate</param>
		/// <param name="instructions">instructions</param>
		public SimulationOrder(string id, DateTime time, string symbol, string op, string subOp, decimal amount, decimal rate, string instructions)
		{
			Id = id;
			Time = time;
			Symbol = symbol;
			if (op != null)
			{
				// Op and subop are stored lower-case so they compare directly with the simulator's
				// lower-case constants.
				Op = op.ToLower();
			}
			if (subOp != null)
			{
				SubOp = subOp.ToLower();
			}
			Amount = amount;
			Rate = rate;
			Instructions = instructions;
			// A new order starts as "new"; callers set accepted or rejected afterwards.
			Status = "new";
			FilledAmount = 0;
			ForceFill = false;
		}

		/// <summary>
		/// SimulationOrder (copy of an existing order with a new id)
		/// </summary>
		/// <param name="id">new order id</param>
		/// <param name="order">source order</param>
		public SimulationOrder(string id, SimulationOrder order)
		{
			// With a null source every property keeps its default, including a null Id.
			if (order == null)
			{
				return;
			}
			Id = id;
			Time = order.Time;
			Symbol = order.Symbol;
			Op = order.Op;
			SubOp = order.SubOp;
			Amount = order.Amount;
			Rate = order.Rate;
			Instructions = order.Instructions;
			// Status, filled amount and force-fill are carried over too, so the copy resumes where
			// the source left off.
			Status = order.Status;
			FilledAmount = order.FilledAmount;
			ForceFill = order.ForceFill;
		}

		#endregion Constructors

		#region Public properties

		/// <summary>
		/// Id
		/// </summary>
		public string Id { get; internal set; }

		/// <summary>
		/// Time
		/// </summary>
		public DateTime Time { get; internal set; }

		/// <summary>
		/// Symbol
		/// </summary>
		public string Symbol { get; internal set; }

		/// <summary>
		/// FilledAmount
		/// </summary>
		public decimal FilledAmount { get; internal set; }

		/// <summary>
		/// Status
		/// </summary>
		public string Status { get; internal set; }

		/// <summary>
		/// Op
		/// </summary>
		public string Op { get; set; }

		/// <summary>
		/// SubOp
		/// </summary>
		public string SubOp { get; set; }

		/// <summary>
		/// Amount
		/// </summary>
		public decimal Amount { get; set; }

		/// <summary>
		/// Rate
		/// </summary>
		public decimal Rate { get; set; }

		/// <summary>
		/// Instructions
		/// </summary>
		public string Instructions { get; set; }

		/// <summary>
		/// ForceFill
		/// </summary>
		public bool ForceFill { get; set; }

		#endregion Public properties
	}
}
