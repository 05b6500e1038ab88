// Stand-in for the host terminal's image loader.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Solvelin.Ace.Util
{
    /// <summary>
    /// Loads an image named "Resource.Name.png;Assembly": the assembly's manifest resource when that
    /// assembly is loaded and has it, else the file Resources/Name.png beside the program; null when
    /// neither is there.
    /// </summary>
    public static class ImageLoader
    {
        public static Image Load(string resource)
        {
            return Load(resource, false);
        }

        public static Image Load(string resource, bool b)
        {
            if (string.IsNullOrEmpty(resource))
            {
                return null;
            }
            string[] parts = resource.Split(';');
            string name = parts[0];
            string asmName = parts.Length > 1 ? parts[1] : null;
            try
            {
                Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asmName);
                Stream stream = asm == null || asm.IsDynamic ? null : asm.GetManifestResourceStream(name);
                if (stream != null)
                {
                    using (stream)
                    using (Image img = Image.FromStream(stream))
                    {
                        return new Bitmap(img);
                    }
                }
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", ShortName(name));
                if (File.Exists(file))
                {
                    return new Bitmap(file);
                }
            }
            catch (Exception e)
            {
                Lanralin.Logger.WriteException(e, "Cannot load image " + resource);
            }
            return null;
        }

        // "A.B.Resources.name.png" gives "name.png".
        static string ShortName(string name)
        {
            string[] p = name.Split('.');
            return p.Length < 2 ? name : p[p.Length - 2] + "." + p[p.Length - 1];
        }
    }
}
