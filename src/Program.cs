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
CultureInfo gstLocal = CultureInfo.GetCultureInfo(StringTable.GetString0());
Thread.CurrentThread.CurrentCulture = gstLocal;
Thread.CurrentThread.CurrentUICulture = gstLocal;
CultureInfo.DefaultThreadCurrentCulture = gstLocal;
CultureInfo.DefaultThreadCurrentUICulture = gstLocal;
// These branches return before the try, so their exceptions get no message box and they never
// relaunch.
if(args.Contains(StringTable.GetString1())){return ScreenshotForm.ig();}
if(args.Contains(StringTable.GetString2())){return ScreenshotForm.ix();}
if(args.Contains(StringTable.GetString3())){return LoopbackChecks.RunAndReport();}
if(args.Contains(StringTable.GetString4())){return ConnectivityTests.RunSelfTest();}
if(args.Contains(StringTable.GetString5())){return SelfCheck.RunSelfCheck();}
try{
// When this returns true another process carries on, so this one exits with 0.
if(DpiManifest.RelaunchWithManifest(args)){return 0;}
Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
Application.EnableVisualStyles();
// Must run before any window is created, which is why the form is built only after it.
Application.SetCompatibleTextRenderingDefault(false);
ScreenshotForm formLocal = new ScreenshotForm();
if(args.Contains(StringTable.GetString6())){
formLocal.Show();
File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetString7()), DpiManifest.DescribeDpi(formLocal));
for(int intLocal = 0; intLocal < 6; ++intLocal){
formLocal.hs(intLocal);
// Lets the new state paint before the capture.
Application.DoEvents();
using(Bitmap bmpLocal = new Bitmap(formLocal.Width, formLocal.Height)){
formLocal.DrawToBitmap(bmpLocal, new Rectangle(Point.Empty, formLocal.Size));
// First picture has its own name; later ones are numbered 2 to 6.
bmpLocal.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, intLocal == 0 ? StringTable.GetString10() : StringTable.GetString8() + (intLocal + 1) + StringTable.GetString9()));}}
formLocal.jd();
formLocal.jh();
formLocal.Close();
return 0;}
Application.Run(formLocal);
return 0;}
catch(Exception exLocal){
MessageBox.Show(StringTable.GetString11() + exLocal.Message, StringTable.GetString12(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
return 1;}}}}
