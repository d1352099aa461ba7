namespace G708FwUpdater
{
    using System.Windows;
    using System.Windows.Threading;

    public partial class App : Application
    {
    }
}
