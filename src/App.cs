using System.Windows;
using System.Windows.Controls;
using SevenZip;
using System.Windows.Threading;

namespace OneCommanderUpdater
{
   public partial class App : Application
    {
    }
}
