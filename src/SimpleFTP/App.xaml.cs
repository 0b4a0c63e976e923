using System.Windows;

namespace SimpleFTP
{
    public partial class App : Application
    {
    }
}
