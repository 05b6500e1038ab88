using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Linq;
using System.Text;
using FarPoint.CalcEngine;
using FarPoint.Excel;
using FarPoint.Win;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Design;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;
using Lanralin;
using Lanralin.Collections;
using Lanralin.Core;
using Lanralin.MIS;
using Lanralin.Misc;
using Lanralin.Misc.Utility;
using Lanralin.SpreadSheet;
using AceBase;
using Mzi;
using Solvelin.Ace;
using Solvelin.Ace.Excel;
using Solvelin.Ace.Util;

namespace Lanralin.CoreClient
{
    public class CellArrayResponse
    {
        public string Error { get; set; }
        public List<RTCell> Cells { get; set; }
    }

    public class ClientCluster : Lanralin.Core.Cluster
    {
        public ItemList GetItems() { throw new NotImplementedException(); }
        public string GetLastUpdatedValue(Item item, FieldInfo field) { throw new NotImplementedException(); }
        public void OnUpdate(CellArrayResponse response) { throw new NotImplementedException(); }
        public ClientCluster() : base(null) { }
    }

    public class CoreClient : Lanralin.CoreClient.ICoreClient, Lanralin.SpreadSheet.ISpreadCoreClient
    {
        public static Lanralin.CoreClient.CoreClient Instance { get; set; }
        public int SpreadNicDuration { get; set; }
        public string UserId { get; set; }
        public CellArrayResponse GetClusterValues(string query) { throw new NotImplementedException(); }
        public CellArrayResponse GetClusterValuesInChunks(string clusterStr, int chunk, int timeout) { throw new NotImplementedException(); }
        public ClientCluster CreateCluster(string clusterStr, object o) { throw new NotImplementedException(); }
        public int GetClusterRowsCount(string clusterStr) { throw new NotImplementedException(); }
        public FieldInfo GetFieldInfo(string field, string s) { throw new NotImplementedException(); }
        public ItemInfo GetItemInfo(string symbol, string s) { throw new NotImplementedException(); }
        public string GetItemName(string symbol) { throw new NotImplementedException(); }
        public string SetUserMetadata(string kind, UserActionType actionType, string xml) { throw new NotImplementedException(); }
        public void AddSimulation(string symbol, decimal amount, decimal rate, int i, DateTime time, string account) { throw new NotImplementedException(); }
        public XElement GetUserMetadata(string kind, string id, UserActionType actionType) { throw new NotImplementedException(); }
        public SpreadHelper SpreadHelper { get; set; }
        public void ForceGettingSpreadDataNow() { throw new NotImplementedException(); }
        public object GetSpreadSheetData(string func, string cellContext, string[] args) { throw new NotImplementedException(); }
    }

    public static class CoreResult
    {
        public static bool IsNic(string value) { throw new NotImplementedException(); }
    }

    public interface ICoreClient
    {
        void AddSimulation(string symbol, decimal amount, decimal rate, int i, DateTime time, string account);
        XElement GetUserMetadata(string kind, string id, UserActionType actionType);
    }

    public class RTCell
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public string Value { get; set; }
    }

}
