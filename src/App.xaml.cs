using System.Windows;

namespace IxbeTro;

public partial class App : Application
{
}
