using System.Windows;

namespace JalneZa
{
    public partial class App : Application
    {
    }
}
