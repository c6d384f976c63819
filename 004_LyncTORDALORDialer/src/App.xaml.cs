using System.Windows;

namespace LyncTORDALORDialer
{
    public partial class App : Application
    {
    }
}
