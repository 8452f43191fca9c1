/*
 * Sets one culture for the process and its threads, then checks command-line flags for modes that
 * return their own exit codes. With no such flag it starts the Windows Forms UI. A capture flag
 * instead renders six form states to image files and exits. UI startup errors show a message box
 * and return 1.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using App.Text;
using System.Globalization;
using System.Threading;
namespace AddressFiltering{
internal static class Program{
[STAThread]
static int Main(String[] args){
CultureInfo culture = CultureInfo.GetCultureInfo(StringTable.GetString0());
Thread.CurrentThread.CurrentCulture = culture;
Thread.CurrentThread.CurrentUICulture = culture;
// Setting the defaults as well makes threads created later use the same culture.
CultureInfo.DefaultThreadCurrentCulture = culture;
CultureInfo.DefaultThreadCurrentUICulture = culture;
// Flags are checked in order, and the first match returns before any relaunch or UI setup.
if(args.Contains(StringTable.GetString1())){return ScreenshotForm.ig();}
if(args.Contains(StringTable.GetString2())){return ScreenshotForm.ix();}
if(args.Contains(StringTable.GetString3())){return LoopbackChecks.RunAndReport();}
if(args.Contains(StringTable.GetString4())){return ConnectivityTests.RunSelfTest();}
if(args.Contains(StringTable.GetString5())){return SelfCheck.RunSelfCheck();}
try{
// A true result means another launch took over, so this instance exits with 0.
if(DpiManifest.RelaunchWithManifest(args)){return 0;}
Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
Application.EnableVisualStyles();
Application.SetCompatibleTextRenderingDefault(false);
ScreenshotForm form = new ScreenshotForm();
if(args.Contains(StringTable.GetString6())){
form.Show();
File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString7()), DpiManifest.DescribeDpi(form));
for(int state = 0; state < 6; ++state){
form.hs(state);
// DoEvents lets the form repaint after each state change before it is drawn.
Application.DoEvents();
using(Bitmap bitmap = new Bitmap(form.Width, form.Height)){
form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
// State 0 gets its own file name, and the others are numbered state + 1, so state 2 is saved as 3.
bitmap.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, state == 0 ? StringTable.GetString10() : StringTable.GetString8() + (state + 1) + StringTable.GetString9()));}}
form.jd();
form.jh();
form.Close();
return 0;}
Application.Run(form);
return 0;}
catch(Exception error){
MessageBox.Show(StringTable.GetString11() + error.Message, StringTable.GetString12(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
return 1;}}}}
