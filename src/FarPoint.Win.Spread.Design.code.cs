/*
 * Subclasses FpSpread with a parameterless constructor that only calls the base constructor and
 * adds no behavior.
 */
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Microsoft.Win32;
using FarPoint.Win.Spread.Design;
using FarPoint.Win.Spread.CellType;
using System.Drawing.Drawing2D;

public class MyFpSpread : FarPoint.Win.Spread.FpSpread
{
	public MyFpSpread()
		: base()
	{
	}
}
