namespace WeComMulti.App;

public partial class App : System.Windows.Application
{
}
