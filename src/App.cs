using System.Windows;

namespace EvvaRio
{
    public partial class App : Application
    {
    }
}
