/*
 * Lists the orders a DofiOrderManager reports, picks a submit, cancel, update or fill action for
 * each according to PlayerMode, and sends them one at a time through the order objects. FillList
 * builds m_Orders and the list view rows together, index for index, and DoSendOrders relies on
 * that pairing to write each response into the matching row. FillList turns the manager's send
 * flag on, and DoSendOrders' finally block or closing the form turns it off. The dialog runs
 * FillList when shown and DoSendOrders from the send button, while SendOrdersSilent runs both with
 * no user interaction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Solvelin.Ace.SSheet;
using Solvelin.Ace.Utils;
using Lanralin;
using Lanralin.Utils;
using AceBase;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread;
using Mzi;

namespace Solvelin.Ace.UI
{
	public partial class DofiOrdersPlayer : Form
	{
		# region Data Members
		/// <summary>
		/// Set by the caller before the form is shown or SendOrdersSilent runs. It decides both
		/// which orders are listed and the action each one gets. The constructor starts it at All.
		/// </summary>
		public DofiPlayerMode PlayerMode;
		private DofiOrderManager m_DofiOrderManager;
		/// <summary>
		/// Holds the action chosen for each listed order, in the same order as the list view rows.
		/// </summary>
		List<DofiOrderPlayerInfo> m_Orders = new List<DofiOrderPlayerInfo>();
		/// <summary>
		/// All lets FillList assign submit, cancel or update, but a fill is only assigned in
		/// FillOnly.
		/// </summary>
		public enum DofiPlayerMode
		{
			All,
			CancelOnly,
			UpdateOnly,
			SubmitOnly,
            FillOnly
		}
		enum DofiPlayerAction
		{
			Submit,
			Update,
			Cancel,
            Fill,
		}
		#endregion
		
		public DofiOrdersPlayer()
		{
			InitializeComponent();
			// This subscription is removed again in Dispose. The immediate OnSkinChanged call
			// styles the form before it is first shown.
			MziGui.Application.CurrentSkinChanged +=new SkinEventHandler(HandleCurrentSkinChanged);
			OnSkinChanged();
			PlayerMode = DofiPlayerMode.All;
		}

		private void HandleCurrentSkinChanged(object sender, EventArgs e)
		{
			OnSkinChanged();
		}
		public bool IsSimulation
		{
			get
			{ 
                // With no manager attached, the form treats the session as live trading, not
                // simulation.
                if (DofiOrderManager == null) return false;
                return DofiOrderManager.IsSimulation;
			}
		}
		private void OnSkinChanged()
		{
			DrawStyle ds = MziGui.Application.GetDrawStyle("MessageBox");
			ApplyDrawStyle(this, ds);
			// Controls holds only the top-level children, here the split container. The list view
			// is nested inside one of its panels, so it is styled explicitly.
			ApplyDrawStyle(m_OrdersListView, ds);
			foreach(Control c in Controls)
				ApplyDrawStyle(c,ds);
		}
		private void ApplyDrawStyle(Control c, DrawStyle ds)
		{
			c.BackColor = ds.BackColor;
			c.ForeColor = ds.ForeColor;
			c.Font = ds.Font;
		}

		/// <summary>
		/// Must be set before the form is shown or SendOrdersSilent is called. Without it, FillList
		/// returns an empty string and lists nothing.
		/// </summary>
		public DofiOrderManager DofiOrderManager
		{
			get 
            {
                return m_DofiOrderManager;
            }
			set 
            {
                m_DofiOrderManager = value;
            }
		}

		# region FormLogic
		
		private void UpdateFormText()
		{
            string formCaption = string.Format("שליחת הוראות מסחר");
            // The caption tells whether orders go to simulation or to live trading, followed by
            // the mode text. All keeps the default mode text.
            if (IsSimulation) formCaption = string.Format("שליחת הוראות סמולציה");

            string modeStr = "כל ההוראות";
            switch (PlayerMode)
            {
                case DofiPlayerMode.UpdateOnly: modeStr = "עדכון הוראות"; break;
                case DofiPlayerMode.CancelOnly: modeStr = "ביטול הוראות"; break;
                case DofiPlayerMode.SubmitOnly: modeStr = "הוראות חדשות"; break;
                case DofiPlayerMode.FillOnly: modeStr = "השלם הוראות"; break;
            }
            Text = formCaption + " - " + modeStr;
		}
        public string FillList()
        {
            // With no manager, or after a fatal error, this returns "" and leaves the previous
            // list untouched, and callers read "" as success.
            if (DofiOrderManager == null || DofiOrderManager.IsFatalError) return "";

            m_Orders.Clear();
            m_OrdersListView.Items.Clear();

            string error = "";

            // m_Orders and the list have already been cleared here, so a later send finds
            // nothing to do.
            if (!(m_DofiOrderManager.IsSimulation || TradeHelper.Connected))
                return "DOrder!Err!No Toren";

            // The first fill stamps RunTime and later fills keep it, so every submit passes the
            // same value to SubmitOrder.
            if (m_DofiOrderManager.RunTime == DateTime.MinValue)
                m_DofiOrderManager.RunTime = DateTime.Now;
            try
            {
                // Marks the manager as sending. The flag is cleared in DoSendOrders' finally block
                // and when the form closes.
                m_DofiOrderManager.SetOnSendOrder(true);

                var orders = m_DofiOrderManager.GetOrdersList();
                StringBuilder csvText = new StringBuilder();
                for (int i = 0; i < orders.Count; i++)
                {
                    DofiOrderInfo orderi = orders[i];

                    if (orderi.ForceIgnore) 
                        continue;

                    // Status is refreshed from the spread before any of the checks below read it.
                    orderi.UpdateStatusValues(DofiOrderManager.SpreadExecuter, IsSimulation);
                    
                    // FillOnly considers every active order, not only the ones flagged NeedSend.
                    bool needCheck = (orderi.NeedSend || PlayerMode == DofiPlayerMode.FillOnly);
                    
                    if (orderi.ActiveStatus == DofiOrderInfo.OrderActiveStatus.NotActive)
                        continue;
                    if (!needCheck)
                        continue;
                    if (orderi.Canceled)
                        continue;
                    if(orderi.Submitted)
                        if (String.IsNullOrEmpty(orderi.OrderId))
                            continue; // trap on repeating crash on "emptiness" load from spread.

                    DofiPlayerAction action;
                    // Branches are tried in order. In All, an unsubmitted order is submitted, a
                    // submitted one with NeedCancel is cancelled, and any other submitted one is
                    // updated. In UpdateOnly the first two branches fail on mode, so every order
                    // that reaches here gets Update. In CancelOnly only NeedCancel orders get
                    // Cancel. In FillOnly only orders with LeftAmount above zero get Fill.
                    // Everything else is skipped.
                    if (!orderi.Submitted && (PlayerMode == DofiPlayerMode.All || PlayerMode == DofiPlayerMode.SubmitOnly))
                        action = DofiPlayerAction.Submit;
                    else if (orderi.NeedCancel && (PlayerMode == DofiPlayerMode.All || PlayerMode == DofiPlayerMode.CancelOnly))
                        action = DofiPlayerAction.Cancel;
                    else if (PlayerMode == DofiPlayerMode.All || PlayerMode == DofiPlayerMode.UpdateOnly)
                        action = DofiPlayerAction.Update;
                    else if (PlayerMode == DofiPlayerMode.FillOnly && orderi.LeftAmount > 0)
                        action = DofiPlayerAction.Fill;
                    else
                        continue;

                    // Added to both collections together, so index i in m_Orders always matches
                    // row i in the list view.
                    m_Orders.Add(new DofiOrderPlayerInfo(action, orderi));
                    m_OrdersListView.Items.Add(GetListViewItem(orderi, null));
                    csvText.AppendLine(string.Format("{0}: {1}", orderi.CellName, orderi.ToString()));
                }

                if (m_Orders.Count > 0)
                {
                    Logger.WriteInfo("Orders To send: Count {0}", m_Orders.Count);
                }

                // Send stays disabled when no order qualified.
                m_SendOrderBtn.Enabled = (m_Orders.Count > 0);
                return "";
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex);
                error = "DOrder!Err!" + ex.Message;
            }
            return error;
        }

        /// <summary>
        /// Columns follow the designer's header order. retVal is null until a response is known,
        /// which leaves the status cell empty.
        /// </summary>
        private ListViewItem GetListViewItem(DofiOrderInfo orderi, string retVal)
        {
            return new ListViewItem(new string[]{ 
				orderi.CellName, orderi.FullOp,
                orderi.OrderParams.Amount.ToString("N"),
                orderi.AssetName,
                orderi.OrderParams.Rate.ToString("N"), 
                retVal 
                } );
        }
        /// <summary>
        /// Sets the caption first, then fills the list. Any error from FillList is shown in a
        /// message box titled with the new caption.
        /// </summary>
        private void DofiOrdersStatView_Shown(object sender, EventArgs e)
        {
            UpdateFormText();
            string error = FillList();
            if (!string.IsNullOrEmpty(error))
                Lanralin.Core.AceMessageBox.Show(Text, error);
        }

        private string DoSendOrders(bool silent=false)
        {
            try
            {
                // Returns "" when there is nothing to send; the finally block still clears the
                // manager's send flag.
                if (m_Orders.Count == 0 || DofiOrderManager.IsFatalError)
                    return "";

                // In interactive mode the send button is hidden and the cancel button relabelled,
                // so one dialog sends only once.
                if (!silent)
                {
                    m_SendOrderBtn.Enabled = false;
                    m_SendOrderBtn.Visible = false;
                    m_CloseBtn.Text = "סגור";
                    this.Cursor = Cursors.WaitCursor;
                }

                if (m_Orders.Count != m_OrdersListView.Items.Count)
                    return "";  //expects the items to be created on the fill action

                string err = "";
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < m_Orders.Count; i++)
                {
                    DofiOrderPlayerInfo info = m_Orders[i];

                    // Status is refreshed again because it may have changed since the list was
                    // filled.
                    info.Order.UpdateStatusValues(DofiOrderManager.SpreadExecuter, IsSimulation);

                    string resp = null;
                    switch (info.Action)
                    {
                        // Each case bumps its per-run and total counters before the response is
                        // checked, so failed attempts are counted too.
                        case DofiPlayerAction.Submit: 
                            string source = m_DofiOrderManager.CreateOrderSource(info.Order.CellName);
                            resp = info.Order.SubmitOrder(m_DofiOrderManager.RunTime, source, IsSimulation);
                            m_DofiOrderManager.Statistic.SubmitNum++;
                            m_DofiOrderManager.Statistic.TotalSubmitNum++;
                            break;
                        case DofiPlayerAction.Cancel: 
                            resp = info.Order.CancelOrder(IsSimulation);
                            m_DofiOrderManager.Statistic.CancelNum++; 
                            m_DofiOrderManager.Statistic.TotalCancelNum++;
                            break;
                        case DofiPlayerAction.Update:
                            resp = info.Order.UpdateOrder(IsSimulation); 
                            m_DofiOrderManager.Statistic.UpdateNum++;
                            m_DofiOrderManager.Statistic.TotalUpdateNum++;
                            break;
                        case DofiPlayerAction.Fill:
                            resp = info.Order.FillOrder(IsSimulation); 
                            m_DofiOrderManager.Statistic.FillNum++;
                            m_DofiOrderManager.Statistic.TotalFillNum++;
                            break;
                            
                        default:
                            throw new AceException("DofiOrder:Invalid order Action");
                    }
                    string smsg = string.Format("{0}:\t{1}\t-\t{2}", info.Order.CellName, info.ToString(), resp);
                    
                    // Replaces row i with a row showing this order's response.
                    m_OrdersListView.Items[i] =  GetListViewItem(info.Order, resp);

                    sb.AppendLine(smsg);
                    
                    // A null response, or one that fails the "^ok:" check, counts as failed and
                    // ends the loop. The orders after it are not sent, and this first failure is
                    // the error returned.
                    if ((resp == null) || (resp != (rx)(rx_i)"^ok:"))
                    {
                        err = "err: " + smsg;
                        m_DofiOrderManager.Statistic.FailedNum++;
                        m_DofiOrderManager.Statistic.TotalFailedNum++;
                        break;
                    }
                }
                Logger.WriteVerbose("Sent orders: {0}", sb.ToString());
                // Closes automatically only in interactive mode, only when every order succeeded,
                // and only with the checkbox ticked.
                if (!silent && (err == "") && m_CloseOnOk.Checked) 
                {
                    Close();
                }
                return err;
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex);
                if (!silent)
                    Lanralin.Core.AceMessageBox.Show(Text, ex.Message);
                return "err: " + ex.Message;
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions.
                if (m_DofiOrderManager != null)
                    m_DofiOrderManager.SetOnSendOrder(false);
            }
        }
        /// <summary>
        /// Runs the same selection and send without showing the dialog; returns "" or the error
        /// that stopped it.
        /// </summary>
        public string SendOrdersSilent()
        {
            // Errors from FillList are returned before anything is sent. With an empty list,
            // DoSendOrders returns "".
            string error = FillList();
            if (!string.IsNullOrEmpty(error))
                return error;
            return DoSendOrders(true);
        }
        #endregion
		#region Events Processing

		void m_SendOrderBtn_Click(object sender, EventArgs e)
		{
			// DoSendOrders sets the wait cursor in interactive mode and does not restore it, so
			// the previous cursor is put back here.
			var pc = this.Cursor;
			DoSendOrders();
			this.Cursor = pc;
		}
		
		void DofiOrdersStatView_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Clears the send flag when the user closes the dialog without sending.
			if (m_DofiOrderManager != null)
				m_DofiOrderManager.SetOnSendOrder(false);
		}
		void m_CloseBtn_Click(object sender, EventArgs e)
		{
			this.Close();
		}
		#endregion
		
        /// <summary>
        /// Pairs an order with the action FillList chose for it.
        /// </summary>
        class DofiOrderPlayerInfo
		{
			public DofiPlayerAction Action;
			public DofiOrderInfo Order;
			
			public DofiOrderPlayerInfo(DofiPlayerAction action, DofiOrderInfo order)
			{
				Action = action;
				Order = order;
			}
		}
    }
}
