namespace TaldaVia.Manager
{
    using System.Windows;

    public partial class App : Application
    {
    }
}
