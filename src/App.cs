using System.Windows;

namespace OneCommanderUpdater
{
    public partial class App : Application
    {
    }
}
