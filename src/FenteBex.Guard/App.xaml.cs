using System.Windows;

namespace FenteBex.Guard
{
    public partial class App : Application
    {
    }
}
