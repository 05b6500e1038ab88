/*
 * Checks that the cell number and date/time formatters turn their options into .NET format
 * strings, and that parsing those strings gives the options back. Number formatters are built on
 * the invariant NumberFormatInfo, so the expected strings do not depend on the machine's culture.
 * Date/time formatters are checked against their own list of formats and against a free user
 * pattern.
 */
using System.Globalization;
using Solvelin.Ace.UI;
using Xunit;

namespace Solvelin.Ace.Tests
{
    public class FormatterTests
    {
        [Fact]
        public void NumberFormatReadsBackItsOptions()
        {
            var nfi = CultureInfo.InvariantCulture.NumberFormat;
            // Three places, no grouping and a plus sign give a positive and a negative section,
            // each "#0.000".
            var nf = new CellNumberFormatter(nfi) { DecimalPlaces = 3, GroupThousands = false, ShowPlus = true };
            Assert.Equal("+#0.000;-#0.000", nf.GetFormatString());
            var back = CellNumberFormatter.Parse(nf.GetFormatString(), nfi);
            Assert.Equal(3, back.DecimalPlaces);
            Assert.False(back.GroupThousands);
            Assert.IsType<CellPercentFormatter>(CellNumberFormatter.Parse("#,##0.0%", nfi));
            Assert.Equal(1, CellNumberFormatter.Parse("#,##0.0%", nfi).DecimalPlaces);
            // Standard "N" strings are read as well: the digit after N is the count of decimal
            // places.
            Assert.Equal(4, CellNumberFormatter.Parse("N4", nfi).DecimalPlaces);
            Assert.Equal(0, CellNumberFormatter.Parse("N0", nfi).DecimalPlaces);
            // Formatters with the same options are equal, and a copied percent keeps its scaling.
            Assert.Equal(CellNumberFormatter.Parse("#,##0.00", nfi), CellNumberFormatter.Parse("#,##0.00", nfi));
            Assert.Equal("#,##0.0%;-#,##0.0%", new CellPercentFormatter(CellNumberFormatter.Parse("#,##0.0%", nfi)).GetFormatString());
            // A pattern the parser does not know gives null rather than a formatter.
            Assert.Null(CellNumberFormatter.Parse("X2", nfi));
        }

        [Fact]
        public void DateTimeFormatReadsBackTableAndUserFormats()
        {
            // Every format offered for the given argument must parse back to exactly the same
            // string.
            foreach (var fmt in CellDateTimeFormatter.GetAvailableFormatString("תאריך"))
                Assert.Equal(fmt, CellDateTimeFormatter.Parse(fmt).GetFormatString());
            // Surrounding spaces are trimmed before matching, so " H:mm " is recognised as a
            // time-only format.
            var time = CellDateTimeFormatter.Parse(" H:mm ");
            Assert.Equal(DateTimeMode.OnlyTime, time.Mode);
            Assert.Equal("H:mm", new CellDateTimeFormatter(time).GetFormatString());
            var user = CellDateTimeFormatter.Parse("yyyy-MM-dd");
            Assert.Equal(DateTimeMode.UserDefine, user.Mode);
            Assert.Equal("yyyy-MM-dd", user.GetFormatString());
            Assert.Throws<System.ArgumentException>(() => new CellDateTimeFormatter().GetFormatString());
        }
    }
}
