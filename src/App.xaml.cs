namespace iSP_Distiller___base {
    using System.Windows;

    /// <summary>
    /// Logica di interazione per App.xaml
    /// </summary>
    public partial class App : Application {
    }
}
