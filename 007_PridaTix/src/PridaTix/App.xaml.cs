using System.Windows;

namespace PridaTix
{
    public partial class App : Application
    {
    }
}
