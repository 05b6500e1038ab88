/*
 * Declares a callback for cell-range changes on a sheet and a format-string provider.
 */
using FarPoint.Win.Spread.Model;

namespace Solvelin.Ace.UI
{
    public delegate void CellsChangeEventHandler(object sender, int sheetIndex, CellRange cells);

    public interface ICellFormatter
    {
        string GetFormatString();
    }
}
