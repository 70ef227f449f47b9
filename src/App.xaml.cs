using System;
using System.Windows;

namespace TradeManager
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // TradeManager.exe [LOGIN PASSWORD]: only the licence server's yes lifts the trial.
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow wnd = new MainWindow();
            if (e.Args.Length >= 2)
            {
                wnd.login = e.Args[0];
                wnd.pwd = e.Args[1];
                try
                {
                    if (Utils.login(wnd.login, wnd.pwd))
                        wnd.cntr = int.MaxValue;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
            wnd.Show();
        }
    }
}
