/*
 * Manages spreadsheet-driven orders and run state for one account and spread. Formula calls reach
 * HandleDofiMethod, which turns their arguments into DofiOrderInfo entries keyed by cell label in
 * m_OrdersToSend. The Send* methods hand that dictionary to a DofiOrdersPlayer, live or simulated,
 * and StopOrdersToDofi ends the run and empties it. m_OrdersToSend doubles as the lock, and
 * m_OnSendOrders makes new orders be ignored while a send, cancel or stop is in progress. Stage
 * functions keep a forward-only CurrentStage with per-stage arguments, and ValidateSignature
 * compares an encoding of the sheet's order formulas with a supplied signature.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using Lanralin.Core;
using Lanralin.CoreClient;
using Lanralin.MIS;
using Lanralin.SpreadSheet;
using Solvelin.Ace.Dialogs;
using FarPoint.CalcEngine;
using FarPoint.Win.Spread;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Counters for order traffic; the Total fields are never cleared here, while Reset zeroes
	/// every other counter, so those hold per-period counts.
	/// </summary>
	public class DofiManagerStatistic
	{
		public int SubmitNum;
		public int CancelNum;
		public int UpdateNum;
		public int FillNum;
		public int FailedNum;
		public int NotificationNum;

		public int TotalSubmitNum;
		public int TotalCancelNum;
		public int TotalUpdateNum;
		public int TotalFillNum;
		public int TotalFailedNum;
		public int TotalNotificationNum;
		public int RecalcNum;
		public int TrySendNum;

		/// <summary>
		/// Clears the per-period counters only; the six Total counters keep accumulating.
		/// </summary>
		public void Reset()
		{
			SubmitNum = 0;
			CancelNum = 0;
			UpdateNum = 0;
			FillNum = 0;
			FailedNum = 0;
			NotificationNum = 0;
			TrySendNum = 0;
			RecalcNum = 0;
		}

		public override string ToString()
		{
			var tstr = string.Format("TOrders(TS:{0},TC:{1},TU:{2},TF:{3}, TE:{4}, TN:{5})", TotalSubmitNum, TotalCancelNum, TotalUpdateNum, TotalFillNum, TotalFailedNum, TotalNotificationNum);
			var str = string.Format("Orders(S:{0},C:{1},U:{2},F:{3}, E:{4},N:{5})", SubmitNum, CancelNum, UpdateNum, FillNum, FailedNum, NotificationNum);
			var cstr = string.Format("Counters(RC:{0},Snd:{1})", RecalcNum, TrySendNum);
			return string.Format("{0}, {1}, {2}", tstr, str, cstr);
		}
	}
}

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Identifies where an order came from: user, spread, cell and run time.
	/// </summary>
	public class DofiOrderSource
	{
		public string User { get; set; }
		public string Spread { get; set; }
		public string Cell { get; set; }
		public DateTime Time { get; set; }

		/// <summary>
		/// Time equal to DateTime.MinValue means no run time was set, so such a source is invalid.
		/// </summary>
		public bool IsValid()
		{
			return (!string.IsNullOrEmpty(User) &&
				!string.IsNullOrEmpty(Spread) &&
				!string.IsNullOrEmpty(Cell) &&
				Time != DateTime.MinValue);
		}

		public override string ToString()
		{
			// An incomplete source renders as an empty string instead of a partial one.
			if (!IsValid()) return "";
			return GetSourceString(User, Spread, Cell, Time);
		}

		public static string GetSourceString(string user, string spread, string cell, DateTime time)
		{
			// The time part is milliseconds since 1970, or -1 when time is DateTime.MinValue.
			return string.Format("Source: {0}/{1}/{2}/{3}", user, spread, cell, DofiOrderManager.MillisecondsFrom1970(time));
		}
	}
}

namespace Solvelin.Ace.UI
{
	public class DofiOrderManager
	{
		private ICoreClient m_CoreClient;

		private ISpreadFuncsExecuter m_SpreadExecuter;

		/// <summary>
		/// m_Account is assigned directly instead of through Account, so constructing the manager
		/// does not run StopOrdersToDofi; an empty account or spread name throws.
		/// </summary>
		public DofiOrderManager(Lanralin.CoreClient.CoreClient coreClient, string account, string user, string spreadName)
		{
			m_CoreClient = coreClient;
			m_Account = account;
			SpreadName = spreadName;
			UserName = user;
			IsSimulation = false;
			IsAutoPlay = false;
			IsFatalError = false;

			if (string.IsNullOrEmpty(Account) || string.IsNullOrEmpty(SpreadName))
				throw new Exception("DofiOrderManager: Invalid Account or SpreadName");
		}

		public ICoreClient CoreClient
		{
			get { return m_CoreClient; }
		}

		public ISpreadFuncsExecuter SpreadExecuter
		{
			get { return m_SpreadExecuter; }
			set { m_SpreadExecuter = value; }
		}

		/// <summary>
		/// DateTime.MinValue means no run has started; the first send sets it and StopOrdersToDofi
		/// resets it.
		/// </summary>
		public DateTime RunTime { get; set; }

		DofiManagerStatistic m_Statistic = new DofiManagerStatistic();

		public DofiManagerStatistic Statistic
		{
			get { return m_Statistic; }
		}

		public string SpreadName { get; set; }
		public string UserName { get; set; }

		bool m_IsFatalError;

		public bool IsFatalError
		{
			get { return m_IsFatalError; }
			private set { m_IsFatalError = value; }
		}

		public bool IsSimulation { get; set; }
		public bool IsAutoPlay { get; set; }

		/// <summary>
		/// Returns 0 when no executer is attached, so stage setting is not blocked in that case.
		/// </summary>
		public int NaNum
		{
			get
			{
				if (m_SpreadExecuter == null)
					return 0;

				return m_SpreadExecuter.NANum;
			}
		}

		public bool ShowSimulationAmount { get; set; }

		string m_Account = "";

		public string Account
		{
			get { return m_Account; }
			// Changing the account stops the current run, which may show the stop dialog and
			// discards all queued orders; assigning the same value does nothing.
			set
			{
				if (m_Account == value)
					return;

				m_Account = value;
				StopOrdersToDofi(true);
			}
		}

		public void SetContext(Context context)
		{
			Account = GetContextAccount(context);
		}

		//****************************************************************
		//		operation...
		//****************************************************************
		Dictionary<string, DofiOrderInfo> m_OrdersToSend = new Dictionary<string, DofiOrderInfo>();

		public Dictionary<string, DofiOrderInfo> OrdersToSend
		{
			get { return m_OrdersToSend; }
		}

		/// <summary>
		/// Returns a snapshot copy so callers can iterate without holding the lock.
		/// </summary>
		public List<DofiOrderInfo> GetOrdersList()
		{
			List<DofiOrderInfo> list = new List<DofiOrderInfo>();

			lock (m_OrdersToSend)
			{
				list.AddRange(OrdersToSend.Values.ToArray());
			}

			return list;
		}

		/// <summary>
		/// Entry point for the dofiorder and dofiorderif spreadsheet functions; any other name
		/// yields NotAvailable.
		/// </summary>
		public object HandleDofiMethod(string func, string cellContext, object[] args0)
		{
			bool isOrder = (string.Compare(func, "dofiorder", true) == 0);
			bool isOrderIf = (string.Compare(func, "dofiorderif", true) == 0);

			if (!isOrder && !isOrderIf)
				return CalcError.NotAvailable;

			string cellName = "";

			if (!DofiOrderManager.ExcelCellContextToLabel(cellContext, out cellName))
				return "DOrder!Err!Invalid cell";

			object[] args = args0;

			bool forceIgnore = false;

			// dofiorderif takes a leading boolean ForceIgnore flag and needs at least five
			// arguments; the flag is stripped so the remaining arguments line up with dofiorder's.
			if (isOrderIf)
			{
				if (args0.Length < 5)
					return CalcError.NotAvailable.ToString();

				forceIgnore = SpreadTypeConvert.ToBool(args0[0]);

				args = new object[args0.Length - 1];

				for (int i = 0; i < args.Length; i++)
					args[i] = args0[i + 1];
			}

			DofiOrderInfo orderi = new DofiOrderInfo(this, Account, cellContext, cellName, args);

			if (isOrderIf)
				orderi.ForceIgnore = forceIgnore;

			lock (m_OrdersToSend)
			{
				string errorString = AddDofiOrder(orderi);

				if (!string.IsNullOrEmpty(errorString))
					return errorString;
			}

			// The cell shows the text of the newly built order, even when an existing order for
			// that cell was updated instead.
			return orderi.ToString();
		}

		/// <summary>
		/// Returns an empty string on success or an error text for the cell. While a send is in
		/// progress the order is silently dropped.
		/// </summary>
		string AddDofiOrder(DofiOrderInfo orderi)
		{
			if (!orderi.IsValid)
				return CalcError.NotAvailable.ToString();

			lock (m_OrdersToSend)
			{
				if (m_OnSendOrders)
					return "";

				DofiOrderInfo oldiOrder;

				// The first order for a cell is stored as is and its status values are refreshed.
				if (m_OrdersToSend.TryGetValue(orderi.CellName, out oldiOrder) == false)
				{
					m_OrdersToSend[orderi.CellName] = orderi;
					orderi.UpdateStatusValues(SpreadExecuter, IsSimulation);
					return "";
				}

				// For a repeated cell the stored order is kept; its status is refreshed, and its
				// parameters change only when the arguments differ.
				bool eq = oldiOrder.EqualArgs(orderi);

				oldiOrder.UpdateStatusValues(SpreadExecuter, IsSimulation);
				if (eq)
				{
					return string.Empty;
				}

				return oldiOrder.UpdateParams(orderi.OrderParams, orderi.CellName);
			}
		}

		// remove all orders not sendet
		public void ClearDofiOrdersToSend()
		{
			// Keys are gathered first because removing from a Dictionary while enumerating it
			// throws.
			List<string> remList = new List<string>();

			lock (m_OrdersToSend)
			{
				if (m_OnSendOrders)
					return;

				foreach (string cellName in m_OrdersToSend.Keys)
				{
					if (!m_OrdersToSend[cellName].Submitted)
						remList.Add(cellName);
				}

				for (int i = 0; i < remList.Count; i++)
				{
					m_OrdersToSend.Remove(remList[i]);
				}
			}
		}

		/// <summary>
		/// With all=true any queued order counts; otherwise only orders that need sending and are
		/// not force-ignored.
		/// </summary>
		public bool AnyOrderToSend(bool all = false)
		{
			lock (m_OrdersToSend)
			{
				if (all)
					return m_OrdersToSend.Count > 0;

				int num = 0;

				foreach (DofiOrderInfo oi in m_OrdersToSend.Values)
				{
					if ((!oi.ForceIgnore) && oi.NeedSend)
						num++;
				}

				return num > 0;
			}
		}

		/// <summary>
		/// True when some active order still has an amount left, which is what a fill simulation
		/// needs.
		/// </summary>
		public bool AnyOrderToSendFill()
		{
			lock (m_OrdersToSend)
			{
				int num = 0;

				foreach (DofiOrderInfo oi in m_OrdersToSend.Values)
				{
					if ((oi.ActiveStatus == DofiOrderInfo.OrderActiveStatus.Active) &&
						(oi.LeftAmount > 0))
						num++;
				}

				return num > 0;
			}
		}

		public bool AnyActiveOrder()
		{
			lock (m_OrdersToSend)
			{
				foreach (DofiOrderInfo oi in m_OrdersToSend.Values)
				{
					if (oi.ActiveStatus == DofiOrderInfo.OrderActiveStatus.Active)
						return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Ends the run: optionally asks the user, may cancel submitted orders, then clears the
		/// queue and resets RunTime and simulation mode. Skipped during a fatal error or an ongoing
		/// send.
		/// </summary>
		public void StopOrdersToDofi(bool showMsg = true)
		{
			lock (m_OrdersToSend)
			{
				if (IsFatalError || m_OnSendOrders)
					return;

				Lanralin.Logger.WriteInfo("StopDofiOrders: found {0} orders", m_OrdersToSend.Count);
				// Setting the send flag first makes AddDofiOrder ignore orders produced by
				// recalculation while the dialog is open.
				SetOnSendOrder(true);

				// The dialog is shown only for an active run with active orders; otherwise the
				// queue is cleared without asking.
				if (AnyActiveOrder() && showMsg && RunTime != DateTime.MinValue)
				{
					dofiOrderStopDialog dlgStopOrders = new dofiOrderStopDialog();

					if (dlgStopOrders.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
					{
						// Choosing Cancel in the dialog keeps the run and its orders untouched.
						SetOnSendOrder(false);
						return;
					}

					if (dlgStopOrders.CancelOrders)
						CancelOrders();
				}

				RunTime = DateTime.MinValue;
				IsSimulation = false;
				m_OrdersToSend.Clear();
				SetOnSendOrder(false);
			}
		}

		/// <summary>
		/// Cancellation is expressed as sending an amount of 0 for each submitted, uncanceled,
		/// non-ignored order, then playing them in CancelOnly mode.
		/// </summary>
		public void CancelOrders()
		{
			int cancelNum = 0;

			foreach (DofiOrderInfo orderi in m_OrdersToSend.Values)
			{
				if ((orderi.ForceIgnore == false) && !orderi.Canceled && orderi.Submitted)
				{
					orderi.OrderParams.Amount = 0;
					orderi.NeedSend = true;
					cancelNum++;
				}
			}

			if (cancelNum > 0)
			{
				DofiOrdersPlayer dlgPlayer = new DofiOrdersPlayer();
				dlgPlayer.PlayerMode = DofiOrdersPlayer.DofiPlayerMode.CancelOnly;
				SetOnSendOrder(true);
				dlgPlayer.DofiOrderManager = this;

				// In auto-play the cancel orders are sent without showing the player dialog.
				if (!IsAutoPlay)
					dlgPlayer.ShowDialog(AceBase.Application.AceBar);
				else
					dlgPlayer.SendOrdersSilent();

				SetOnSendOrder(false);
			}
		}

		public string CreateOrderSource(string cellName)
		{
			return DofiOrderSource.GetSourceString(UserName, SpreadName, cellName, RunTime);
		}

		/// <summary>
		/// Set while orders are being played or stopped; volatile because it is read outside the
		/// lock by AddDofiOrder callers.
		/// </summary>
		volatile bool m_OnSendOrders;

		public void SetOnSendOrder(bool b)
		{
			m_OnSendOrders = b;
		}

		/// <summary>
		/// Live and simulated runs cannot be mixed: if a simulation run has started (RunTime set),
		/// it must be reset before sending live orders.
		/// </summary>
		public string SendOrdersToDofi()
		{
			if (IsFatalError)
				return "fatal error status";

			if (IsSimulation && RunTime != DateTime.MinValue)
			{
				AceMessageBox.Show("שליחת הוראות", "לא ניתן לשלוח הוראות למסחר, צריך לאפס הוראות סימולציה");
				return "err!simulation!need reset simulation";
			}

			lock (m_OrdersToSend)
			{
				IsSimulation = false;

				DofiOrdersPlayer dlgPlayer = new DofiOrdersPlayer();

				dlgPlayer.PlayerMode = DofiOrdersPlayer.DofiPlayerMode.All;
				SetOnSendOrder(true);

				// RunTime is fixed at the first send and kept across later sends, so order sources
				// from one run share the same time.
				if (RunTime == DateTime.MinValue)
					RunTime = DateTime.Now;

				dlgPlayer.DofiOrderManager = this;
				Statistic.TrySendNum++;
				string error = "";

				// Only auto-play returns the player's error text; the dialog path always returns
				// an empty string.
				if (!IsAutoPlay)
					dlgPlayer.ShowDialog(AceBase.Application.AceBar);
				else
					error = dlgPlayer.SendOrdersSilent();

				SetOnSendOrder(false);
				return error;
			}
		}

		public string SendOrdersToSimulation()
		{
			if (IsFatalError)
				return "fatal error status";

			// Mirror of the live check: an active live run blocks simulation until it is reset.
			if (IsSimulation == false && RunTime != DateTime.MinValue)
			{
				AceMessageBox.Show("שליחת הוראות", "לא ניתן לשלוח הוראות סימולציה, צריך לאפס הוראות מסחר");
				return "err!simulation!need reset simulation";
			}

			lock (m_OrdersToSend)
			{
				IsSimulation = true;

				DofiOrdersPlayer dlgPlayer = new DofiOrdersPlayer();

				dlgPlayer.PlayerMode = DofiOrdersPlayer.DofiPlayerMode.All;
				SetOnSendOrder(true);

				if (RunTime == DateTime.MinValue)
					RunTime = DateTime.Now;

				dlgPlayer.DofiOrderManager = this;

				dlgPlayer.ShowDialog(AceBase.Application.AceBar);
				SetOnSendOrder(false);

				return "";
			}
		}

		public string SendOrdersToFillSimulation()
		{
			if (IsFatalError)
				return "fatal error status";

			// A fill simulation works only on an existing simulation; it neither sets RunTime nor
			// requires it.
			if (IsSimulation == false)
			{
				AceMessageBox.Show("שליחת הוראות", "לא ניתן לשלוח הוראות סימולציה, צריך לאפס הוראות מסחר");
				return "err!simulation!need reset simulation";
			}

			lock (m_OrdersToSend)
			{
				IsSimulation = true;

				DofiOrdersPlayer dlgPlayer = new DofiOrdersPlayer();

				dlgPlayer.PlayerMode = DofiOrdersPlayer.DofiPlayerMode.FillOnly;
				SetOnSendOrder(true);
				dlgPlayer.DofiOrderManager = this;

				dlgPlayer.ShowDialog(AceBase.Application.AceBar);
				SetOnSendOrder(false);

				return "";
			}
		}

		/// <summary>
		/// Expects exactly a cell label and a field name; returns null for other input or for a
		/// cell whose order was not submitted.
		/// </summary>
		public string[] GetDofiOrderStatusArgs(object[] args)
		{
			if (args.Length != 2 || args[0] == null || args[1] == null)
				return null;

			// Upper-casing matches the keys built by ExcelColumnNumberToLabel, which produces
			// capital letters.
			string cellName = args[0].ToString().ToUpper();
			string fld = args[1].ToString();

			lock (m_OrdersToSend)
			{
				DofiOrderInfo oi;

				if (!m_OrdersToSend.TryGetValue(cellName, out oi) ||
					oi.Submitted == false)
					return null;

				// A simulated order is looked up by its OrderId, a live one by its Source string.
				return new string[] { oi.Account, (IsSimulation ? oi.OrderId : oi.Source), fld };
			}
		}

		//****************************************************************
		//		stages...
		//****************************************************************
		public int CurrentStage;
		/// <summary>
		/// Set while HandleDofiSetStage runs, so nested evaluations of it return early.
		/// </summary>
		volatile bool m_OnSetStage;

		/// <summary>
		/// Extra arguments given when a stage was entered, keyed by stage number.
		/// </summary>
		ConcurrentDictionary<int, object[]> m_StageArgsDictionary = new ConcurrentDictionary<int, object[]>();

		/// <summary>
		/// With no arguments returns CurrentStage; with one, whether that stage is current; with
		/// two, the stage's stored argument at a 1-based index. More than two arguments yields
		/// null.
		/// </summary>
		public object HandleDofiStage(object[] args)
		{
			if (IsFatalError)
				return "fatal error status";

			int num = args.Length;

			if (num > 2)
				return null;

			if (num == 0)
				return CurrentStage;

			int stageNum;

			if (args[0] == null || !int.TryParse(args[0].ToString(), out stageNum))
				return "";

			if (num == 1)
				return (stageNum == CurrentStage);

			int ix;

			if (args[1] == null || !int.TryParse(args[1].ToString(), out ix) || ix < 1)
				return "";

			object[] argsArr;

			// Example: stage 3 stored with [x, y]; index 2 returns y and index 3 returns "". A
			// stage entered with no extra arguments has no entry, so every index returns "".
			if (!m_StageArgsDictionary.TryGetValue(stageNum, out argsArr) || argsArr == null || argsArr.Length < ix - 1)
				return "";

			if (ix <= argsArr.Length)
				return argsArr[ix - 1];

			return "";
		}

		string m_LastApprovedSignature;

		/// <summary>
		/// Always returns the arguments as text, so the cell shows what was requested; stage
		/// changes are side effects.
		/// </summary>
		public string HandleDofiSetStage(object[] args)
		{
			if (IsFatalError)
				return "fatal error status";

			string str = ArgsToString(args);

			// While the spread still has NA values, stage changes are not applied.
			if (NaNum > 0)
				return str;

			// Guards against reentry when setting a stage triggers recalculation that
			// evaluates this function again; only the outer call's finally clears the flag.
			if (m_OnSetStage)
				return str;

			try
			{
				m_OnSetStage = true;
				int num = args.Length;

				if (num < 2)
					return null;

				bool condition = false;

				if (args[0] == null || !bool.TryParse(args[0].ToString(), out condition))
					return str;

				if (condition)
				{
					int stageNum;

					if (args[1] == null || !int.TryParse(args[1].ToString(), out stageNum))
						return str;

					// Stage 0 resets stages and stops the run without a dialog. Requesting it when
					// already at stage 0 is treated as an error: submitted orders are cancelled
					// and the user is warned.
					if (stageNum == 0)
					{
						bool sendError = (CurrentStage == 0);
						CurrentStage = 0;
						m_StageArgsDictionary.Clear();

						if (sendError)
						{
							CancelOrders();
							AceMessageBox.Show("איפוס הוראות", "ארעה שגיאה חמורה באיפוס שלב הוראות, כל ההוראות הקיימות נמחקו.");
							str = "Err: set stage 0, fatal error";
						}

						StopOrdersToDofi(false);
						return str;
					}

					// Stages only move forward; a number not above CurrentStage or already
					// recorded is ignored.
					if (stageNum <= CurrentStage || m_StageArgsDictionary.ContainsKey(stageNum))
						return str;

					CurrentStage = stageNum;
					object[] argsArr = null;

					// Arguments after the condition and stage number are stored for
					// HandleDofiStage; with exactly two arguments nothing is stored.
					if (num > 2)
					{
						argsArr = new object[num - 2];

						for (int i = 0; i < argsArr.Length; i++)
						{
							argsArr[i] = args[i + 2];
						}

						m_StageArgsDictionary[stageNum] = argsArr;
					}
				}

				return str;
			}
			finally
			{
				m_OnSetStage = false;
			}
		}

		/// <summary>
		/// Example: [true, 3, null] becomes "True, 3, null".
		/// </summary>
		static string ArgsToString(object[] args)
		{
			string str = "";

			for (int i = 0; i < args.Length; i++)
			{
				if (i != 0) str += ", ";
				str += args[i] == null ? "null" : args[i].ToString();
			}

			return str;
		}

		/// <summary>
		/// Clears stage arguments and the fatal flag; CurrentStage is left as it is.
		/// </summary>
		public void ResetRobotError()
		{
			m_StageArgsDictionary.Clear();
			IsFatalError = false;
		}

		/// <summary>
		/// Subtracts the 1970-01-01 epoch without regard to DateTime.Kind; one second after it
		/// gives 1000, and DateTime.MinValue gives -1.
		/// </summary>
		public static long MillisecondsFrom1970(DateTime dt)
		{
			if (dt == DateTime.MinValue)
				return -1;

			return (long)(dt - new DateTime(1970, 1, 1)).TotalMilliseconds;
		}

		/// <summary>
		/// Returns null when there is no context or it has no "account" value.
		/// </summary>
		public static string GetContextAccount(Context context)
		{
			string acc;

			if (((context == null) || !context.Values.TryGetValue("account", out acc)))
				return null;

			return acc;
		}

		/// <summary>
		/// Bijective base-26 conversion: 28 gives (27 % 26)=1 → 'B', then (28-2)/26=1 gives 'A', so
		/// "AB"; 26 gives "Z". Zero or negative input gives "".
		/// </summary>
		public static string ExcelColumnNumberToLabel(int columnNumber)
		{
			string columnString = "";
			decimal columnNumberDec = columnNumber;

			while (columnNumberDec > 0)
			{
				decimal currentLetterNumberDec = (columnNumberDec - 1) % 26;
				char currentLetter = (char)(currentLetterNumberDec + 65);
				columnString = currentLetter + columnString;
				columnNumberDec = (columnNumberDec - (currentLetterNumberDec + 1)) / 26;
			}

			return columnString;
		}

		/// <summary>
		/// Accepts only the r&lt;row&gt;c&lt;col&gt; form; the label is the column letters followed
		/// by the row number, so column 28, row 3 becomes "AB3".
		/// </summary>
		public static bool ExcelCellContextToLabel(string cellContext, out string cellLabel)
		{
			cellLabel = "";

			if (cellContext == null || cellContext != (Lanralin.rx)(Lanralin.rx_i)@"^r(\d+)c(\d+)$")
				return false;

			int rowNum = int.Parse(Lanralin.rx.D1);
			int colNum = int.Parse(Lanralin.rx.D2);
			cellLabel = ExcelColumnNumberToLabel(colNum) + rowNum;
			return true;
		}

		public enum SignatureError { None, EmptySignature, ContentChanged, ValidSignatureChanged, NotMatch, NoUserName, NoFileName }

		/// <summary>
		/// Development builds are always approved; others only after ValidateSignature has accepted
		/// a signature.
		/// </summary>
		public bool SignatureApproved
		{
			get
			{
				if (IsDevVer)
					return true;

				return (!string.IsNullOrEmpty(m_LastApprovedSignature));
			}
		}

		/// <summary>
		/// Concatenates, in row-major order and without separators, every formula in the used range
		/// that starts with a dofiorder( call. dofiorderif( formulas do not match the pattern. Any
		/// exception gives null.
		/// </summary>
		public string GetDofiOrdersString(SheetView sheet)
		{
			try
			{
				if (sheet == null)
					return null;

				StringBuilder sb = new StringBuilder();

				for (int i = 0; i < sheet.NonEmptyRowCount; i++)
				{
					for (int j = 0; j < sheet.NonEmptyColumnCount; j++)
					{
						string f = sheet.Cells[i, j].Formula;

						if (!string.IsNullOrEmpty(f) && (f == (Lanralin.rx)(Lanralin.rx_i)@"^\s*dofiorder\s*\("))
							sb.Append(f);
					}
				}

				return sb.ToString();
			}
			catch
			{
				return null;
			}
		}

		public string GetEncodedMethods(SheetView sheet)
		{
			return LanralinEncoder.EncodeString(GetDofiOrdersString(sheet), null);
		}

		string m_Version;
		bool m_IsDevVer;

		/// <summary>
		/// The version is read once and cached; m_Version stays null only if the file has no
		/// version, in which case it is read again on each access.
		/// </summary>
		public bool IsDevVer
		{
			get
			{
				if (m_Version == null)
				{
					var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
					m_Version = fvi.FileVersion;
					m_IsDevVer = LanralinEncoder.IsDevVer(m_Version);
				}

				return m_IsDevVer;
			}
		}

		/// <summary>
		/// Checks run in order: dev build, spread name, user name, empty input, then comparison
		/// with the encoded order formulas.
		/// </summary>
		public SignatureError ValidateSignature(string signature, SheetView sheet)
		{
			if (IsDevVer)
				return SignatureError.None;

			if (string.IsNullOrEmpty(SpreadName))
				return SignatureError.NoFileName;

			if (string.IsNullOrEmpty(UserName))
				return SignatureError.NoUserName;

			if (string.IsNullOrEmpty(signature) || sheet == null)
				return SignatureError.EmptySignature;

			var enc = GetEncodedMethods(sheet);

			if (string.IsNullOrEmpty(enc))
				return SignatureError.NotMatch;

			// A match records the signature as approved, which also makes SignatureApproved true.
			if (signature == enc)
			{
				m_LastApprovedSignature = signature;
				return SignatureError.None;
			}

			// After an earlier approval, a mismatch is told apart: the formulas changed since
			// approval, or the formulas are the same and only the supplied signature differs.
			if (m_LastApprovedSignature == null)
				return SignatureError.NotMatch;
			else
			{
				if (enc != m_LastApprovedSignature)
					return SignatureError.ContentChanged;
				else
					return SignatureError.ValidSignatureChanged;
			}
		}

		/// <summary>
		/// Only the "orderactionret" field is answered locally, from the first queued order whose
		/// Source matches case-insensitively; other fields return false.
		/// </summary>
		bool TryGetInternalDofiOrderStatus(string source, string fld, out string val)
		{
			val = "";

			if (string.IsNullOrEmpty(fld) ||
				string.IsNullOrEmpty(source))
				return false; // invalid

			fld = fld.ToLower();
			var src = source.ToLower();

			if (fld != "orderactionret") // not internal orderi field
				return false;

			List<DofiOrderInfo> list = GetOrdersList();

			for (int i = 0; i < list.Count; i++)
			{
				if ((list[i].Source ?? "").ToLower() == src)
				{
					val = list[i].OrderRet;
					return true;
				}
			}

			return false;
		}


		/// <summary>
		/// Local order results take precedence; anything else is read from the account records by
		/// source and field.
		/// </summary>
		public object GetDofiOrderStatus(string account, string source, string fld)
		{
			if (string.IsNullOrEmpty(fld) ||
				string.IsNullOrEmpty(account) ||
				string.IsNullOrEmpty(source))
				return null; // invalid

			string strval;

			if (TryGetInternalDofiOrderStatus(source, fld, out strval))
				return strval;

			return AceBase.TradeHelper.GetAccountRecordFieldValue(account, source, fld);
		}
	}
}
