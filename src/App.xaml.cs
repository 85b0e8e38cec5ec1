using System.Windows;

namespace PriviDor;

public partial class App : Application
{
}
