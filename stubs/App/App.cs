// Stand-in for the installed app, which is not part of this repository: a window that shows the
// product name, so the setup has something to install, validate and start.
internal static class App
{
    [System.STAThread]
    static void Main()=>System.Windows.Forms.Application.Run(new System.Windows.Forms.Form{Text="iDrive7-8 APPs",ClientSize=new System.Drawing.Size(420,120),Controls={new System.Windows.Forms.Label{Text="iDrive7-8 APPs",Dock=System.Windows.Forms.DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,Font=new System.Drawing.Font("Segoe UI",18)}}});
}
