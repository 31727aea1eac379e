using System.Windows;

namespace rae2_reader {
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : System.Windows.Application {
    }

}
