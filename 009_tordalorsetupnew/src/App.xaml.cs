using System.Windows;

namespace tordalor_setup_new
{
    public partial class App : Application
    {
    }
}
