/*
 * Simulates order execution against live quote depth. SubmitOrder, UpdateOrder, FillOrder and
 * CancelOrder edit per-account order tables. A one-shot timer re-arms itself and matches orders
 * every 250 ms. Each tick copies the account ids and then each account's orders under the
 * m_AccountOrders lock, refreshes a symbol's cached bid/ask levels when they are stale, and walks
 * up to five levels to fill each order. Fills are gathered under the lock but reported to the core
 * client through AddSimulation only after the lock is released. Orders are never removed: cancel,
 * replace and fill only change Status, and the status strings decide what the timer will still
 * execute.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Threading;

using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

#endregion Using

namespace Solvelin.Ace
{
	/// <summary>
	/// Orders simulator
	/// </summary>
	public class OrdersSimulator
	{
		#region Private members

		/// <summary>
		/// instance
		/// </summary>
		static OrdersSimulator m_Instance;

		/// <summary>
		/// core client instance
		/// </summary>
		ICoreClient m_CoreClient;

		/// <summary>
		/// orders timer
		/// </summary>
		Timer m_OrdersTimer;
		/// <summary>
		/// True between Start and End. HandleOrdersTimer reads it to decide whether to re-arm, and
		/// SubmitOrder reads it to decide whether to call Start.
		/// </summary>
		bool m_TimerActive;

		/// <summary>
		/// current new order id counter
		/// </summary>
		int m_IDCounter;

		/// <summary>
		/// account orders dictionary
		/// </summary>
		AccountOrderDictionary m_AccountOrders = new AccountOrderDictionary();

		/// <summary>
		/// symbol value dictionary (symbol to the relevant values)
		/// </summary>
		SymbolValueDictionary m_SymbolValuesDictionary = new SymbolValueDictionary();

		#endregion Private members

		#region Constructors

		/// <summary>
		/// OrdersSimulator
		/// </summary>
		OrdersSimulator()
		{
			m_CoreClient = CoreClient.Instance;
			// The timer is created without a due time, so nothing runs until Start arms it.
			m_OrdersTimer = new Timer(HandleOrdersTimer);
		}

		#endregion Constructors

		#region Public Properties

		/// <summary>
		/// Instance
		/// </summary>
		public static OrdersSimulator Instance
		{
			get
			{
				// Created lazily on first access; the private constructor makes this property the
				// only way to get an instance.
				if (m_Instance == null)
				{
					m_Instance = new OrdersSimulator();
				}
				return m_Instance;
			}
		}

		#endregion Public Properties

		#region Public Methods

		/// <summary>
		/// Start
		/// </summary>
		public void Start()
		{
			// A period of Infinite makes each arming fire once; HandleOrdersTimer re-arms after
			// every pass, so passes never overlap.
			m_OrdersTimer.Change(IntervalTime, Timeout.Infinite);
			m_TimerActive = true;
		}

		/// <summary>
		/// End
		/// </summary>
		public void End()
		{
			// Disarming alone can let a pass already running re-arm the timer, so the flag is
			// cleared as well and the finally block checks it.
			m_OrdersTimer.Change(Timeout.Infinite, Timeout.Infinite);
			m_TimerActive = false;
		}

		#endregion Public Methods

		#region Private Methods

		/// <summary>
		/// IntervalTime in milliseconds
		/// </summary>
		const int IntervalTime = 250;

		/// <summary>
		/// GetNewOrderId
		/// </summary>
		/// <returns>new order id (as string)</returns>
		string GetNewOrderId()
		{
			// Ids start at "1" and come from one counter shared by all accounts. Both callers hold
			// the m_AccountOrders lock while calling this.
			m_IDCounter++;
			return m_IDCounter.ToString();
		}

		/// <summary>
		/// HandleOrdersTimer
		/// </summary>
		/// <param name="state">state</param>
		void HandleOrdersTimer(object state)
		{
			try
			{
				// Stops the timer for the length of the pass, so a slow pass cannot overlap the
				// next tick.
				m_OrdersTimer.Change(Timeout.Infinite, Timeout.Infinite);

				// Account keys are copied under the lock so the loop below can run while other
				// calls add accounts.
				string[] accounts = new string[0];
				lock (m_AccountOrders)
				{
					accounts = new string[m_AccountOrders.Keys.Count];
					m_AccountOrders.Keys.CopyTo(accounts, 0);
				}

				for (int i = 0; i < accounts.Length; i++)
				{
					SimulationOrder[] orders = new SimulationOrder[0];
					// The account's orders are copied under the lock; PerformOrder takes the lock
					// again for each order, so submits and cancels can interleave between orders.
					lock (m_AccountOrders)
					{
						OrderDictionary ordersDic;
						if (!m_AccountOrders.TryGetValue(accounts[i], out ordersDic))
						{
							continue;
						}
						orders = new SimulationOrder[ordersDic.Count];
						ordersDic.Values.CopyTo(orders, 0);
					}

					// The snapshot can hold orders that were cancelled or replaced after it was
					// taken; PerformOrder checks the status again under the lock.
					PerformOrders(accounts[i], orders);
				}
			}
			catch (Exception ex)
			{
				Logger.WriteException(ex);
			}
			finally
			{
				// Re-arm even after an exception so polling keeps going, unless End was called
				// during the pass.
				if (m_TimerActive)
				{
					m_OrdersTimer.Change(IntervalTime, Timeout.Infinite);
				}
			}
		}

		/// <summary>
		/// PerformOrders
		/// </summary>
		/// <param name="acc">account</param>
		/// <param name="orders">orders</param>
		void PerformOrders(string acc, SimulationOrder[] orders)
		{
			for (int i = 0; i < orders.Length; i++)
			{
				SimulatorItemValues values = GetSymbolValues(orders[i].Symbol);
				// Values are refreshed at most once every 250 ms per symbol, so several orders on
				// the same symbol share one query in a pass. A new SimulatorItemValues has
				// LastUpdate of MinValue, so it always refreshes on first use.
				if ((DateTime.Now - values.LastUpdate).TotalMilliseconds > IntervalTime)
				{
					values.GetUpdates();
				}
				PerformOrder(acc, orders[i], values);
			}
		}

		/// <summary>
		/// Holds one fill so that it can be reported after the lock is released.
		/// </summary>
		class ExecSimInfo
		{
            public decimal Amount;
			public decimal Rate;
			public string Symbol;
			public string Account;
			public DateTime Time;

			public ExecSimInfo(decimal amount, decimal rate, string symbol, string account, DateTime time)
			{
				Amount = amount;
				Rate = rate;
				Symbol = symbol;
				Account = account;
				Time = time;
			}
		}

		/// <summary>
		/// PerformOrder
		/// </summary>
		/// <param name="acc">account</param>
		/// <param name="order">order</param>
		/// <param name="values">symbol values</param>
		void PerformOrder(string acc, SimulationOrder order, SimulatorItemValues values)
		{
			// Fills are gathered here and reported only after the lock is released, so a core
			// client that calls back into the simulator synchronously does not block on the lock.
			List<ExecSimInfo> executions = new List<ExecSimInfo>();
			lock (m_AccountOrders)
			{
				bool isSellOrder = (order.Op == "sell");
				if (!CanPerformOrder(order))
				{
					// discard
					return;
				}
                // Clears FillOrder's flag, so a part-filled order gets one more matching pass for
                // each FillOrder call instead of one on every tick.
                order.ForceFill = false;
				decimal residualAmount = 0;
				// A sell matches against bid levels and a buy against ask levels. Each level's
				// quantity field is the rate key with "q" added.
				string idxKeyName = isSellOrder ? "bid" : "ask";
				bool isMKT = order.SubOp == "market";
				// Level 1 uses the bare keys "bid"/"bidq"; levels 2 to 5 add the digit, such as
				// "bid2"/"bidq2". Residual is recomputed from FilledAmount at the start of each
				// level.
				for (int i = 1; i <= 5; i++)
				{
					residualAmount = order.Amount - order.FilledAmount;
					string rateKeyName = idxKeyName;
					string quantityKeyName = idxKeyName + "q";
					if (i > 1)
					{
						rateKeyName += i;
						quantityKeyName += i;
					}
					double rateValue = values.GetFieldValue(rateKeyName);
					double quantityValue = values.GetFieldValue(quantityKeyName);
					// A missing or non-numeric level ends matching, so any depth after the first
					// gap is ignored.
					if (double.IsNaN(rateValue) || double.IsNaN(quantityValue))
					{
						break;
					}
                    decimal rate = (decimal)rateValue;
                    decimal quantity = (decimal)quantityValue;
					// A limit buy stops at the first ask above its rate, and a limit sell stops at
					// the first bid below its rate. A market order takes every level that has
					// data.
					if (!isMKT)
					{
						if (!isSellOrder && order.Rate < rate)
						{
							break;
						}
						if (isSellOrder && rate < order.Rate)
						{
							break;
						}
					}
					if (quantity - residualAmount >= 0)
					{
						quantity = residualAmount;
						if (isSellOrder)
						{
							quantity = quantity * -1;
						}
						executions.Add(new ExecSimInfo(quantity, rate, order.Symbol, acc, DateTime.Now));
                        residualAmount = 0;
						order.FilledAmount = order.Amount;
						order.Status = m_FilledString;

						break;
					}
                    // FilledAmount grows by the positive quantity before the sign is flipped; only
                    // the reported execution amount is negative for a sell.
                    order.FilledAmount += quantity;
					order.Status = m_PartFillString;
					if (isSellOrder)
					{
						quantity = quantity * -1;
					}
					executions.Add(new ExecSimInfo(quantity, rate, order.Symbol, acc, DateTime.Now));
				}
			}

			// raise events here (unlocked..., for the case that ordersimulator will return value syncronosly to this event call)
			for (int i = 0; i < executions.Count; i++)
			{
				ExecSimInfo exec = executions[i];
				// The commission argument is fixed at 0.
				m_CoreClient.AddSimulation(exec.Symbol, exec.Amount, exec.Rate, 0, exec.Time, exec.Account);
			}
		}
		
		/// <summary>
		/// IsActiveOrder
		/// </summary>
		/// <param name="order">order</param>
		/// <returns>true/false</returns>
		bool IsActiveOrder(SimulationOrder order)
		{
			if (order == null)
			{
				return false;
			}
			// A rejected, filled or discarded order counts as inactive, and UpdateOrder, FillOrder
			// and CancelOrder refuse to act on it.
			return (order.Status == m_NewString || order.Status == m_AcceptedString || order.Status == m_PartFillString);
		}

		/// <summary>
		/// CanPerformOrder
		/// </summary>
		/// <param name="order">order</param>
		/// <returns>true/false</returns>
		bool CanPerformOrder(SimulationOrder order)
		{
			if (order == null)
			{
				return false;
			}
			// New and accepted orders are matched on every tick. A part-filled order is matched
			// only while FillOrder's ForceFill flag is set.
			return (order.Status == m_NewString || order.Status == m_AcceptedString || (order.ForceFill && order.Status == m_PartFillString));			
		}

		/// <summary>
		/// GetSymbolValues
		/// </summary>
		/// <param name="symbol">symbol</param>
		/// <returns>symbol values</returns>
		SimulatorItemValues GetSymbolValues(string symbol)
		{
			lock (m_SymbolValuesDictionary)
			{
				SimulatorItemValues values;
				// Values are keyed by symbol alone. When PerformOrders creates the entry first,
				// its query carries no account context; when SubmitOrder creates it first, the
				// query carries that account.
				if (!m_SymbolValuesDictionary.TryGetValue(symbol, out values))
				{
					values = new SimulatorItemValues(m_CoreClient as CoreClient, symbol, null);
					m_SymbolValuesDictionary.Add(symbol, values);
				}
				return values;
			}
		}

		/// <summary>
		/// IsParamsValid
		/// </summary>
		/// <param name="op">operation (bid/ask)</param>
		/// <param name="subop">specific operation (mkt/lmt)</param>
		/// <param name="amount">amount</param>
		/// <param name="rate">rate</param>
		/// <param name="instructions">instructions</param>
		/// <param name="err">error</param>
		/// <returns>true/false</returns>
		/// <remarks>
		/// error is not null if not valid
		/// </remarks>
		bool IsParamsValid(int accountId, string op, string subop, string symbol, decimal amount, decimal rate, string instructions, out string err)
		{
			err = null;
			if (string.IsNullOrEmpty(op) || string.IsNullOrEmpty(subop))
			{
				err = m_ErrEmptyOperationString;
				return false;
			}
			// The original op and subop are left unchanged; only the lowered copies are compared
			// here, and SimulationOrder lowers its own copies.
			op = op.ToLower();
			if (op != m_BuyString && op != m_SellString)
			{
				err = m_ErrBadOpString;
				return false;
			}
			subop = subop.ToLower();
			if (subop != m_LimitString && subop != m_MarketString)
			{
				err = m_ErrBadSubopString;
				return false;
			}
			// The rate may be zero or negative only for a market order. Example: a limit order
			// with rate 0 fails, while a market order with rate 0 passes.
			if (amount <= 0 || (rate <= 0 && subop != m_MarketString))
			{
				err = m_ErrBadAmountRateString;
				return false;
			}
			return true;
		}

		const string m_ErrEmptyOperationString = "err: empty operation";
        const string m_FilledString = "filled";
        const string m_PartFillString = "partfill";
        const string m_NewString = "new";
        const string m_AcceptedString = "accepted";
        const string m_RejectedString = "rejected";
        const string m_DiscardedString = "discarded";

		const string m_BuyString = "buy";
		const string m_SellString = "sell";

		[MakeMeRes]
		const string m_ErrBadOpString = "err: bad operation";

		const string m_LimitString = "limit";
		const string m_MarketString = "market";

		[MakeMeRes]
		const string m_ErrBadSubopString = "err: bad sub operation";

		[MakeMeRes]
		const string m_ErrBadAmountRateString = "err: bad amount/rate";

		#endregion Private Methods

		#region Public Functions

		/// <summary>
		/// SubmitOrder
		/// </summary>
		/// <param name="accountId">account id</param>
		/// <param name="op">operation</param>
		/// <param name="subop">sub operation</param>
		/// <param name="symbol">symbol</param>
		/// <param name="amount">amount</param>
		/// <param name="rate">rate</param>
		/// <param name="instructions">instructions</param>
		/// <returns>results</returns>
		public string SubmitOrder(int accountId, string op, string subop, string symbol, decimal amount, decimal rate, string instructions)
		{
			// Checked before any state changes, so a bad account or symbol creates no order and
			// uses no id.
			if (accountId <= 0 || string.IsNullOrEmpty(symbol))
			{
#region err: bad account/symbol
				return "err: bad account/symbol";
#endregion err: bad account/symbol
			}
			string accountStr = accountId.ToString();
			// Caches the symbol's depth with this account as the query context, unless the symbol
			// already has an entry.
			lock (m_SymbolValuesDictionary)
			{
				SimulatorItemValues values;
				if (!m_SymbolValuesDictionary.TryGetValue(symbol, out values))
				{
					values = new SimulatorItemValues(m_CoreClient as CoreClient, symbol, accountStr);
					m_SymbolValuesDictionary.Add(symbol, values);
				}
			}
			lock (m_AccountOrders)
			{
				OrderDictionary ordersDic;
				if (!m_AccountOrders.TryGetValue(accountStr, out ordersDic))
				{
					ordersDic = new OrderDictionary();
					m_AccountOrders.Add(accountStr, ordersDic);
				}

				// The id is taken before validation, so a rejected submit still uses an id and
				// stores the order.
				string orderid = GetNewOrderId();
				SimulationOrder order = new SimulationOrder(orderid, DateTime.Now, symbol, op, subop, amount, rate, instructions);
                string status = m_AcceptedString;
				string errValid;
				// An invalid order is still stored, with status "rejected", so the timer and the
				// other calls treat it as inactive.
				if (!IsParamsValid(accountId, op, subop, symbol, amount, rate, instructions, out errValid))
				{
					status = m_RejectedString;
				}
				order.Status = status;
				// Ids come from an increasing counter, so this throws only if an id is already
				// present in this account's table.
				if (ordersDic.ContainsKey(order.Id))
				{
					throw new AceException("DofiOrderSimulator: Too many orders");
				}
				ordersDic.Add(order.Id, order);
				// Even a rejected submit starts the timer when it is stopped.
				if (!m_TimerActive)
				{
					Start();
				}
				// A rejected submit returns the validation error instead of "ok:" and the id, so
				// the caller never receives the stored order's id.
				if (!string.IsNullOrEmpty(errValid))
				{
					return errValid;
				}
				return ("ok:" + orderid);
			}
		}
		/// <summary>
		/// UpdateOrder
		/// </summary>
		/// <param name="account">account id</param>
		/// <param name="orderid">order id</param>
		/// <param name="op">operation</param>
		/// <param name="subop">sub operation</param>
		/// <param name="symbol">symbol</param>
		/// <param name="amount">amount</param>
		/// <param name="rate">rate</param>
		/// <param name="instructions">instructions</param>
		/// <returns>results</returns>
		public string UpdateOrder(int account, int orderid, string op, string subop, string symbol, decimal amount, decimal rate, string instructions)
		{
			if (account <= 0 || string.IsNullOrEmpty(symbol))
			{
#region err: bad account/symbol
				return "err: bad account/symbol";
#endregion err: bad account/symbol
			}
			lock (m_AccountOrders)
			{
				SimulationOrder order;
				string accountStr = account.ToString();
				string orderIdStr = orderid.ToString();
				OrderDictionary ordersDic;
				if (!m_AccountOrders.TryGetValue(accountStr, out ordersDic))
				{
#region err: bad account
					return "err: bad account";
#endregion err: bad account
				}
				if (!ordersDic.TryGetValue(orderIdStr, out order))
				{
#region err: bad order id
					return "err: bad order id";
#endregion err: bad order id
				}
				// Only new, accepted or part-filled orders can be replaced.
				if (!IsActiveOrder(order))
				{
#region err: not active order
					return "err: not active order";
#endregion err: not active order
				}

				// Validation runs before a new id is taken, so a failed update leaves the old
				// order and the counter unchanged.
				string errValid;
				if (!IsParamsValid(account, op, subop, symbol, amount, rate, instructions, out errValid))
				{
					return errValid;
				}

				SimulationOrder newOrder = null;
				string newId = GetNewOrderId();
				// A part-filled order is copied under the new id with its filled amount and its
				// op, subop, symbol and instructions; only rate and amount come from the
				// arguments. The copy keeps status "partfill" with ForceFill off, so the timer
				// matches it again only after FillOrder.
				if (order.Status == m_PartFillString)
				{
					newOrder = new SimulationOrder(newId, order);
					order.Status = m_DiscardedString;
					newOrder.Rate = rate;
					newOrder.Amount = amount;
					newOrder.ForceFill = false;
					// will not happen, but...
					if (newOrder.FilledAmount >= newOrder.Amount)
					{
						newOrder.Status = m_FilledString;
					}
				}
				else
				{
					// Any other active order is discarded and replaced by a fresh accepted order
					// built entirely from the arguments.
					order.Status = m_DiscardedString;
					newOrder = new SimulationOrder(newId, DateTime.Now, symbol, op, subop, amount, rate, instructions);
					newOrder.Status = m_AcceptedString;
				}
				ordersDic.Add(newOrder.Id, newOrder);
				return ("ok:" + newId);
			}
		}

		/// <summary>
		/// FillOrder
		/// </summary>
		/// <param name="account">account id</param>
		/// <param name="orderid">order id</param>
		/// <returns>results</returns>
		public string FillOrder(int account, int orderid)
		{
			if (account <= 0)
			{
#region err: bad account/symbol
				return "err: bad account/symbol";
#endregion err: bad account/symbol
			}
			lock (m_AccountOrders)
			{
				SimulationOrder order;
				string accountStr = account.ToString();
				string orderIdStr = orderid.ToString();
				OrderDictionary ordersDic;
				if (!m_AccountOrders.TryGetValue(accountStr, out ordersDic))
				{
#region err: bad account
					return "err: bad account";
#endregion err: bad account
				}
				if (!ordersDic.TryGetValue(orderIdStr, out order))
				{
#region err: bad order id
					return "err: bad order id";
#endregion err: bad order id
				}
				if (!IsActiveOrder(order))
				{
#region err: not active order
					return "err: not active order";
#endregion err: not active order
				}

				// Only a part-filled order changes behaviour, because CanPerformOrder already
				// accepts new and accepted orders without this flag.
				order.ForceFill = true;
				return ("ok:" + order.Id);
			}
		}

		/// <summary>
		/// CancelOrder
		/// </summary>
		/// <param name="account">account id</param>
		/// <param name="orderid">order id</param>
		/// <returns>results</returns>
		public string CancelOrder(int account, int orderid, string symbol)
		{
			#region CancelOrder

			if (account <= 0 || string.IsNullOrEmpty(symbol))
			{
				#region err: bad account/symbol

				return "err: bad account/symbol";

				#endregion err: bad account/symbol
			}

			string accountStr = account.ToString();
			string orderIdStr = orderid.ToString();
			lock (m_AccountOrders)
			{
				SimulationOrder order;
				OrderDictionary ordersDic;
				if (!m_AccountOrders.TryGetValue(accountStr, out ordersDic))
				{
					#region err: bad account

					return "err: bad account";

					#endregion err: bad account
				}
				if (!ordersDic.TryGetValue(orderIdStr, out order))
				{
					#region err: bad order id

					return "err: bad order id";

					#endregion err: bad order id
				}
				if (!IsActiveOrder(order))
				{
					#region err: not active order

					return "err: not active order";

					#endregion err: not active order
				}

				// The order stays in the table as "discarded", so GetDofiOrderStatus can still
				// report it.
				order.Status = m_DiscardedString;
				return ("ok:" + orderIdStr);
			}

			#endregion CancelOrder
		}

		#region GetDofiOrderStatus

		public const string m_JumboString = "J";

		const string m_JumboInstructionString = "jumbo";

		/// <summary>
		/// GetDofiOrderStatus
		/// </summary>
		/// <param name="account">account id</param>
		/// <param name="orderid">order id</param>
		/// <param name="field">field name</param>
		/// <returns>results</returns>
		public object GetDofiOrderStatus(int account, int orderid, string field)
		{
			if (string.IsNullOrEmpty(field) || account <= 0)
			{
				return null;
			}
			SimulationOrder order;
			// The order reference is taken under the lock, but its fields are read after release,
			// so a concurrent timer pass can change them between reads.
			lock (m_AccountOrders)
			{
				string accountStr = account.ToString();
				string orderIdStr = orderid.ToString();
				OrderDictionary ordersDic;
				if (!m_AccountOrders.TryGetValue(accountStr, out ordersDic))
				{
					return null;
				}
				if (!ordersDic.TryGetValue(orderIdStr, out order))
				{
					return null;
				}
			}
			// Any field name not listed below falls through to the final null, just as an unknown
			// account or order id does.
			switch (field)
			{
				case "ordertime": return order.Time;
				case "orderid": return order.Id;
				case "orderop": return order.Op;
				// Stored lower-case subops become the short codes "LMT" and "MKT"; any other value
				// is returned as stored.
				case "ordersubop":
					{
						if (order.SubOp == m_LimitString)
						{
							return m_ConstLimitString;
						}
						if (order.SubOp == m_MarketString)
						{
							return m_ConstMarketString;
						}
						return order.SubOp;
					}
				case "ordersymbol": return order.Symbol;
				case "orderstatus": return order.Status;
				case "orderrate": return order.Rate;
				case "orderamount": return order.Amount;
				case "orderfilledamount": return order.FilledAmount;
				// Example: with Amount 100 and FilledAmount 30 the result is 70. The Max keeps the
				// result at 0 or above if the filled amount is larger than the amount.
				case "orderleftamount": if (order.FilledAmount == 0) { return order.Amount; } return Math.Max(0, order.Amount - order.FilledAmount);
				// Returns an empty string when nothing is filled, a fixed text tagged "::Down" for
				// a partial fill, and one tagged "::Up" for a full fill.
				case "ordertradestatus":
					{
						decimal amount = order.Amount;
						decimal filledAmount = order.FilledAmount;
						if (filledAmount == 0)
						{
							return (""); 
						}
						if (amount > filledAmount)
						{
							return ("ביצוע חלקי::Down");
						}
						if (amount == filledAmount)
						{
							return ("ביצוע מלא::Up");
						}
						// Reached only when the filled amount is larger than the amount, and the
						// method then returns null.
						break;
					}
				case "orderinstructions": return order.Instructions;
                case "orderisactive": return IsActiveOrder(order);
                // Returns "J" when one of the ";"-separated instructions is "jumbo" (any case), as OrderParams.IsJumbo reads them.
                case "orderisjumbo": return (!string.IsNullOrEmpty(order.Instructions) && Array.Exists(order.Instructions.Split(';'), s => string.Compare(s.Trim(), m_JumboInstructionString, true) == 0)) ? m_JumboString : null;
			}
			return null;
		}

		const string m_ConstLimitString = "LMT";
		const string m_ConstMarketString = "MKT";

		#endregion GetDofiOrderStatus

		#endregion Public Functions
	}
}
