// Stand-in for the host terminal's Excel helpers: file checks and DDE formula conversion.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.FileSystem;
using NPOI.SS.UserModel;

namespace Solvelin.Ace.Excel
{
    public enum ExcelFileType
    {
        Normal,
        /// <summary>The file has formulas that read a DDE server (app|topic!item).</summary>
        Dde
    }

    public struct ExcelFileProps
    {
        public ExcelFileType Type { get; set; }
        public bool Macro { get; set; }
    }

    public static class ExcelUtil
    {
        public static string DefaultExcelExtension
        {
            get { return "xlsx"; }
        }

        internal static bool HasSignature(string fileName, byte[] signature)
        {
            byte[] head = new byte[signature.Length];
            using (FileStream fs = File.OpenRead(fileName))
            {
                if (fs.Read(head, 0, head.Length) != head.Length)
                {
                    return false;
                }
            }
            return head.SequenceEqual(signature);
        }
    }

    public static class ExcelAddInUtil
    {
        /// <summary>The stand-in needs no add-in in the outside spreadsheet program.</summary>
        public static bool ChechkAndInstallAddin()
        {
            return true;
        }
    }

    public interface IAceExcelConvertor
    {
        /// <summary>Null when the file can be opened, else the problem.</summary>
        string CheckFile(string fileName, out ExcelFileProps props);
        /// <summary>Writes destFileName with the DDE formulas turned into ace(...); null on success, else the problem.</summary>
        string ConvertToAce(string fileName, string destFileName);
        bool Is2007 { get; }
    }

    /// <summary>Excel 97-2003 (.xls, an OLE2 compound file).</summary>
    public class AceXlsConvertor : IAceExcelConvertor
    {
        static readonly byte[] Ole2 = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        public AceXlsConvertor()
        {
        }

        public bool Is2007
        {
            get { return false; }
        }

        public string CheckFile(string fileName, out ExcelFileProps props)
        {
            props = new ExcelFileProps();
            try
            {
                if (!ExcelUtil.HasSignature(fileName, Ole2))
                {
                    return string.Format("'{0}' is not an Excel 97-2003 file", fileName);
                }
                using (FileStream fs = File.OpenRead(fileName))
                {
                    POIFSFileSystem fsys = new POIFSFileSystem(fs);
                    props.Macro = fsys.Root.HasEntry("_VBA_PROJECT_CUR");
                    IWorkbook wb = new HSSFWorkbook(fsys);
                    foreach (ICell cell in FormulaCells(wb))
                    {
                        if (cell.CellFormula.Contains("|"))
                        {
                            props.Type = ExcelFileType.Dde;
                            break;
                        }
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                return string.Format("'{0}' cannot be read: {1}", fileName, e.Message);
            }
        }

        public string ConvertToAce(string fileName, string destFileName)
        {
            return "DDE formulas of Excel 97-2003 files are not converted; save the file as xlsx first";
        }

        internal static IEnumerable<ICell> FormulaCells(IWorkbook wb)
        {
            for (int i = 0; i < wb.NumberOfSheets; i++)
            {
                foreach (IRow row in wb.GetSheetAt(i))
                {
                    foreach (ICell cell in row.Cells)
                    {
                        if (cell.CellType == CellType.Formula)
                        {
                            yield return cell;
                        }
                    }
                }
            }
        }
    }

    /// <summary>Excel 2007 and later (.xlsx, .xlsm, a zip package).</summary>
    public class AceXlsXConvertor : IAceExcelConvertor
    {
        static readonly byte[] Zip = { 0x50, 0x4B, 0x03, 0x04 };

        public AceXlsXConvertor()
        {
        }

        public bool Is2007
        {
            get { return true; }
        }

        public string CheckFile(string fileName, out ExcelFileProps props)
        {
            props = new ExcelFileProps();
            try
            {
                if (!ExcelUtil.HasSignature(fileName, Zip))
                {
                    return string.Format("'{0}' is not an Excel 2007 file", fileName);
                }
                Dictionary<string, string> parts = ReadParts(fileName);
                if (!parts.ContainsKey("xl/workbook.xml"))
                {
                    return string.Format("'{0}' has no workbook", fileName);
                }
                props.Macro = parts.ContainsKey("xl/vbaProject.bin");
                if (DdeLinks(parts).Count > 0)
                {
                    props.Type = ExcelFileType.Dde;
                }
                return null;
            }
            catch (Exception e)
            {
                return string.Format("'{0}' cannot be read: {1}", fileName, e.Message);
            }
        }

        /// <summary>
        /// A DDE reference in a formula is "[n]!item" (n = the workbook's n-th external link, a
        /// ddeLink with a topic); it becomes ace("topic","item").
        /// </summary>
        public string ConvertToAce(string fileName, string destFileName)
        {
            try
            {
                Dictionary<string, string> parts = ReadParts(fileName);
                Dictionary<int, string> topics = DdeLinks(parts);
                if (topics.Count == 0)
                {
                    return "The file has no DDE formulas";
                }
                Regex dde = new Regex(@"\[(\d+)\]!('?)([^'!,()\s<]+)\2");
                Regex formula = new Regex(@"(<f(?:\s[^>]*)?>)([^<]*)(</f>)");
                using (ZipFile src = new ZipFile(fileName))
                using (ZipOutputStream dest = new ZipOutputStream(File.Create(destFileName)))
                {
                    foreach (ZipEntry entry in src)
                    {
                        byte[] data = ReadEntry(src, entry);
                        if (entry.Name.StartsWith("xl/worksheets/") && entry.Name.EndsWith(".xml"))
                        {
                            string xml = Encoding.UTF8.GetString(data);
                            xml = formula.Replace(xml, f => f.Groups[1].Value + dde.Replace(f.Groups[2].Value, m =>
                            {
                                string topic;
                                if (!topics.TryGetValue(int.Parse(m.Groups[1].Value), out topic))
                                {
                                    return m.Value;
                                }
                                return string.Format("ace(\"{0}\",\"{1}\")", topic, m.Groups[3].Value);
                            }) + f.Groups[3].Value);
                            data = Encoding.UTF8.GetBytes(xml);
                        }
                        dest.PutNextEntry(new ZipEntry(entry.Name));
                        dest.Write(data, 0, data.Length);
                        dest.CloseEntry();
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        static Dictionary<string, string> ReadParts(string fileName)
        {
            Dictionary<string, string> parts = new Dictionary<string, string>();
            using (ZipFile zip = new ZipFile(fileName))
            {
                foreach (ZipEntry entry in zip)
                {
                    bool text = entry.Name.StartsWith("xl/externalLinks/") && entry.Name.EndsWith(".xml");
                    parts[entry.Name] = text ? Encoding.UTF8.GetString(ReadEntry(zip, entry)) : null;
                }
            }
            return parts;
        }

        static byte[] ReadEntry(ZipFile zip, ZipEntry entry)
        {
            using (Stream s = zip.GetInputStream(entry))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // externalLinkN.xml holding <ddeLink ddeTopic="..."> gives N → topic.
        static Dictionary<int, string> DdeLinks(Dictionary<string, string> parts)
        {
            Dictionary<int, string> links = new Dictionary<int, string>();
            foreach (KeyValuePair<string, string> p in parts)
            {
                Match n = Regex.Match(p.Key, @"^xl/externalLinks/externalLink(\d+)\.xml$");
                if (!n.Success || p.Value == null)
                {
                    continue;
                }
                Match topic = Regex.Match(p.Value, @"<ddeLink\b[^>]*\bddeTopic=""([^""]*)""");
                if (topic.Success)
                {
                    links[int.Parse(n.Groups[1].Value)] = topic.Groups[1].Value;
                }
            }
            return links;
        }
    }
}
