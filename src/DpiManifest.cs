using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Text;

namespace AddressFiltering
{
    /// <summary>
    /// Declares the process DPI aware through an application manifest beside the executable.
    /// </summary>
    internal static class DpiManifest
    {
        /// <summary>
        /// A manifest is read only when a process starts, so a missing one is written and the
        /// program started again with the same arguments; true means that process carries on.
        /// </summary>
        public static bool RelaunchWithManifest(string[] args)
        {
            var manifestPath = Application.ExecutablePath + StringTable.GetText812();
            if(File.Exists(manifestPath)) return false;
            File.WriteAllText(manifestPath, StringTable.GetText813());
            var arguments = string.Join(StringTable.GetString360(), args.Select(argument => '"' + argument + '"'));
            using(Process.Start(new ProcessStartInfo(Application.ExecutablePath, arguments) { UseShellExecute = false })) { }
            return true;
        }

        public static string DescribeDpi(Form form)
        {
            using(var graphics = form.CreateGraphics())
            {
                return string.Format(CultureInfo.InvariantCulture, StringTable.GetText814(), graphics.DpiX, graphics.DpiY, graphics.DpiX / 96F, form.AutoScaleMode, form.AutoScaleDimensions, form.CurrentAutoScaleDimensions, form.Size);
            }
        }
    }
}
