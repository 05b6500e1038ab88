// Stand-in for FarPoint Spread: flags and warning list of the Excel import and export (FpSpread.OpenExcel/SaveExcel).
using System;
using System.Collections.Generic;

namespace FarPoint.Excel
{
    [Flags]
    public enum ExcelOpenFlags
    {
        DefaultValues = 1, UseOoxmlReader = 2
    }

    // SaveAsViewed, Exchangeable and ProtectCells change nothing here; UseOOXMLFormat writes xlsx instead of xls.
    [Flags]
    public enum ExcelSaveFlags
    {
        SaveAsViewed = 1, Exchangeable = 2, ProtectCells = 4, UseOOXMLFormat = 8
    }

    public class ExcelWarningList : List<string>
    {
        public ExcelWarningList() { }
    }
}
