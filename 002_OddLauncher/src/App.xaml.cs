using System.Windows;

namespace OddLauncher;

public partial class App : Application { }
