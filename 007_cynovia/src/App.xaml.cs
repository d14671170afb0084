using System.Windows;

namespace cynovia
{
    /// <summary>
    /// 应用程序类，启动主窗口mc_main
    /// </summary>
    public partial class App : Application
    {
    }
}
