using System.Windows;

namespace ASPLintUI;

public partial class App : Application
{
}
